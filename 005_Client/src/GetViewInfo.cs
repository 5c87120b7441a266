/*
 * Returns the name or the caption of the form's current view, and fails the command instead of
 * throwing when no current view is available.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.InfoPath;
using Norrevik.Tools.RulesLibrary.Plugins;

namespace Norrevik.Tools.RulesLibrary
{
    internal class GetViewInfo : CommandStarter
    {
        protected override IEnumerable<QRulesParameter> OptionalParameters
        {
            get
            {
                return new QRulesParameterSet
                    {
                        {"property", "The view property to retrieve. Allowed values are name, caption. Default is name."}
                    };
            }
        }

        protected override ICommandResult Execute()
        {
            // The property defaults to PARAM_NAME when the "property" parameter is absent.
            var property = Commands.GetParamValue("property", PARAM_NAME);
            var viewInfo = Commands.GetCurrentView();
            if (viewInfo == null)
            {
                // When Commands.GetCurrentView yields null, the command returns a failed result
                // with this message rather than throwing.
                return CommandResult.Failed.WithError("Current view information is not available.");
            }

            var result = GetViewProperty(viewInfo.ViewInfo, property);
            return CommandResult.Succeeded.WithResult(result);
        }

        private string GetViewProperty(ViewInfo viewInfo, string property)
        {
            // The requested property is lower-cased before matching, so "Caption" selects the
            // caption; an unknown name throws with its original spelling in the message.
            switch (property.ToLowerInvariant())
            {
                case PARAM_NAME:
                    return viewInfo.Name;
                case "caption":
                    return viewInfo.Caption;
            }

            throw new RulesLibraryException("Invalid property name: {0}", new[]{ property});
        }
    }
}
