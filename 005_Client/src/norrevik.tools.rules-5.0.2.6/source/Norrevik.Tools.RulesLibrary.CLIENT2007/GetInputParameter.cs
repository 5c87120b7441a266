/*
 * Returns the value of one named input parameter the form was opened with. Instead of throwing, it
 * returns a failed result when parameters were never loaded or the key has no value.
 */
using System.Collections.Generic;

namespace Norrevik.Tools.RulesLibrary
{
    /// <summary>
    /// Executes rule /GetInputParameter(key)
    /// </summary>
    class GetInputParameter : CommandStarter
    {
        const string GETINPUTPARAMETER_ERROR_FAILED_TO_GET_KEY = "The requested key {0} was not specified in the input parameters";

        protected override IEnumerable<QRulesParameter> RequiredParameters
        {
            get
            {
                return new QRulesParameterSet
                       {
                           {PARAM_KEY, "Name of Parameter for Desired Value"}
                       };
            }
        }

        protected override ICommandResult Execute()
        {
            var key = Commands.GetParamValue(PARAM_KEY, null);

            if (!Commands.InputParametersLoaded)
                return CommandResult.Failed.WithError(ERROR_INPUT_PARAMETERS_NOT_LOADED);

            var value = Commands.GetInputParameter(key);

            // A null lookup is the only not-found signal, so an empty-string value still counts as
            // success.
            return (value != null)
                       ? CommandResult.Succeeded.WithResult(value)
                       : CommandResult.Failed.WithError(string.Format(GETINPUTPARAMETER_ERROR_FAILED_TO_GET_KEY, key));
        }
    }
}
