/*
 * Exposes Math.Cos as a command by passing it and its failure message to TrigCommand.
 */
using System;
using System.Web.Services;
using System.Xml.XPath;

namespace Norrevik.Tools.RulesLibrary
{
    class Cos : TrigCommand
    {
        private const string COS_ERROR_FAILED = "Failed to get cosine.";

        internal Cos()
            : base(Math.Cos, COS_ERROR_FAILED)
        {
        }
    }
}
