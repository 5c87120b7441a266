/*
 * Returns every error currently on the form as text, one per line, formatted either as the message
 * alone or as the field's local name followed by the message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.InfoPath;
using Norrevik.Tools.RulesLibrary.Plugins;

namespace Norrevik.Tools.RulesLibrary
{
    internal class GetErrors : CommandStarter
    {
        protected override IEnumerable<QRulesParameter> OptionalParameters
        {
            get
            {
                return new QRulesParameterSet
                       {
                           {PARAM_FORMAT, "Format for the errors returned. Possible values are: message, fieldAndMessage"},
                       };
            }
        }

        protected override ICommandResult Execute()
        {
            // The format value is compared case-sensitively in GetErrorString, so "Message" is
            // rejected.
            var format = Commands.GetParamValue(PARAM_FORMAT, "message");
            var errors = Commands.FormHost.Errors.OfType<FormError>();
            var errorStrs = errors.Select(e => GetErrorString(e, format));
            // Select is lazy, so GetErrorString first runs here; with no errors the result is an
            // empty string, and an unknown format then raises no exception.
            var result = string.Join(Environment.NewLine, errorStrs.ToArray());
            return new CommandResult{ Result = result, Success = SuccessValue.True};
        }

        private string GetErrorString(FormError e, string format)
        {
            switch (format)
            {
                case "message":
                    return e.Message;
                case "fieldAndMessage":
                    // An error with no Site node is labelled "N/A", giving for example "N/A -
                    // Required".
                    var site = (e.Site == null) ? "N/A" : e.Site.LocalName;
                    return string.Format("{0} - {1}", site, e.Message);
            }

            throw new RulesLibraryException("Invalid format value: " + format);
        }
    }
}
