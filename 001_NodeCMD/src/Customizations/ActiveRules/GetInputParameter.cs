/*
 * Looks up one input parameter by the key passed to the command and returns its value as the
 * result. It fails if input parameters were not loaded or if the lookup returns null.
 */
using System.Collections.Generic;
using Norrevik.Tools.RulesLibrary.SharedCode;

namespace Norrevik.Tools.RulesLibrary
{
	internal class GetInputParameter : CommandStarter
	{
		private const string GETINPUTPARAMETER_ERROR_FAILED_TO_GET_KEY = "The requested key {0} was not specified in the input parameters";

		protected override IEnumerable<QRulesParameter> RequiredParameters
		{
			get { return new QRulesParameterSet{ { PARAM_KEY, "Name of Parameter for Desired Value" } }; }
		}

		protected override ICommandResult Execute()
		{
			string key = Commands.GetParamValue(PARAM_KEY);
			if (!Commands.InputParametersLoaded)
			{
				return CommandResult.Failed.WithError(ERROR_INPUT_PARAMETERS_NOT_LOADED);
			}

			string result = Commands.GetInputParameter(key);
			// Only null counts as missing, so an empty value still succeeds.
			return result == null ? CommandResult.Failed.WithError(string.Format(GETINPUTPARAMETER_ERROR_FAILED_TO_GET_KEY, key)) : CommandResult.Succeeded.WithResult(result);
		}
	}
}
