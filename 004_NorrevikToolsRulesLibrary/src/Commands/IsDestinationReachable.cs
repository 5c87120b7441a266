/*
 * Implements the IsDestReachable command as a CommandStarter subclass that declares one required
 * URL parameter. Execute first checks that the form is open in the client, then parses the
 * parameter as a Uri and passes it to Commands.VerifyUrlIsAccessible. A malformed URL becomes a
 * RulesLibraryException carrying NOT_A_URL, and library exceptions pass through unchanged.
 */
using System;
using System.Collections.Generic;

namespace Norrevik.Tools.RulesLibrary
{
    class IsDestinationReachable : CommandStarter
    {
        const string NOT_A_URL =
            "/url must be a valid URL.";


        protected override string CommandName
        {
            get { return "IsDestReachable"; }
        }

        protected override IEnumerable<QRulesParameter> RequiredParameters
        {
            get
            {
                return new QRulesParameterSet()
                {
                    { PARAM_URL, "URL to try to reach" }
                };
            }
        }

        protected override ICommandResult Execute()
        {
            return PerformIsDestReachable();
        }

        private static CommandResult PerformIsDestReachable()
        {
            // The client check comes before any parsing, so in the browser no URL is read at all.
            if (!Commands.OpenedInClient())
            {
                throw new RulesLibraryException("IsDestReachable is not available in the browser.");
            }

            try
            {
                Uri nuri = new Uri(Commands.GetParamValue(PARAM_URL, null));
                Commands.VerifyUrlIsAccessible(nuri.ToString());
            }
            catch (UriFormatException)
            {
                throw new RulesLibraryException(NOT_A_URL);
            }
            catch (RulesLibraryException)
            {
                throw;
            }
            
            // Success is reported only when VerifyUrlIsAccessible returned without throwing.
            return new CommandResult() { Success = SuccessValue.True, Result = SUCCESS_TRUE };

        }

    }
}
