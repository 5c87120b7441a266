/*
 * Handles the ShowDialog command by validating its parameters against the usage text and reading
 * them into a ShowDialogSettings, after which Run always throws because dialogs are unavailable
 * for browser forms.
 */
namespace Norrevik.Tools.RulesLibrary
{
    internal class ShowDialog : Commands
    {
        private const string Param_Caption = "caption";
        private const string Param_Text = "text";
        private const string Param_Buttons = "buttons";
        private const string Param_Icon = "icon";
        private const string Separator = ", ";

        private const string TEXT_AND_BUTTONS = "The /text and /buttons parameters are required.";
        private const string INVALID_OPTION = "The option {0} is not valid for the parameter. Valid options are {1}.";

        private const string UNABLE_TO_SHOW_DIALOG = "An error occurred showing the dialog.";

        /// <summary>
        /// The allowed button and icon names; in this class they are used only to build the usage
        /// text.
        /// </summary>
        private static string[] ButtonOptions = new[] { "AbortRetryIgnore", "OK", "OKCancel", "RetryCancel", "YesNo", "YesNoCancel" };
        private static string[] IconOptions = new string[] { "Error", "Information", "None", "Question", "Stop", "Warning" };

        /// <summary>
        /// Built when the class is initialised; string.Join inserts Separator between the names, so
        /// the buttons line reads AbortRetryIgnore, OK, OKCancel and so on.
        /// </summary>
        private static string Usage = "Usage is:\r\n\r\nShowDialog\r\n"
                                    + "\t/text= Text to display in the message box.\r\n"
                                    + "\t/buttons= Buttons for the message box - can be any one of the following: " + string.Join(Separator, ButtonOptions) + ".\r\n"
                                    + "\t[/caption=Text to display in the caption for the message box.]\r\n"
                                    + "\t[/icon=Icon to display in the message box - can be any one of the following: " + string.Join(Separator, IconOptions) + ".]";

        internal override void Run()
        {
            // The first array lists the required parameters, text and buttons; caption and icon
            // are optional.
            ValidateParameters(PrefixParams(new[]
            {
                Param_Text,
                Param_Buttons
            }, Param_Caption, Param_Icon), Usage);

            GetSettings();
            
            throw new RulesLibraryException("ShowDialog is not available for browser forms.");
        }

        /// <summary>
        /// Caption defaults to an empty string and Icon to None, while Buttons and Text stay null
        /// when missing; the required-parameter check in Run runs before this.
        /// </summary>
        private ShowDialogSettings GetSettings()
        {
            return new ShowDialogSettings
                       {
                           Buttons = GetParamValue(Param_Buttons, null),
                           Caption = GetParamValue(Param_Caption, string.Empty),
                           Icon = GetParamValue(Param_Icon, "None"),
                           Text = GetParamValue(Param_Text, null)
                       };
        }
    }
}
