/*
 * Returns every error the form host currently reports, one per line. Each error is formatted
 * either as the message alone or as the field name followed by the message.
 */
using Microsoft.Office.InfoPath;
using System.Collections.Generic;
using System;
using System.Linq;

namespace Norrevik.Tools.RulesLibrary
{
    // ReSharper disable once UnusedMember.Global
    // ReSharper disable once InconsistentNaming
    class GetErrors : CommandStarter
    {
        protected override IEnumerable<QRulesParameter> OptionalParameters
        {
            get
            {
                return new QRulesParameterSet
                {
                    { PARAM_FORMAT, "Format for the errors returned. Possible values are: message, fieldAndMessage" }
                };
            }
        }

        // ReSharper disable once InconsistentNaming
        protected override ICommandResult Execute()
        {
            var format = GetParamValue(PARAM_FORMAT, "message");
            var errors = Commands.FormHost.Errors.OfType<FormError>();
            // Select is lazy and only runs at ToArray, so an unknown /format throws only when
            // there is at least one error. With no errors, the result is an empty string and the
            // command succeeds.
            var strings = errors.Select(e => GetErrorString(e, format));
            string result = String.Join(Environment.NewLine, strings.ToArray());
            return new CommandResult { Result = result, Success = SuccessValue.True };
        }

        private string GetErrorString(FormError e, string format)
        {
            switch (format)
            {
                // Format names are matched case-sensitively. A null Site gives N/A in place of the
                // field name.
                case "message": return e.Message;
                case "fieldAndMessage":
                    return String.Format("{0} - {1}", e.Site == null ? "N/A" : e.Site.LocalName, e.Message);
            }

            throw new RulesLibraryException("Invalid format value: " + format);
        }
    }
}
