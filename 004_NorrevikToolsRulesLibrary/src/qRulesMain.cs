/*
 * Entry points for InfoPath form events, which hand control to the static Commands class. Each
 * event builds a short-lived instance, so anything that must outlast one call is kept in the
 * form's FormState through FormStateWrapper. Loading stores the input parameters and URIs,
 * initializes Commands with the application, host and NorrevikRules navigator, and then applies
 * any default view. Command execution initializes Commands again before each run. View switches
 * record the current and previous view names as attributes of the NorrevikRules View element.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.XPath;
using Microsoft.Office.InfoPath;
using System.Linq;

namespace Norrevik.Tools.RulesLibrary
{
    public class qRulesMain
    {
        private readonly XmlFormHostItem m_formHost;
        private readonly FormStateWrapper FormState;
        private readonly Application m_application;

        public static void FormLoad(XmlFormHostItem formHost, Application application, LoadingEventArgs e)
        {
            qRulesMain qr = new qRulesMain(formHost, application);
            qr.DoLoadingEvent(e);
        }

        public static void ViewSwitched(XmlFormHostItem formHost, Application application, ViewSwitchedEventArgs e)
        {
            XPathNavigator rulesNav = formHost.DataSources["NorrevikRules"].CreateNavigator();
            XPathNavigator enabledNode = rulesNav.SelectSingleNode("/NorrevikRules/View/@enabled");
            // Only an enabled attribute that reads false stops the update, so a missing attribute
            // leaves view tracking on.
            if (enabledNode != null && !enabledNode.ValueAsBoolean) return;

            try
            {
                // If the current attribute is missing, previous is set to an empty string. For
                // example, switching from view A to view B with current=A leaves current=B and
                // previous=A.
                string prevView = string.Empty;
                XPathNavigator currentNode = rulesNav.SelectSingleNode("/NorrevikRules/View/@current");
                XPathNavigator oldNode = rulesNav.SelectSingleNode("/NorrevikRules/View/@previous");

                if (currentNode != null)
                {
                    prevView = currentNode.Value;
                    currentNode.SetValue(formHost.CurrentView.ViewInfo.Name);
                }

                if (oldNode != null)
                {
                    oldNode.SetValue(prevView);
                }
            }
            catch { } // don't care at this point 
        }

        public static void ExecuteCommand(XmlFormHostItem formHost, Application application, XmlEventArgs e)
        {
            // Blank or whitespace-only values, including a cleared trigger node, run no command.
            if (e.NewValue != null && e.NewValue.Trim().Length > 0)
            {
                qRulesMain qr = new qRulesMain(formHost, application);
                qr.ExecuteCommand(e);
            }
        }


        /// <summary>
        /// The constructor is private, so instances come only from the static event handlers, and
        /// the wrapper lets each instance reach the same FormState.
        /// </summary>
        private qRulesMain(XmlFormHostItem formHost, Application application)
        {
            this.m_formHost = formHost;
            this.m_application = application;
            this.FormState = new FormStateWrapper(formHost);
        }

        bool _fGotNamespaces
        {
            // The flag is kept in FormState so it survives between the separate instances created
            // for each event. An absent entry reads as false.
            get { return FormState["_fGotNamespaces"] != null ? (bool)FormState["_fGotNamespaces"]
                                            : false; }
            set { FormState["_fGotNamespaces"] = value; }
        }

        DateTime _fExpirationDate
        {
            get
            {
                Properties.Settings settings = new Properties.Settings();
                FormState["_fExpirationDate"] = settings.ExpirationDate;
                return (DateTime)FormState["_fExpirationDate"];
            }
            set { FormState["_fExpirationDate"] = value; }
        }

        bool _fExpired
        {
            get { return FormState["_fExpired"] != null ? (bool)FormState["_fExpired"]
                                            : true; }
            set { FormState["_fExpired"] = value; }
        }

        private Application Application
        {
            get { return this.m_application; }
        }

        private XmlNamespaceManager NamespaceManager
        {
            get { return m_formHost.NamespaceManager; }
        }

        private DataSourceCollection DataSources
        {
            get { return m_formHost.DataSources; }
        }

        private DataConnectionCollection DataConnections
        {
            get { return m_formHost.DataConnections; }
        }

        /// <summary>
        /// Keys are kept as given and values are URI-unescaped, so a%20b becomes "a b".
        /// </summary>
        private List<KeyValuePair<string, string>> ArrangeInputParameters(System.Collections.Generic.IDictionary<string, string> parameters)
        {
            return (from kv in parameters
                    select new KeyValuePair<string, string>(kv.Key, Uri.UnescapeDataString(kv.Value))).ToList();
        }

        private void DoLoadingEvent(LoadingEventArgs e)
        {
            // These entries share the qRules__ key prefix that is also used for the default view
            // and the loading-finished flag.
            FormState["qRules__input_params"] = ArrangeInputParameters(e.InputParameters);
            FormState["qRules__opened_uri"] = this.m_formHost.Uri;
            FormState["qRules__form_uri"] = this.m_formHost.Template.Uri.ToString();

            XPathNavigator qRulesNav = DataSources["NorrevikRules"].CreateNavigator();
            Commands.SetMemberVariables(Application, m_formHost, qRulesNav);
            Commands.SetFormProperties();
            Commands.FinishedLoading();

            // This runs after the Commands calls, so a default view name placed in FormState by
            // them is picked up.
            TrySetDefaultView(e);

            // set a flag in FormState letting commands know that code (rules) have initialized views, so
            // subsequent "set default view" commands should not be reissued.
            FormState["qRules__loading_event_finished"] = true;
        }

        private void TrySetDefaultView(LoadingEventArgs loadingEventArgs)
        {
            // A missing key or a non-string value gives null and leaves InfoPath's own default
            // view in place. An unknown view name is also ignored.
            string defaultViewName = FormState["qRules__default_view"] as string;
            if (defaultViewName != null)
            {
                ViewInfo viewInfo = Commands.FindView(m_formHost, defaultViewName);

                if (viewInfo != null)
                {
                    loadingEventArgs.SetDefaultView(viewInfo);
                }
            }
        }

        public void ExecuteCommand(XmlEventArgs e)
        {
            if (!_fGotNamespaces)
            {
                // This runs only on the first command of a form session, because the flag persists
                // in FormState.
                NamespaceManager.GetNamespacesInScope(XmlNamespaceScope.All);
                _fGotNamespaces = true;
            }
            XPathNavigator qRulesNav = DataSources["NorrevikRules"].CreateNavigator();
            _fExpired = false;  // skipping this for full version
            if (!_fExpired)
            {

                // Commands is static, so the host and the rules navigator are set again before
                // each command to match this form.
                Commands.SetMemberVariables(Application, m_formHost, qRulesNav);
                Commands.ExecuteCommand();
            }
        }

        private bool IsExpired(XPathNavigator qRulesNav)
        {
            if (_fExpirationDate >= DateTime.Now) return false;

            XPathNavigator error = qRulesNav.SelectSingleNode("/NorrevikRules/Error");
            XPathNavigator success = qRulesNav.SelectSingleNode("/NorrevikRules/Success");
            error.SetValue("Trial has passed the expiration date. Please contact Norrevik Software at sales@vendor.example to purchase a licensed copy of qRules.");
            success.SetValue("false");
            Commands.PopulateHistory("");

            return true;
        }

        /// <summary>
        /// This class helps access the xmlFormHostItem.FormState collection in a type safe manner.
        /// 
        /// qr.FormState["name"] = value;
        /// 
        /// is equal to 
        /// 
        /// formHost.FormState["name"] = value;
        /// </summary>
        class FormStateWrapper
        {
            XmlFormHostItem m_formHost;

            internal FormStateWrapper(XmlFormHostItem formHost)
            {
                this.m_formHost = formHost;
            }

            internal object this[object key]
            {
                get { return this.m_formHost.FormState[key]; }
                set { this.m_formHost.FormState[key] = value; }
            }
        }
    }
}
