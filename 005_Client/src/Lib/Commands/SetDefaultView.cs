/*
 * Records a view name in FormState under the default-view key so it can act as the form's default
 * view. The command works only before the loading event has finished. It needs a "view" parameter
 * and fails when view information is unavailable or no view matches the name.
 */
using System.Collections.Generic;
using Microsoft.Office.InfoPath;

namespace Norrevik.Tools.RulesLibrary
{
    internal class SetDefaultView : CommandStarter
    {
        private const string SETDEFAULTVIEW_INVALID_VIEW = "View could not be found in form.";
        public const string SETDEFAULTVIEW_UNAVAILABLE = "Unable to set default view at this time. The default view can only be set during load or on the finishedLoading event.";

        protected override IEnumerable<QRulesParameter> RequiredParameters
        {
            get
            {
                return new QRulesParameterSet()
                       {
                           {"view", "View name"}, 
                       };
            }
        }

        public SetDefaultView()
        {
        }

        protected override ICommandResult Execute()
        {
            // This check runs before any parameter is read, so after loading the command fails
            // whatever view is given.
            if (LoadingEventFinished)
            {
                return CommandResult.Failed.WithError(SETDEFAULTVIEW_UNAVAILABLE);
            }

            // The null default means a missing parameter reaches FindView as null.
            var viewName = Commands.GetParamValue("view", null);
            if (Commands.FormHost.ViewInfos == null)
            {
                return CommandResult.Failed.WithError("View information is not available.");
            }

            ViewInfo view = Commands.FindView(Commands.FormHost, viewName);
            if (view == null)
            {
                return CommandResult.Failed.WithError(SETDEFAULTVIEW_INVALID_VIEW);
            }

            // The stored value is the Name of the ViewInfo that FindView returned, not the raw
            // parameter text.
            Commands.FormHost.FormState[QRULES_DEFAULT_VIEW_KEY] = view.Name;

            return CommandResult.Succeeded;
        }
    }
}
