/*
 * Base for inverse trig commands. The function is applied to the raw /value first, and the
 * resulting angle is then returned in radians or, when /output=deg, in degrees.
 */
using System;

namespace Norrevik.Tools.RulesLibrary
{
	internal abstract class ArcTrigCommand : TrigCommandBase
	{
		internal ArcTrigCommand(Func<double, double> action, string valueDefinition, 
                                string failureMessage) : base(action, valueDefinition, failureMessage)
		{
		}

	   
        protected override double Calculate(double value, string angleType)
        {
        	// Conversion comes after the call because here the result, not the input, is the
        	// angle.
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
}
