/*
 * A command handler whose Execute always throws the error built by MakeClientOnlyError.
 */
using Microsoft.Office.InfoPath;

namespace Norrevik.Tools.RulesLibrary
{
    internal class GetFile : CommandStarter
    {
        protected override ICommandResult Execute()
        {
            throw MakeClientOnlyError();
        }
    }
}
