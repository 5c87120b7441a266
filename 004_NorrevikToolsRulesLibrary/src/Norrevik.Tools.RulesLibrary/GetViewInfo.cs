/*
 * Returns the name or the caption of the view currently shown, or a failed result with a message
 * when no current view is available.
 */
using System.Collections.Generic;
using Microsoft.Office.InfoPath;
using System.Xml.XPath;

namespace Norrevik.Tools.RulesLibrary
{
    // ReSharper disable once UnusedMember.Global
    class GetViewInfo : CommandStarter
    {
        protected override IEnumerable<QRulesParameter> OptionalParameters
        {
            get
            {
                return new QRulesParameterSet
                {
                    { "property", "The view property to retrieve. Allowed values are name, caption. Default is name." }
                };
            }
        }

        protected override ICommandResult Execute()
        {
            // The property defaults to PARAM_NAME. GetViewProperty lowercases it before matching,
            // so Caption and caption both select the caption.
            var property = GetParamValue("property", PARAM_NAME);

            var currentView = GetCurrentView();
            if (currentView == null)
            {
                return CommandResult.Failed.WithError("Current view information is not available.");
            }

            var viewProperty = GetViewProperty(currentView.ViewInfo, property);
            return CommandResult.Succeeded.WithResult(viewProperty);
        }

        private string GetViewProperty(ViewInfo viewInfo, string property)
        {
            switch (property.ToLowerInvariant())
            {
                case PARAM_NAME: return viewInfo.Name;
                case "caption": return viewInfo.Caption;
            }
            // Any other property name throws, with the name filled into the message.
            throw new RulesLibraryException("Invalid property name: {0}", property);
        }
    }
}
