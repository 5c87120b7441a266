/*
 * Returns the names of the form's input parameters as one comma-separated string, or a failed
 * result if the input parameters have not been loaded.
 */
using System.Linq;
using Norrevik.Tools.RulesLibrary.Plugins;

namespace Norrevik.Tools.RulesLibrary
{
    internal class ListInputParameters : CommandStarter
    {
        protected override ICommandResult Execute()
        {
            if (Commands.InputParametersLoaded == false)
            {
                return CommandResult.Failed.WithError(ERROR_INPUT_PARAMETERS_NOT_LOADED);
            }

            var names = Commands.GetInputParameters().Select(kv => kv.Key).ToArray();
            // With no input parameters the result is an empty string.
            var result = string.Join(",", names);
            return CommandResult.Succeeded.WithResult(result);
        }
    }
}
