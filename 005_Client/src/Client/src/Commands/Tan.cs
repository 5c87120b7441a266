/*
 * Exposes Math.Tan as a command by passing it and its failure message to TrigCommand.
 */
using System;
using System.Web.Services;
using System.Xml.XPath;

namespace Norrevik.Tools.RulesLibrary
{
    class Tan : TrigCommand
    {
        private const string TAN_ERROR_FAILED = "Failed to get tangent.";

        internal Tan()
            : base(Math.Tan, TAN_ERROR_FAILED)
        {
        }
    }
}
