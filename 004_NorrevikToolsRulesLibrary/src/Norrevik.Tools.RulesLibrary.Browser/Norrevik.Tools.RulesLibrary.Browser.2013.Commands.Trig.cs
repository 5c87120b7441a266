/*
 * Defines six trigonometric commands, each binding a System.Math function and an error message to
 * a shared base class. The inverse functions go through ArcTrigCommand together with a description
 * of their input, and the direct ones go through TrigCommand.
 */
namespace Norrevik.Tools.RulesLibrary
{
	using System;
	using System.Xml.XPath;
	using Microsoft.Office.InfoPath;
	using System.Xml.Xsl;

	using System.Resources;



	
        internal class Acos : ArcTrigCommand
        {
            private const string ACOS_ERROR_FAILED = "Failed to get angle.";

            /// <summary>
            /// Math.Acos and Math.Asin return NaN for inputs outside −1 to 1 rather than throwing,
            /// and all three inverse functions return radians.
            /// </summary>
            internal Acos() : base(Math.Acos, "Cosine for returned angle", ACOS_ERROR_FAILED) { }
        }

        internal class Asin : ArcTrigCommand
        {
            private const string ASIN_ERROR_FAILED = "Failed to get angle.";

            internal Asin() : base(Math.Asin, "Sine for returned angle", ASIN_ERROR_FAILED) { }
        }

        internal class Atan : ArcTrigCommand
        {
            private const string ATAN_ERROR_FAILED = "Failed to get angle.";

            internal Atan() : base(Math.Atan, "Tangent for returned angle", ATAN_ERROR_FAILED) { }
        }

        internal class Tan : TrigCommand
        {
            private const string TAN_ERROR_FAILED = "Failed to get tangent.";

            /// <summary>
            /// Math.Tan, Math.Sin and Math.Cos take their argument in radians.
            /// </summary>
            internal Tan() : base(Math.Tan, TAN_ERROR_FAILED) { }
        }

        internal class Sin : TrigCommand
        {
            private const string SIN_ERROR_FAILED = "Failed to get sine.";

            internal Sin() : base(Math.Sin, SIN_ERROR_FAILED) { }
        }


        internal class Cos : TrigCommand
        {
            private const string COS_ERROR_FAILED = "Failed to get cosine.";

            internal Cos() : base(Math.Cos, COS_ERROR_FAILED) { }
        }
}
