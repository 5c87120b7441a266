/*
 * Returns the keys of the loaded input parameters joined by commas without spaces, or a failed
 * result if they have not been loaded. An empty parameter set gives an empty string.
 */
using System;
using System.Linq;

namespace Norrevik.Tools.RulesLibrary
{
    // ReSharper disable once UnusedMember.Global
    class ListInputParameters : CommandStarter
    {
        protected override ICommandResult Execute()
        {
            if (!Commands.InputParametersLoaded)
            {
                return CommandResult.Failed.WithError(ERROR_INPUT_PARAMETERS_NOT_LOADED);
            }

            var parameters = Commands.GetInputParameters();
            var keysString = String.Join(",", parameters.Select((kv) => kv.Key).ToArray());
            return CommandResult.Succeeded.WithResult(keysString);
        }
    }
}
