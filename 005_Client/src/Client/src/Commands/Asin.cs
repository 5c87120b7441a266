/*
 * Exposes Math.Asin as a command by handing it, an input description and a failure message to
 * ArcTrigCommand.
 */
using System;
using System.Web.Services;
using System.Xml.XPath;

namespace Norrevik.Tools.RulesLibrary
{
    class Asin : ArcTrigCommand
    {
        private const string ASIN_ERROR_FAILED = "Failed to get angle.";

        internal Asin()
            : base(Math.Asin, "Sine for returned angle", ASIN_ERROR_FAILED)
        { }
    }
}
