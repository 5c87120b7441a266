/*
 * Turns the form's auto-update on or off and can force an immediate update of the current view, in
 * the client only. PerformSetAutoUpdate needs at least one of /enabled or /force and checks that
 * the form is open in the client. It then applies the enabled setting first and the forced update
 * second, and wraps any failure in one exception.
 */
using System.Collections.Generic;
using Microsoft.Office.InfoPath;
using Norrevik.Tools.RulesLibrary.Plugins;

namespace Norrevik.Tools.RulesLibrary
{
    internal class SetAutoUpdate : CommandStarter
    {
        private const string Param_Enabled = "enabled";
        private const string Param_Force = "force";

        private const string FORCE_OR_ENABLED = "Either /enabled or /force must be specified.";
        private const string UNABLE_TO_SET_UPDATE = "An error occurred executing the command.";

        protected override IEnumerable<QRulesParameter> OptionalParameters
        {
            get
            {
                return new QRulesParameterSet
                       {
                           {Param_Enabled, "true|false. If true, Auto Update is enabled - if false, disabled. Not required if supplying "+ "a value for /force"},
                           {Param_Force, "true|false. If true, Force Update occurs. Not required if supplying a value for /enabled"}
                       };
            }
        }

        protected override ICommandResult Execute()
        {
            PerformSetAutoUpdate();
            return new CommandResult { Success = SuccessValue.True };
        }

        private static void PerformSetAutoUpdate()
        {
            // A parameter counts as supplied when its text is not empty, so /enabled=false still
            // counts.
            if (string.IsNullOrEmpty(Commands.GetParamValue(Param_Enabled, null))
                && string.IsNullOrEmpty(Commands.GetParamValue(Param_Force, null)))
            {
                throw new RulesLibraryException(FORCE_OR_ENABLED);
            }

            if (Commands.OpenedInClient() == false)
            {
                throw new RulesLibraryException(string.Format(ERROR_CLIENT_ONLY_COMMAND, "SetAutoUpdate"));
            }

            try
            {
                // Both flags default to false, so leaving out /force forces no update.
                var enabled = Commands.GetBoolParamValue(Param_Enabled, false);
                var force = Commands.GetBoolParamValue(Param_Force, false);

                // There are three cases: enabled true turns auto-update on, enabled supplied but
                // not true turns it off, and enabled absent leaves it as it is. For example,
                // /enabled=false /force=true disables auto-update and then force-updates the view.
                if (enabled)
                {
                    Commands.EnableAutoUpdate();
                }
                else if(string.IsNullOrEmpty(Commands.GetParamValue(Param_Enabled, null)) == false)
                {
                    Commands.DisableAutoUpdate();
                }

                if (force)
                {
                    Commands.FormHost.CurrentView.ForceUpdate();
                }
            }
            catch (System.Exception e)
            {
                // Errors from the update calls are wrapped with UNABLE_TO_SET_UPDATE; the two
                // checks before the try throw without this wrapping.
                throw new RulesLibraryException(UNABLE_TO_SET_UPDATE, e);
            }
        }
    }
}
