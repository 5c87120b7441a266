/*
 * Shared flow for the trig commands. The constructor stores the math function, the /value help
 * text and a failure message. Execute reads /value and the angle-unit parameter named by the
 * subclass, which defaults to "rad", and verifies that unit. It then parses the number, passes
 * both to the subclass's Calculate, and returns the result as text.
 */
using System;
using System.Collections.Generic;

namespace Norrevik.Tools.RulesLibrary
{
    internal abstract class TrigCommandBase : CommandStarter
	{
        private string ValueDefinition { get; set; }
        private string FailureMessage { get; set; }
        protected Func<double,double> Action { get; private set; }
		
		protected TrigCommandBase(Func<double, double> action, string valueDefinition, 
                             string failureMessage)
        {
            ValueDefinition = valueDefinition;
            FailureMessage = failureMessage;
            Action = action;
		}
		
		protected override IEnumerable<QRulesParameter> RequiredParameters { 
			get { return new QRulesParameterSet{{PARAM_VALUE, ValueDefinition}}; }
		}
		
		
		protected override IEnumerable<QRulesParameter> OptionalParameters {
			get { return new QRulesParameterSet{{DegreeParamName, DegreeParamDescription}}; }
		}

        protected abstract string DegreeParamName { get; }
        protected abstract string DegreeParamDescription { get; }
		
		
        protected abstract double Calculate(double value, string angleType);
		
		
        /// <summary>
        /// Any unit other than "rad" is scaled by the degree multiplier; "rad" returns the value as
        /// is.
        /// </summary>
        protected static double DetermineAngle(double value, string angleType)
        {   
            return (angleType == "rad") ? value : value*TRIG_DEGREE_MULITPLIER;
            
        }
		
		protected override ICommandResult Execute()
		{
			var value = Commands.GetParamValue(PARAM_VALUE);
			var angleType = Commands.GetParamValue(DegreeParamName, "rad");
			// The flag tells verification whether the unit parameter is the "input" one or the
			// "output" one.
			Commands.VerifyTrigParamType(angleType, DegreeParamName == "input");
			try
			{
				// The number is parsed with the current culture; text that is not a number throws
				// FormatException and is reported as the not-a-number error.
				var doubleValue = double.Parse(value);
	            var returnValue = Calculate(doubleValue, angleType);
	            // Whatever Calculate returns is formatted as text; a NaN from the function does
	            // not throw and so never reaches the catch blocks.
	            return new CommandResult { Result = returnValue.ToString(), Success = SuccessValue.True };
			}
			 catch(FormatException)
			 {
			 	throw new RulesLibraryException(ERROR_VALUE_NOT_A_NUMBER);
			 }
			catch
			{
			 	throw new RulesLibraryException(FailureMessage);
			}
		}
	}
}
