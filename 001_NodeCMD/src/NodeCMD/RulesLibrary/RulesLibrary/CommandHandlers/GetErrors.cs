/*
 * Returns the form's current validation errors as text, one per line, in the format named by the
 * optional /format parameter, which defaults to message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.InfoPath;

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
                            {PARAM_FORMAT, "Format for the errors returned. Possible values are: message, fieldAndMessage"}
                        };
            }
        }

        protected override ICommandResult Execute()
        {
            var format = Commands.GetParamValue(PARAM_FORMAT, "message");
            // The projection is lazy, so an invalid format throws only when at least one error
            // exists; with no errors the result is an empty string.
            var errors = Commands.FormHost.Errors.OfType<FormError>().Select(e => GetErrorString(e, format));
            var result = string.Join(Environment.NewLine, errors.ToArray());

            return new CommandResult { Result = result, Success = SuccessValue.True };
        }

        private string GetErrorString(FormError e, string format)
        {
            switch (format)
            {
                case "message":
                    return e.Message;
                case "fieldAndMessage":
                    const string template = "{0} - {1}";
                    // An error without a site shows N/A; for example, a site named total with the
                    // message Must be positive yields total - Must be positive.
                    var field = e.Site == null ? "N/A" : e.Site.LocalName;
                    return string.Format(template, field, e.Message);
                default:
                    throw new RulesLibraryException("Invalid format value: " + format);
            }
        }
    }
}
