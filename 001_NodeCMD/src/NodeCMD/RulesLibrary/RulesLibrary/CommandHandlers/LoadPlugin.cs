/*
 * Declares the required filename and type parameters, but Execute always throws the error built by
 * MakeNonSandboxOnlyError instead of loading anything. The parameter names come from the
 * PARAM_FILENAME and PARAM_TYPE constants.
 */
using System.Collections.Generic;

namespace Norrevik.Tools.RulesLibrary
{
    internal class LoadPlugin : CommandStarter
    {
        protected override IEnumerable<QRulesParameter> RequiredParameters
        {
            get
            {
                return new QRulesParameterSet
                    {
                        {
                            PARAM_FILENAME,
                            "The name of the file from which the assembly should be loaded."
                        },
                        {
                            PARAM_TYPE,
                            "The name of the type that implements the qRulesPlugin interface."
                        }
                    };
            }
        }
        protected override ICommandResult Execute()
        {
            throw MakeNonSandboxOnlyError();
        }
    }
}
