/*
 * Fails every call with the error from MakeClientOnlyError.
 */
namespace Norrevik.Tools.RulesLibrary
{
	class SaveToPath : CommandStarter
	{
		protected override ICommandResult Execute()
		{
			throw MakeClientOnlyError();
		}

	}
}
