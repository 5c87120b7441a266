/*
 * Holds part of the abstract Commands class: helpers that write values and markup into InfoPath
 * form XML, record each command's outcome in the domQRules rules data, and check the environment,
 * data sources and parameters, plus a set of commands built on them. Each command follows the same
 * path: ValidateParameters checks the parameter list, GetParamValue reads the values, the work
 * runs against a navigator from GetDataSource, and the outcome goes out through SetResult,
 * SetSuccess or SetError. Each of those three calls ClearCommand first. SetResult also stores the
 * value in g_LastResult, which SetDestinationNode later copies into destination nodes. Form-wide
 * state lives in FormHost.FormState and the domQRules navigator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Office.InfoPath;
using System.Xml;
using System.Xml.XPath;
using System.IO;

using Norrevik.Tools.RulesLibrary.Plugins;

namespace Norrevik.Tools.RulesLibrary
{
    public abstract partial class Commands
    {
        #region Utility functions

        /// <summary>
        /// Set the value of the node to the value of the object passed in.
        /// </summary>
        /// <param name="node">The node to be set.</param>
        /// <param name="value">The a node with which to set the value.</param>
        protected static void SetNodeValue(XPathNavigator node, object valueObject)
        {
            // if you pass in a null node, return...
            if (node == null)
            {
                return;
            }

            // A null valueObject throws a NullReferenceException here, before any node is touched.
            // Only a null node is tolerated.
            string value = valueObject.ToString();
            if (valueObject is bool)
            {
                // Boolean.ToString gives "True" or "False". Lowercasing turns these into "true"
                // and "false", the lexical form XML Schema booleans accept.
                value = value.ToLower();
            }

            // if the value being set is not null, or an attribute, delete any xsi:nil attributes...
            if ((XPathNodeType.Attribute != node.NodeType) && (value.CompareTo(string.Empty) != 0))
            {
                // select (then delete) an xsi:nil attribute if it exists
                XPathNavigator nilAttribute = node.SelectSingleNode(string.Format("@*[local-name() = 'nil' and namespace-uri() = '{0}']", XSL_NAMESPACE_URI_NIL));
                // An element with xsi:nil="true" must stay empty under XML Schema instance rules,
                // so the marker goes before content is written. An empty value leaves the nil
                // marker in place, and attributes are skipped because they cannot carry
                // attributes.
                if (nilAttribute != null)
                {
                    nilAttribute.DeleteSelf();
                }
            }

            // string.Compare uses the current culture. The node is written only when its existing
            // value does not compare equal to the new one, so an unchanged value causes no
            // SetValue call.
            if (string.Compare(node.Value, value) != 0)
            {
                node.SetValue(value);
            }
        }

        /// <summary>
        /// Works like SetNodeValue, but the value is treated as XML markup that replaces the node's
        /// children rather than as text.
        /// </summary>
        protected static void SetNodeInnerXml(System.Xml.XPath.XPathNavigator node, object valueObject)
        {
            // if you pass in a null node, return...
            if (node == null)
            {
                return;
            }

            // Booleans become "true" or "false" here too. Any other object's ToString output is
            // later parsed as markup by InnerXml.
            string value = valueObject.ToString();
            if (valueObject is bool)
            {
                value = value.ToLower();
            }

            // if the value being set is not null, or an attribute, delete any xsi:nil attributes...
            if ((XPathNodeType.Attribute != node.NodeType) && !string.IsNullOrEmpty(value))
            {
                // select (then delete) an xsi:nil attribute if it exists
                XPathNavigator nilAttribute = node.SelectSingleNode(string.Format("@*[local-name() = 'nil' and namespace-uri() = '{0}']", XSL_NAMESPACE_URI_NIL));
                if (nilAttribute != null)
                {
                    nilAttribute.DeleteSelf();
                }
            }

            // This compares ordinally against the current InnerXml, so even a difference in
            // whitespace or attribute quoting counts as a change and triggers a rewrite.
            if (!string.Equals(node.InnerXml, value))
            {
                SetInnerXml(node, value);
            }
        }

        /// <summary>
        /// Adds each navigator as a child of destNode in enumeration order, so the last item ends
        /// up as the last child.
        /// </summary>
        internal static void AppendNodes(XPathNavigator destNode, IEnumerable<XPathNavigator> newNodes)
        {
            // Append the new nodes to the destination node.
            foreach (System.Xml.XPath.XPathNavigator node in newNodes)
            {
                destNode.AppendChild(node);
            }
        }

        internal static void RemoveChildren(XPathNavigator node)
        {
            // MoveToFirstChild moves this navigator onto the first child. DeleteSelf removes that
            // child and leaves the navigator on the parent again. The loop repeats until no child
            // remains, so a node with three children takes three passes and ends positioned where
            // it started.
            while (node.MoveToFirstChild())
            {
                node.DeleteSelf();
            }
        }

        /// <summary>
        /// Set the inner xml of a node via the XPathNavigator object.
        /// An empty value removes all children of the node one by one.
        /// </summary>
        /// <param name="node"></param>
        /// <param name="value"></param>
        private static void SetInnerXml(System.Xml.XPath.XPathNavigator node, string value)
        {
            // An empty value goes through RemoveChildren instead of the InnerXml setter, which
            // leaves the element itself in place with no children.
            if (string.IsNullOrEmpty(value))
            {
                RemoveChildren(node);
                return;
            }
            node.InnerXml = value;
        }

        internal protected static string GetXmlString(System.Xml.XPath.XPathNavigator node, bool inner)
        {
            // With inner true, only the children's markup is returned. With false, the element's
            // own tags are included, so an element x holding "a" gives "a" or "<x>a</x>".
            return inner ? node.InnerXml : node.OuterXml;
        }
        #endregion

        #region Command Result Handling Functions

        /// <summary>
        /// Copies g_LastResult into every node the destination XPath selects, so SetResult must
        /// already have run in the same command. A data source name given without an XPath is
        /// rejected. With no XPath at all, nothing is written.
        /// </summary>
        private static void SetDestinationNode(string dsnamedest, string xpathdest, string error)
        {
            if (string.IsNullOrEmpty(xpathdest) && !string.IsNullOrEmpty(dsnamedest))
            {
                throw new RulesLibraryException(ERROR_XPATH_FOR_DEST);
            }

            if (!string.IsNullOrEmpty(xpathdest))
            {
                // The error text is passed to GetValidNodeSet as the message for an unusable node
                // set.
                XPathNodeIterator i = GetValidNodeSet(GetDataSource(dsnamedest), xpathdest, error);
                // set the value of the dest nodes to the command result
                foreach (System.Xml.XPath.XPathNavigator node in i)
                {
                    SetNodeValue(node, g_LastResult);
                }
            }
        }

        public static void ClearCommand()
        {
            // A missing command node is skipped silently. SetResult, SetSuccess and SetError all
            // start by calling this method.
            XPathNavigator command = domQRules.SelectSingleNode(QRULES_COMMAND_XPATH);
            if (command != null)
            {
                command.SetValue(string.Empty);
            }
        }

        public static void ClearError()
        {
            // Blanks both the general error node and the query-data error node. Either one may be
            // absent, and an absent node is skipped.
            XPathNavigator error = domQRules.SelectSingleNode(QRULES_ERROR_XPATH);
            if (error != null)
            {
                error.SetValue(string.Empty);
            }

            error = domQRules.SelectSingleNode(QRULES_QUERYDATA_ERROR_XPATH);
            if (error != null)
            {
                error.SetValue(string.Empty);
            }
        }

        public static void SetResult(string value)
        {
            ClearCommand();
            // Unlike ClearCommand, this goes through GetValidNode and supplies
            // COMMANDS_ERROR_FAILED_TO_SET_RESULT as the message for a missing result node.
            XPathNavigator result = GetValidNode(domQRules, QRULES_RESULT_XPATH, COMMANDS_ERROR_FAILED_TO_SET_RESULT);
            result.SetValue(value);
            // The cached copy is what SetDestinationNode writes into destination nodes later.
            g_LastResult = value;
        }

        public static void SetError(Exception ex, string message)
        {
            ClearCommand();
            // If the error node is absent, the message is dropped without any exception being
            // raised.
            XPathNavigator error = domQRules.SelectSingleNode(QRULES_ERROR_XPATH);
            if (error != null)
            {
                string errorMessage = message;
                // Extended details are added only when an exception was supplied and the form's
                // setting is on. The text then reads the message, " Extended Details: ", the
                // exception text, and "Inner exception detail: " plus the inner exception. There
                // is no separator before the inner part.
                if (ex != null && UseExtendedErrorMessages())
                {
                    StringBuilder sb = new StringBuilder(message);
                    sb.Append(" Extended Details: ");
                    sb.Append(ex.ToString());

                    if (ex.InnerException != null)
                    {
                        sb.Append("Inner exception detail: ");
                        sb.Append(ex.InnerException.ToString());
                    }
                    errorMessage = sb.ToString();
                }
                error.SetValue(errorMessage);
            }
        }

        public static void SetError(string message)
        {
            // Records a plain message with no exception details, whatever the extended-messages
            // setting is.
            SetError(null, message);
        }

        /// <summary>
        /// Set the success node.
        /// </summary>
        /// <param name="success">The value to set.</param>
        internal static void SetSuccess(SuccessValue value)
        {
            string success;
            // Only SuccessValue.True maps to SUCCESS_TRUE. Every other member falls to the default
            // branch and is recorded as SUCCESS_FALSE.
            switch (value)
            {
                case SuccessValue.True:
                    success = SUCCESS_TRUE;
                    break;
                default:
                    success = SUCCESS_FALSE;
                    break;
            }
            SetSuccess(success);
        }

        private static void SetSuccess(bool success) {
            SetSuccess(success ? SUCCESS_TRUE : SUCCESS_FALSE);
        }

        private static void SetSuccess(string value)
        {
            ClearCommand();
            // GetValidNode is handed COMMANDS_ERROR_FAILED_TO_SET_SUCCESS as the error for a
            // missing success node.
            XPathNavigator successEle = GetValidNode(domQRules, QRULES_SUCCESS_XPATH, COMMANDS_ERROR_FAILED_TO_SET_SUCCESS);
            successEle.SetValue(value);
        }

        /// <summary>
        /// Set/clear the IsSwappingDom flag in the Norrevik qRules form data.
        /// </summary>
        protected static bool IsSwappingDom
        {
            // XmlConvert.ToString writes the flag as "true" or "false". This property has only a
            // setter, so the flag can be written but not read through it.
            set
            {
                // Don't need to select and verify this node, as it will always exist (because of other
                // checks earlier), and will throw a very uninformative exception if it doesn't.
                SetNodeValue(domQRules, 
                    QRULES_ISSWAPPINGDOM_XPATH,
                    XmlConvert.ToString(value));
            }
        }

        protected static void DisableAutoUpdate()
        {
            // In the browser or on mobile the view call is not attempted. In the client any
            // exception it throws is swallowed.
            if (OpenedInClient())
            {
                try
                {
                    FormHost.CurrentView.DisableAutoUpdate();
                }
                catch
                {
                    // Ignore this exception for now. This caused exceptions 
                    // to be thrown in the environment, and while we load
                    // dynamic links, the disable auto update didn't work
                }
            }
        }

        protected static void EnableAutoUpdate()
        {
            // Mirrors DisableAutoUpdate: it runs only in the client, and failures are ignored.
            if (OpenedInClient())
            {
                try
                {
                    FormHost.CurrentView.EnableAutoUpdate();

                }
                catch
                {
                    // exception thrown on some platforms
                }
            }
        }

        protected static void DisableAutoUpdate(Action action)
        {
            // Auto update is turned back on in the finally block even when the action throws. The
            // action's exception still reaches the caller.
            try
            {
                DisableAutoUpdate();
                action.Invoke();
            }
            finally
            {
                EnableAutoUpdate();
            }
        }

        private static System.Xml.XPath.XPathNavigator GetPassword(string dsnamepass, string passwordXPath, string error)
        {
            // Returns the node itself, not its value, so the caller reads or writes it directly.
            XPathNavigator passwordNode = GetValidNode(GetDataSource(dsnamepass), passwordXPath, error);
            return passwordNode;
        }

        private static bool ValidDate(string date)
        {
            // TryParse yields DateTime.MinValue when it fails, so refDate is MinValue whether or
            // not its string parses under the current culture.
            DateTime refDate;
            DateTime.TryParse("1/1/0001 12:00:00 AM", out refDate);

            DateTime testDate;
            // An unparseable date also leaves testDate at MinValue, so it counts as invalid. So
            // does a date that really parses to that same instant.
            DateTime.TryParse(date, out testDate);

            if (refDate == testDate)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        protected static void EnsureNorrevikNamespace()
        {
            // Adds the QDW and QUK prefixes to the form's shared namespace manager only when they
            // are missing, so calling it again is harmless. SelectDocServiceElement needs both
            // prefixes registered, or its XPath cannot resolve them.
            XmlNamespaceManager nsmgr = FormHost.NamespaceManager;
            if (!nsmgr.HasNamespace("QDW"))
            {
                nsmgr.AddNamespace("QDW", "http://norrevik.com/webservices/");
            }

            if (!nsmgr.HasNamespace("QUK"))
            {
                nsmgr.AddNamespace("QUK", "http://norrevik.com/querydbxldocumentwithuserkey");
            }
        }

        private static XPathNavigator SelectDocServiceElement(XPathNavigator start, string name)
        {
            // A null start returns null, so chained lookups such as Errors then ErrorInfo pass a
            // missing parent through instead of failing.
            if (start == null)
            {
                return null;
            }

            // For name "Errors" the query is "*[self::QDW:Errors or self::QUK:Errors]". It matches
            // a child with that local name in either namespace.
            string xpath = String.Format("*[self::QDW:{0} or self::QUK:{0}]", name);
            return start.SelectSingleNode(xpath, FormHost.NamespaceManager);
        }

        private static IList<XPathNavigator> SelectDocServiceElements(XPathNavigator start, string name)
        {
            if (start == null)
            {
                // A null start gives an empty list, so callers can enumerate without a null check.
                return new XPathNavigator[] { };
            }

            string xpath = String.Format("*[self::QDW:{0} or self::QUK:{0}]", name);
            return start.Select(xpath, FormHost.NamespaceManager).Cast<XPathNavigator>().ToList();
        }

        protected static string BuildErrorList(XPathNavigator resultNode)
        {
            // Reads resultNode, then its Errors child, then the ErrorInfo children. A missing
            // Errors element leads to an empty list and the generic message.
            XPathNavigator errorsNode = SelectDocServiceElement(resultNode, "Errors");
            var errorNodes = SelectDocServiceElements(errorsNode, "ErrorInfo");
            if (!errorNodes.Any())
            {
                return "No specific errors were returned.";
            }

            // Each ErrorInfo must have both Code and Description children, because .Value is read
            // on each lookup. Two entries give lines such as "E1: first\r\nE2: second\r\n", joined
            // with no extra separator.
            var errors = errorNodes.Select(n => String.Format(
                 "{0}: {1}\r\n",
                 SelectDocServiceElement(n, "Code").Value,
                 SelectDocServiceElement(n, "Description").Value));

            return String.Join("", errors.ToArray());
        }

        internal static System.IO.Stream GetTemplateFile(string fileName)
        {
            // Opens a file stored in the form template package. The caller receives the Stream and
            // is responsible for disposing it.
            return FormHost.Template.OpenFileFromPackage(fileName);
        }

        protected static XPathNavigator GetDnsLookupGroup()
        {
            // Returns null when domQRules has no node at QRULES_DNSLOOKUP_XPATH.
            return domQRules.SelectSingleNode(QRULES_DNSLOOKUP_XPATH);
        }

        protected static XPathNavigator GetManifest()
        {
            return FormHost.Template.Manifest;
        }

        protected static View GetCurrentView()
        {
            return FormHost.CurrentView;
        }

        #region Hosting Environment

        protected static bool IsBrowser
        {
            get { return Application.Environment.IsBrowser; }
        }

        protected static bool IsMobile
        {
            get { return Application.Environment.IsMobile; }
        }

        #endregion

        #region Plugins
        /// <summary>
        /// Used for creating assert files outside Norrevik qRules.
        /// </summary>
        /// <param name="plugin"></param>
        protected internal static void RegisterPlugin(qRulesPlugin plugin)
        {
            // Registers the plugin in Plugins, where GetCommandFromPlugin searches it.
            Plugins.Add(plugin);
        }

        protected internal static Command GetCommandFromPlugin(string commandName)
        {
            // Every plugin is asked for the command, and null answers are dropped. The last
            // non-null one in Plugins' enumeration order wins, so a later plugin overrides an
            // earlier one for the same name. If no plugin supplies the command, the result is
            // null.
            return Plugins.Select(p => p.GetCommand(commandName))
                .Where(c => c != null).LastOrDefault();
        }

        /// <summary>
        /// Verifies that the angle unit is either radians or degrees.
        /// </summary>
        protected static void VerifyTrigParamType(string decType, bool input)
        {
            // The check is exact and case-sensitive, so "Deg" or "RAD" is rejected. The input flag
            // puts "Input" or "Output" into the message.
            if (decType != "rad" && decType != "deg")
                 throw new RulesLibraryException(String.Format(TRIG_INCORRECT_TYPE,input ? "Input" : "Output"));

        }

        private static TValue FindValue<TValue>(IEnumerable<KeyValuePair<string, TValue>> items,
            string nameChecked, StringComparison comparisonType)
        {
            // Returns the value of the first key that matches under the given comparison, or
            // default(TValue) when nothing matches. For strings that default is null, which the ??
            // fallback in GetInputParameter relies on.
            return items.Where(kv => kv.Key.Equals(nameChecked, comparisonType))
                .Select(kv => kv.Value).FirstOrDefault();
        }

        protected static IEnumerable<KeyValuePair<string, string>> GetInputParameters()
        {
            // Input parameters must already be loaded into FormHost.FormState before any command
            // reads them.
            if (!InputParametersLoaded)
            {
                throw new System.InvalidOperationException("Input parameters have not yet been loaded.");
            }

            // The "as" cast yields null when the state entry is missing or is not a List of string
            // pairs, and both cases throw below.
            var parameters = FormHost.FormState[QRULES_INPUT_PARAMS_KEY] as List<KeyValuePair<string, string>>;
            if (parameters == null)
            {
                throw new System.InvalidOperationException("Unexpected error: Unable to retrieve list of input parameters.");
            }
            return parameters;
        }

        protected static string GetInputParameter(string key)
        {
            // With entries "Mode" and "mode", the key "mode" finds its exact match first. The key
            // "MODE" matches nothing exactly, so the case-insensitive pass returns the value of
            // "Mode", the first hit. An exact match whose value is null also falls through to the
            // second pass.
            var parameters = GetInputParameters().ToList();
            
            // Test the param name with different string comparison standards.
            return 
                FindValue(parameters, key, StringComparison.InvariantCulture)
                ?? FindValue(parameters, key, StringComparison.InvariantCultureIgnoreCase);
        }

        #endregion

        #region Misc
        /// <summary>
        /// Find a view by its name.
        /// </summary>
        /// <param name="name">The name as shown on the list of views in InfoPath.</param>
        /// <returns></returns>
        internal static ViewInfo FindView(XmlFormHostItem formHost, string name)
        {
            // Returns the first view whose Name is non-null and matches through EqualsIgnoreCase,
            // or null when none does.
            return FormHost.ViewInfos.OfType<ViewInfo>().FirstOrDefault(vi => vi.Name != null && vi.Name.EqualsIgnoreCase(name));
        }

        protected bool LoadingEventFinished
        {
            // A missing entry, or one that is not a bool, reads as false.
            get { return FormHost.FormState[QRULES_LOADING_EVENT_FINISHED_KEY] as bool? ?? false; }
        }

        protected void SetState(string key, object value)
        {
            // Values go into FormHost.FormState, so they persist between command calls on the same
            // form. GetState and GetBoolState read them back by the same key.
            FormHost.FormState[key] = value;
        }

        protected object GetState(string key)
        {
            return FormHost.FormState[key];
        }

        protected bool GetBoolState(string key)
        {
            // Like LoadingEventFinished, this reads any non-bool or missing value as false.
            return GetState(key) as bool? ?? false;
        }
        #endregion
        #endregion // Command Result Handling Functions

        #region Commands

        public static void Delete()
        {
            // Validate parameters
            //--------------------
            {
                string[] parameters = new string[] { "?dsname", PARAM_XPATH };
                ValidateParameters(parameters, DELETE_ERROR_USAGE);
            }


            // Get parameter values
            //---------------------
            string dsnameSrc = GetParamValue(PARAM_DSNAME, null);
            // A null dsname is passed to GetDataSource as it stands, so a missing dsname parameter
            // leaves that choice to GetDataSource.
            string xpathSrc = GetParamValue(PARAM_XPATH, null);

            // Verify Parameters
            //------------------

            XPathNavigator source = GetDataSource(dsnameSrc);
            // DeleteNodes returns how many nodes it removed. Zero is treated as an error, not as a
            // false success value.
            int nodesDeleted = DeleteNodes(source, xpathSrc);
            if (nodesDeleted > 0)
            {
                SetSuccess(SUCCESS_TRUE);
            }
            else
            {
                throw new RulesLibraryException(DELETE_ERROR_MISSING_NODE);                
            }
        }

        public static void ExecuteAction()
        {
            // Validate parameters
            //--------------------
            {
                string[] parameters = new string[] { "action", "?xmltoedit" };
                ValidateParameters(parameters, EXECUTEACTION_ERROR_USAGE);
            }


            // Get parameter values
            //---------------------
            string action = GetParamValue("action", null);
            // xmltoedit is optional, and when it is absent the action runs without an edit
            // context.
            string edit = GetParamValue("xmltoedit", null);


            // Verify Parameters
            //------------------
            ActionType actionType;
            try
            {
                // The "::" separator is removed and the name parsed case-insensitively, so
                // "XCollection::Insert" becomes "XCollectionInsert" and must match an ActionType
                // member.
                actionType = (ActionType)Enum.Parse(typeof(ActionType), action.Replace("::", string.Empty), true);
            }
            catch (ArgumentException ae)
            {
                // Enum.Parse reports an unknown name with ArgumentException, which is rethrown as
                // a RulesLibraryException naming the rejected action text.
                throw new RulesLibraryException(EXECUTEACTION_ERROR_INVALID_ACTIONTYPE, ae, action);
            }

            if (edit == null)
            {
                // Both branches run on the currently displayed view, not on a view chosen by name.
                FormHost.CurrentView.ExecuteAction(actionType);
            }
            else
            {
                FormHost.CurrentView.ExecuteAction(actionType, edit);
            }
            SetSuccess(SUCCESS_TRUE);            
        }

        private static void GenerateGuid()
        {
            // Validate parameters
            //--------------------
            {
                string[] parameters = new string[] { "?format" };
                ValidateParameters(parameters, GENERATEGUID_ERROR_USAGE);
            }


            // Get parameter values
            //---------------------
            string format = GetParamValue(PARAM_FORMAT, "D").ToUpper();


            // Verify Parameters
            //------------------
            if (!(format == "N" || format == "D" || format == "B" || format == "P"))
            {
                throw new RulesLibraryException(GENERATEGUID_ERROR_FORMAT);
            }

            // N gives 32 plain hex digits, D gives 36 characters with hyphens, B wraps the D form
            // in braces, and P wraps it in parentheses.
            string guid = Guid.NewGuid().ToString(format);

            SetResult(guid);

            SetSuccess(SUCCESS_TRUE);
        }

        private static void GetUserName()
        {
            // Validate parameters
            //--------------------
            {
                string[] parameters = null;
                // Passing a null list means this command accepts no parameters.
                ValidateParameters(parameters, GETUSERNAME_ERROR_USAGE);
            }


            // Get the user name
            //---------------------
            string userName = GetUserNameValue();


            // Return results
            //------------------
            SetResult(userName);
            // The name is stored as the result even when it is empty, and only then is success set
            // to false.
            SetSuccess(userName.Equals(String.Empty) ? SUCCESS_FALSE : SUCCESS_TRUE);
        }

        internal static string GetUserNameValue()
        {
            string fullName = Application.User.UserName;
            return fullName;
        }

        public static void RemoveDbxlPi()
        {
            // Validate parameters
            //--------------------
            {
                string[] parameters = new string[] { "?dsname" };
                ValidateParameters(parameters, REMOVEDBXLPI_ERROR_USAGE);
            }

            // Get parameter value
            //---------------------
            string dsnameXml = GetParamValue(PARAM_DSNAME, null);

            // The data source name is optional and goes to RemovePi along with the
            // processing-instruction name to remove.
            RemovePi(NORREVIK_DBXL_PI_NAME, dsnameXml);
        }

        public static void SubmitToDbxl()
        {
            // Validate parameters
            //--------------------
            {
                string[] parameters = new string[] {
                    PARAM_SUBMIT, "?doctype", "?docid", "?key", "?user", "?name",
                    "?author", "?desc", "?dsname", "?timeout",
                    "?xpath", "?doctypexpath", "?docidxpath", "?keyxpath",
                    "?namexpath", "?authorxpath", "?descxpath", "?resultdocidxpath",
                    "?resultrefidxpath"
                };
                ValidateParameters(parameters, SUBMITTODBXL_ERROR_USAGE);
            }



            // Get parameter values
            //---------------------
            string dataConnName = GetParamValue(PARAM_SUBMIT, null);
            string doctype = GetParamValue("doctype", string.Empty);
            string dataSrcName = GetParamValue(PARAM_DSNAME, null);
            string docid = GetParamValue("docid", null);
            string key = GetParamValue(PARAM_KEY, null);
            string user = GetParamValue("user", null);
            string name = GetParamValue("name", string.Empty);
            string author = GetParamValue("author", string.Empty);
            string desc = GetParamValue("desc", string.Empty);

            string xpathBulk = GetParamValue(PARAM_XPATH, null);
            string doctypeXPath = GetParamValue("doctypexpath", null);
            string docidXPath = GetParamValue("docidxpath", null);
            string keyXPath = GetParamValue("keyxpath", null);
            string nameXPath = GetParamValue("namexpath", null);
            string authorXPath = GetParamValue("authorxpath", null);
            string descXPath = GetParamValue("descxpath", null);
            string resultDocIdXPath = GetParamValue("resultdocidxpath", null);
            string resultRefIdXPath = GetParamValue("resultrefidxpath", null);

            // Only a positive timeout is applied to the connection later. Zero, the default, keeps
            // the connection's own timeout.
            int timeout = GetIntParamValue("timeout", 0, true, true);

            string refid;
            // Key mode is chosen when either key or keyxpath is given, and it takes precedence
            // over user mode. With neither key nor user, the plain submit runs.
            // VerifyCorrectDbxlSubmitAdapter then checks that the data source contains the
            // matching operation.
            bool isKeyEnabled = key != null || keyXPath != null;
            bool isUserEnabled = user != null;

            VerifySecondaryDataSourceExists(dataConnName);

            // The named data connection is cast to WebServiceConnection, so a connection of
            // another kind throws InvalidCastException.
            WebServiceConnection connection = (WebServiceConnection)FormHost.DataConnections[dataConnName];
            var submitSource = FormHost.DataSources[dataConnName];

            VerifyCorrectDbxlSubmitAdapter(submitSource, isKeyEnabled, isUserEnabled);

            // All three submitters are built on the same data source and connection. The key and
            // user flags decide which one is used.
            SubmitDocument submitter =
                new SubmitDocument(
                    submitSource.CreateNavigator(),
                    connection);
            SubmitDocumentAsUser submitAsUser =
                new SubmitDocumentAsUser(
                    submitSource.CreateNavigator(), 
                    connection);
            SubmitDocumentWithKey submitWithKey =
                new SubmitDocumentWithKey(                    
                    submitSource.CreateNavigator(), 
                    connection);

            // destNode is the data source whose XML is submitted and into which result ids are
            // written. A null dsname is passed to GetDataSource as it stands.
            XPathNavigator destNode = GetDataSource(dataSrcName);


            XPathNodeIterator xpathNodes = null;

            if (timeout > 0)
            {
                connection.Timeout = timeout;
            }

            // Submit current XML or specified XPath
            //--------------------------------------
            if (xpathBulk == null)
            {
                // In whole-document mode, each xpath parameter overrides its literal counterpart
                // with the value of the node it selects from destNode.
                doctype = GetNodeValueIfSpecified(doctype, destNode, doctypeXPath, SUBMITTODBXL_ERROR_FAILED_TO_SELECT_NODE_DOCTYPE);
                docid = GetNodeValueIfSpecified(docid, destNode, docidXPath, SUBMITTODBXL_ERROR_FAILED_TO_SELECT_NODE_DOCID);
                key = GetNodeValueIfSpecified(key, destNode, keyXPath, SUBMITTODBXL_ERROR_FAILED_TO_SELECT_NODE_KEY);
                name = GetNodeValueIfSpecified(name, destNode, nameXPath, SUBMITTODBXL_ERROR_FAILED_TO_SELECT_NODE_NAME);
                author = GetNodeValueIfSpecified(author, destNode, authorXPath, SUBMITTODBXL_ERROR_FAILED_TO_SELECT_NODE_AUTHOR);
                desc = GetNodeValueIfSpecified(desc, destNode, descXPath, SUBMITTODBXL_ERROR_FAILED_TO_SELECT_NODE_DESC);

                docid = GetValidDocId(docid); // With Enterprise Services, a document id of 0 is rejected (read-only)

                if (isKeyEnabled)
                {
                    Utilities.SubmitDocumentWithKey(doctype, name, author, desc, submitWithKey, destNode, key, out docid, out refid);
                }
                else if (isUserEnabled)
                {
                    Utilities.SubmitDocumentAsUser(doctype, user, name, author, desc, submitAsUser, destNode, out docid, out refid);
                }
                else
                {
                    Utilities.SubmitDocument(doctype, name, author, desc, submitter, destNode, out docid, out refid);
                } 
                
                // Only this whole-document branch calls SetResult. The per-node branch writes ids
                // only into nodes selected by the result xpaths.
                SetResult(docid);
                if (resultDocIdXPath != null)
                {
                    XPathNavigator resultDocIdNode =
                        GetValidNode(destNode, resultDocIdXPath, SUBMITTODBXL_ERROR_FAILED_TO_SELECT_NODE_RESULTDOCID);
                    resultDocIdNode.SetValue(docid);
                }
                if (resultRefIdXPath != null)
                {
                    XPathNavigator resultRefIdNode =
                        GetValidNode(destNode, resultRefIdXPath, SUBMITTODBXL_ERROR_FAILED_TO_SELECT_NODE_RESULTREFID);
                    resultRefIdNode.SetValue(refid);
                }
            }
            else
            {
                // If xpath was specified, replace current node with specified node, set on each...
                xpathNodes = GetValidNodeSet(destNode, xpathBulk, ERROR_INVALID_XPATH);
                // Each node the xpath parameter matches is submitted as its own document. The
                // per-field XPaths are evaluated relative to that node, not to destNode.
                foreach (XPathNavigator node in xpathNodes)
                {
                    // When more than one node matches, the literal docid and key are discarded on
                    // every pass, the first included. For example, docid "12" with three nodes and
                    // no docidxpath submits all three with no document id. Doctype, name, author
                    // and desc are not reset, so their literals apply to every node unless their
                    // XPaths are given.
                    if (xpathNodes.Count > 1)
                    {
                        //If more than one document is being submitted, clear docid and key 
                        //node value from previous submit command loop execution...
                        docid = null;
                        key = null;
                    }
                    doctype = GetNodeValueIfSpecified(doctype, node, doctypeXPath, SUBMITTODBXL_ERROR_FAILED_TO_SELECT_NODE_DOCTYPE);
                    docid = GetNodeValueIfSpecified(docid, node, docidXPath, SUBMITTODBXL_ERROR_FAILED_TO_SELECT_NODE_DOCID);
                    key = GetNodeValueIfSpecified(key, node, keyXPath, SUBMITTODBXL_ERROR_FAILED_TO_SELECT_NODE_KEY);
                    name = GetNodeValueIfSpecified(name, node, nameXPath, SUBMITTODBXL_ERROR_FAILED_TO_SELECT_NODE_NAME);
                    author = GetNodeValueIfSpecified(author, node, authorXPath, SUBMITTODBXL_ERROR_FAILED_TO_SELECT_NODE_AUTHOR);
                    desc = GetNodeValueIfSpecified(desc, node, descXPath, SUBMITTODBXL_ERROR_FAILED_TO_SELECT_NODE_DESC);

                    docid = GetValidDocId(docid); // With Enterprise Services, a document id of 0 is rejected (read-only)

                    // The node is wrapped in a separate document that carries the form's
                    // processing instructions, plus a docid instruction when one is known.
                    XPathNavigator domToSubmit = BuildDomFromNode(destNode, node, docid);

                    if (isKeyEnabled)
                    {
                        Utilities.SubmitDocumentWithKey(doctype, name, author, desc, submitWithKey, domToSubmit, key, out docid, out refid);
                    }
                    else if (isUserEnabled)
                    {
                        Utilities.SubmitDocumentAsUser(doctype, user, name, author, desc, submitAsUser, domToSubmit, out docid, out refid);
                    }
                    else
                    {
                        Utilities.SubmitDocument(doctype, name, author, desc, submitter, domToSubmit, out docid, out refid);
                    }

                    if (resultDocIdXPath != null)
                    {
                        XPathNavigator resultDocIdNode =
                            GetValidNode(node, resultDocIdXPath, SUBMITTODBXL_ERROR_FAILED_TO_SELECT_NODE_RESULTDOCID);
                        // SetNodeValue strips any xsi:nil marker on the target before writing. The
                        // whole-document branch calls SetValue directly instead.
                        SetNodeValue(resultDocIdNode, docid);
                    }
                    if (resultRefIdXPath != null)
                    {
                        XPathNavigator resultRefIdNode =
                            GetValidNode(node, resultRefIdXPath, SUBMITTODBXL_ERROR_FAILED_TO_SELECT_NODE_RESULTREFID);
                        SetNodeValue(resultRefIdNode, refid);
                    }
                }
            }

            // Success comes from the docid of the last submission. An empty id counts as failure.
            SetSuccess(docid.Equals(string.Empty) ? SUCCESS_FALSE : SUCCESS_TRUE);
        }

        private static string GetNodeValueIfSpecified(string currentValue, XPathNavigator currentNode, string path, string errorMessage)
        {
            // An XPath given for a field wins over the literal value, and a node it cannot select
            // fails with the supplied message.
            if (path != null)
            {
                return GetValidNode(currentNode, path, errorMessage).Value;
            }
            return currentValue;
        }

        private static void VerifyCorrectDbxlSubmitAdapter(DataSource submitSource, bool isKeySubmit, bool isUserSubmit)
        {
            if (isKeySubmit)
            {
                // The search covers the whole submit data source for any node with exactly the
                // operation's local name. Each mode gets its own error message when its operation
                // is absent.
                GetValidNode(submitSource.CreateNavigator(), "//node()[local-name() = 'SubmitDocumentWithKey']", SUBMITTODBXL_ERROR_INCORRECT_SUBMIT_ADAPTER_SUBMITDOCUMENTWITHKEY);
            }
            else if (isUserSubmit)
            {
                GetValidNode(submitSource.CreateNavigator(), "//node()[local-name() = 'SubmitDocumentAsUser']", SUBMITTODBXL_ERROR_INCORRECT_SUBMIT_ADAPTER_SUBMITDOCUMENTASUSER);
            }
            else
            {
                GetValidNode(submitSource.CreateNavigator(), "//node()[local-name() = 'SubmitDocument']", SUBMITTODBXL_ERROR_INCORRECT_SUBMIT_ADAPTER_SUBMITDOCUMENT);
            }
        }

        private static XPathNavigator BuildDomFromNode(XPathNavigator dom, XPathNavigator node, string docid)
        {
            // The new document shares the source navigator's NameTable and holds a copy of the
            // selected node's markup as its root element.
            XmlDocument newDoc = new XmlDocument(dom.NameTable);
            newDoc.LoadXml(node.OuterXml);
            XPathNavigator newDom = newDoc.CreateNavigator();

            // Every top-level processing instruction of the main form is copied, except the one
            // the XPath excludes by name.
            XPathNodeIterator pis = FormHost.CreateNavigator().Select("/processing-instruction()[local-name() != 'NorrevikDBXL']");
            foreach (XPathNavigator pi in pis)
            {
                string outerXml = pi.OuterXml;
                if (pi.LocalName == INFOPATH_PI_NAME)
                {
                    // For the InfoPath instruction, the text is removed from the start of
                    // INFOPATH_SOLUTIONVER_ATTRIBUTE up to and including the first double quote
                    // found at least 20 characters past that start.
                    int solutionVersion = outerXml.IndexOf(INFOPATH_SOLUTIONVER_ATTRIBUTE);
                    int solutionVersionLimit = outerXml.IndexOf("\"", solutionVersion + 20) + 1;
                    outerXml = outerXml.Substring(0, solutionVersion) + outerXml.Substring(solutionVersionLimit);
                }

                // InsertBefore on the root element places each instruction ahead of the root, so
                // the copies keep the form's order.
                newDom.SelectSingleNode("/*").InsertBefore(outerXml);
            }

            if (docid != null)
            {
                // A docid "42" produces an instruction whose data reads docid="42". It is inserted
                // after the copied ones, directly before the root.
                XmlProcessingInstruction qdPi = newDoc.CreateProcessingInstruction(NORREVIK_DBXL_PI_NAME,
                    string.Format("docid=\"{0}\"", docid));

                newDom.SelectSingleNode("/*").InsertBefore(qdPi.CreateNavigator());
            }

            return newDom;
        }

        private static string GetValidDocId(string docid)
        {
            // Null and empty ids become null at once.
            if (string.IsNullOrEmpty(docid))
            {
                return null;
            }

            int docidint;
            // TryParse leaves 0 on failure, so "abc", "0" and "-3" all become null. "15" and "007"
            // pass and come back unchanged, not normalized.
            Int32.TryParse(docid, out docidint);
            if (docidint <= 0)
            {
                return null;
            }

            return docid;
        }

        public static DataSource FindDataSource(string domName)
        {
            // A null or empty name selects the main data source.
            if (string.IsNullOrEmpty(domName))
            {
                return FormHost.MainDataSource;
            }

            DataSourceCollection dataSources = FormHost.DataSources;
            foreach (DataSource dataSource in dataSources)
            {
                // The name comparison is ordinal and case-sensitive. No match returns null.
                if (dataSource.Name.Equals(domName))
                {
                    return dataSource;
                }
            }
            return null;
        }

        protected static DataSource VerifySecondaryDataSourceExists(string domName)
        {
            // A null name skips the check and returns null. An empty name resolves to the main
            // data source and so passes.
            if (domName != null)
            {
                DataSource dataSource = FindDataSource(domName);
                if (dataSource == null)
                {
                    throw new RulesLibraryException(ERROR_MISSING_2DS);
                }
                return dataSource;
            }
            return null;
        }

        protected static void VerifyDataConnectionExists(string domName)
        {
            // We only want to throw an error if a domName was actually passed in...
            if (domName != null && !DataConnectionExists(domName))
            {
                throw new RulesLibraryException(ERROR_MISSING_DATA_CONNECTION);
            }
        }

        private static bool DataConnectionExists(string domName)
        {
            // The loop stops at the first connection whose name matches exactly.
            bool exists = false;
            if (domName != null)
            {
                DataConnectionCollection connections = FormHost.DataConnections;
                foreach (DataConnection connection in connections)
                {
                    if (connection.Name.Equals(domName))
                    {
                        exists = true;
                        break;
                    }
                }
            }
            return exists;
        }
        
        private static void VerifyXPathExists(int nodeCount, string errorMessage = "Error: No nodes were found using the specified XPath.")
        {
            // Only a count of exactly zero throws, with the default message when no other is
            // given.
            if (nodeCount == 0)
            {
                throw new RulesLibraryException(errorMessage);
            }        
        }

        /// <summary>
        /// Determines whether the two required Norrevik attributes on the QdImage element exist. Indended to verify
        /// that the image is an actual, Norrevik qRules-enabled image and not a generic xhtml image element.
        /// </summary>
        /// <param name="node">The QdImage element.</param>
        internal static void VerifyRequiredAttributesExist(XPathNavigator node)
        {
            // Both attributes are selected through the form's namespace manager, so their prefixes
            // must be registered there. Either one missing fails the check.
            if (node.SelectSingleNode(QDIMAGE_ATTRIBUTE_XPATH_QRULESFILENAME, FormHost.NamespaceManager) == null
                ||
                node.SelectSingleNode(QDIMAGE_ATTRIBUTE_XPATH_QRULESLINK, FormHost.NamespaceManager) == null)
            {
                throw new RulesLibraryException(ERROR_MISSING_REQUIRED_ATTRIBUTES);
            }
        }

        protected static void VerifyUrlIsAccessible(string url)
        {
            // Reachability is only checked when the form is opened in the client.
            if (OpenedInClient() && !Application.IsDestinationReachable(url))
            {
                // The URL is inserted into the error message, so the user sees which destination
                // was unreachable.
                throw new RulesLibraryException(string.Format(ERROR_DESTINATION_NOT_REACHABLE, url));
            }
        }

        private static void VerifyEnvironment(string command)
        {
            // Any browser or mobile session is rejected, and the command name appears in the
            // message.
            if (!OpenedInClient())
            {
                throw new RulesLibraryException(string.Format(ERROR_CLIENT_ONLY_COMMAND, command));
            }
        }

        internal static bool OpenedInBrowserOrMobile()
        {
            // The client is taken to be whatever is neither browser nor mobile.
            return Application.Environment.IsBrowser || Application.Environment.IsMobile;
        }

        internal static bool OpenedInClient()
        {
            return !OpenedInBrowserOrMobile();
        }

        public static bool UseExtendedErrorMessages()
        {
            // The setting is read again on every call. Boolean.TryParse accepts "true" or "false"
            // in any letter case. Any other text sets the cached field to false, and an absent
            // node leaves the earlier cached value in place.
            XPathNavigator extendedErrorMessagesNode = FormHost.DataSources[NORREVIK_RULES_DATA_SOURCE].CreateNavigator().SelectSingleNode(QRULES_FORM_EXTENDEDERRORMESSAGES_XPATH, FormHost.NamespaceManager);
            if (extendedErrorMessagesNode != null)
            {
                Boolean.TryParse(extendedErrorMessagesNode.Value, out _extendedErrorMessages);
            }
            return _extendedErrorMessages;
        }

        public static void SetExtendedErrorMessages()
        {
            // Refreshes the same cached field as UseExtendedErrorMessages, with the same parsing
            // rules, but returns nothing.
            XPathNavigator extendedErrorMessagesNode = FormHost.DataSources[NORREVIK_RULES_DATA_SOURCE].CreateNavigator().SelectSingleNode(QRULES_FORM_EXTENDEDERRORMESSAGES_XPATH, FormHost.NamespaceManager);
            if (extendedErrorMessagesNode != null)
            {
                Boolean.TryParse(extendedErrorMessagesNode.Value, out _extendedErrorMessages);
            }
        }

        public static bool UseBrowserAPIs()
        {
            XPathNavigator useBrowserAPIsNode = FormHost.DataSources[NORREVIK_RULES_DATA_SOURCE].CreateNavigator().SelectSingleNode(NORREVIK_RULES_USE_BROWSER_API_XPATH, FormHost.NamespaceManager);
            // ValueAsBoolean follows XML Schema rules, so "1" and "true" enable the option. Text
            // it cannot convert throws FormatException, and a missing node means disabled.
            bool enabled = (useBrowserAPIsNode != null && useBrowserAPIsNode.ValueAsBoolean);
            if(enabled){
                return true;
            }
            return false;
        }

        public static void SetUseBrowserAPIs()
        {
            _useBrowserAPIs = false;
        }
        
        private static bool IsSandbox()
        {
            // Check AppDomain to determine if running in Sandbox (if so then running in browser).
            // Note: AppDomain is the secure sandbox sub-process within which custom code is run.

            return AppDomain.CurrentDomain.FriendlyName.Contains("Sandbox"); 
        }
        #endregion
    }
}
