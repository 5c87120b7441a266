/*
 * Execute always throws the error built by MakeClientOnlyError, so this command never returns a
 * result.
 */
namespace Norrevik.Tools.RulesLibrary
{
    // ReSharper disable once UnusedMember.Global
    class ExportView : CommandStarter
    {
        protected override ICommandResult Execute()
        {
            throw this.MakeClientOnlyError();
        }
    }
}
