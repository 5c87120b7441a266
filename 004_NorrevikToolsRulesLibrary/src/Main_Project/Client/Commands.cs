using System;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using Microsoft.Office.InfoPath;
using System.Net;
using System.Net.Security;
using System.Windows.Threading;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.DocumentManagement.DocumentSets;
using System.Windows;
using System.Runtime.InteropServices;
using System.Reflection.Emit;

namespace Norrevik.Tools.RulesLibrary
{
    /// <summary>
    /// Provides methods that can be called by Qrules controls using the "Custom action using code" button action.
    /// </summary>
    public abstract partial class Commands
    {
        public static void SubmitToDbxl()
        {
            string[] validParameterNames =          { PARAM_SUBMIT, 
                                                    // Default parameters
                                                    "?doctype", 
                                                    "?docid", 
                                                    "?key", 
                                                    "?user",
                                                    "?name", 
                                                    "?author", 
                                                    "?desc", 
                                                    "?dsname", 
                                                    "?timeout",
                                                    "?xpath", 
                                                    // Custom XPaths
                                                    "?doctypexpath", 
                                                    "?docidxpath", 
                                                    "?keyxpath",
                                                    "?namexpath", 
                                                    "?authorxpath", 
                                                    "?descxpath", 
                                                    // Results output
                                                    "?resultdocidxpath", 
                                                    "?resultrefidxpath"};
            ValidateParameters(validParameterNames, SUBMITTODBXL_ERROR_USAGE);

            string ds = GetParamValue(PARAM_SUBMIT, null);

            string doctype = GetParamValue("doctype", String.Empty);
            string dsname = GetParamValue(PARAM_DSNAME, null);
            string docid = GetParamValue("docid", null);
            string key = GetParamValue(PARAM_KEY, null);
            string user = GetParamValue("user", null);
            string name = GetParamValue("name", String.Empty);
            string author = GetParamValue("author", String.Empty);
            string desc = GetParamValue("desc", String.Empty);

            string xpath = GetParamValue(PARAM_XPATH, null);
            string docTypeXPath = GetParamValue("doctypexpath", null);
            string docIdXPath = GetParamValue("docidxpath", null);
            string keyXPath = GetParamValue("keyxpath", null);
            string nameXPath = GetParamValue("namexpath", null);
            string authorXPath = GetParamValue("authorxpath", null);
            string descXPath = GetParamValue("descxpath", null);
            string resultDocidXPath = GetParamValue("resultdocidxpath", null);
            string resultRefIdXPath = GetParamValue("resultrefidxpath", null);

            int timeout = GetIntParamValue("timeout", 0, true, true);

            string resultReferenceId;

            bool isKeySubmit = key != null || keyXPath != null;
            bool isUserSubmit = user != null;

            VerifySecondaryDataSourceExists(ds);
            WebServiceConnection dbxlConnection = (WebServiceConnection)FormHost.DataConnections[ds];
            DataSource submitConnection = FormHost.DataSources[ds];

            VerifyCorrectDbxlSubmitAdapter(submitConnection, isKeySubmit, isUserSubmit);

            SubmitDocument submitDoc = new SubmitDocument(submitConnection.CreateNavigator(), dbxlConnection);
            SubmitDocumentAsUser submitWithUser = new SubmitDocumentAsUser(submitConnection.CreateNavigator(), dbxlConnection);
            SubmitDocumentWithKey submitWithKey = new SubmitDocumentWithKey(submitConnection.CreateNavigator(), dbxlConnection);
            XPathNavigator dom = GetDataSource(dsname);
            XPathNodeIterator valueNodes = null;

            if (timeout > 0)
                dbxlConnection.Timeout = timeout;

            if (xpath == null)
            {
                // One single submit performed
                doctype = GetNodeValueIfSpecified(doctype, dom, docTypeXPath, SUBMITTODBXL_ERROR_FAILED_TO_SELECT_NODE_DOCTYPE);
                docid = GetNodeValueIfSpecified(docid, dom, docIdXPath, SUBMITTODBXL_ERROR_FAILED_TO_SELECT_NODE_DOCID);
                key = GetNodeValueIfSpecified(key, dom, keyXPath, SUBMITTODBXL_ERROR_FAILED_TO_SELECT_NODE_KEY);
                name = GetNodeValueIfSpecified(name, dom, nameXPath, SUBMITTODBXL_ERROR_FAILED_TO_SELECT_NODE_NAME);
                author = GetNodeValueIfSpecified(author, dom, authorXPath, SUBMITTODBXL_ERROR_FAILED_TO_SELECT_NODE_AUTHOR);
                desc = GetNodeValueIfSpecified(desc, dom, descXPath, SUBMITTODBXL_ERROR_FAILED_TO_SELECT_NODE_DESC);
                docid = GetValidDocId(docid);

                if (isKeySubmit)
                {
                    Utilities.SubmitDocumentWithKey(doctype, name, author, desc, submitWithKey, dom, key, out docid, out resultReferenceId);
                }
                else if (isUserSubmit)
                {
                    Utilities.SubmitDocumentAsUser(doctype, user, name, author, desc, submitWithUser, dom, out docid, out resultReferenceId);
                }
                else
                {
                    Utilities.SubmitDocument(doctype, name, author, desc, submitDoc, dom, out docid, out resultReferenceId);
                }

                SetResult(docid);

                if (resultDocidXPath != null)
                {
                    XPathNavigator resultDocidNode = GetValidNode(dom, resultDocidXPath, SUBMITTODBXL_ERROR_FAILED_TO_SELECT_NODE_RESULTDOCID);
                    resultDocidNode.SetValue(docid);
                }

                if (resultRefIdXPath != null)
                {
                    XPathNavigator resultRefIdNode = GetValidNode(dom, resultRefIdXPath, SUBMITTODBXL_ERROR_FAILED_TO_SELECT_NODE_RESULTREFID);
                    resultRefIdNode.SetValue(resultReferenceId);
                }
            }
            else
            {
                // Multiple submits performed based on XPath selection
                valueNodes = GetValidNodeSet(dom, xpath, ERROR_INVALID_XPATH);

                foreach (XPathNavigator valueNode in valueNodes)
                {
                    // Reset docid & key so that each submit is distinct.  If only one node was selected (one submit performed), then keep them as is.
                    if (valueNodes.Count > 1)
                    {
                        docid = null;
                        key = null;
                    }

                    doctype = GetNodeValueIfSpecified(doctype, valueNode, docTypeXPath, SUBMITTODBXL_ERROR_FAILED_TO_SELECT_NODE_DOCTYPE);
                    docid = GetNodeValueIfSpecified(docid, valueNode, docIdXPath, SUBMITTODBXL_ERROR_FAILED_TO_SELECT_NODE_DOCID);
                    key = GetNodeValueIfSpecified(key, valueNode, keyXPath, SUBMITTODBXL_ERROR_FAILED_TO_SELECT_NODE_KEY);
                    name = GetNodeValueIfSpecified(name, valueNode, nameXPath, SUBMITTODBXL_ERROR_FAILED_TO_SELECT_NODE_NAME);
                    author = GetNodeValueIfSpecified(author, valueNode, authorXPath, SUBMITTODBXL_ERROR_FAILED_TO_SELECT_NODE_AUTHOR);
                    desc = GetNodeValueIfSpecified(desc, valueNode, descXPath, SUBMITTODBXL_ERROR_FAILED_TO_SELECT_NODE_DESC);
                    docid = GetValidDocId(docid);

                    // This works around an issue with namespaces clearing out when you just move a node from whatever its current DOM is to a new one
                    XPathNavigator domToPass = BuildDomFromNode(dom, valueNode, docid);

                    if (isKeySubmit)
                    {
                        Utilities.SubmitDocumentWithKey(doctype, name, author, desc, submitWithKey, domToPass, key, out docid, out resultReferenceId);
                    }
                    else if (isUserSubmit)
                    {
                        Utilities.SubmitDocumentAsUser(doctype, user, name, author, desc, submitWithUser, domToPass, out docid, out resultReferenceId);
                    }
                    else
                    {
                        Utilities.SubmitDocument(doctype, name, author, desc, submitDoc, domToPass, out docid, out resultReferenceId);
                    }

                    if (resultDocidXPath != null)
                    {
                        XPathNavigator resultDocIdNode = GetValidNode(valueNode, resultDocidXPath, SUBMITTODBXL_ERROR_FAILED_TO_SELECT_NODE_RESULTDOCID);
                        SetNodeValue(resultDocIdNode, docid);
                    }

                    if (resultRefIdXPath != null)
                    {
                        XPathNavigator resultRefIdNode = GetValidNode(valueNode, resultRefIdXPath, SUBMITTODBXL_ERROR_FAILED_TO_SELECT_NODE_RESULTREFID);
                        SetNodeValue(resultRefIdNode, resultReferenceId);
                    }
                }
            }

            SetSuccess(docid.Equals(String.Empty) ? SUCCESS_FALSE : SUCCESS_TRUE);
        }

        private static string GetNodeValueIfSpecified(string currentValue, XPathNavigator currentNode, string path, string errorMessage)
        {
            if (path == null)
                return currentValue;

            return GetValidNode(currentNode, path, errorMessage).Value;
        }

        private static void VerifyCorrectDbxlSubmitAdapter(DataSource submitSource, bool isKeySubmit, bool isUserSubmit)
        {
            if (isKeySubmit)
            {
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
            // Create a new XmlDocument and populate it with the contents of the node
            XmlDocument xmlDocument = new XmlDocument(dom.NameTable);
            xmlDocument.LoadXml(node.OuterXml);
            XPathNavigator setDom = xmlDocument.CreateNavigator();

            // Iterate over all preceding processing-instructions in the dom
            var instructions = FormHost.CreateNavigator().Select("/processing-instruction()[local-name() != 'NorrevikDBXL']");

            foreach (XPathNavigator instruction in instructions)
            {
                string originalInstruction = instruction.OuterXml;

                // InfoPath PI are a little finickier.  So do some basic string manipulation to strip off the solutionVersion
                if (instruction.LocalName == INFOPATH_PI_NAME)
                {
                    int indexOfAttribute = originalInstruction.IndexOf(INFOPATH_SOLUTIONVER_ATTRIBUTE);
                    int indexOfEndOfValue = originalInstruction.IndexOf("\"", indexOfAttribute + 20) + 1;
                    originalInstruction = originalInstruction.Substring(0, indexOfAttribute) + originalInstruction.Substring(indexOfEndOfValue);
                }

                // Add them to the new dom
                setDom.SelectSingleNode("/*").InsertBefore(originalInstruction);
            }

            // If there was a docid specified, insert that too as a processing instruction
            if (docid != null)
            {
                XmlProcessingInstruction pi = xmlDocument.CreateProcessingInstruction(NORREVIK_DBXL_PI_NAME, String.Format("docid=\"{0}\"", docid));
                setDom.SelectSingleNode("/*").InsertBefore(pi.CreateNavigator());
            }

            return setDom;
        }

        private static string GetValidDocId(string docid)
        {
            if (String.IsNullOrEmpty(docid)) return null;

            int docidAsInt;
            Int32.TryParse(docid, out docidAsInt);

            if (docidAsInt <= 0) return null;

            return docid;
        }

        public static DataSource FindDataSource(string domName)
        {
            if (String.IsNullOrEmpty(domName))
            {
                return FormHost.MainDataSource;
            }

            DataSourceCollection domCollection = FormHost.DataSources;

            foreach (DataSource dataSource in domCollection)
            {
                if (dataSource.Name.Equals(domName))
                {
                    return dataSource;
                }
            }

            return null;
        }

        /// <summary>
        /// Verifies that a secondary datasource with the given name exists and returns a reference to that DataSource.
        /// If a secondary data source with the specified name does not exist, an error is thrown.
        /// </summary>
        /// <param name="domName"></param>
        /// <returns></returns>
        protected static DataSource VerifySecondaryDataSourceExists(string domName)
        {
            if (null != domName)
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

        /// <summary>
        /// Verifies that a data connection with the exact given name exists.
        /// If such a DataConnection does not exist, an exception is thrown.
        /// </summary>
        /// <param name="domName"></param>
        protected static void VerifyDataConnectionExists(string domName)
        {
            if (null != domName)
            {
                if (!DataConnectionExists(domName))
                {
                    throw new RulesLibraryException(ERROR_MISSING_DATA_CONNECTION);
                }
            }
        }

        /// <summary>
        /// Determines if a data connection with the given full (including "qr:") name exists.
        /// </summary>
        /// <param name="domName"></param>
        /// <returns>True if a DataConnection exists with the given name. False otherwise.</returns>
        private static bool DataConnectionExists(string domName)
        {
            bool result = false;
            if (null != domName)
            {
                DataConnectionCollection connections = FormHost.DataConnections;
                foreach (DataConnection connection in connections)
                {
                    if (connection.Name.Equals(domName))
                    {
                        result = true;
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Verifies that the number of nodes returned from an XPath query is at least 1.
        /// </summary>
        /// <param name="nodeCount"></param>
        /// <param name="errorMessage">An optional error message.</param>
        private static void VerifyXPathExists(int nodeCount, string errorMessage = "Error: No nodes were found using the specified XPath.")
        {
            if (nodeCount == 0)
            {
                throw new RulesLibraryException(errorMessage);
            }
        }

        /// <summary>
        /// Verifies that the pertinent attributes (qRulesFileName & qRulesLink) exist for an image node.
        /// </summary>
        /// <param name="node">Node to verify.</param>
        internal static void VerifyRequiredAttributesExist(XPathNavigator node)
        {
            if (node.SelectSingleNode(QDIMAGE_ATTRIBUTE_XPATH_QRULESFILENAME, FormHost.NamespaceManager) == null ||
                node.SelectSingleNode(QDIMAGE_ATTRIBUTE_XPATH_QRULESLINK, FormHost.NamespaceManager) == null)
            {
                throw new RulesLibraryException(ERROR_MISSING_REQUIRED_ATTRIBUTES);
            }
        }

        /// <summary>
        /// Verifies that the given url is accessible.
        /// </summary>
        /// <param name="url">Url to try to connect to.</param>
        protected static void VerifyUrlIsAccessible(string url)
        {
            if (OpenedInClient()) // Browser client doesn't have access to Application object so can't test accessibility
            {
                if (!Application.IsDestinationReachable(url))
                {
                    throw new RulesLibraryException(String.Format(ERROR_DESTINATION_NOT_REACHABLE, url));
                }
            }
        }

        /// <summary>
        /// This command only makes sense for desktop forms, so call this method in your command to ensure that the rule won't execute from a 
        /// context where the action would fail (browser form, data integration actions).  Use OpenedInClient() instead to check whether or not to
        /// execute the command when the optional parameter is set to block the method from being run outside a desktop environment.
        /// </summary>
        /// <param name="command"></param>
        private static void VerifyEnvironment(string command)
        {
            if (!OpenedInClient())
            {
                throw new RulesLibraryException(String.Format(ERROR_CLIENT_ONLY_COMMAND, command));
            }
        }

        /// <summary>
        /// Used by methods that should only run when the form is opened in the browser (apart from some some special cases).
        /// </summary>
        /// <returns>True if the form is running in a browser, false if it's running in the client InfoPath application.</returns>
        internal static bool OpenedInBrowserOrMobile()
        {
            return (Application.Environment.IsBrowser || Application.Environment.IsMobile);
        }

        /// <summary>
        /// Used by methods that should only run when the form is opened in the client.
        /// </summary>
        /// <returns>True if the form is running in the client InfoPath application, false if it's running in the browser.</returns>
        internal static bool OpenedInClient()
        {
            return !OpenedInBrowserOrMobile();
        }

        /// <summary>
        /// Used by methods that can work either in a browser or in an InfoPath client environment.  Checks for the form attribute
        /// that determines whether or not to use verbose error messages.  Used to display detailed messages to form administrators.
        /// </summary>
        public static bool UseExtendedErrorMessages()
        {
            XPathNavigator rulesNode = FormHost.DataSources[NORREVIK_RULES_DATA_SOURCE].CreateNavigator().SelectSingleNode(QRULES_FORM_EXTENDEDERRORMESSAGES_XPATH, FormHost.NamespaceManager);
            if (rulesNode != null)
            {
                Boolean.TryParse(rulesNode.Value, out _extendedErrorMessages);
            }
            return _extendedErrorMessages;
        }

        /// <summary>
        /// This method is called by Qrules:CustomSetExtendedErrorMessages.  On the form load event, you can call this method to 
        /// set the form attribute that determines whether or not to use verbose error messages.  Used to display detailed messages to form administrators.
        /// </summary>
        public static void SetExtendedErrorMessages()
        {
            XPathNavigator rulesNode = FormHost.DataSources[NORREVIK_RULES_DATA_SOURCE].CreateNavigator().SelectSingleNode(QRULES_FORM_EXTENDEDERRORMESSAGES_XPATH, FormHost.NamespaceManager);
            if (rulesNode != null)
            {
                Boolean.TryParse(rulesNode.Value, out _extendedErrorMessages);
            }
        }

        /// <summary>
        /// This method is called by Qrules:UseBrowserAPIs_InsertIntoDataSource.  It checks for the form attribute that determines whether or not to use the web browser's
        /// APIs instead of the Office client APIs.
        /// </summary>
        public static bool UseBrowserAPIs()
        {
            // If the form designer has turned on to force the browser apis, that overrides everything else
            XPathNavigator forceAPIs = FormHost.DataSources[NORREVIK_RULES_DATA_SOURCE].CreateNavigator().SelectSingleNode(NORREVIK_RULES_USE_BROWSER_API_XPATH, FormHost.NamespaceManager);
            bool forceBrowserAPIs = (forceAPIs != null && forceAPIs.ValueAsBoolean);
            if (forceBrowserAPIs) return true;

            // Check to see if the form was opened using the web browser or on the client
            if (OpenedInBrowserOrMobile())
            {
                SetUseBrowserAPIs();
                return _useBrowserAPIs;
            }

            // Otherwise, return false to indicate that the client should be used.
            return false;
        }

        /// <summary>
        /// This method is called by Qrules:UseBrowserAPIs_InsertIntoDataSource.  On the form load event, you can call this method to 
        /// set the form attribute that determines whether or not to use the web browser's APIs
        /// </summary>
        public static void SetUseBrowserAPIs()
        {
            XPathNavigator rulesNode = FormHost.DataSources[NORREVIK_RULES_DATA_SOURCE].CreateNavigator().SelectSingleNode(NORREVIK_RULES_USE_WEB_SERVICES_XPATH, FormHost.NamespaceManager);
            if (rulesNode != null)
            {
                bool useWebServices = false;
                if (Boolean.TryParse(rulesNode.Value, out useWebServices))
                {
                    _useBrowserAPIs = !useWebServices;
                }
            }
        }

        private static bool IsSandbox()
        {
            return AppDomain.CurrentDomain.FriendlyName.Contains("Sandbox");
        }

        public static void SaveToSharePoint()
        {
            // Make sure this command can't be called if we're already running in async mode.
            if (isRunningAsync) return;

            string[] validParameterNames = {    PARAM_URL,
                                                        "?dsname",  // default: <main ds>
                                                        PARAM_XPATH,
                                                        "?name",
                                                        "?namexpath",
                                                        "?overwrite", // default: no
                                                        "?async", // default: no
                                                        "?dsnameprog",
                                                        "?xpathprog",
                                                        "?dsnamews",
                                                        "?dsurl",
                                                        "?clear", // default: yes
                                                        "?uniquename", // default: yes
                                                        "?timeout"};

            ValidateParameters(validParameterNames, SAVETOSHAREPOINT_ERROR_USAGE);

            string url = GetParamValue(PARAM_URL, null);

            string dsname = GetParamValue(PARAM_DSNAME, null);
            string xpath = GetParamValue(PARAM_XPATH, null);
            string overwriteExisting = GetParamValue(PARAM_OVERWRITE, "no");
            string fileName = GetParamValue("name", null);
            string fileNameXPath = GetParamValue("namexpath", null);
            string async = GetParamValue("async", "no");
            string dsnameprog = GetParamValue("dsnameprog", null);
            string xpathprog = GetParamValue("xpathprog", null);

            // Optional operations to support overwriting existing file
            string copyServiceName = GetParamValue("dsnamews", null);
            string copyServiceUrl = GetParamValue("dsurl", null);

            bool clear = GetBoolParamValue("clear", true);
            bool preserveName = !GetBoolParamValue("uniquename", true); // Negated on purpose - want to default to the uniqueness

            int timeout = GetIntParamValue("timeout", 0, true, true);    // Timeout is specified in seconds

            if (UseBrowserAPIs())
            {
                SaveToSharePoint_Browser(url, dsname, xpath, fileName, fileNameXPath, overwriteExisting, copyServiceName, copyServiceUrl, clear, preserveName);
            }
            else
            {
                SaveToSharePoint_Client(url, dsname, xpath, fileName, fileNameXPath, overwriteExisting, async, dsnameprog, xpathprog, copyServiceName, copyServiceUrl, clear, preserveName, timeout);
            }
        }

        private static void SaveToSharePoint_Client(string url, string domName, string nodeXPath, string fileName, string fileNameXPath, string overwriteExisting, string async, string dsnameprog, string xpathprog, string copyServiceName, string copyServiceUrl, bool clear, bool preserveName, int timeout)
        {
            XPathNavigator theDom = GetDataSource(domName);

            if (!url.EndsWith("/"))
            {
                url = url + "/";
            }

            XPathNodeIterator nodeSet = GetValidNodeSet(theDom, nodeXPath, ERROR_INVALID_XPATH);

            // Perform an async operation (if so specified)
            if (async == "yes")
            {
                SaveWithHttpAsynch(url, nodeSet, fileName, overwriteExisting, dsnameprog, xpathprog, preserveName);
                return;
            }

            // Otherwise do a synchronous operation

            int okNodes = 0;

            foreach (XPathNavigator node in nodeSet)
            {
                VerifyRequiredAttributesExist(node);

                // Blank image are ignored - not counted as successes or errors.
                if (String.IsNullOrEmpty(node.Value))
                {
                    continue;
                }

                link = url;
                bool saveSuccessful = SaveFileToSharepoint_Client(node, ref link, fileName, fileNameXPath, overwriteExisting, dsnameprog, xpathprog, copyServiceName, copyServiceUrl, preserveName, timeout);
                if (saveSuccessful)
                {
                    if (async != "yes")
                    {
                        ClearFieldAndSetLink(node, link, clear);
                    }
                    okNodes++;
                }
                else
                {
                    throw new RulesLibraryException("Failed to save to SharePoint. URL = '" + link + "'.");
                }
            }

            SetSuccess(okNodes > 0 ? SUCCESS_TRUE : SUCCESS_FALSE);
        }

        private static void ClearFieldAndSetLink(XPathNavigator fileNode, string fileLink, bool clear)
        {
            // Clear the node, but save the attribute qual info as descendant nodes aren't important
            if (clear)
            {
                fileNode.MoveToFirstChild();
                fileNode.DeleteSelf();
                try
                {
                    fileNode.CreateAttribute("xsi", "nil", XSL_NAMESPACE_URI_NIL, SUCCESS_TRUE);
                }
                catch
                {
                    // This try/catch is redundant because the nodes get deleted above, however I left it in so that in case the node doesn't get deleted for some reason, the filename and link still gets saved to the nodes for debugging.
                }
            }

            // Set the attributes
            fileNode.SelectSingleNode(QDIMAGE_ATTRIBUTE_XPATH_QRULESFILENAME, FormHost.NamespaceManager).SetValue(origFileName);
            fileNode.SelectSingleNode(QDIMAGE_ATTRIBUTE_XPATH_QRULESLINK, FormHost.NamespaceManager).SetValue(fileLink);
        }

        /// <summary>
        /// Called to save a file on the client.  Used for both browser fallback and Private Cloud.
        /// </summary>
        /// <param name="url">Url to save the file to.  Returns the final url that the file was saved to.</param>
        /// <param name="fileNode">Node containing the file to save.</param>
        /// <param name="requestedFileName">If provided, uses this name as base filename instead of original name or a timestamp.</param>
        /// <param name="fileNameXPath">Uses this file name, relative to the current file node, instead of using the original name or a timestamp.</param>
        /// <param name="overwriteExisting">If not "yes", then calls check if file exists first and doesn't upload if the file already exists.</param>
        /// <param name="dsnameprog">The DataSource DEFAULT: Primary DS</param>
        /// <param name="xpathprog">The XPath to the progress field</param>
        /// <param name="copyServiceName">Optional name for a DataSource that accesses the copy web service.  When specified, only this parameter and the url are required.</param> 
        /// <param name="copyServiceUrl">Optional parameter that is the URL of the site containing the Copy web service.</param>
        /// <param name="timeout">Timeout in seconds for save operation.</param>
        /// <returns></returns>
        public static bool SaveFileToSharepoint_Client(XPathNavigator fileNode, ref string url, string requestedFileName, string fileNameXPath, string overwriteExisting, string dsnameprog, string xpathprog, string copyServiceName, string copyServiceUrl, bool preserveName, int timeout)
        {
            string fileName, fileExtension;
            int fileLen;
            byte[] file;

            // Error checking & extraction operations
            GetBase64Values(fileNode.Value, out fileName, out fileExtension, out fileLen, out file);

            // Set the actual filename and final url. If it's blank or only consists of whitespace, make up a file name using the timestamp.
            fileName = GenerateFileName(requestedFileName, fileNameXPath, fileName, fileExtension, fileNode, preserveName);

            url += fileName;

            // Only check for preexisting image if overwrite does not equal yes and requestedFileName is NOT empty and fileNameXPath is NOT ""

            if (string.IsNullOrEmpty(copyServiceName) && overwriteExisting.ToLowerInvariant().Equals("no") && (!String.IsNullOrEmpty(requestedFileName) || !String.IsNullOrEmpty(fileNameXPath)))
            {
                // Replaced this check with one that doesn't require dependency on ListService.  This wouldn't be easy in the browser form.
                bool wasImagePreexisting = CheckForExisting_Client(url);
                if (wasImagePreexisting)
                {
                    SetResult("File already exists and overwrite is set to no.");
                    return false;
                }
            }

            // If the copy DataConnection has been specified, use that first.  Otherwise, save with HttpRequest.
            if (String.IsNullOrEmpty(copyServiceName))
            {
                return SaveWithHttpRequest(url, file, timeout);
            }
            else
            {
                return SaveWithDataConnection(url, file, copyServiceName, copyServiceUrl, timeout);
            }
        }

        private static string GenerateFileName(string requestedFileName, string fileNameXPath, string fileName, string fileExtension, XPathNavigator fileNode, bool preserveName)
        {
            origFileName = fileName;

            // If they specified a specific file name, use that.
            string name;

            // If fileNameXPath was specified, use that to get the filename
            if (!String.IsNullOrEmpty(fileNameXPath))
            {
                XPathNavigator fileNameNode = GetValidNode(fileNode, fileNameXPath, SAVETOSHAREPOINT_ERROR_INVALID_FILENAME_NODE);

                name = fileNameNode.Value;
            }
            else if (!String.IsNullOrEmpty(requestedFileName))
            {
                name = requestedFileName;
            }
            else
            {
                if (preserveName) // Used the same filename
                {
                    name = origFileName;
                }
                else // Default to a unique filename containing a timestamp
                {
                    name = DateTime.Now.ToString("yyyyMMddHHmmssfffff") + "_" + fileName;
                }
            }

            return SharePointCommon.GetValidFileName(name, fileExtension);
        }

        /// <summary>
        /// Converts invalid filename characters to a human readable equivalent.
        /// </summary>
        /// <returns>An array of strings, each containing a human readable version
        /// of an invalid filename character.</returns>
        private static string[] GetInvalidCharStrings()
        {
            char[] invalidChars = Path.GetInvalidFileNameChars();
            string[] invalidCharStrings = new string[invalidChars.Length];

            for (int i = 0; i < invalidChars.Length; i++)
            {
                invalidCharStrings[i] = invalidChars[i].ToString();
            }

            return invalidCharStrings;
        }

        private static bool CheckForExisting_Client(string url)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Credentials = CredentialCache.DefaultCredentials;
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                HttpStatusCode responseStatus = response.StatusCode;
                response.Close();
                if (responseStatus == HttpStatusCode.OK)
                {
                    return true;
                }
                return false;
            }
            catch (WebException ex)
            {
                if (ex.Status == WebExceptionStatus.ProtocolError && ex.Response != null)
                {
                    HttpWebResponse webresponse = (HttpWebResponse)ex.Response;
                    HttpStatusCode webStatus = webresponse.StatusCode;
                    webresponse.Close();
                    if (webStatus == HttpStatusCode.NotFound)
                    {
                        return false;
                    }
                    throw new RulesLibraryException("Failed while checking for existing file: {0}", ex.Message);
                }
                else
                {
                    throw new RulesLibraryException("Failed while checking for existing file: {0}", ex.Message);
                }
            }
            catch (Exception ex)
            {
                throw new RulesLibraryException("Failed while checking for existing file: {0}", ex.Message);
            }
        }

        private static bool SaveWithHttpRequest(string url, byte[] file, int timeout)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "PUT";
            request.Credentials = CredentialCache.DefaultCredentials;
            request.AllowWriteStreamBuffering = true;

            if (timeout > 0)
                request.Timeout = timeout * 1000;

            // Write the file to the request stream
            Stream requestStream = request.GetRequestStream();

            requestStream.Write(file, 0, file.Length);
            requestStream.Flush();
            requestStream.Close();

            // Always get a response to check if it was saved successfully.
            HttpWebResponse filerequest = null;

            try
            {
                filerequest = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex)
            {
                filerequest = (HttpWebResponse)ex.Response;
            }

            // Read the save results status to determine if the file was saved successfully
            if (filerequest != null)
            {
                HttpStatusCode resultStatus = filerequest.StatusCode;
                filerequest.Close();

                if (resultStatus == HttpStatusCode.OK ||
                    resultStatus == HttpStatusCode.Created)
                {
                    return true;
                }
            }

            return false;
        }

        private static bool SaveWithDataConnection(string url, byte[] file, string copyServiceName, string copyServiceUrl, int timeout)
        {
            VerifyDataConnectionExists(copyServiceName);

            // Obtain the data source used for file saving.
            XPathNavigator saveSource = FormHost.DataSources[copyServiceName].CreateNavigator();

            // Obtain node references.
            XPathNavigator destinationUrl = saveSource.SelectSingleNode("//*[starts-with(local-name(), 'SourceUrl')]");
            XPathNavigator destinationUrlList = saveSource.SelectSingleNode("//*[starts-with(local-name(), 'string')]");
            XPathNavigator fileStream = saveSource.SelectSingleNode("//*[starts-with(local-name(), 'Stream')]");
            XPathNodeIterator fieldInformationSet = saveSource.Select("//*[starts-with(local-name(), 'FieldInformation')]");

            // Remove the cached FieldInformation.
            DeleteNodes(fieldInformationSet);

            // Set the destination (sourceUrl/string element) and Content (Stream element with Base64 encoding).
            destinationUrl.SetValue(" ");
            destinationUrlList.SetValue(url); // Not sure why this can't be a space, but it can't according to http://msdn.microsoft.com/en-us/library/bb854034.aspx#XSLTsp_CopyAsyncWithErrorCode_Usage . . . though maybe it can so long as SetValue is called instead of CreateElement()
            fileStream.SetValue(System.Convert.ToBase64String(file));

            XmlDocument results = new XmlDocument();

            XmlDocument storage = new XmlDocument();

            XPathNavigator resultsNav = results.CreateNavigator();
            XPathNavigator storageNav = storage.CreateNavigator();

            // Restore the original value of the timeout after saving is complete.
            WebServiceConnection _copyWSConnection = (WebServiceConnection)FormHost.DataConnections[copyServiceName];
            int originalTimeout = _copyWSConnection.Timeout;
            try
            {
                if (!String.IsNullOrEmpty(copyServiceUrl))
                {
                    if (!copyServiceUrl.EndsWith("/")) copyServiceUrl += "/";
                    Uri url2 = new Uri(copyServiceUrl + @"_vti_bin\Copy.asmx");
                    _copyWSConnection.ServiceUrl = url2;
                }

                // If a timeout was specified for the save operation, set the timout for the web service connection used to save the file.
                if (timeout > 0)
                {
                    _copyWSConnection.Timeout = timeout;
                }

                // Perform the operation to save the file to SharePoint.
                _copyWSConnection.Execute(null, resultsNav, storageNav);

                // See if there was an error on the request
                XPathNavigator errorcode = resultsNav.SelectSingleNode("//@ErrorCode");
                if (errorcode != null)
                {
                    if (errorcode.Value.Equals("Success"))
                    {
                        return true;
                    }
                    else
                    {
                        XPathNavigator messagenode = resultsNav.SelectSingleNode("//@ErrorMessage");
                        string message = messagenode == null ? "Not specified" : messagenode.Value;
                        throw new RulesLibraryException(String.Format("Failed to save to SharePoint. The copy web service returned an error. Error code \"{0}\".  Error message \"{1}\".", errorcode.Value, message));
                    }
                }
                else
                {
                    throw new RulesLibraryException("Failed to save to SharePoint. The copy web service failed for unknown reasons.");
                }
            }
            finally
            {
                _copyWSConnection.Timeout = originalTimeout;
            }
        }

        private static void SaveWithHttpAsynch(string url, XPathNodeIterator nodes, string requestedFileName, string overwriteExisting, string dsnameprog, string xpathprog, bool preserveName)
        {
            if (isRunningAsync)
                return;
            isRunningAsync = true;

            if (null == mainDispatcher) mainDispatcher = Dispatcher.CurrentDispatcher;

            if (!string.IsNullOrEmpty(xpathprog)) progressNode = GetValidNode(GetDataSource(dsnameprog), xpathprog, SAVETOSHAREPOINT_ERROR_INVALID_PROGRESS_NODE);

            asyncFileList = new List<AsyncFile>();
            processedNodeCount = 0;
            errorCount = 0;

            //Get the list of files to upload.
            foreach (XPathNavigator node in nodes)
            {
                if (node.Value != "") //Exclude blank nodes
                {
                    AsyncFile afile = new AsyncFile(url, requestedFileName, overwriteExisting, node, preserveName);

                    asyncFileList.Add(afile);
                }
            }

            if (asyncFileList.Count > 0)
            {
                SetNodeValue(progressNode, "Upload in progress...");
                SetResult("Upload in progress...");
            }
            else
            {
                isRunningAsync = false;
                SetSuccess(SUCCESS_FALSE);
                return;
            }

            //Upload each file.
            try
            {
                foreach (AsyncFile nf in asyncFileList)
                {
                    WebClient client = new WebClient();
                    client.Credentials = CredentialCache.DefaultNetworkCredentials;
                    client.Proxy = null; //Eliminates problem when there are two Ethernet captors connected to the computer.
                    client.UploadDataCompleted += new UploadDataCompletedEventHandler(client_UploadDataCompleted);

                    SaveFileAsync(client, nf);
                }
            }
            catch (Exception ex)
            {
                isRunningAsync = false;
                string s = "An error occurred.";
                SetNodeValue(progressNode, s);
                SetResult(s);
                throw new RulesLibraryException(ex.Message);
            }
        }

        private static void SaveFileAsync(WebClient client, AsyncFile newFile)
        {
            //Upload a file to the specified Document Library.
            string url = newFile.Url;
            string requestedFileName = newFile.RequestedName;
            string overwriteExisting = newFile.Overwrite;
            XPathNavigator fileNode = newFile.FileNode;

            //Parse a string to get file name, extension, and size and convert string file data to a byte array to upload.
            string fileName, fileExtension;
            int fileLen;
            byte[] file;
            GetBase64Values(fileNode.Value, out fileName, out fileExtension, out fileLen, out file);

            fileName = GenerateFileName(requestedFileName, String.Empty, fileName, fileExtension, fileNode, newFile.PreserveName);

            url += fileName;

            link = url;

            bool checkForExisting = newFile.PreserveName || !string.IsNullOrEmpty(requestedFileName);
            if (overwriteExisting.ToLowerInvariant().Equals("no") && checkForExisting)
            {
                bool filePreExists = CheckForExisting_Client(url);
                if (filePreExists)
                {
                    SetResult("File already exists and overwrite is set to no.");
                    newFile.Url = null;
                    if (CountAsyncResult(true))
                    {
                        mainDispatcher.Invoke(new UpdateLinkDelegate(UpdateLinks));
                        mainDispatcher.Invoke(new CallBackDelegate(Callback), new object[] { "Upload complete." });
                    }
                    return;
                }
            }

            newFile.Url = url; //Return the URL to the calling method.
            client.UploadDataAsync(new Uri(url), "PUT", file, newFile);
        }

        /// <summary>
        /// Event handler to catch completion of file upload.
        /// </summary>
        private static void client_UploadDataCompleted(object sender, UploadDataCompletedEventArgs e)
        {
            if (e.Error != null) ((AsyncFile)e.UserState).Url = null;
            bool allDone = CountAsyncResult(e.Error != null);
            if (e.Error != null)
            {
                mainDispatcher.Invoke(new CallBackDelegate(Callback), new object[] { "An error occurred uploading: " + e.Error.Message });
            }
            if (allDone)
            {
                //To be executed after all uploads are complete.
                mainDispatcher.Invoke(new UpdateLinkDelegate(UpdateLinks));

                mainDispatcher.Invoke(new CallBackDelegate(Callback), new object[] { "Upload complete." });
            }
        }

        private static bool CountAsyncResult(bool failed)
        {
            lock (asyncFileList)
            {
                if (failed) errorCount++; else processedNodeCount++;
                return asyncFileList.Count == processedNodeCount + errorCount;
            }
        }

        private static void UpdateLinks()
        {
            DisableAutoUpdate(() =>
            {
                //Update the link node for each successfully uploaded image.
                foreach (AsyncFile nf in asyncFileList)
                {
                    if (nf.Url == null) continue;
                    XPathNavigator fileNode = nf.FileNode;
                    string fileLink = nf.Url;
                    string fileExtension;
                    int fileLen;
                    byte[] file;
                    GetBase64Values(fileNode.Value, out origFileName, out fileExtension, out fileLen, out file);
                    ClearFieldAndSetLink(fileNode, fileLink, /* clear = */ true);
                }
            });
        }

        /// <summary>
        /// Method to ensure that the progress node and result are updated with the final result of the async upload.
        /// </summary>
        private static void Callback(string status)
        {
            SetNodeValue(progressNode, status);
            SetResult(status);

            if (asyncFileList.Count == processedNodeCount + errorCount) // Final file has been uploaded.
            {
                bool success = (errorCount == 0);
                if (success)
                {
                    SetSuccess(SuccessValue.True);
                }
                else
                {
                    SetSuccess(SuccessValue.False);
                    SetResult(String.Format("{0} errors occurred during upload.", errorCount.ToString()));
                }

                isRunningAsync = false;
            }
        }

        public static void SortTable()
        {
            string[] validParameterNames = { "?dsname", "row", "compare", "?order", "?type" };

            ValidateParameters(validParameterNames, SORTTABLE_ERROR_USAGE);

            string dsname = GetParamValue(PARAM_DSNAME, null);
            string nodeXpath = GetParamValue("row", null);
            string compareXPath = GetParamValue("compare", null);
            string order = GetParamValue("order", "asc");
            string type = GetParamValue(PARAM_TYPE, "text");

            SortTable(dsname, nodeXpath, compareXPath, order, type);

            SetSuccess(SUCCESS_TRUE);
        }

        /// <summary>
        /// Sorts the rows by the comma-separated compare fields, each with its own order (asc | desc) and type (text | number).
        /// </summary>
        private static void SortTable(string dsname, string rowXPath, string compareXPaths, string orders, string types)
        {
            XPathNavigator dom = GetDataSource(dsname);
            List<XPathNavigator> rows = new List<XPathNavigator>();
            foreach (XPathNavigator row in dom.Select(rowXPath, FormHost.NamespaceManager))
            {
                rows.Add(row.Clone());
            }
            if (rows.Count == 0) throw new RulesLibraryException(SORTTABLE_ERROR_FAILED_TO_SELECT_ROW);
            XPathNavigator table = rows[0].Clone();
            if (!table.MoveToParent()) throw new RulesLibraryException(SORTTABLE_ERROR_FAILED_TO_SELECT_TABLE);

            string[] compares = compareXPaths.Split(',');
            string[] orderList = orders.Split(',');
            string[] typeList = types.Split(',');
            if (orderList.Length != compares.Length || typeList.Length != compares.Length)
                throw new RulesLibraryException(SORTTABLE_ERROR_SORT_FIELD_COUNT_MISMATCH);

            string[][] keys = rows.Select(row => compares.Select(compare => GetSortValue(row, compare.Trim())).ToArray()).ToArray();
            IOrderedEnumerable<int> sorted = null;
            for (int i = 0; i < compares.Length; i++)
            {
                string sortOrder = orderList[i].Trim().ToLowerInvariant();
                if (sortOrder != "asc" && sortOrder != "desc") throw new RulesLibraryException(SORTTABLE_ERROR_INVALID_ORDER);
                bool descending = sortOrder == "desc";
                int field = i;
                Func<int, IComparable> key = typeList[i].Trim().ToLowerInvariant() == "number"
                    ? (Func<int, IComparable>)(row => ToSortNumber(keys[row][field]))
                    : row => keys[row][field];
                if (sorted == null)
                    sorted = descending ? Enumerable.Range(0, rows.Count).OrderByDescending(key) : Enumerable.Range(0, rows.Count).OrderBy(key);
                else
                    sorted = descending ? sorted.ThenByDescending(key) : sorted.ThenBy(key);
            }

            foreach (int row in sorted.ToList())
            {
                rows[0].InsertBefore(rows[row]);
            }
            foreach (XPathNavigator row in rows)
            {
                row.DeleteSelf();
            }
        }

        private static string GetSortValue(XPathNavigator row, string compareXPath)
        {
            XPathNavigator field = row.SelectSingleNode(compareXPath, FormHost.NamespaceManager);
            if (field == null) throw new RulesLibraryException(SORTTABLE_ERROR_FAILED_TO_SELECT_FIELD + compareXPath);
            return field.Value;
        }

        private static double ToSortNumber(string value)
        {
            double number;
            return double.TryParse(value, out number) ? number : double.MinValue;
        }
    }
}
