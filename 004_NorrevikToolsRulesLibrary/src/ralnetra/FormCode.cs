/*
 * Connects the InfoPath form's events to qRulesMain. Form loading, view switches and changes to
 * the NorrevikRules Command node are each forwarded together with the form and the InfoPath
 * Application object. Command execution is therefore driven by writes to that node.
 */
using Microsoft.Office.InfoPath;
using Norrevik.Tools.RulesLibrary;
using System.Xml.XPath;
using System.Xml.Schema;

namespace Norrevik.Tools.RulesLibrary
{
    public partial class FormCode
    {
        // NOTE: The following procedure is required by Microsoft InfoPath.
        // It can be modified using Microsoft InfoPath.
        public void InternalStartup()
        {
            EventManager.FormEvents.Loading += new LoadingEventHandler(FormEvents_Loading);
            EventManager.FormEvents.ViewSwitched += new ViewSwitchedEventHandler(FormEvents_ViewSwitched);
            // Fires whenever the Command node in the NorrevikRules data source changes. That
            // change is the trigger for running a command.
            EventManager.XmlEvents["/NorrevikRules/Command", "NorrevikRules"].Changed += new XmlChangedEventHandler(NorrevikRules__Command_Changed);
        }

        private void FormEvents_Loading(object sender, LoadingEventArgs e)
        {
            qRulesMain.FormLoad(this, Application, e);
        }

        private void FormEvents_ViewSwitched(object sender, ViewSwitchedEventArgs e)
        {
            qRulesMain.ViewSwitched(this, Application, e);
        }

        private void NorrevikRules__Command_Changed(object sender, XmlEventArgs e)
        {
            qRulesMain.ExecuteCommand(this, Application, e);
        }

    }
}
