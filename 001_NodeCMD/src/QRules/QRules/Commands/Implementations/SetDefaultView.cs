/*
 * Records the chosen view as the form's default by storing its name in form state under
 * QRULES_DEFAULT_VIEW_KEY. It works only while the form is loading and fails once loading has
 * finished.
 */
namespace Norrevik.Tools.RulesLibrary
{
    using System.Collections.Generic;

    /// <summary>
    /// Defines the SetDefaultView type.
    /// </summary>
    internal class SetDefaultView : CommandStarter
    {
        /// <summary>
        /// The setdefaultview_ invalid_ view.
        /// </summary>
        private const string SETDEFAULTVIEW_INVALID_VIEW = "View could not be found in form.";

        /// <summary>
        /// The setdefaultview_ unavailable.
        /// </summary>
        public const string SETDEFAULTVIEW_UNAVAILABLE =
            "Unable to set default view at this time. The default view can only be set during load or on the finishedLoading event.";

        /// <summary>
        /// Gets RequiredParameters.
        /// </summary>
        protected override IEnumerable<QRulesParameter> RequiredParameters
        {
            get
            {
                // The single required parameter is "view", which holds the view's friendly name.
                return new QRulesParameterSet { { "view", "View name" } };
            }
        }

        /// <summary>
        /// The execute.
        /// </summary>
        /// <returns>
        /// The <see cref="ICommandResult"/>.
        /// </returns>
        protected override ICommandResult Execute()
        {
            // Once loading has finished, the command fails before reading parameters or touching
            // form state.
            if (LoadingEventFinished)
            {
                return CommandResult.Failed.WithError(SETDEFAULTVIEW_UNAVAILABLE);
            }

            var viewFriendlyName = Commands.GetParamValue("view", null);
            // Without view information there is nothing to search, so the command fails rather
            // than calling FindView.
            if (FormHost.ViewInfos == null)
            {
                return CommandResult.Failed.WithError("View information is not available.");
            }

            // A null result means no view in FormHost matched the given friendly name.
            var thisView = Commands.FindView(FormHost, viewFriendlyName);

            if (thisView == null)
            {
                return CommandResult.Failed.WithError(SETDEFAULTVIEW_INVALID_VIEW);
            }

            // The stored value is the view's Name as returned by FindView, not the friendly name
            // passed in.
            FormHost.FormState[QRULES_DEFAULT_VIEW_KEY] = thisView.Name;

            return CommandResult.Succeeded;
        }
    }
}
