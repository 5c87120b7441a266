/*
 * Sets the form's default view only while the form is still loading. After the loading-finished
 * flag is set it fails. Otherwise it resolves the required "view" parameter to a view and stores
 * that view's name in the form state.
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
            get { return new QRulesParameterSet {{"view", "View name"}}; }
        }

        protected override ICommandResult Execute()
        {
            // This check runs before any lookup, so a late call fails with this message even when
            // the view name is valid.
            if (LoadingEventFinished)
                return CommandResult.Failed.WithError(SETDEFAULTVIEW_UNAVAILABLE);

            string newView = Commands.GetParamValue("view", null);
            if (null == Commands.FormHost.ViewInfos)
                return CommandResult.Failed.WithError("View information is not available.");

            ViewInfo view = Commands.FindView(Commands.FormHost, newView);
            if (null == view)
                return CommandResult.Failed.WithError(SETDEFAULTVIEW_INVALID_VIEW);

            Commands.FormHost.FormState[QRULES_DEFAULT_VIEW_KEY] = view.Name;

            return CommandResult.Succeeded;
        }
    }
}
