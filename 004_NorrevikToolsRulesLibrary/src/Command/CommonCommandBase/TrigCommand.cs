/*
 * Base for forward trig commands. The /value angle is converted to radians unless /input is rad,
 * and the function is applied to it; its result is returned unscaled.
 */
using System;

namespace Norrevik.Tools.RulesLibrary
{
	internal abstract class TrigCommand : TrigCommandBase
	{
		internal TrigCommand(Func<double, double> action, string failureMessage )
            : base(action, "An angle, measured in radians or degrees - for degrees, include /input=deg", failureMessage)
		{
		}
		
        protected override double Calculate(double value, string angleType)
        {
            // Any unit other than "rad" is treated as degrees and scaled by the radians multiplier
            // before Action is called.
            return Action((angleType == "rad") ? value : value*TRIG_RADIANS_MULTIPLIER);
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
