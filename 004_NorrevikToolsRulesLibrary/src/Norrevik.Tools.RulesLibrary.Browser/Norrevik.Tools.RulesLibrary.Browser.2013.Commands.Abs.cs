/*
 * Computes the absolute value of one numeric parameter as a rules command. The input is parsed as
 * a decimal and the result is returned as a string, with any parse failure turned into a library
 * error.
 */
namespace Norrevik.Tools.RulesLibrary
{
	using System;
	using System.Collections.Generic;
	using System.Xml.XPath;
	using Microsoft.Office.InfoPath;
	using System.Xml.Xsl;

	using System.Resources;



	
        internal class Abs : CommandStarter
        {
            private const string ABS_ERROR_FAILED = "Failed to get absolute.";
            protected override IEnumerable<QRulesParameter> RequiredParameters
            {
                get
                {
                    return new QRulesParameterSet {
                        { CommandStarter.PARAM_VALUE, "Number to return absolute for" }
                    };
                }
            }
            
            protected override ICommandResult Execute()
            {
                string value = Commands.GetParamValue(CommandStarter.PARAM_VALUE);
                
                try
                {
                    // Parsing uses the current culture, and decimal keeps trailing zeros, so
                    // "-12.50" gives 12.50 and the result text "12.50".
                    decimal dec = decimal.Parse(value);
                    decimal result = Math.Abs(dec);
                    return new CommandResult() { Result = result.ToString(), Success = SuccessValue.True };
                }
                catch (System.FormatException)
                { 
                    throw new RulesLibraryException(CommandStarter.ERROR_VALUE_NOT_A_NUMBER); 
                }
                catch
                {
                    throw new RulesLibraryException(ABS_ERROR_FAILED);
                }
            }
        }
}
