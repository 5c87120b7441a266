/*
 * Exposes Math.Acos as a command by handing it, an input description and a failure message to
 * ArcTrigCommand.
 */
using System;
using System.Web.Services;
using System.Xml.XPath;

namespace Norrevik.Tools.RulesLibrary
{
    class Acos : ArcTrigCommand
    {
        private const string ACOS_ERROR_FAILED = "Failed to get angle.";

        internal Acos()
            : base(Math.Acos, "Cosine for returned angle", ACOS_ERROR_FAILED)
        { }

    }
}
