using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.XPath;
using Microsoft.Office.InfoPath;
using System.Text.RegularExpressions;
using System.Text;

namespace Norrevik.Tools.RulesLibrary
{
    partial class Commands
    {
        static void SplitCommandLine(string commandline)
        {
            g_Command = "";
            g_Parameter = null;

            Regex regex = new Regex(@"^(?<Command>[a-zA-Z0-9]+)(?<Params>.+)?$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
            Match match = regex.Match(commandline);
            if (!match.Success)
                throw new RulesLibraryException(COMMANDS_ERROR_UNRECOGNIZED_COMMAND);

            g_Command = match.Groups["Command"].ToString();

            string parameter = match.Groups["Params"].ToString();
            if (parameter != "")
            {
                regex = new Regex(@"(\s/[a-z0-9]+=)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
                MatchCollection matches = regex.Matches(parameter);
                if (matches.Count == 0)
                    throw new RulesLibraryException(COMMANDS_ERROR_UNRECOGNIZED_PARAMETER, parameter);

                regex = new Regex(@"^\s/(?<Key>[a-z0-9]+)=(?<Value>.*)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
                g_Parameter = new Dictionary<string, string>();
                for (int i = 0; i < matches.Count; i++)
                {
                    string s = (i == matches.Count - 1 ? parameter.Substring(matches[i].Index) : parameter.Substring(matches[i].Index, matches[i + 1].Index - matches[i].Index));
                    match = regex.Match(s);
                    if (match.Groups.Count != 3)
                        throw new RulesLibraryException(COMMANDS_ERROR_UNRECOGNIZED_PARAMETER, s);
                    g_Parameter.Add(match.Groups["Key"].ToString(), match.Groups["Value"].ToString());
                }
            }
        }

        internal static void SetFormProperties()
        {
            XPathNavigator uri = domQRules.SelectSingleNode(QRULES_FORM_URI_XPATH, FormHost.NamespaceManager);
            XPathNavigator isNew = domQRules.SelectSingleNode(QRULES_FORM_ISNEW_XPATH, FormHost.NamespaceManager);
            XPathNavigator isReadOnly = domQRules.SelectSingleNode(QRULES_FORM_ISREADONLY_XPATH, FormHost.NamespaceManager);

            if (uri == null)
                SetError("Node not found. Unable to set the value of the uri node, as it was not present.");
            else
                uri.SetValue(FormUri);

            if (isNew == null)
                SetError("Node not found. Unable to set the value of the isNew node, as it was not present.");
            else
                isNew.SetValue(FormHost.New.ToString().ToLower());

            if (isReadOnly == null)
                SetError("Node not found. Unable to set the value of the isReadOnly node, as it was not present.");
            else
                isReadOnly.SetValue(FormHost.ReadOnly.ToString().ToLower());
        }

        internal static void FinishedLoading()
        {
            XPathNavigator isNew = domQRules.SelectSingleNode(QRULES_FINISHEDLOADING_XPATH, FormHost.NamespaceManager);

            if (isNew == null)
                SetError("Node not found. Unable to set the value of the finishedLoading node, as it was not present.");
            else
                isNew.SetValue(SUCCESS_TRUE);
        }

        public static void CopyTable(Boolean isMove)
        {
            string cmdName = isMove ? "Move" : "Copy";

            // Verify Parameters
            string[] validParameters = {
                "?dsnamesrc",
                "tablesrc",
                "rowsrc",
                "?dsnamedest",
                "tabledest",
                "rowdest",
                "?empty"
            };
            ValidateParameters(validParameters, string.Format(COPYTABLE_ERROR_USAGE, cmdName, cmdName.ToLower()));

            // Get Parameter Values
            string dsnamesrc = GetParamValue("dsnamesrc");
            string tablesrc = GetParamValue("tablesrc");
            string rowsrc = GetParamValue("rowsrc");
            string dsnamedest = GetParamValue("dsnamedest");
            string tabledest = GetParamValue("tabledest");
            string rowdest = GetParamValue("rowdest");
            string tableRowDest = tabledest + (tabledest.EndsWith("/") ? "" : "/") + rowdest;
            bool isEmpty = GetBoolParamValue("empty");

            XPathNavigator domSrc = GetDataSource(dsnamesrc);
            XPathNavigator domDest = GetDataSource(dsnamedest);

            // Verify Source/Destination data sources have their XPaths.
            XPathNavigator tblSrc = GetValidNode(domSrc, tablesrc, string.Format(COPYTABLE_ERROR_FAILED_TO_SELECT_SOURCE_TABLE, cmdName.ToLower()));
            XPathNavigator tblDest = GetValidNode(domDest, tabledest, string.Format(COPYTABLE_ERROR_FAILED_TO_SELECT_DESTINATION_TABLE, cmdName.ToLower()));
            GetValidNode(tblSrc, rowsrc, string.Format(COPYTABLE_ERROR_FAILED_TO_SELECT_SOURCE_ROW, cmdName.ToLower()));
            XPathNavigator rowDest = GetValidNode(domSampleData, GetSampleData2dsXPath(dsnamedest, tableRowDest), string.Format(COPYTABLE_ERROR_FAILED_TO_SELECT_DESTINATION_ROW, cmdName.ToLower()));

            DisableAutoUpdate();

            int iResult = 0;
            ArrayList addNodes = new ArrayList();
            ArrayList removeNodes = new ArrayList();
            XPathNodeIterator nodes = tblSrc.Select(rowsrc, FormHost.NamespaceManager);
            foreach (XPathNavigator node in nodes)
            {
                try
                {
                    XPathNavigator tempNode = Utilities.Clone(rowDest);
                    isInside = false;
                    CopyRow(node, tempNode);
                    addNodes.Add(tempNode.Clone());
                    if (isMove)
                        removeNodes.Add(node.Clone());
                    iResult++;
                }
                catch (InvalidOperationException e)
                {
                    EnableAutoUpdate();
                    throw new RulesLibraryException(e.Message);
                }
                catch
                {
                }
            }

            try
            {
                if (isEmpty)
                    DeleteNodes(tblDest, rowdest);
                if (addNodes.Count > 0)
                {
                    foreach (XPathNavigator node in addNodes)
                        tblDest.AppendChild(node);
                }
            }
            catch
            {
                EnableAutoUpdate();
                throw new RulesLibraryException(COPYTABLE_ERROR_FAILED_TO_ADD);
            }
            try
            {
                if (removeNodes.Count > 0)
                {
                    foreach (XPathNavigator node in removeNodes)
                        node.DeleteSelf();
                }
            }
            catch
            {
                EnableAutoUpdate();
                throw new RulesLibraryException(COPYTABLE_ERROR_FAILED_TO_DELETE);
            }

            EnableAutoUpdate();

            SetResult(iResult.ToString());
            SetSuccess(SUCCESS_TRUE);
        }

        static void CopyRow(XPathNavigator srcNode, XPathNavigator destNode)
        {
            TestNodeStructure(srcNode, destNode, isInside);
            CopyElement(srcNode, destNode, isInside);
            CopyAttributes(srcNode, destNode);
            if (isInside)
                return;
            isInside = true;
            XPathNodeIterator nodes = srcNode.Select("*");
            for (Int32 i = 1; i <= nodes.Count; i++)
            {
                XPathNavigator srcChildNode = srcNode.SelectSingleNode("*[position() = " + i + "]");
                XPathNavigator destChildNode = destNode.SelectSingleNode("*[position() = " + i + "]");
                CopyRow(srcChildNode, destChildNode);
            }
            isInside = false;
        }

        static void CopyElement(XPathNavigator srcNode, XPathNavigator destNode, Boolean isInside)
        {
            XPathNavigator txtNode = srcNode.SelectSingleNode("text()");
            if ((txtNode != null && txtNode.NodeType != XPathNodeType.Whitespace) || isInside == true)
            {
                SetNodeInnerXml(destNode, srcNode.InnerXml);
                return;
            }
        }

        static void CopyAttributes(XPathNavigator srcNode, XPathNavigator destNode)
        {
            XPathNodeIterator nodes = srcNode.Select("@*");
            for (Int32 i = 1; i <= nodes.Count; i++)
            {
                XPathNavigator n = srcNode.SelectSingleNode("@*[position() = " + i + "]");
                if (n.NamespaceURI != XSL_NAMESPACE_URI_NIL)
                {
                    XPathNavigator destChildNode = destNode.SelectSingleNode("@*[position() = " + i + "]");
                    SetNodeValue(destChildNode, n.Value);
                }
            }
        }

        static void TestNodeStructure(XPathNavigator srcNode, XPathNavigator destNode, Boolean isInside)
        {
            XPathNodeIterator srcNode_ChildElements = srcNode.Select("*/*");
            if (srcNode_ChildElements.Count > 0)
                throw new InvalidOperationException(COPYTABLE_ERROR_DEEP_TABLES);

            XPathNodeIterator srcNode_Attributes = srcNode.Select("@*[namespace-uri() != '" + XSL_NAMESPACE_URI_NIL + "']");
            XPathNodeIterator destNode_Attributes = destNode.Select("@*[namespace-uri() != '" + XSL_NAMESPACE_URI_NIL + "']");

            if
            (
                srcNode_Attributes.Count != destNode_Attributes.Count
            )
                throw new InvalidOperationException(COPYTABLE_ERROR_STRUCTURE_MISMATCH);

            // If not inside, the elements between one node and another should be the same, unlike if we're nested inside a value.
            if (!isInside)
            {
                XPathNodeIterator srcNode_Elements = srcNode.Select("*");
                XPathNodeIterator destNode_Elements = destNode.Select("*");
                if (srcNode_Elements.Count != destNode_Elements.Count)
                    throw new InvalidOperationException(COPYTABLE_ERROR_STRUCTURE_MISMATCH);
            }
        }

        public static void AssignDocument()
        {
            string[] validParameters = {
                "submit",
                "docid",
                "?comment",
                "?status",
                "alias",
                "?name",
                "?email",
                "?cc",
                "?ccEmail",
                "?myinfo"
            };
            ValidateParameters(validParameters, ASSIGNDOCUMENT_ERROR_USAGE);

            String submit = GetParamValue("submit");
            VerifyDbxlSubmitAdapterExists(submit);
            String docid = GetParamValue("docid");
            String comment = GetParamValue("comment", String.Empty);
            String status = GetParamValue("status", String.Empty);
            String alias = GetParamValue("alias");
            String name = GetParamValue(INFOPATH_URN_ATTRIBUTE, alias);
            String email = GetParamValue("email");
            String cc = GetParamValue("cc", String.Empty);
            String ccEmail = GetParamValue("ccEmail", String.Empty);
            String myInfo = GetParamValue("myinfo");
            VerifySecondaryDataSourceExists(myInfo);

            AssignDocument(submit, docid, comment, status, alias, name, email, cc, ccEmail, myInfo);
        }

        /// <summary>
        /// Assigns a document to a user
        /// </summary>
        /// <param name="submit">
        /// The submit DataConnection.
        /// </param>
        /// <param name="docid">
        /// The ID of the document to assign.
        /// </param>
        /// <param name="comment">
        /// Comments about this assignment.
        /// </param>
        /// <param name="status">
        /// A value indicating the current status of the document.
        /// </param>
        /// <param name="assignedToAlias">
        /// The ID of the user to assign the document to.
        /// </param>
        /// <param name="assignedToName">
        /// The common name of the user to assign the document to.
        /// </param>
        /// <param name="cc">
        /// The IDs of the users to cc this document assignment to, in a list separated by semi-colons.
        /// </param>
        /// <param name="myInfo">
        /// The identity of the person performing this assignment.
        /// </param>
        static void AssignDocument(string submit, string docid, string comment, 
            string status, string assignedToAlias, string assignedToName, 
            string cc, string myInfo)
        {
            AssignDocument(submit, docid, comment,
                status, assignedToAlias, assignedToName, string.Empty,
                cc, string.Empty, myInfo);
        }

        /// <summary>
        /// Assigns a document to a user
        /// </summary>
        /// <param name="submit">
        /// The submit DataConnection.
        /// </param>
        /// <param name="docid">
        /// The ID of the document to assign.
        /// </param>
        /// <param name="comment">
        /// Comments about this assignment.
        /// </param>
        /// <param name="status">
        /// A value indicating the current status of the document.
        /// </param>
        /// <param name="assignedToAlias">
        /// The ID of the user to assign the document to.
        /// </param>
        /// <param name="assignedToName">
        /// The common name of the user to assign the document to.
        /// </param>
        /// <param name="assignedToEmail">
        /// The email of the user to assign the document to.
        /// </param>
        /// <param name="cc">
        /// The IDs of the users to cc this document assignment to, in a list separated by semi-colons.
        /// </param>
        /// <param name="ccEmail">
        /// The CC emails corresponding to the IDs specified in cc.
        /// </param>
        /// <param name="myInfo">
        /// The identity of the person performing this assignment.
        /// </param>
        static void AssignDocument(string submit, string docid, string comment,
            string status, string assignedToAlias, string assignedToName,
            string assignedToEmail, string cc, string ccEmail, string myInfo)
        {
            // Populate parameters
            string modifiedByAlias;
            string modifiedByName;
            GetUserIdentity(myInfo, out modifiedByAlias, out modifiedByName);

            // Prepare myFields section of submit to DBXL.
            string actionDateString = DateTime.Now.ToString("s").Substring(0, 10);
            string actionTimeString = DateTime.Now.ToString("s").Substring(11, 8);

            XmlDocument myFieldsDocument = new XmlDocument();
            string template = string.IsNullOrEmpty(assignedToEmail) ? DBXL_QDFLOW_XML_TEMPLATE : DBXL_QDFLOW_XML_TEMPLATE_WITH_EMAIL;
            myFieldsDocument.LoadXml(template);
            XmlNamespaceManager myFieldsDocumentNamespaceManager = new XmlNamespaceManager(myFieldsDocument.NameTable);
            myFieldsDocumentNamespaceManager.AddNamespace("my", DBXL_QDFLOW_MY_NAMESPACE);

            XPathNavigator myFields = myFieldsDocument.SelectSingleNode("/my:myFields", myFieldsDocumentNamespaceManager).CreateNavigator();
            
            SetNodeValue(myFields, "my:HostDocId", myFieldsDocumentNamespaceManager, docid);
            SetNodeValue(myFields, "my:Alias", myFieldsDocumentNamespaceManager, modifiedByAlias);
            SetNodeValue(myFields, "my:Name", myFieldsDocumentNamespaceManager, modifiedByName);
            SetNodeValue(myFields, "my:Comment", myFieldsDocumentNamespaceManager, comment);
            SetNodeValue(myFields, "my:Date", myFieldsDocumentNamespaceManager, actionDateString);
            SetNodeValue(myFields, "my:Time", myFieldsDocumentNamespaceManager, actionTimeString);
            SetNodeValue(myFields, "my:Status", myFieldsDocumentNamespaceManager, status);
            SetNodeValue(myFields, "my:AssignedToAlias", myFieldsDocumentNamespaceManager, assignedToAlias);
            SetNodeValue(myFields, "my:AssignedToName", myFieldsDocumentNamespaceManager, assignedToName);
            if (!string.IsNullOrEmpty(assignedToEmail))
            {
                SetNodeValue(myFields, "my:AssignedToEmail", myFieldsDocumentNamespaceManager, assignedToEmail);
            }

            if (!string.IsNullOrEmpty(cc))
            {
                string[] ccArray = cc.Split(';');
                string[] ccEmailArray = ccEmail.Split(';');
                if (ccEmailArray.Length > 0 && ccArray.Length != ccEmailArray.Length && !string.IsNullOrEmpty(ccEmailArray[0]))
                {
                    throw new RulesLibraryException(ASSIGNDOCUMENT_CCEMAIL_ERROR);
                }
                XmlWriter xwCCAddresses = myFields.SelectSingleNode("my:CCAddresses", myFieldsDocumentNamespaceManager).AppendChild();
                try
                {
                    int j = 0;
                    foreach (String c in ccArray)
                    {
                        xwCCAddresses.WriteStartElement("my", "CCAddress", DBXL_QDFLOW_MY_NAMESPACE);
                        xwCCAddresses.WriteElementString("my", "CCAlias", DBXL_QDFLOW_MY_NAMESPACE, c);
                        xwCCAddresses.WriteElementString("my", "CCName", DBXL_QDFLOW_MY_NAMESPACE, c);
                        if (j < ccEmailArray.Length && !string.IsNullOrEmpty(ccEmailArray[j]))
                        {
                            xwCCAddresses.WriteElementString("my", "CCEmail", DBXL_QDFLOW_MY_NAMESPACE, ccEmailArray[j]);
                        }
                        xwCCAddresses.WriteEndElement();
                        ++j;
                    }
                }
                finally
                {
                    if (xwCCAddresses != null)
                        ((IDisposable)xwCCAddresses).Dispose();
                }
            }

            // Submit to DBXL
            DataConnection submitConnection = FormHost.DataConnections[submit];
            DataSource submitDataSource = FormHost.DataSources[submit];

            SubmitDocument submitFormDoc = new SubmitDocument(submitDataSource.CreateNavigator(), submitConnection);

            string filenameSubmitted, filenameAttempted;
            Utilities.SubmitDocument(DBXL_QDFLOW_DOCTYPE, "Document Assignment", modifiedByAlias, comment, submitFormDoc, myFieldsDocument.CreateNavigator(),
                out filenameSubmitted, out filenameAttempted);

            SetResult(filenameSubmitted);
            SetSuccess(filenameSubmitted.Equals("") ? SUCCESS_FALSE : SUCCESS_TRUE);
        }

        /// <summary>
        /// Retrieves the alias and name of a user off a given named 2ndDS.
        /// </summary>
        /// <param name="userInfo">
        /// The DataSource to read user information from. If <code>null</code>, the function will revert to using Application.User to retrieve user information.
        /// </param>
        /// <param name="modifiedByAlias">
        /// A historically-named variable that represents the alias (i.e.: user ID or login name).
        /// </param>
        /// <param name="modifiedByName">
        /// A historically-named variable that represents the common name or display name of the user.
        /// </param>
        static void GetUserIdentity(String userInfo, out String modifiedByAlias, out String modifiedByName)
        {
            if (userInfo != null)
            {
                DataConnection userInfoConn = FormHost.DataConnections[userInfo];
                DataSource userInfoSource = FormHost.DataSources[userInfo];

                GetUserInfo ldapLookup = new GetUserInfo(userInfoSource.CreateNavigator(), userInfoConn);
                ldapLookup.PerformQuery();
                if (ldapLookup.QuerySucceeded)
                {
                    if (!String.IsNullOrEmpty(modifiedByAlias = ldapLookup["sAMAccountName"]))
                    {
                        modifiedByName = ldapLookup["cn"];
                        if (!String.IsNullOrEmpty(modifiedByName))
                        {
                            return; // Otherwise, fallback to Application.User (below).
                        }
                        else
                        {
                            modifiedByName = modifiedByAlias;
                            return; // Otherwise, fallback to Application.User (below).
                        }
                    }
                }
            }
            modifiedByAlias = Application.User.UserName;
            modifiedByName = modifiedByAlias;
        }

        #region Utility functions

        #region Get/Set Functions

        /// <summary>
        /// Checks the actual parameters Commands.g_Parameter field for the given parameters in validParameters to make sure the provided input meets "validParameters."
        /// </summary>
        /// <param name="validParameters">An array of parameters. Like "email," etc. Prefix optional parameters with "?".</param>
        /// <param name="errorMessage">Instead of calling Application.ShowMessageBox and then throwing an exception, an error message should be provided in the parameters to the function and we'll handle the messagebox.</param>
        static bool ValidateParameters(string[] validParameters, string errorMessage)
        {
            // Should have no parameters.
            if (validParameters == null && Commands.g_Parameter == null)
                return true;

            // Parameters provided when none all provided.
            if (validParameters == null && Commands.g_Parameter != null)
                throw new RulesLibraryException(errorMessage);

            // Parameters required (and otherwise not provided).
            if (Commands.g_Parameter == null)
            {
                foreach (string s in validParameters)
                {
                    if (!s.StartsWith("?"))
                        throw new RulesLibraryException(errorMessage);
                }
                return true;
            }

            // Verify if the parameters match whitelist
            Dictionary<string, string> parameters = new Dictionary<string, string>(Commands.g_Parameter);
            foreach (string required in validParameters)
            {
                string name;
                string param = name = required;

                bool required_input = true;
                if (param[0] == '?') // optional parameter
                    required_input = false;
                if (!required_input)
                    name = name.Remove(0, 1);

                string value;
                bool bRemove = parameters.TryGetValue(name, out value);
                if (bRemove)
                    parameters.Remove(name);

                if (required_input)
                    if (!bRemove || string.IsNullOrEmpty(value))
                        throw new RulesLibraryException("Required parameter unspecified: " + name + ". " + errorMessage);
            }


            if (parameters.Count != 0)
            {
                string sParams = string.Join(", ", new List<string>(parameters.Keys).ToArray());
                throw new RulesLibraryException("Unexpected parameter(s): " + sParams + ". " + errorMessage);
            }
            return true;
        }

        static string GetParamValue(string key)
        {
            return GetParamValue(key, null); 
        }

        static bool GetBoolParamValue(string key, bool defaultValue = false)
        {
            string result = GetParamValue(key, null);

            if (result == null)
                return defaultValue;

            result = result.ToLower();
            if (result == "yes" || result == SUCCESS_TRUE || result == "1")
                return true;
            else
                return false;
        }

        static string GetParamValue(string key, string defaultValue)
        {
            try
            {
                return Commands.g_Parameter[key];
            }
            catch
            {
                return defaultValue;
            }
        }

        static DataConnection GetDataConnection(string dsname)
        {
            VerifyDataConnectionExists(dsname);
            return FormHost.DataConnections[dsname];
        }

        static XPathNavigator GetDataSource(string dsname)
        {
            if (dsname != null)
            {
                VerifySecondaryDataSourceExists(dsname);
                return FormHost.DataSources[dsname].CreateNavigator();
            }
            else
            {
                return FormHost.MainDataSource.CreateNavigator();
            }
        }

        static XPathNavigator GetValidNode(XPathNavigator dom, string xpath, string errorMessage)
        {
            XPathNavigator node = dom.SelectSingleNode(xpath, FormHost.NamespaceManager);
            
            if (node == null)
                throw new RulesLibraryException(errorMessage);

            return node;
        }

        static XPathNodeIterator GetValidNodeSet(XPathNavigator dom, string xpath, string errorMessage = "Error: No nodes were found using the specified XPath.")
        {
            XPathNodeIterator nodes = dom.Select(xpath, FormHost.NamespaceManager);

            VerifyXPathExists(nodes.Count, errorMessage);

            return nodes;
        }

        static String GetSampleData2dsXPath(String dsname, String xpath)
        {
            if (dsname != null && (xpath.Contains("xd:DataConnection[@Name=") == false))
            {
                xpath = string.Format(SAMPLEDATA_2DS_XPATH_PREFIX, dsname) + (xpath.StartsWith("/") ? "" : "/") + xpath;
            }
            return xpath;
        }

        /// <summary>
        /// Deletes the nodes pointed to by nodes.
        /// </summary>
        /// <param name="nodes">A set of nodes. Node.DeleteSelf will be called on all nodes in this set.</param>
        /// <returns>The number of nodes deleted.</returns>
        static int DeleteNodes(XPathNodeIterator nodes)
        {
            if (nodes == null)
                return 0;

            // Store list of nodes in an array because process of deleting one
            // node effectively renders the nodes iterator empty.
            ArrayList deleteNodes = new ArrayList();
            foreach (XPathNavigator node in nodes)
                deleteNodes.Add(node.Clone());
            
            int nodeCount = deleteNodes.Count;
            if (nodeCount > 0)
                foreach (XPathNavigator node in deleteNodes)
                    node.DeleteSelf();

            return nodeCount;
        }

        /// <summary>
        /// Selects the nodes matching the given xpath from the dom and deletes them.
        /// </summary>
        /// <param name="dom">The xml document containing the nodes.</param>
        /// <param name="xpath">The XPath used to select the nodes.</param>
        /// <returns>The number of nodes deleted.</returns>
        static int DeleteNodes(XPathNavigator dom, string xpath)
        {
            return DeleteNodes(dom.Select(xpath, FormHost.NamespaceManager));
        }
        /// <summary>
        /// Sets the element's nil attribute value to "nil."
        /// </summary>
        /// <param name="node">The nil node.</param>
        static void SetNil(XPathNavigator node)
        {
            Utilities.SetNil(node);
        }

        static void SetNodeValue(XPathNavigator node, string xpath, object valueObject)
        {
            SetNodeValue(node, xpath, FormHost.NamespaceManager, valueObject);
        }

        static void SetNodeValue(XPathNavigator node, string xpath, XmlNamespaceManager namespaceManager, object valueObject)
        {
            SetNodeValue(node.SelectSingleNode(xpath, namespaceManager), valueObject);
        }

        static void SetNodeValue(XPathNavigator node, object valueObject)
        {
            if (node == null)
                return;

            string value = valueObject.ToString();
            if (valueObject is Boolean)
                value = value.ToLower();

            if ((XPathNodeType.Attribute != node.NodeType) && (value.CompareTo(string.Empty) != 0))
            {
                XPathNavigator nilAttribute = node.SelectSingleNode("@*[namespace-uri() = '" + XSL_NAMESPACE_URI_NIL + "']");
                if (nilAttribute != null)
                    nilAttribute.DeleteSelf();
            }

            if (String.Compare(node.Value, value) != 0)
            {
                node.SetValue(value);
            }
        }

        static void SetNodeInnerXml(XPathNavigator node, object valueObject)
        {
            if (node == null)
                return;

            string value = valueObject.ToString();
            if (valueObject is Boolean)
                value = value.ToLower();

            if ((XPathNodeType.Attribute != node.NodeType) && (value.CompareTo(string.Empty) != 0))
            {
                XPathNavigator nilAttribute = node.SelectSingleNode("@*[namespace-uri() = '" + XSL_NAMESPACE_URI_NIL + "']");
                if (nilAttribute != null)
                    nilAttribute.DeleteSelf();
            }

            if (String.Compare(node.Value, value) != 0)
            {
                node.InnerXml = value;
            }
        }

        /// <summary>
        /// Clears the "command" node in qRules.
        /// </summary>
        public static void ClearCommand()
        {
            XPathNavigator node = domQRules.SelectSingleNode(QRULES_COMMAND_XPATH);
            if (node != null)
                node.SetValue(string.Empty);
        }

        /// <summary>
        /// Clears the errors in qRules.
        /// </summary>
        public static void ClearError()
        {
            XPathNavigator node = domQRules.SelectSingleNode(QRULES_ERROR_XPATH);
            if (node != null)
                node.SetValue(string.Empty);

            node = domQRules.SelectSingleNode(QRULES_QUERYDATA_ERROR_XPATH);
            if (node != null)
                node.SetValue(string.Empty);
        }

        /// <summary>
        /// Sets the result of the rules command. This also automatically clears the command trigger after setting the result.
        /// </summary>
        public static void SetResult(string value)
        {
            ClearCommand();
            XPathNavigator node = GetValidNode(domQRules, QRULES_RESULT_XPATH, COMMANDS_ERROR_FAILED_TO_SET_RESULT);
            node.SetValue(value);
        }

        /// <summary>
        /// Sets the error (if any) returned by the command. If the result of a command is false and the error is set, a messagebox will be be triggered in rulesInitializeRuntime. This also automatically clears the command trigger after setting the result.
        /// </summary>
        /// <param name="ex">The exception that the error message should detail. Optional.</param>
        /// <param name="message">The message that will be set in "error."</param>
        public static void SetError(Exception ex, string message)
        {
            ClearCommand();
            XPathNavigator node = domQRules.SelectSingleNode(QRULES_ERROR_XPATH);
            if (node != null)
            {
                // If we should busy the messagebox with information that may actually be useful when debugging, then do so.
                string s = message;
                if ((ex != null) && UseExtendedErrorMessages())
                {
                    StringBuilder sb = new StringBuilder(message);
                    sb.Append(" Extended Details: ");
                    sb.Append(ex.ToString());
                    if (ex.InnerException != null)
                    {
                        sb.Append("Inner exception detail: ");
                        sb.Append(ex.InnerException.ToString());
                    }
                    s = sb.ToString();
                }
                node.SetValue(s);
            }
        }

        public static void SetError(string message)
        {
            SetError(null, message);
        }

        protected static void SetSuccess(SuccessValue value)
        {
            if (SuccessValue.True == value)
                SetSuccess(SUCCESS_TRUE);
            else
                SetSuccess(SUCCESS_FALSE);
        }

        /// <summary>
        /// Sets whether the rules command succeeded or not. This also automatically clears the command trigger after setting the result.
        /// </summary>
        public static void SetSuccess(string value)
        {
            ClearCommand();
            XPathNavigator node = GetValidNode(domQRules, QRULES_SUCCESS_XPATH, COMMANDS_ERROR_FAILED_TO_SET_SUCCESS);
            node.SetValue(value);
        }
        #endregion

        static void DisableAutoUpdate()
        {
            if (!OpenedInClient())
                return;
            try
            {
                FormHost.CurrentView.DisableAutoUpdate();
            }
            catch
            {
            }
        }

        static void EnableAutoUpdate()
        {
            if (!OpenedInClient())
                return;

            try
            {
                FormHost.CurrentView.EnableAutoUpdate();
            }
            catch
            {
            }
        }


        #region Utility functions
        /// <summary>
        /// Gets a dds/@password value.
        /// </summary>
        /// <param name="dsnamepass">The name for a 2ds holding a password (default if null).</param>
        /// <param name="passwordXPath">The XPath to use to get the password.</param>
        /// <param name="error">The error to throw if retrieving the password fails.</param>
        static XPathNavigator GetPassword(String dsnamepass, String passwordXPath, String error)
        {
            XPathNavigator node = GetValidNode(GetDataSource(dsnamepass), passwordXPath, error);
            return node;
        }

        static bool ValidDate(string date)
        {
            DateTime minimumAllowed;
            DateTime.TryParse("1/1/0001 12:00:00 AM", out minimumAllowed);

            DateTime inputDate;
            DateTime.TryParse(date, out inputDate);

            if (minimumAllowed == inputDate)
                return false;

            return true;
        }

        static void EnsureNorrevikNamespace(XmlNamespaceManager nsm)
        {
            if (!nsm.HasNamespace("QDW"))
                nsm.AddNamespace("QDW", "http://norrevik.com/webservices/");
        }

        static string BuildErrorList(XPathNavigator resultNode)
        {
            XPathNodeIterator errors = resultNode.Select("QDW:Errors/QDW:ErrorInfo", FormHost.NamespaceManager);
            if (errors.Count == 0)
                return "No specific errors were returned.";

            StringBuilder sb = new StringBuilder();
            foreach (XPathNavigator error in errors)
            {
                XPathNavigator code = error.SelectSingleNode("QDW:Code", FormHost.NamespaceManager);
                XPathNavigator msg = error.SelectSingleNode("QDW:Description", FormHost.NamespaceManager);

                sb.AppendFormat("{0}: {1}\r\n", code.Value, msg.Value);
            }

            return sb.ToString();
        }

        static String GetDbxlDocumentsPath(String submit)
        {
            WebServiceConnection serviceConnection = (WebServiceConnection)FormHost.DataConnections[submit];
            string url = serviceConnection.ServiceUrl.ToString();

            int lastIndex = url.ToLower().LastIndexOf("/");
            url = (lastIndex > 0) ? url.Substring(0, lastIndex) + "/Documents" : null;
            return url;
        }
        #endregion


        #endregion
        /// <summary>
        /// Delete
        /// Deletes a node from any XPath (relative or absolute)
        /// </summary>
        public static void Delete()
        {
            string[] validParameters = { "?dsname", "xpath" };
            ValidateParameters(validParameters, DELETE_ERROR_USAGE);

            string dsname = GetParamValue(PARAM_DSNAME);
            string xpath = GetParamValue("xpath");
            
            XPathNavigator dom = Commands.GetDataSource(dsname);
            int iResult = DeleteNodes(dom, xpath);
            if (iResult > 0)
                SetSuccess(SUCCESS_TRUE);
            else
                throw new RulesLibraryException(DELETE_ERROR_MISSING_NODE);
        }
        /// <summary>
        /// ExecuteAction
        /// Executes an InfoPath action.
        /// </summary>
        public static void ExecuteAction()
        {
            string[] validParameters = { "action", "?xmltoedit" };
            ValidateParameters(validParameters, EXECUTEACTION_ERROR_USAGE);

            string strAction = GetParamValue("action");
            string strXmlToEdit = GetParamValue("xmltoedit");

            Microsoft.Office.InfoPath.ActionType actionType;

            try
            {
                actionType = (ActionType)Enum.Parse(typeof(ActionType), strAction.Replace("::", string.Empty), true); 
            }
            catch (ArgumentException ex)
            {
                throw new RulesLibraryException(EXECUTEACTION_ERROR_INVALID_ACTIONTYPE, ex, strAction);
            }

            if (strXmlToEdit == null)
                FormHost.CurrentView.ExecuteAction(actionType);
            else
                FormHost.CurrentView.ExecuteAction(actionType, strXmlToEdit);
            
            SetSuccess(SUCCESS_TRUE);
        }

        /// <summary>
        /// GenerateGuid
        /// Generates a GUID and returns it in the format specified in the input parameter.
        /// </summary>
        private static void GenerateGuid()
        {
            string[] validParameters = { "?format" };
            ValidateParameters(validParameters, GENERATEGUID_ERROR_USAGE);

            string format = GetParamValue("format", "D").ToUpper();
            if ((format != "N") && (format != "D") && (format != "B") && (format != "P"))
                throw new RulesLibraryException(GENERATEGUID_ERROR_FORMAT);
            Guid guid = System.Guid.NewGuid();
            string strResult = guid.ToString(format);
            SetResult(strResult);
            SetSuccess(SUCCESS_TRUE);
        }

        public static void GetUserName()
        {
            string[] validParameters = null;
            ValidateParameters(validParameters, GETUSERNAME_ERROR_USAGE);
            string username = Application.User.UserName;
            SetResult(username);
            SetSuccess(username.Equals("") ? SUCCESS_FALSE : SUCCESS_TRUE);
        }

        public static void RemoveDbxlPi()
        {
            string[] validParameters = { "?dsname" };
            ValidateParameters(validParameters, REMOVEDBXLPI_ERROR_USAGE);

            string dsname = GetParamValue(PARAM_DSNAME);

            RemovePi(NORREVIK_DBXL_PI_NAME, dsname);
        }
    }
}
