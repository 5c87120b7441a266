/*
 * Declares /enabled and /force options for turning automatic update on or off and for forcing an
 * update. Execute always throws, so running the command fails every time.
 */
using System;
using System.Collections.Generic;

namespace Norrevik.Tools.RulesLibrary {
    // ReSharper disable once UnusedMember.Global
    class SetAutoUpdate : CommandStarter {
        private const string Param_Enabled = "enabled";
        private const string Param_Force = "force";
        private const string FORCE_OR_ENABLED = "Either /enabled or /force must be specified.";
        private const string UNABLE_TO_SET_UPDATE = "An error occurred executing the command.";

        protected override System.Collections.Generic.IEnumerable<QRulesParameter> OptionalParameters {
            get {
                return new QRulesParameterSet {
                    { Param_Enabled, "true|false. If true, Auto Update is enabled - if false, disabled. Not required if supplying a value for /force" },
                    { Param_Force, "true|false. If true, Force Update occurs. Not required if supplying a value for /enabled" }
                };
            }
        }

        protected override ICommandResult Execute() {
            throw new RulesLibraryException("SetAutoUpdate is not available for browser forms.");
        }

        /// <summary>
        /// Requires at least one of /enabled or /force, then requires OpenedInClient; both checks
        /// sit outside the try, so their messages surface without wrapping. /enabled=true enables
        /// auto update, /enabled given but false disables it, and an absent /enabled leaves it as
        /// it is. /force=true then forces an update on the current view. Failures inside the try
        /// become UNABLE_TO_SET_UPDATE with the original as inner exception.
        /// </summary>
        private static void PerformSetAutoUpdate() {
            if (String.IsNullOrEmpty(Commands.GetParamValue(Param_Enabled, null)) &&
                String.IsNullOrEmpty(Commands.GetParamValue(Param_Force, null))) {
                throw new RulesLibraryException(FORCE_OR_ENABLED);
            }
            if (!Commands.OpenedInClient()) {
                throw new RulesLibraryException(String.Format(ERROR_CLIENT_ONLY_COMMAND, "SetAutoUpdate"));
            }
            try {
                var enabled = Commands.GetBoolParamValue(Param_Enabled, false);
                var updateForced = Commands.GetBoolParamValue(Param_Force, false);
                if (enabled) {
                    Commands.EnableAutoUpdate();
                }
                else if (!String.IsNullOrEmpty(Commands.GetParamValue(Param_Enabled, null))) {
                    Commands.DisableAutoUpdate();
                }

                if (updateForced) {
                    Commands.FormHost.CurrentView.ForceUpdate();
                }
            }
            catch (Exception e) {
                throw new RulesLibraryException(UNABLE_TO_SET_UPDATE, e);
            }
        }
    }
}
