/*
 * Each constructor also marks the shared Commands state as failed and stores an error text, so
 * merely creating the exception changes that state. The formatting overloads apply string.Format
 * with the given arguments. The overloads taking an inner exception append its ToString to the
 * stored error after a space, while the message passed to the base omits it.
 */
using System;

namespace Norrevik.Tools.RulesLibrary
{
    public class RulesLibraryException : Exception
    {
        public RulesLibraryException(string message)
            : base(message)
        {
            Commands.SetSuccess(SuccessValue.False);
            Commands.SetError(message);
        }

        public RulesLibraryException(string message, params string[] formatArguments)
            : base(string.Format(message, formatArguments))
        {
            Commands.SetSuccess(SuccessValue.False);
            Commands.SetError(string.Format(message, formatArguments));
        }

        public RulesLibraryException(string message, Exception innerException)
            : base(message, innerException)
        {
            Commands.SetSuccess(SuccessValue.False);
            Commands.SetError(message + " " + innerException.ToString());
        }

        public RulesLibraryException(string message, Exception innerException, params string[] formatArguments)
            : base(string.Format(message, formatArguments), innerException)
        {
            Commands.SetSuccess(SuccessValue.False);
            Commands.SetError(string.Format(message, formatArguments) + " " + innerException.ToString());
        }
    }
}
