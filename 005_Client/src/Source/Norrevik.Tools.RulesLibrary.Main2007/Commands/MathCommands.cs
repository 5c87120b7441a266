/*
 * Trigonometric commands that parse a numeric value, convert between degrees and radians, and
 * apply a function supplied by each subclass. TrigCommand converts its input angle before calling
 * the function, while ArcTrigCommand calls the function first and converts its output. The
 * optional input or output parameter picks the unit, and radians are used when it is absent.
 */
using System;
using System.Collections.Generic;

namespace Norrevik.Tools.RulesLibrary
{
    internal abstract class TrigCommandBase : CommandStarter
    {
        protected Func<double, double> Action { get; private set; }

        /// <summary>
        /// action is the math function, valueDefinition documents the value parameter, and
        /// failureMessage is reported for any error except a value that isn't a number.
        /// </summary>
        protected TrigCommandBase(Func<double, double> action, string valueDefinition, string failureMessage)
        {
            ValueDefinition = valueDefinition;
            FailureMessage = failureMessage;
            Action = action;
        }

        protected override IEnumerable<QRulesParameter> RequiredParameters
        {
            get
            {
                return new QRulesParameterSet() {
                    {PARAM_VALUE, ValueDefinition}
                };
            }
        }

        protected override IEnumerable<QRulesParameter> OptionalParameters
        {
            get
            {
                return new QRulesParameterSet() {
                    {DegreeParamName, DegreeParamDescription}
                };
            }
        }

        private string ValueDefinition { get; set; }
        private string FailureMessage { get; set; }

        protected abstract string DegreeParamName { get; }
        protected abstract string DegreeParamDescription { get; }
        protected abstract double Calculate(double value, string angleType);

        protected static double DetermineAngle(double value, string angleType)
        {
            // Only the exact text "rad" skips the conversion; any other unit value is multiplied
            // by TRIG_DEGREE_MULITPLIER.
            return angleType == "rad" ? value : value * TRIG_DEGREE_MULITPLIER;
        }

        protected override ICommandResult Execute()
        {
            string value = GetParamValue(PARAM_VALUE, null);
            string angleType = GetParamValue(DegreeParamName, "rad");

            VerifyTrigParamType(angleType, false);

            try
            {
                // double.Parse follows the current culture; a missing value arrives as null,
                // throws ArgumentNullException, and is reported with FailureMessage.
                double check = double.Parse(value);
                // If the function returns NaN instead of throwing, that value's text becomes the
                // result.
                double resultDouble = Calculate(check, angleType);
                return new CommandResult() {
                    Result = resultDouble.ToString(),
                    Success = SuccessValue.True
                };
            }
            catch (FormatException)
            {
                // Only a FormatException from parsing becomes the not-a-number error.
                throw new RulesLibraryException(ERROR_VALUE_NOT_A_NUMBER);
            }
            catch
            {
                // Any other failure, from parsing or from Calculate, is reported with the
                // subclass's message, without the original exception attached.
                throw new RulesLibraryException(FailureMessage);
            }
        }
    }

    internal abstract class ArcTrigCommand : TrigCommandBase
    {
        internal ArcTrigCommand(Func<double, double> action, string valueDefinition, string failureMessage)
            : base(action, valueDefinition, failureMessage) { }

        protected override double Calculate(double value, string angleType)
        {
            // The function runs on the raw value, and the unit affects only the returned angle.
            return DetermineAngle(Action(value), angleType);
        }

        protected override string DegreeParamName
        {
            get { return "output"; }
        }

        protected override string DegreeParamDescription
        {
            get { return "(rad|deg) Optional - return in radians or degrees. Default is radians."; }
        }
    }

    internal abstract class TrigCommand : TrigCommandBase
    {
        /// <summary>
        /// The value description is fixed here because the value of these commands is always an
        /// angle.
        /// </summary>
        internal TrigCommand(Func<double, double> action, string failureMessage) : base(action, "An angle, measured in radians or degrees - for degrees, include /input=deg", failureMessage) { }

        protected override double Calculate(double value, string angleType)
        {
            // The angle is converted first; with input=rad the value reaches Action unchanged.
            return Action(DetermineAngle(value, angleType));
        }

        protected override string DegreeParamName
        {
            get { return "input"; }
        }

        protected override string DegreeParamDescription
        {
            get { return "(rad|deg) Optional - /value in radians or degrees. Default is radians."; }
        }
    }
}
