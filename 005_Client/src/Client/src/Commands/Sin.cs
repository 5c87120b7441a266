/*
 * Passes Math.Sin and a failure message to the TrigCommand base constructor.
 */
using System;
using System.Web.Services;
using System.Xml.XPath;

namespace Norrevik.Tools.RulesLibrary
{
    class Sin : TrigCommand
    {
        private const string SIN_ERROR_FAILED = "Failed to get sine.";

        /// <summary>
        /// Internal, so only code in this assembly can construct it.
        /// </summary>
        internal Sin()
            : base(Math.Sin, SIN_ERROR_FAILED)
        {
        }
    }
}
