/*
 * Starts the Windows Forms app by setting visual styles, then comparing the current time with the
 * expiration date from the rules library's settings. If that date has passed, it shows a notice
 * and stops before any form opens. Otherwise it opens MainForm with the first command-line
 * argument as its path.
 */
using System;
using System.Windows.Forms;

namespace MireNix
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] arguments)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            //get the InjectorExpiration setting
            MireNix.Properties.Settings settings = new Properties.Settings();
            var isParsed = DateTime.TryParse(settings.InjectorExpiration, out var expirationDate); 

            //use qRules expiration date
            var qRulesSettings = new Norrevik.Tools.RulesLibrary.Properties.Settings();
            expirationDate = qRulesSettings.ExpirationDate;

            // A date of DateTime.MinValue counts as no expiry, so only a set date that has passed
            // blocks startup.
            if (DateTime.Now > expirationDate && expirationDate != DateTime.MinValue)
            {
                MessageBox.Show("Your license for the qRules injector has expired." + Environment.NewLine + Environment.NewLine
                + "Forms that were previously injected will continue to work as usual." + Environment.NewLine + Environment.NewLine
                + "To inject additional forms with qRules, please renew your annual license by visiting the vendor.example Web Store, or email sales@vendor.example." + Environment.NewLine + Environment.NewLine
                + "Thank you!", "qRules", MessageBoxButtons.OK, MessageBoxIcon.Information);

                Application.Exit();
                // Returning here keeps Application.Run from starting the main form.
                return;
            }

            // With no arguments, MainForm gets null.
            String path = (arguments.Length > 0) ? arguments[0] : null;

            Application.Run(new MainForm(path));
        }
    }
}
