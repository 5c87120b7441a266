/*
 * Exposes Math.Atan as a command by handing it, an input description and a failure message to
 * ArcTrigCommand.
 */
using System;
using System.Web.Services;
using System.Xml.XPath;

namespace Norrevik.Tools.RulesLibrary
{
    class Atan : ArcTrigCommand
    {
        private const string ATAN_ERROR_FAILED = "Failed to get angle.";

        internal Atan()
            : base(Math.Atan, "Tangent for returned angle", ATAN_ERROR_FAILED)
        { }
    }
}
