/*
 * Execute always throws the error from MakeClientOnlyError, so this command never saves anything.
 */
using System.Xml.XPath;

namespace Norrevik.Tools.RulesLibrary {
    // ReSharper disable once UnusedMember.Global
    class Save : CommandStarter {
        protected override ICommandResult Execute() {
            throw MakeClientOnlyError();
        }

    }
}
