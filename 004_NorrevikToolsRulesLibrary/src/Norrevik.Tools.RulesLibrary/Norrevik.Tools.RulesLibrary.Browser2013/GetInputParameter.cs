/*
 * Returns the value of one named input parameter as the command result. The required key parameter
 * is read first. The command fails if the input parameters have not been loaded, and also when the
 * lookup returns null, in which case the error names the key.
 */
namespace Norrevik.Tools.RulesLibrary
{
    using System.Collections.Generic;


    /// <summary>
    /// Sharepoint version of GetInputParameter, which uses the optimistic and direct hooks provided by the FillerAbstraction
    /// </summary>
    internal class GetInputParameter : CommandStarter
    {
        protected override IEnumerable<QRulesParameter> RequiredParameters
        {
            get { return new QRulesParameterSet { { PARAM_KEY, "Name of Parameter for Desired Value" } }; }
        }

        protected override ICommandResult Execute()
        {
            var key = GetParamValue(PARAM_KEY, null);
            // This check runs before the lookup, so a form without loaded input parameters reports
            // the not-loaded error rather than a missing-key error.
            if (!InputParametersLoaded)
            {
                return CommandResult.Failed.WithError(ERROR_INPUT_PARAMETERS_NOT_LOADED);
            }

            var value = GetInputParameter(key);
            
            // Only null counts as missing; an empty string value is still returned as a success.
            return value == null 
                    ? CommandResult.Failed.WithError(string.Format(GETINPUTPARAMETER_ERROR_FAILED_TO_GET_KEY, key))
                    : CommandResult.Succeeded.WithResult(value);

        }

        private const string GETINPUTPARAMETER_ERROR_FAILED_TO_GET_KEY = "The requested key {0} was not specified in the input parameters";
    }
}
