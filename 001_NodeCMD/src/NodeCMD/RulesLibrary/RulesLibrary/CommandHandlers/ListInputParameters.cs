/*
 * Returns the keys of the loaded input parameters as one comma-separated string with no spaces,
 * for example a,b,c, or a failed result when they are not loaded.
 */
using System.Linq;

namespace Norrevik.Tools.RulesLibrary
{
    internal class ListInputParameters : CommandStarter
    {
        protected override ICommandResult Execute()
        {
            if (!Commands.InputParametersLoaded)
            {
                return CommandResult.Failed.WithError(ERROR_INPUT_PARAMETERS_NOT_LOADED);
            }

            var keys = Commands.GetInputParameters();

            var allKeys = string.Join(",", keys.Select(kv => kv.Key).ToArray());

            return CommandResult.Succeeded.WithResult(allKeys);
        }
    }
}
