/*
 * Shows a Windows Forms message box built from the text, buttons, caption and icon parameters, and
 * returns the name of the button the user clicked. Run checks the parameter names, and GetSettings
 * reads the values with their defaults. PerformShowDialog then validates the values against the
 * allowed option lists and maps them to MessageBoxButtons and MessageBoxIcon. Validation errors
 * are thrown with their own messages, while any failure from showing the box or storing the result
 * is wrapped with a generic message.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace Norrevik.Tools.RulesLibrary
{
    internal class ShowDialog : Commands
    {
        /// <summary>
        /// The exact, case-sensitive values accepted for /buttons; the same list appears in Usage.
        /// </summary>
        private static string[] ButtonOptions = new string[] { "AbortRetryIgnore", "OK", "OKCancel", "RetryCancel", "YesNo", "YesNoCancel" };
        /// <summary>
        /// Accepted /icon values; "None" at index 2 is the default that GetSettings uses.
        /// </summary>
        private static string[] IconOptions = new string[] { "Error", "Information", "None", "Question", "Stop", "Warning" };

        private const string Separator = ", ";

        internal override void Run()
        {
            // text and buttons are passed as mandatory names, while caption and icon are optional.
            string[] mandatoryParams = new string[] { Param_Text, Param_Buttons };
            string[] prefixedParams = PrefixParams(mandatoryParams, Param_Caption, Param_Icon);
            ValidateParameters(prefixedParams, Usage);

            ShowDialogSettings settings = GetSettings();

            PerformShowDialog(settings);
        }

        private static void PerformShowDialog(ShowDialogSettings settings)
        {
            // Runs outside the try, so its errors keep their own messages.
            ValidateShowDialogSettings(settings);

            try
            {
                MessageBoxButtons buttons = GetButtonsFromSettings(settings.Buttons);
                MessageBoxIcon icon = GetIconFromSettings(settings.Icon);

                // Blocks until the user closes the box. DialogResult.ToString gives the clicked
                // button's name, such as Yes or Cancel, which becomes the command result.
                DialogResult st = MessageBox.Show(settings.Text, settings.Caption, buttons, icon);

                SetResult(st.ToString());
                SetSuccess(SuccessValue.True);
            }
            catch (Exception ex)
            {
                throw new RulesLibraryException(UNABLE_TO_SHOW_DIALOG, ex);
            }
        }

        private static MessageBoxIcon GetIconFromSettings(string icon)
        {
            switch (icon)
            {
                // Error and Stop both map to Hand; Information maps to Asterisk and Warning to
                // Exclamation.
                case "Error": return MessageBoxIcon.Hand;
                case "Information": return MessageBoxIcon.Asterisk;
                case "Question": return MessageBoxIcon.Question;
                case "Stop": return MessageBoxIcon.Hand;
                case "Warning": return MessageBoxIcon.Exclamation;
                // Reached by None, which validation has already allowed.
                default: return MessageBoxIcon.None;
            }
        }

        private static MessageBoxButtons GetButtonsFromSettings(string buttons)
        {
            switch (buttons)
            {
                case "AbortRetryIgnore": return MessageBoxButtons.AbortRetryIgnore;
                case "OKCancel": return MessageBoxButtons.OKCancel;
                case "RetryCancel": return MessageBoxButtons.RetryCancel;
                case "YesNo": return MessageBoxButtons.YesNo;
                case "YesNoCancel": return MessageBoxButtons.YesNoCancel;
                // Reached by OK, the only allowed value without its own case.
                default: return MessageBoxButtons.OK;
            }
        }

        private static void ValidateShowDialogSettings(ShowDialogSettings settings)
        {
            // Empty strings count as missing, not only absent parameters.
            if (string.IsNullOrEmpty(settings.Text) || string.IsNullOrEmpty(settings.Buttons))
            {
                throw new RulesLibraryException(TEXT_AND_BUTTONS);
            }

            // Enumerable.Contains uses default string equality, so values such as ok or yesno are
            // rejected.
            if (!ButtonOptions.Contains(settings.Buttons))
            {
                throw new RulesLibraryException(string.Format(INVALID_OPTION, settings.Buttons, string.Join(Separator, ButtonOptions)));
            }

            // When the icon is absent, GetSettings has already defaulted it to None, which passes
            // this check.
            if (!IconOptions.Contains(settings.Icon))
            {
                throw new RulesLibraryException(string.Format(INVALID_OPTION, settings.Icon, string.Join(Separator, IconOptions)));
            }
        }

        private ShowDialogSettings GetSettings()
        {
            // Buttons and Text default to null so that validation can report them as missing;
            // Caption defaults to empty text and Icon to None.
            return new ShowDialogSettings()
            {
                Buttons = GetParamValue(Param_Buttons, null),
                Caption = GetParamValue(Param_Caption, string.Empty),
                Icon = GetParamValue(Param_Icon, IconOptions[2]),
                Text = GetParamValue(Param_Text, null)
            };
        }

        private const string Param_Caption = "caption";
        private const string Param_Text = "text";
        private const string Param_Buttons = "buttons";
        private const string Param_Icon = "icon";

        /// <summary>
        /// Static field initializers run in textual order, so ButtonOptions and IconOptions,
        /// declared above, are already filled when this string is built; if they were moved below
        /// it, string.Join would receive null.
        /// </summary>
        static string Usage = @"Usage is:

ShowDialog
	/text= Text to display in the message box.
	/buttons= Buttons for the message box - can be any one of the following: " + string.Join(", ", ButtonOptions) + @".
	[/caption=Text to display in the caption for the message box.]
	[/icon=Icon to display in the message box - can be any one of the following: " + string.Join(", ", IconOptions) + @".]";

        private const string TEXT_AND_BUTTONS = "The /text and /buttons parameters are required.";
        private const string INVALID_OPTION = "The option {0} is not valid for the parameter. Valid options are {1}.";
        private const string UNABLE_TO_SHOW_DIALOG = "An error occurred showing the dialog.";
    }
}
