/*
 * Defines the ShowDialog command. Run checks that /text and /buttons are present while /caption
 * and /icon are optional, then gathers the values into settings with defaults. It then throws,
 * because dialogs are unavailable for browser forms.
 */
namespace Norrevik.Tools.RulesLibrary
{
	internal class ShowDialog : Commands
	{
		private const string Separator = ", ";
		/// <summary>
		/// The button and icon option names are joined with the separator into the usage text.
		/// </summary>
		private static string[] ButtonOptions = {"AbortRetryIgnore", "OK", "OKCancel", "RetryCancel", "YesNo", "YesNoCancel"};

		private static string[] IconOptions = {"Error", "Information", "None", "Question", "Stop", "Warning"};

		private const string Param_Caption = "caption";
		private const string Param_Text = "text";
		private const string Param_Buttons = "buttons";
		private const string Param_Icon = "icon";
		private const string TEXT_AND_BUTTONS = "The /text and /buttons parameters are required.";
		/// <summary>
		/// Static field initializers run in textual order, so this line must stay after
		/// ButtonOptions and IconOptions. Otherwise string.Join would receive null arrays and throw
		/// during type initialization.
		/// </summary>
		private static string Usage = "Usage is:\r\n\r\nShowDialog\r\n\t/text= Text to display in the message box.\r\n\t/buttons= Buttons for the message box - can be any one of the following: " + string.Join(Separator, ButtonOptions) +".\r\n\t[/caption=Text to display in the caption for the message box.]\r\n\t[/icon=Icon to display in the message box - can be any one of the following: " + string.Join(Separator, IconOptions) + ".]";
		private const string INVALID_OPTION = "The option {0} is not valid for the parameter. Valid options are {1}.";
		private const string UNABLE_TO_SHOW_DIALOG = "An error occurred showing the dialog.";

		internal override void Run()
		{
			var param = PrefixParams(new[] {Param_Text, Param_Buttons},
			                         new[] {Param_Caption, Param_Icon});
		    Commands.ValidateParameters(param, Usage);
			var settings = GetSettings();
			throw new RulesLibraryException("ShowDialog is not available for browser forms.");
		}

		/// <summary>
		/// Caption defaults to an empty string and Icon to "None" when omitted; Buttons and Text
		/// get no default because validation requires them.
		/// </summary>
		private ShowDialogSettings GetSettings()
		{
			return new ShowDialogSettings
                   {
                     Buttons = Commands.GetParamValue(Param_Buttons),
                     Caption = Commands.GetParamValue(Param_Caption, string.Empty),
                     Icon = Commands.GetParamValue(Param_Icon, "None"),
                     Text = Commands.GetParamValue(Param_Text)
                };
		}
	}
}
