using System;
#if (COMPILE_BROWSER_CODE || COMPILE_CLIENT_CODE || COMPILE_FARM_CODE)
using Form = System.Windows.Forms.Control;
#endif
namespace Norrevik.Tools.RulesLibrary
{
#if (COMPILE_CLIENT_CODE || COMPILE_FARM_CODE || COMPILE_BROWSER_CODE)
	internal class GetTimeZone : CommandStarter
#else
	public class GetTimeZone
#endif
	{
		#region Constants

		private const string ERROR = "An error occurred trying to get the time zone.";

		#endregion

		#region Browser specific
#if COMPILE_BROWSER_CODE
		protected override ICommandResult Execute()
		{
			return TryFunction(() => new CommandResult { Result = TimeZoneInfo.Local.Id, Success = SuccessValue.True }, ERROR);
		}
#endif
		#endregion
	}
}
