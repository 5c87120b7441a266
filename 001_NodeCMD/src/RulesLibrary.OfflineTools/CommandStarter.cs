using System.Collections.Generic;
using System.Linq;

namespace Norrevik.Tools.RulesLibrary
{
    public abstract class CommandStarter : Command
    {
        /// <summary>
        /// Parameter values are passed via the Commands class, and methods are also included
        /// in that Commands class to complete various tasks, such as pulling data out of the
        /// form host, setting the Rules Library a result, setting the Rules Library success, etc.
        /// Only these three tasks are required of a successful Execute method, though there is
        /// no requirement to use the Commands class itself.
        /// </summary>
        protected abstract ICommandResult Execute();
        

        protected virtual IEnumerable<QRulesParameter> RequiredParameters
        {
            get { return new QRulesParameter[0]; }
        }

        protected virtual IEnumerable<QRulesParameter> OptionalParameters
        {
            get { return new QRulesParameter[0]; }
        }

        protected virtual string CommandName
        {
            get { return GetType().Name; }
        }


        internal sealed override void Run()
        {
            Commands.ValidateParameters(Commands.PrefixParams(RequiredParameters.Select(p => p.Name), OptionalParameters.Select(p => p.Name)),
                                        UsageText);

            ICommandResult result = Execute();
            Commands.SetResult(result.Result ?? string.Empty);
            Commands.SetSuccess(result.Success);
            if (result.Error != null)
                Commands.SetError(result.Error);
        }

        protected virtual string UsageText
        {
            get
            {
                var formattedRequired = FormatParameters(RequiredParameters, "/{0}={1}");
                var formattedOptional = FormatParameters(OptionalParameters, "[{0}={1}]");
                var everything = formattedRequired.Concat(formattedOptional).ToArray();

                return string.Format("Usage is:{0}{0}{2}{1}{3}", NEWLINE, NEWLINEWTAB,
                    CommandName, string.Join(NEWLINEWTAB, everything));
            }
        }

        protected IEnumerable<string> FormatParameters(IEnumerable<QRulesParameter> parameters, string formatString)
        {
            return parameters.Select(p => string.Format(formatString, p.Name, p.Description ?? p.Name));
        }

        protected System.Exception MakeClientOnlyError()
        {
            return new RulesLibraryException(CommandName + " is not available for browser forms.");
        }

        protected System.Exception MakeNonSandboxOnlyError()
        {
            return new RulesLibraryException(CommandName + " is not available for sandbox-deployed forms.");
        }
    }
}
