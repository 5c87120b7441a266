using System;
using System.Linq;
using System.Web.Script.Serialization;

namespace Norrevik.Tools.RulesLibrary
{
    /// <summary>
    /// Stores the result of an InfoPath command.
    /// </summary>
    public class CommandResult : ICommandResult
    {
        /// <summary>
        /// Creates a new instance of the <see cref="CommandResult"/>.
        /// </summary>
        public CommandResult()
        {
            this.Result = "";
        }
        
        /// <summary>
        /// The value stored in the InfoPath 'Result' field after a command.
        /// </summary>
        public string Result { get; set; }
        /// <summary>
        /// The value stored in the InfoPath 'Success' field after a command.
        /// </summary>
        public SuccessValue Success { get; set; }
        /// <summary>
        /// The value stored in the InfoPath 'Error' field after a command.
        /// </summary>
        public string Error { get; set; }

        /// <summary>
        /// An immutable command result that indicates a command has failed.
        /// </summary>
        public static readonly CommandResultImmutable Failed = CommandResultImmutable.Failed;
        /// <summary>
        /// An immutable command result that indicates a command has successfully executed.
        /// </summary>
        public static readonly CommandResultImmutable Succeeded = CommandResultImmutable.Succeeded;
    }

    /// <summary>
    /// Stores the result of an InfoPath command.
    /// </summary>
    public class CommandResultImmutable : ICommandResult
    {
        private CommandResultImmutable(string result, SuccessValue success, string error)
        {
            this.Result = result;
            this.Success = success;
            this.Error = error;
        }
        
        /// <summary>
        /// The value stored in the InfoPath 'Result' field after a command.
        /// </summary>
        public string Result { get; private set; }
        /// <summary>
        /// The value stored in the InfoPath 'Success' field after a command.
        /// </summary>
        public SuccessValue Success { get; private set; }
        /// <summary>
        /// The value stored in the InfoPath 'Error' field after a command.
        /// </summary>
        public string Error { get; private set; }

        /// <summary>
        /// An immutable command result that indicates a command has successfully executed.
        /// </summary>
        internal static readonly CommandResultImmutable Succeeded = new CommandResultImmutable("", SuccessValue.True, "");
        /// <summary>
        /// An immutable command result that indicates a command has failed.
        /// </summary>
        internal static readonly CommandResultImmutable Failed = new CommandResultImmutable("", SuccessValue.False, "");

        /// <summary>
        /// Creates a new result with the error populated.
        /// </summary>
        /// <param name="error">The error message to use.</param>
        /// <returns>A new result with the error populated.</returns>
        public CommandResultImmutable WithError(string error)
        {
            return new CommandResultImmutable(this.Result, this.Success, error);
        }

        /// <summary>
        /// Creates a new result with the error populated and the result from an Exception.
        /// </summary>
        /// <param name="e">The exception to use as the error.</param>
        /// <returns>A new result with the error populated.</returns>
        internal CommandResultImmutable WithException(RulesLibraryException e)
        {
            return this.WithError(Commands.GetExceptionMessageText(e));
        }

        /// <summary>
        /// Creates a new result with the result populated.
        /// </summary>
        /// <param name="result">The result to use.</param>
        /// <returns>A new result with the result populated.</returns>
        public CommandResultImmutable WithResult(string result)
        {
            return new CommandResultImmutable(result, this.Success, this.Error);
        }
    }
}
