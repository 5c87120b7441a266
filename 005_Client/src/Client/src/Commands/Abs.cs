/*
 * Parses the value parameter as a decimal and returns its absolute value as text. A parse failure
 * is reported as not-a-number, and every other exception is reported with a generic failure
 * message.
 */
using System;
using System.Collections.Generic;
using System.Web.Services;
using System.Xml.XPath;
using System.Collections;
using Microsoft.Office.InfoPath;

namespace Norrevik.Tools.RulesLibrary
{
    class Abs : CommandStarter
    {
        private const string ABS_ERROR_FAILED = "Failed to get absolute.";

        protected override IEnumerable<QRulesParameter> RequiredParameters
        {
            get
            {
                return new QRulesParameterSet()
                {
                    { PARAM_VALUE, "Number to return absolute for" },                        
                };
            }
        }

        protected override ICommandResult Execute()
        {
            string value = Commands.GetParamValue(PARAM_VALUE, null);
            try
            {
                // decimal.Parse keeps the scale of the input, so "-3.50" yields "3.50". A null
                // value or one too large for decimal reaches the general catch below.
                decimal number = decimal.Parse(value);
                decimal result = Math.Abs(number);
                return new CommandResult() { Result = result.ToString(), Success = SuccessValue.True };
            }
            catch (FormatException)
            {
                throw new RulesLibraryException(ERROR_VALUE_NOT_A_NUMBER);
            }
            catch
            {
                throw new RulesLibraryException(ABS_ERROR_FAILED);
            }
        }
    }
}
