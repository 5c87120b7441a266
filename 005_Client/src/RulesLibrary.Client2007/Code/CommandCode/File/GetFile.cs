using System;
using System.Collections.Generic;
using System.IO;

#if (COMPILE_CLIENT_CODE || COMPILE_FARM_CODE || COMPILE_BROWSER_CODE)
using Form = System.Windows.Forms.Control;
#endif

namespace Norrevik.Tools.RulesLibrary
{
#if (COMPILE_CLIENT_CODE || COMPILE_FARM_CODE || COMPILE_BROWSER_CODE)
	internal class GetFile : CommandStarter
#else
	public class GetFile
#endif
	{
		#region Browser specific
#if COMPILE_BROWSER_CODE

		protected override IEnumerable<QRulesParameter> RequiredParameters
		{
			get
			{
				return new QRulesParameterSet
					{
						{PARAM_PATH, "Location of the file to retrieve."}
					};
			}
		}
		protected override ICommandResult Execute()
		{
			string path = GetParamValue(PARAM_PATH, null);
			string attachmentString = GetLocalFile(path);
			return new CommandResult { Success = SuccessValue.True, Result = attachmentString };
		}

		private string GetLocalFile(string path)
		{
			byte[] fileBytes = File.ReadAllBytes(path);
			return Convert.ToBase64String(fileBytes);
		}
#endif
		#endregion Browser specific
	}
}
