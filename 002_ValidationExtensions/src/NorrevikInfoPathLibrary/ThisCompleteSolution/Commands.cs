/*
 * Runs form rule commands. SubmitToDbxl submits form data to a document web service, either as one
 * document or one document per selected node. SaveToSharePoint uploads base64 file fields to
 * SharePoint, either in sequence (HTTP PUT or a Copy web service connection) or in the background
 * with WebClient. SortTable sorts a table. Static fields such as link, origFileName,
 * isRunningAsync, asyncFileList, processedNodeCount, errorCount, progressNode and mainDispatcher
 * carry state between steps, so GenerateFileName or UpdateLinks must set origFileName before
 * ClearFieldAndSetLink reads it. Background results are counted under a lock, and only the last
 * one marshals link updates and the final status back to the dispatcher.
 */
namespace Norrevik.Tools.RulesLibrary
{
    using Norrevik.Tools.RulesLibrary.Interfaces;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Threading;
    using System.Windows;
    using System.Xml;
    using System.Xml.XPath;
    using System.Xml.Xsl;
    using Microsoft.Office.InfoPath;
    using Microsoft.SharePoint;

    public abstract partial class Commands
    {
        // SubmitToDbxl?submit=
        //              &doctype=
        //              &docid=
        //              &key=
        //              &user=
        //              &name=
        //              &author=
        //              &desc=
        //              &dsname=
        //              &timeout=
        //              &xpath=
        //              &doctypexpath=
        //              &docidxpath=
        //              &keyxpath=
        //              &namexpath=
        //              &authorxpath=
        //              &descxpath=
        //              &resultdocidxpath=
        //              &resultrefidxpath=
        public static void SubmitToDbxl()
        {
            // parameter setup
            string[] allParams = new string[]
            {
                PARAM_SUBMIT, "?doctype", "?docid", "?key", "?user", "?name", "?author", "?desc", "?dsname", "?timeout",
                "?xpath", "?doctypexpath", "?docidxpath", "?keyxpath", "?namexpath", "?authorxpath", "?descxpath",
                "?resultdocidxpath", "?resultrefidxpath"
            };
            // Checks the supplied parameters against this list and the usage text before any
            // parameter value is read.
            ValidateParameters(allParams, SUBMITTODBXL_ERROR_USAGE);
            // -- parameter values
            // required
            string submitSourceName = GetParamValue(PARAM_SUBMIT, null);
            // optional
            string docType = GetParamValue("doctype", string.Empty);
            string dom = GetParamValue(PARAM_DSNAME, null);
            // conditional
            string docId = GetParamValue("docid", null);
            // A non-null key or keyxpath makes this a key submit, which takes precedence over a
            // user submit further down.
            string key = GetParamValue(PARAM_KEY, null);
            // conditional + optional
            string user = GetParamValue("user", null);
            string docName = GetParamValue("name", string.Empty);
            string author = GetParamValue("author", string.Empty);
            string description = GetParamValue("desc", string.Empty);
            // optional
            string xpath = GetParamValue(PARAM_XPATH, null);
            string docTypeXPath = GetParamValue("doctypexpath", null);
            string docIdXPath = GetParamValue("docidxpath", null);
            string keyXPath = GetParamValue("keyxpath", null);
            string docNameXPath = GetParamValue("namexpath", null);
            string authorXPath = GetParamValue("authorxpath", null);
            string descriptionXPath = GetParamValue("descxpath", null);
            string resultDocIdXPath = GetParamValue("resultdocidxpath", null);
            string resultRefIdXPath = GetParamValue("resultrefidxpath", null);
            // The default of 0 leaves the connection's own timeout in place, because the timeout
            // is applied only when it is greater than zero.
            int timeout = GetIntParamValue("timeout", 0, true, true);

            // workspace communicates refid via pointer
            string refId;

            // make sure this is a full key submit
            bool isKeySubmit = key != null || keyXPath != null;

            // make sure this is a user document submit
            bool isUserSubmit = user != null;

            // verify the submit source
            VerifySecondaryDataSourceExists(submitSourceName);

            // The same name selects both the data connection and its data source. The cast throws
            // InvalidCastException if that connection is not a web service connection.
            WebServiceConnection connMain = (WebServiceConnection)FormHost.DataConnections[submitSourceName];
            DataSource domSubmit = FormHost.DataSources[submitSourceName];

            // Checked before any adapter is used, so that a submit source whose schema lacks the
            // element for the chosen mode fails early. The mode is tested in the same key, then
            // user, then plain order as the dispatch below.
            VerifyCorrectDbxlSubmitAdapter(domSubmit, isKeySubmit, isUserSubmit);

            // All three adapters wrap separate navigators over the same submit source, but each
            // call uses exactly one of them, chosen by isKeySubmit and isUserSubmit.
            SubmitDocument adapterSubmit = new SubmitDocument(domSubmit.CreateNavigator(), connMain);
            SubmitDocumentAsUser adapterSubmitUser = new SubmitDocumentAsUser(domSubmit.CreateNavigator(), connMain);
            SubmitDocumentWithKey adapterSubmitKey = new SubmitDocumentWithKey(domSubmit.CreateNavigator(), connMain);

            XPathNavigator parent = GetDataSource(dom);
            XPathNodeIterator nodes = null;

            // The value is passed to the connection unchanged; it is not scaled as it is in
            // SaveWithHttpRequest.
            if (timeout > 0)
            {
                connMain.Timeout = timeout;
            }

            // Without an xpath the whole selected data source is submitted once. With one, each
            // matching node is submitted as its own document.
            if (xpath == null) // single document update
            {
                // get data node values
                docType = GetNodeValueIfSpecified(docType, parent, docTypeXPath, SUBMITTODBXL_ERROR_FAILED_TO_SELECT_NODE_DOCTYPE);
                // When an XPath is given, the node's text replaces the parameter value. For
                // example, with both docid=5 and docidxpath set, the node text wins.
                docId = GetNodeValueIfSpecified(docId, parent, docIdXPath, SUBMITTODBXL_ERROR_FAILED_TO_SELECT_NODE_DOCID);
                key = GetNodeValueIfSpecified(key, parent, keyXPath, SUBMITTODBXL_ERROR_FAILED_TO_SELECT_NODE_KEY);
                docName = GetNodeValueIfSpecified(docName, parent, docNameXPath, SUBMITTODBXL_ERROR_FAILED_TO_SELECT_NODE_NAME);
                author = GetNodeValueIfSpecified(author, parent, authorXPath, SUBMITTODBXL_ERROR_FAILED_TO_SELECT_NODE_AUTHOR);
                description = GetNodeValueIfSpecified(description, parent, descriptionXPath, SUBMITTODBXL_ERROR_FAILED_TO_SELECT_NODE_DESC);
                // Normalizes the id: "12" stays "12", while "0", "-3", "abc" or an empty string
                // become null.
                docId = GetValidDocId(docId);

                if (isKeySubmit)
                {
                    // The out parameters overwrite docId and refId with the values returned from
                    // the submit; those values are reported below.
                    Utilities.SubmitDocumentWithKey(docType, docName, author, description, adapterSubmitKey, parent, key, out docId, out refId);
                }
                else if (isUserSubmit)
                {
                    Utilities.SubmitDocumentAsUser(docType, user, docName, author, description, adapterSubmitUser, parent, out docId, out refId);
                }
                else
                {
                    Utilities.SubmitDocument(docType, docName, author, description, adapterSubmit, parent, out docId, out refId);
                }

                // set value
                SetResult(docId);

                // report back using xml fragment
                if (resultDocIdXPath != null)
                {
                    // Result nodes are resolved against the selected data source and written
                    // directly with SetValue.
                    XPathNavigator resultsNode = GetValidNode(parent, resultDocIdXPath, SUBMITTODBXL_ERROR_FAILED_TO_SELECT_NODE_RESULTDOCID);
                    resultsNode.SetValue(docId);
                }

                // report back using xml fragment
                if (resultRefIdXPath != null)
                {
                    XPathNavigator resultsNodeRefId = GetValidNode(parent, resultRefIdXPath, SUBMITTODBXL_ERROR_FAILED_TO_SELECT_NODE_RESULTREFID);
                    resultsNodeRefId.SetValue(refId);
                }
            }
            else // set of document updates
            {
                // Every node that matches xpath becomes a separate submit, and its results are
                // written back under that same node.
                nodes = GetValidNodeSet(parent, xpath, ERROR_INVALID_XPATH);

                foreach (XPathNavigator node in nodes)
                {
                    // With several nodes, docId still holds the id returned for the previous node
                    // and key holds its key, so both are cleared. Otherwise the next document
                    // would reuse them unless their XPaths re-read them. Name, author, description
                    // and doctype are not cleared and keep their last value when no XPath re-reads
                    // them.
                    if (nodes.Count > 1)
                    {
                        // retry all the properties, as the document may have children nodes with document ID
                        docId = null;
                        key = null;
                    }

                    // get data node values
                    docType = GetNodeValueIfSpecified(docType, node, docTypeXPath, SUBMITTODBXL_ERROR_FAILED_TO_SELECT_NODE_DOCTYPE);
                    docId = GetNodeValueIfSpecified(docId, node, docIdXPath, SUBMITTODBXL_ERROR_FAILED_TO_SELECT_NODE_DOCID);
                    key = GetNodeValueIfSpecified(key, node, keyXPath, SUBMITTODBXL_ERROR_FAILED_TO_SELECT_NODE_KEY);
                    docName = GetNodeValueIfSpecified(docName, node, docNameXPath, SUBMITTODBXL_ERROR_FAILED_TO_SELECT_NODE_NAME);
                    author = GetNodeValueIfSpecified(author, node, authorXPath, SUBMITTODBXL_ERROR_FAILED_TO_SELECT_NODE_AUTHOR);
                    description = GetNodeValueIfSpecified(description, node, descriptionXPath, SUBMITTODBXL_ERROR_FAILED_TO_SELECT_NODE_DESC);
                    // verify
                    docId = GetValidDocId(docId);

                    // The submitted document is rebuilt from this node alone, so the service
                    // receives the row as a standalone form and not the whole data source.
                    XPathNavigator nodeDom = BuildDomFromNode(parent, node, docId);

                    if (isKeySubmit)
                    {
                        Utilities.SubmitDocumentWithKey(docType, docName, author, description, adapterSubmitKey, nodeDom, key, out docId, out refId);
                    }
                    else if (isUserSubmit)
                    {
                        Utilities.SubmitDocumentAsUser(docType, user, docName, author, description, adapterSubmitUser, nodeDom, out docId, out refId);
                    }
                    else
                    {
                        Utilities.SubmitDocument(docType, docName, author, description, adapterSubmit, nodeDom, out docId, out refId);
                    }

                    // report back using xml fragment
                    if (resultDocIdXPath != null)
                    {
                        // Here the result XPaths are relative to the current node, not to the data
                        // source root as in the single-document branch.
                        XPathNavigator resultsNode = GetValidNode(node, resultDocIdXPath, SUBMITTODBXL_ERROR_FAILED_TO_SELECT_NODE_RESULTDOCID);
                        SetNodeValue(resultsNode, docId);
                    }

                    // report back using xml fragment
                    if (resultRefIdXPath != null)
                    {
                        XPathNavigator resultsNodeRefId = GetValidNode(node, resultRefIdXPath, SUBMITTODBXL_ERROR_FAILED_TO_SELECT_NODE_RESULTREFID);
                        SetNodeValue(resultsNodeRefId, refId);
                    }
                }
            }

            // Success depends only on the docId left by the last submit; an empty id reports
            // false.
            SetSuccess(docId.Equals(string.Empty) ? SUCCESS_FALSE : SUCCESS_TRUE);
        }

        /// <summary>
        /// Returns currentValue untouched when path is null. Otherwise it returns the text of the
        /// node that GetValidNode selects, with errorMessage passed on for a failed lookup.
        /// </summary>
        private static string GetNodeValueIfSpecified(string currentValue, XPathNavigator currentNode, string path, string errorMessage)
        {
            string value = currentValue;
            if (path != null)
            {
                value = GetValidNode(currentNode, path, errorMessage).Value;
            }
            return value;
        }

        /// <summary>
        /// Matching on local-name() ignores namespace prefixes, and '//node()' searches the whole
        /// submit data source for the method element.
        /// </summary>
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

        /// <summary>
        /// Loads the node's OuterXml into a new XmlDocument that shares the source NameTable, so
        /// the node becomes the document root. It then copies the form's top-level processing
        /// instructions in front of it, followed by a document-id instruction when docid is set.
        /// </summary>
        private static XPathNavigator BuildDomFromNode(XPathNavigator dom, XPathNavigator node, string docid)
        {
            // build dom from node
            XmlDocument domXml = new XmlDocument(dom.NameTable);
            domXml.LoadXml(node.OuterXml);

            XPathNavigator dest = domXml.CreateNavigator();
            // Any existing NorrevikDBXL instruction is excluded so that the form's own document id
            // is not copied; a fresh one is added below only when docid is known.
            XPathNodeIterator pis = FormHost.CreateNavigator().Select("/processing-instruction()[local-name() != 'NorrevikDBXL']");

            // Each instruction is inserted directly before the root element, after the ones
            // already inserted, so the copies keep their original order.
            foreach (XPathNavigator pi in pis)
            {
                string ins = pi.OuterXml;
                if (pi.LocalName == INFOPATH_PI_NAME)
                {
                    // Remove the solution version from the PI before submitting to the DBXL server - it gets added back in
                    // the OOTB processing by InfoPath.
                    int startIndex = ins.IndexOf(INFOPATH_SOLUTIONVER_ATTRIBUTE);
                    // Finds the closing quote of the attribute's value, searching from 20
                    // characters past the attribute start. The +1 puts that quote inside the slice
                    // that is cut out, so the text before the attribute and the text after its
                    // value are joined.
                    int endIndex = ins.IndexOf("\"", startIndex + 20) + 1;
                    ins = ins.Substring(0, startIndex) + ins.Substring(endIndex);
                }

                // insert into dest
                dest.SelectSingleNode("/*").InsertBefore(ins);
            }

            if (docid != null)
            {
                // The docid is wrapped in double quotes as a pseudo-attribute, for example
                // docid="42".
                XmlProcessingInstruction norrevikDbxlPi = domXml.CreateProcessingInstruction(NORREVIK_DBXL_PI_NAME, string.Format("docid=\"{0}\"", docid));
                dest.SelectSingleNode("/*").InsertBefore(norrevikDbxlPi.CreateNavigator());
            }

            return dest;
        }

        /// <summary>
        /// Returns the string unchanged only when it parses as a positive int. "007" stays "007",
        /// while a value too large for int fails TryParse, leaves id at 0 and returns null.
        /// </summary>
        private static string GetValidDocId(string docid)
        {
            if (string.IsNullOrEmpty(docid))
            {
                return null;
            }

            int id;
            int.TryParse(docid, out id);
            if (id <= 0)
            {
                return null;
            }

            return docid;
        }

        public static DataSource FindDataSource(string domName)
        {
            DataSource ds = null;

            // A null or empty name means the main data source, so callers can omit dsname.
            if (string.IsNullOrEmpty(domName))
            {
                ds = FormHost.MainDataSource;
            }
            else
            {
                DataSourceCollection domColl = FormHost.DataSources;
                // Linear, case-sensitive name match that stops at the first hit; an unknown name
                // returns null.
                foreach (DataSource dataSource in domColl)
                {
                    if (dataSource.Name.Equals(domName))
                    {
                        ds = dataSource;
                        break;
                    }
                }
            }

            return ds;
        }

        protected static DataSource VerifySecondaryDataSourceExists(string domName)
        {
            DataSource ds = null;

            // A null name is accepted and returns null without a check; only a named source that
            // cannot be found throws.
            if (domName != null)
            {
                ds = FindDataSource(domName);
                if (ds == null)
                {
                    throw new RulesLibraryException(ERROR_MISSING_2DS);
                }
            }

            return ds;
        }

        protected static void VerifyDataConnectionExists(string domName)
        {
            // if parameter is null, move on
            // this is an optional parameter for some commands
            if (domName != null && !DataConnectionExists(domName))
            {
                throw new RulesLibraryException(ERROR_MISSING_DATA_CONNECTION);
            }
        }

        /// <summary>
        /// Case-sensitive scan of the data connections; a null name is reported as not found.
        /// </summary>
        private static bool DataConnectionExists(string domName)
        {
            bool found = false;

            if (domName != null)
            {
                DataConnectionCollection dataConns = FormHost.DataConnections;
                foreach (DataConnection dataConn in dataConns)
                {
                    if (dataConn.Name.Equals(domName))
                    {
                        found = true;
                        break;
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Only a count of exactly zero throws; the default message is used when the caller passes
        /// none.
        /// </summary>
        private static void VerifyXPathExists(int nodeCount, string errorMessage = "Error: No nodes were found using the specified XPath.")
        {
            if (nodeCount == 0)
            {
                throw new RulesLibraryException(errorMessage);
            }
        }

        /// <summary>
        /// Both the file-name attribute and the link attribute must be present on the file node; if
        /// either is missing, an exception is thrown.
        /// </summary>
        internal static void VerifyRequiredAttributesExist(XPathNavigator node)
        {
            if (node.SelectSingleNode(QDIMAGE_ATTRIBUTE_XPATH_QRULESFILENAME, FormHost.NamespaceManager) == null ||
                node.SelectSingleNode(QDIMAGE_ATTRIBUTE_XPATH_QRULESLINK, FormHost.NamespaceManager) == null)
            {
                throw new RulesLibraryException(ERROR_MISSING_REQUIRED_ATTRIBUTES);
            }
        }

        /// <summary>
        /// The reachability check runs only in the client; in browser or mobile forms it is
        /// skipped.
        /// </summary>
        protected static void VerifyUrlIsAccessible(string url)
        {
            if (OpenedInClient() && !Application.IsDestinationReachable(url))
            {
                throw new RulesLibraryException(string.Format(ERROR_DESTINATION_NOT_REACHABLE, url));
            }
        }

        /// <summary>
        /// Throws for browser and mobile forms, naming the command in the message.
        /// </summary>
        private static void VerifyEnvironment(string command)
        {
            if (!OpenedInClient())
            {
                throw new RulesLibraryException(string.Format(ERROR_CLIENT_ONLY_COMMAND, command));
            }
        }

        internal static bool OpenedInBrowserOrMobile()
        {
            return Application.Environment.IsBrowser || Application.Environment.IsMobile;
        }

        internal static bool OpenedInClient()
        {
            return !OpenedInBrowserOrMobile();
        }

        /// <summary>
        /// Re-reads the setting on every call. A missing node keeps the cached value, but an
        /// unparsable one resets it to false, because bool.TryParse assigns false on failure.
        /// </summary>
        public static bool UseExtendedErrorMessages()
        {
            XPathNavigator node = FormHost.DataSources[NORREVIK_RULES_DATA_SOURCE].CreateNavigator().SelectSingleNode(QRULES_FORM_EXTENDEDERRORMESSAGES_XPATH, FormHost.NamespaceManager);
            if (node != null)
            {
                bool.TryParse(node.Value, out _extendedErrorMessages);
            }

            return _extendedErrorMessages;
        }

        /// <summary>
        /// Same read as UseExtendedErrorMessages, but it only refreshes the cached field.
        /// </summary>
        public static void SetExtendedErrorMessages()
        {
            XPathNavigator node = FormHost.DataSources[NORREVIK_RULES_DATA_SOURCE].CreateNavigator().SelectSingleNode(QRULES_FORM_EXTENDEDERRORMESSAGES_XPATH, FormHost.NamespaceManager);
            if (node != null)
            {
                bool.TryParse(node.Value, out _extendedErrorMessages);
            }
        }

        /// <summary>
        /// An explicit use-browser-API flag set to true wins in every environment. Otherwise the
        /// client always gets false, and browser or mobile forms get the inverse of the
        /// web-services setting.
        /// </summary>
        public static bool UseBrowserAPIs()
        {
            XPathNavigator node = FormHost.DataSources[NORREVIK_RULES_DATA_SOURCE].CreateNavigator().SelectSingleNode(NORREVIK_RULES_USE_BROWSER_API_XPATH, FormHost.NamespaceManager);
            bool value = node != null && node.ValueAsBoolean;

            if (value)
            {
                return true;
            }

            if (OpenedInBrowserOrMobile())
            {
                SetUseBrowserAPIs();
                return _useBrowserAPIs;
            }

            return false;
        }

        public static void SetUseBrowserAPIs()
        {
            XPathNavigator node = FormHost.DataSources[NORREVIK_RULES_DATA_SOURCE].CreateNavigator().SelectSingleNode(NORREVIK_RULES_USE_WEB_SERVICES_XPATH, FormHost.NamespaceManager);
            bool value;
            // The cached flag changes only when the node exists and parses. For example, "true"
            // sets _useBrowserAPIs to false and "false" sets it to true; anything else keeps the
            // previous value.
            if (node != null && bool.TryParse(node.Value, out value))
            {
                _useBrowserAPIs = !value;
            }
        }

        private static bool IsSandbox()
        {
            // Case-sensitive substring test on the current application domain's friendly name.
            return AppDomain.CurrentDomain.FriendlyName.Contains("Sandbox");
        }

        public static void SaveToSharePoint()
        {
            // While a background upload is running, a new call returns before validating anything,
            // so it neither reports nor starts a second batch.
            if (isRunningAsync)
            {
                return;
            }

            // parameter setup
            string[] allParams = new string[]
            {
                PARAM_URL, "?dsname", PARAM_XPATH, "?name", "?namexpath", "?overwrite", "?async", "?dsnameprog", 
                "?xpathprog", "?dsnamews", "?dsurl", "?clear", "?uniquename", "?timeout"
            };
            ValidateParameters(allParams, SAVETOSHAREPOINT_ERROR_USAGE);
            // parameter values
            // required params
            string url         = GetParamValue(PARAM_URL, null);
            string dsname      = GetParamValue(PARAM_DSNAME, null);
            string xpath       = GetParamValue(PARAM_XPATH, null);
            // optional params
            string name        = GetParamValue("name", null);
            // Overwrite is compared case-insensitively later on, where only "no" enables the
            // existence checks.
            string overwrite   = GetParamValue(PARAM_OVERWRITE, "no");
            string async       = GetParamValue("async", "no");
            string dsnameprog  = GetParamValue("dsnameprog", null);
            string xpathprog   = GetParamValue("xpathprog", null);
            string dsnamews    = GetParamValue("dsnamews", null);
            string dsurl       = GetParamValue("dsurl", null);
            string namexpath   = GetParamValue("namexpath", null);
            // Clearing defaults to true, so an uploaded field normally loses its file content and
            // keeps only its name and link attributes.
            bool clear         = GetBoolParamValue("clear", true);
            // uniquename defaults to true, which makes idName false. Passing uniquename=false
            // preserves the original file name instead of adding a timestamp prefix.
            bool idName        = !GetBoolParamValue("uniquename", true);
            int timeout        = GetIntParamValue("timeout", 0, true, true);

            // The browser path takes no async, progress or timeout arguments.
            if (UseBrowserAPIs())
            {
                SaveToSharePoint_Browser(url, dsname, xpath, name, namexpath, overwrite, dsnamews, dsurl, clear, idName);
            }
            else
            {
                SaveToSharePoint_Client(url, dsname, xpath, name, namexpath, overwrite, async, dsnameprog, xpathprog, dsnamews, dsurl, clear, idName, timeout);
            }
        }

        private static void SaveToSharePoint_Client(string url, string domName, string nodeXPath, string fileName, string fileNameXPath, string overwriteExisting,
                                        string async, string dsnameprog, string xpathprog, string copyServiceName, string copyServiceUrl, bool clear, bool preserveName, int timeout)
        {
            XPathNavigator parent = GetDataSource(domName);
            // Ensures a trailing slash so that appending the file name yields a valid path, for
            // example ".../Docs" becomes ".../Docs/photo.png".
            if (!url.EndsWith("/"))
            {
                url += "/";
            }

            XPathNodeIterator files = GetValidNodeSet(parent, nodeXPath, ERROR_INVALID_XPATH);
            // Only "yes" starts the background upload; any other value uploads in sequence.
            if (async == "yes")
            {
                SaveWithHttpAsynch(url, files, fileName, overwriteExisting, dsnameprog, xpathprog, preserveName);
            }
            else
            {
                int success = 0;
                foreach (XPathNavigator node in files)
                {
                    // Checked for every matched node, including empty ones, before the emptiness
                    // test below.
                    VerifyRequiredAttributesExist(node);
                    if (!string.IsNullOrEmpty(node.Value))
                    {
                        // The static link is reset to the base URL for each file, because the
                        // callee appends the file name to it by ref.
                        link = url;
                        bool status = SaveFileToSharepoint_Client(node, ref link, fileName, fileNameXPath, overwriteExisting, dsnameprog, xpathprog, copyServiceName, copyServiceUrl, preserveName, timeout);
                        if (status)
                        {
                            // The field is cleared and linked only when async is exactly "no";
                            // other non-"yes" values upload without updating the node.
                            if (async == "no")
                            {
                                ClearFieldAndSetLink(node, link, clear);
                            }
                            success++;
                        }
                        else
                        {
                            // The first failed file throws and stops the loop; files saved before
                            // it stay uploaded and updated.
                            throw new RulesLibraryException(string.Format("Failed to save to SharePoint. URL = '{0}'.", link));
                        }
                    }
                }

                // Reports true if at least one non-empty file was saved, and false when every
                // matched node was empty.
                SetSuccess(success > 0 ? SUCCESS_TRUE : SUCCESS_FALSE);
            }
        }

        /// <summary>
        /// Replaces the file content with a link record. It must run after origFileName has been
        /// set for this same file, because the file-name attribute is taken from that static field.
        /// </summary>
        private static void ClearFieldAndSetLink(XPathNavigator fileNode, string fileLink, bool clear)
        {
            if (clear)
            {
                // Moves to the content child and deletes it; XPathNavigator.DeleteSelf then leaves
                // the navigator on the file node, where xsi:nil is added.
                fileNode.MoveToFirstChild();
                fileNode.DeleteSelf();
                try
                {
                    // this is needed so that the child nodes can be added if the image field is re-populated
                    fileNode.CreateAttribute("xsi", "nil", XSL_NAMESPACE_URI_NIL, SUCCESS_TRUE);
                }
                catch { }
            }

            fileNode.SelectSingleNode(QDIMAGE_ATTRIBUTE_XPATH_QRULESFILENAME, FormHost.NamespaceManager).SetValue(origFileName);
            fileNode.SelectSingleNode(QDIMAGE_ATTRIBUTE_XPATH_QRULESLINK, FormHost.NamespaceManager).SetValue(fileLink);
        }

        /// <summary>
        /// Decodes the field, builds the target name and appends it to url, which the caller sees
        /// through ref. It then saves with a plain PUT, or through the Copy data connection when
        /// copyServiceName is set. It returns false when overwriting is refused or the PUT fails.
        /// </summary>
        public static bool SaveFileToSharepoint_Client(XPathNavigator fileNode, ref string url, string requestedFileName, string fileNameXPath, string overwriteExisting, 
                                                    string dsnameprog, string xpathprog, string copyServiceName, string copyServiceUrl, bool preserveName, int timeout)
        {
            string fileName, fileExtension;
            int id;
            byte[] file;
            // GetBase64Values splits the field's base64 value into the stored file name, the
            // extension, an id and the file bytes.
            GetBase64Values(fileNode.Value, out fileName, out fileExtension, out id, out file);

            fileName = GenerateFileName(requestedFileName, fileNameXPath, fileName, fileExtension, fileNode, preserveName);
            url += fileName;

            // Existence is checked only on the PUT path, when overwrite is "no" and a name was
            // requested or read by XPath. Unlike SaveFileAsync, a preserved original name alone
            // does not trigger the check.
            if (string.IsNullOrEmpty(copyServiceName) && overwriteExisting.ToLowerInvariant().Equals("no"))
            {
                if (!string.IsNullOrEmpty(requestedFileName) || !string.IsNullOrEmpty(fileNameXPath))
                {
                    // only checks using name specified, if any... not the one stored in the node already
                    bool bFileExists = CheckForExisting_Client(url);
                    if (bFileExists)
                    {
                        SetResult("File already exists and overwrite is set to no.");
                        return false;
                    }
                }
            }

            if (string.IsNullOrEmpty(copyServiceName))
            {
                return SaveWithHttpRequest(url, file, timeout);
            }
            else
            {
                return SaveWithDataConnection(url, file, copyServiceName, copyServiceUrl, timeout);
            }
        }

        // Generates a valid file name given specified requestedFileName/fileNameXPath, ID, and known extension
        // Known extension IS assumed to be valid
        private static string GenerateFileName(string requestedFileName, string fileNameXPath, string fileName, string fileExtension, XPathNavigator fileNode, bool preserveName)
        {
            // Side effect: the original name from the field is kept in origFileName for
            // ClearFieldAndSetLink.
            origFileName = fileName;

            string newFileName;
            // Precedence is file-name XPath, then requested name, then preserved original name,
            // then a timestamp-prefixed name. A blank XPath result throws instead of falling
            // through.
            if (!string.IsNullOrEmpty(fileNameXPath))
            {
                XPathNavigator fileNameNode = GetValidNode(fileNode, fileNameXPath, SAVETOSHAREPOINT_ERROR_INVALID_FILENAME_NODE);
                newFileName = fileNameNode.Value;
                if (string.IsNullOrEmpty(newFileName))
                {
                    throw new RulesLibraryException(string.Format(SAVETOSHAREPOINT_ERROR_BLANK_FILENAME_NODE, fileNameXPath));
                }
            }
            else if (!string.IsNullOrEmpty(requestedFileName))
            {
                newFileName = requestedFileName;
            }
            else if (preserveName)
            {
                newFileName = origFileName;
            }
            else
            {
                // If a file with the ID as a name in string format is uploaded to librarys on a 64 bit system regularly, 
                // they will persist to 32 bit systems until a cleanup is run on the 64 bit server.  Setting the filename to a unique name
                // on the 32 side ensures consistent behavior on every save.
                newFileName = DateTime.Now.ToString("yyyyMMddHHmmssfffff") + "_" + fileName;
            }

            // The extension is applied here; SharePointCommon.GetValidFileName receives the chosen
            // name and the known extension separately.
            return SharePointCommon.GetValidFileName(newFileName, fileExtension);
        }

        /// <summary>
        /// Converts each character from Path.GetInvalidFileNameChars into a one-character string,
        /// preserving order.
        /// </summary>
        private static string[] GetInvalidCharStrings()
        {
            char[] invalid = Path.GetInvalidFileNameChars();
            string[] invalidstr = new string[invalid.Length];

            for (int i = 0; i < invalid.Length; i++)
            {
                invalidstr[i] = invalid[i].ToString();
            }

            return invalidstr;
        }

        /// <summary>
        /// Issues a GET with the user's default credentials. Status 200 means the file exists; any
        /// other success status or a 404 means it does not. Every other failure is rethrown as a
        /// RulesLibraryException.
        /// </summary>
        private static bool CheckForExisting_Client(string url)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Credentials = CredentialCache.DefaultCredentials;

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        return true;
                    }
                }

                return false;
            }
            catch (WebException ex)
            {
                if (ex.Status == WebExceptionStatus.ProtocolError &&
                    ex.Response != null)
                {
                    // The error response is closed before the status is tested so that the
                    // connection is released on both branches.
                    var resp = (HttpWebResponse)ex.Response;
                    HttpStatusCode respStatus = resp.StatusCode;
                    resp.Close();
                    if (respStatus == HttpStatusCode.NotFound)
                    {
                        return false;
                    }
                    else
                    {
                        throw new RulesLibraryException("Failed while checking for existing file: {0}", ex.Message);
                    }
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

        /// <summary>
        /// Uploads the bytes with HTTP PUT. Only 200 or 201 count as success; for example, a 204
        /// reply or a failure with no response returns false. Errors while opening or writing the
        /// request stream are not caught here.
        /// </summary>
        private static bool SaveWithHttpRequest(string url, byte[] file, int timeout)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "PUT";
            request.Credentials = CredentialCache.DefaultCredentials;
            request.AllowWriteStreamBuffering = true;

            // NOTE: This time parameter is in *milliseconds*
            if (timeout > 0)
            {
                // The timeout arrives in seconds and is scaled, so 30 becomes 30000.
                request.Timeout = timeout * 1000;
            }

            Stream reqStr = request.GetRequestStream();
            reqStr.Write(file, 0, file.Length);
            reqStr.Flush();
            reqStr.Close();

            HttpWebResponse response = null;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex)
            {
                // A WebException that carries a response, such as a 409, still yields a status
                // code, which is judged below instead of being thrown.
                response = (HttpWebResponse)ex.Response;
            }

            if (response != null)
            {
                HttpStatusCode status = response.StatusCode;
                response.Close();

                if (status == HttpStatusCode.OK || status == HttpStatusCode.Created)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Fills the Copy web service's data source, executes the connection and interprets the
        /// ErrorCode attribute of the reply. It returns true on "Success" and throws in every other
        /// case, so it never returns false.
        /// </summary>
        private static bool SaveWithDataConnection(string url, byte[] file, string copyServiceName, string copyServiceUrl, int timeout)
        {
            VerifyDataConnectionExists(copyServiceName);

            // get new connection
            XPathNavigator workerDom = FormHost.DataSources[copyServiceName].CreateNavigator();
            // Fields are found by local-name prefix, so the namespaces and numbered suffixes in
            // the service schema do not matter.
            XPathNavigator sourceUrl = workerDom.SelectSingleNode("//*[starts-with(local-name(), 'SourceUrl')]");
            XPathNavigator destinationUrl = workerDom.SelectSingleNode("//*[starts-with(local-name(), 'string')]");
            XPathNavigator docBytes = workerDom.SelectSingleNode("//*[starts-with(local-name(), 'Stream')]");
            // Every FieldInformation element is selected and then deleted, so no metadata fields
            // are sent with the copy.
            XPathNodeIterator fieldInfos = workerDom.Select("//*[starts-with(local-name(), 'FieldInformation')]");

            // clear bc only want one field information
            DeleteNodes(fieldInfos);

            // set the values
            sourceUrl.SetValue(" "); // file field
            // The source URL gets a single space, while the destination gets the full file URL
            // built by the caller.
            destinationUrl.SetValue(url); // destination
            docBytes.SetValue(Convert.ToBase64String(file)); // binary file

            XmlDocument outDom = new XmlDocument();
            XmlDocument lastDom = new XmlDocument();

            XPathNavigator outNode = outDom.CreateNavigator();
            XPathNavigator lastNode = lastDom.CreateNavigator();

            // execute the connection
            WebServiceConnection conn = (WebServiceConnection)FormHost.DataConnections[copyServiceName];
            // The finally block restores only the timeout; a ServiceUrl set below stays on the
            // connection after this call.
            int oldTimeout = conn.Timeout;
            try
            {
                // Points the connection at the Copy service under the given site instead of the
                // URL stored in the connection.
                if (!string.IsNullOrEmpty(copyServiceUrl))
                {
                    if (!copyServiceUrl.EndsWith("/"))
                    {
                        copyServiceUrl += "/";
                    }

                    Uri copyService = new Uri(copyServiceUrl + "_vti_bin\\Copy.asmx");
                    conn.ServiceUrl = copyService;
                }

                if (timeout > 0)
                {
                    conn.Timeout = timeout;
                }

                // Output is written into outDom and errors into lastDom.
                conn.Execute(null, outNode, lastNode);

                // Uses the first ErrorCode attribute anywhere in the reply; the comparison with
                // "Success" is exact and case-sensitive.
                XPathNavigator success = outNode.SelectSingleNode("//@ErrorCode");
                if (success != null)
                {
                    if (success.Value.Equals("Success"))
                    {
                        return true;
                    }
                    else
                    {
                        XPathNavigator errorMessageNode = outNode.SelectSingleNode("//@ErrorMessage");
                        string errorMessage = (errorMessageNode == null) ? "Not specified" : errorMessageNode.Value;
                        throw new RulesLibraryException(string.Format("Failed to save to SharePoint. The copy web service returned an error. Error code \"{0}\".  Error message \"{1}\".", success.Value, errorMessage));
                    }
                }
                else
                {
                    throw new RulesLibraryException("Failed to save to SharePoint. The copy web service failed for unknown reasons.");
                }
            }
            finally
            {
                conn.Timeout = oldTimeout;
            }
        }

        /// <summary>
        /// Starts one WebClient upload per non-empty file field and returns without waiting. The
        /// completion handler counts results, and the last one triggers UpdateLinks and the final
        /// Callback on the dispatcher captured here.
        /// </summary>
        private static void SaveWithHttpAsynch(string url, XPathNodeIterator nodes, string requestedFileName, string overwriteExisting, string dsnameprog, string xpathprog, bool preserveName)
        {
            if (isRunningAsync)
            {
                return;
            }

            // Set before any work so that re-entrant calls return at once; it is cleared when
            // there is nothing to upload, on a synchronous error, or in Callback after the last
            // result.
            isRunningAsync = true;
            // The dispatcher is captured on the first call only, which means the thread that first
            // ran this method later receives all UI updates.
            if (mainDispatcher == null)
            {
                mainDispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            }

            // progressNode is reassigned only when xpathprog is given.
            if (!string.IsNullOrEmpty(xpathprog))
            {
                progressNode = GetValidNode(GetDataSource(dsnameprog), xpathprog, SAVETOSHAREPOINT_ERROR_INVALID_PROGRESS_NODE);
            }

            // The list and counters are reset per batch; CountAsyncResult compares their sum with
            // the list size.
            asyncFileList = new List<AsyncFile>();
            processedNodeCount = 0;
            errorCount = 0;

            // Empty fields are skipped, so they are neither uploaded nor counted.
            foreach (XPathNavigator node in nodes)
            {
                if (node.Value != "")
                {
                    AsyncFile newFile = new AsyncFile(url, requestedFileName, overwriteExisting, node, preserveName);
                    asyncFileList.Add(newFile);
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
            }

            try
            {
                foreach (AsyncFile file in asyncFileList)
                {
                    // Each file gets its own WebClient, with default network credentials and no
                    // proxy, and shares the one completion handler.
                    WebClient client = new WebClient();
                    client.Credentials = CredentialCache.DefaultNetworkCredentials;
                    client.Proxy = null;

                    client.UploadDataCompleted += new UploadDataCompletedEventHandler(client_UploadDataCompleted);

                    SaveFileAsync(client, file);
                }
            }
            catch (Exception ex)
            {
                // A synchronous failure while starting uploads clears the running flag, reports a
                // status and rethrows. Uploads already started keep running.
                isRunningAsync = false;
                string status = "An error occurred.";
                SetNodeValue(progressNode, status);
                SetResult(status);
                throw new RulesLibraryException(ex.Message);
            }
        }
        
        /// <summary>
        /// Prepares one file for the background upload; the file-name XPath is not supported here
        /// because an empty path is passed. The AsyncFile is the upload's user state so that the
        /// handler can mark it.
        /// </summary>
        private static void SaveFileAsync(WebClient client, AsyncFile newFile)
        {
            string potentialUrl = newFile.Url;
            string requestedFileName = newFile.RequestedName;
            string overwriteExisting = newFile.Overwrite;
            XPathNavigator node = newFile.FileNode;

            string fileName, fileExtension;
            int id;
            byte[] file;
            GetBase64Values(node.Value, out fileName, out fileExtension, out id, out file);

            fileName = GenerateFileName(requestedFileName, string.Empty, fileName, fileExtension, node, newFile.PreserveName);

            potentialUrl += fileName;
            // The static link is overwritten for each file, so after the loop it holds the last
            // file's URL.
            link = potentialUrl; // save the link

            // Here a preserved original name also counts as specified, so it triggers the
            // existence check.
            bool nameIsSpecified = newFile.PreserveName || !string.IsNullOrEmpty(requestedFileName);
            if (overwriteExisting.ToLowerInvariant().Equals("no"))
            {
                if (nameIsSpecified)
                {
                    // only checks using name specified, if any... not the one that was already stored in the node
                    bool fileExists = CheckForExisting_Client(potentialUrl);
                    if (fileExists)
                    {
                        SetResult("File already exists and overwrite is set to no.");
                        // A null Url marks the file as skipped so that UpdateLinks leaves its
                        // field untouched.
                        newFile.Url = null;
                        // A refused overwrite is counted as a failure. If it is the last
                        // outstanding result, this thread performs the completion steps itself
                        // because no upload event will follow.
                        if (CountAsyncResult(true))
                        {
                            mainDispatcher.Invoke(new UpdateLinkDelegate(UpdateLinks));
                            mainDispatcher.Invoke(new CallBackDelegate(Callback), "Upload complete.");
                        }
                        return;
                    }
                }
            }

            newFile.Url = potentialUrl;
            // The Uri constructor throws for a malformed URL, and that exception reaches the catch
            // in SaveWithHttpAsynch.
            client.UploadDataAsync(new Uri(potentialUrl), "PUT", file, newFile);
        }

        /// <summary>
        /// Runs when a WebClient upload finishes, possibly on a background thread.
        /// </summary>
        static void client_UploadDataCompleted(object sender, UploadDataCompletedEventArgs e)
        {
            // A failed upload gets a null Url so that its field keeps the file content.
            if (e.Error != null) ((AsyncFile)e.UserState).Url = null;
            // Counted before reporting, so Callback below already sees this result in the totals.
            bool allDone = CountAsyncResult(e.Error != null);
            if (e.Error != null)
            {
                // need to call back to the main thread bc you can't modify the UI from a background thread
                mainDispatcher.Invoke(new CallBackDelegate(Callback), "An error occurred uploading: " + e.Error.Message);
            }
            // Only the handler that brings the count to the total gets here. Dispatcher.Invoke
            // blocks until the links are updated, so the final status follows them.
            if (allDone)
            {
                // need to call back to the main thread bc you can't modify the UI from a background thread
                mainDispatcher.Invoke(new UpdateLinkDelegate(UpdateLinks));
                mainDispatcher.Invoke(new CallBackDelegate(Callback), "Upload complete.");
            }
        }

        /// <summary>
        /// Records one result and reports whether it was the last. For example, with 3 files, 2
        /// successes and 1 failure give 2 + 1 == 3, so that call returns true.
        /// </summary>
        private static bool CountAsyncResult(bool failed)
        {
            // The list instance doubles as the lock, so counts from concurrent completions are not
            // lost.
            lock (asyncFileList)
            {
                if (failed) errorCount++; else processedNodeCount++;
                return asyncFileList.Count == processedNodeCount + errorCount;
            }
        }

        /// <summary>
        /// Runs on the dispatcher thread after every result is counted, with automatic updates
        /// suspended through DisableAutoUpdate around the loop.
        /// </summary>
        private static void UpdateLinks()
        {
            DisableAutoUpdate(delegate()
            {
                foreach (AsyncFile file in asyncFileList)
                {
                    // Skipped and failed files have a null Url and keep their content.
                    if (file.Url == null) continue;
                    XPathNavigator fileNode = file.FileNode;
                    string url = file.Url;
                    string fileName, fileExtension;
                    int id;
                    byte[] fileBytes;
                    // Re-decodes each field to restore that file's original name in origFileName,
                    // because ClearFieldAndSetLink reads it and the static field only held the
                    // last file's name.
                    GetBase64Values(fileNode.Value, out fileName, out fileExtension, out id, out fileBytes);
                    origFileName = fileName;
                    // Background uploads always clear the field; the clear parameter of
                    // SaveToSharePoint is not applied here.
                    ClearFieldAndSetLink(fileNode, url, true);
                }
            });
        }

        /// <summary>
        /// Called for each error message and for completion. It always writes the status, but
        /// finalizes only once every file is counted.
        /// </summary>
        private static void Callback(string status)
        {
            SetNodeValue(progressNode, status);
            SetResult(status);

            if (asyncFileList.Count == (processedNodeCount + errorCount))
            {
                // upload completed
                bool successful = errorCount == 0;

                if (successful)
                {
                    SetSuccess(SuccessValue.True);
                }
                else
                {
                    // With errors, the error count message replaces the status text just written
                    // to the result.
                    SetSuccess(SuccessValue.False);
                    SetResult(string.Format("{0} errors occurred during upload.", errorCount.ToString()));
                }

                // Clearing the flag here allows the next SaveToSharePoint call to run.
                isRunningAsync = false;
            }
        }

        public static void SortTable()
        {
            // parameter setup
            string[] allParams = new string[] { "?dsname", "row", "compare", "?order", "?type" };
            ValidateParameters(allParams, SORTTABLE_ERROR_USAGE);
            // parameter values
            string dsname = GetParamValue(PARAM_DSNAME, null);
            string row    = GetParamValue("row", null);
            string compare = GetParamValue("compare", null);
            // Defaults are ascending order and a text comparison when order or type is omitted.
            string order  = GetParamValue("order", "asc");
            string sortType      = GetParamValue(PARAM_TYPE, "text");

            SortTable(dsname, row, compare, order, sortType);

            // Success is reported only if the SortTable overload returns without throwing.
            SetSuccess(SUCCESS_TRUE);
        }
    }
}
