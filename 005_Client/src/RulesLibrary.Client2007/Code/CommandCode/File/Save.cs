using System;
using System.Collections.Generic;
using System.Security;
using Microsoft.Office.InfoPath;

#if (COMPILE_CLIENT_CODE || COMPILE_FARM_CODE || COMPILE_BROWSER_CODE)
using System.Windows.Forms;
#endif

namespace Norrevik.Tools.RulesLibrary
{
#if (COMPILE_CLIENT_CODE || COMPILE_FARM_CODE || COMPILE_BROWSER_CODE)
	internal class Save : CommandStarter
#else
	public class Save
#endif
	{
		#region Constants
		private const string PARAM_PRESERVELOCATION = "preservelocation";
		private const string SAVE_ERROR_NOPATH = @"The file is new and the path parameter was not specified.";
		private const string SAVETOPATH_ERROR_SECURITYISSUE =
			@"Failed to save to file {0}.  This command requires the form to be Full Trust.";
		private const string SAVETOPATH_GENERAL_ERROR = @"An error occurred saving the file: {0}";
		#endregion Constants

		#region Browser specific
#if COMPILE_BROWSER_CODE
		protected override IEnumerable<QRulesParameter> OptionalParameters
		{
			get
			{
				return new QRulesParameterSet
				{
					{PARAM_PATH, "Path to save to - for new files only."}
				};
			}
		}
		protected override ICommandResult Execute()
		{
			#region Warning
			System.Windows.Forms.MessageBox.Show("Warning: The Save command is deprecated. Please use SaveToPath.", "Command Deprecated",
			                                     MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
			#endregion

			string path = GetParamValue(PARAM_PATH, null);
			return SaveInternal(path);
		}

		private static ICommandResult SaveInternal(string path)
		{
			try
			{
				if (FormHost.New && string.IsNullOrEmpty(path))
				{
					// This is a new document without a path to save it to
					string message = string.Format(SAVE_ERROR_NOPATH, path);
					throw new RulesLibraryException(message);
				}

				if (FormHost.New)
				{
					FormHost.SaveAs(path);
				}
				else
				{
					FormHost.Save();
				}
				return new CommandResult { Success = SuccessValue.True, Result = path };
			}
			catch (SecurityException)
			{
				string errorMessage = string.Format(SAVETOPATH_ERROR_SECURITYISSUE, path);
				throw new RulesLibraryException(errorMessage);
			}
			catch (Exception e)
			{
				string errorMessage = string.Format(SAVETOPATH_GENERAL_ERROR, e.Message);
				throw new RulesLibraryException(errorMessage);
			}
		}
#endif


		#endregion Browser specific
	}
}
