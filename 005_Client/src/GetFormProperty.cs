/*
 * Returns one named property of the form as the command result: its current URI, the URI it was
 * opened from, or one of four SharePoint URLs.
 */
using System.Collections.Generic;
using Microsoft.Office.InfoPath;
using Norrevik.Tools.RulesLibrary.Plugins;

namespace Norrevik.Tools.RulesLibrary
{
    internal class GetFormProperty : CommandStarter
    {
        private const string ERROR_UNKNOWN_KEY1 = "GetFormProperty: The specified key is invalid: {0}";

        protected override IEnumerable<QRulesParameter> RequiredParameters
        {
            get
            {
                return new QRulesParameterSet
                       {
                           {PARAM_KEY, "Name of the property to retrieve"}
                       };
            }
        }

        protected override ICommandResult Execute()
        {
            var key = Commands.GetParamValue(PARAM_KEY, null);
            var val = GetValue(key);

            // A null from GetValue is returned as an empty string, so the result is never null.
            return new CommandResult { Success = SuccessValue.True, Result = val ?? string.Empty };
        }

        private string GetValue(string key)
        {
            switch (key)
            {
                case "CurrentUri":
                    return CurrentUri;
                case "OpenedUri":
                    // Falls back to CurrentUri when the opened URI is null.
                    return (Commands.OpenedUri ?? CurrentUri);
                case SharePointSiteCollectionUrl:
                case SharePointSiteUrl:
                case SharePointServerRootUrl:
                case SharePointListUrl:
                    // All four SharePoint keys go to GetSharePointUrl, which receives the key
                    // unchanged.
                    return GetSharePointUrl(key);

            }

            // Key matching is exact and case-sensitive; any other key, null included, reaches this
            // line and is quoted in the message.
            throw new RulesLibraryException(ERROR_UNKNOWN_KEY1, new []{key});
        }
    }
}
