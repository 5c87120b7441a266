using Microsoft.Win32;

namespace Norrevik.Tools.RulesLibrary {
    // ReSharper disable once UseNameofExpression
    // ReSharper disable once UnusedMember.Global
    class GetFile : CommandStarter {
        protected override ICommandResult Execute() {
            throw MakeClientOnlyError();
        }
    }
}
