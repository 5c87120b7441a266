using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using System.Linq;
using System.IO;
using System.Resources;

using Microsoft.Office.InfoPath;


using RulesLibrary = Norrevik.Tools.RulesLibrary;
using RulesLibraryException = Norrevik.Tools.RulesLibrary.RulesLibraryException;
using Utilities = Norrevik.Utilities;

namespace Norrevik.Tools.RulesLibrary
{
    public abstract partial class Commands
    {
        #region Copy Table

        private static void CopyAttributes(XPathNavigator srcNode, XPathNavigator destNode)
        {
            XPathNodeIterator srcNodeAttributes = srcNode.Select(string.Format("@*[namespace-uri() != '{0}']", XSL_NAMESPACE_URI_NIL));

            for (int i = 1; i <= srcNodeAttributes.Count; i++)
            {
                XPathNavigator singleAttribute = srcNode.SelectSingleNode(string.Format("@*[namespace-uri() != '{0}'][position() = {1}]", XSL_NAMESPACE_URI_NIL, i));
                if (singleAttribute.NamespaceURI == XSL_NAMESPACE_URI_NIL) continue;

                XPathNavigator destAttribute = destNode.SelectSingleNode(string.Format("@*[namespace-uri() != '{0}'][position() = {1}]", XSL_NAMESPACE_URI_NIL, i));

                SetNodeValue(destAttribute, singleAttribute.Value);
            }
        }

 
        private static void TestNodeStructure(XPathNavigator srcNode, XPathNavigator destNode, bool isInside)
        {
            //Find all nested tables (or anything not XHTML)
            XPathNodeIterator nonHTMLSrc = srcNode.Select(string.Format("*/*[namespace-uri() != '{0}']", XHTML_NAMESPACE_URI));
          

            if (nonHTMLSrc.Count > 0)
            {
                throw new System.InvalidOperationException(COPYTABLE_ERROR_DEEP_TABLES);
            }

            //Now test for matching attributes, only non-XSL attributes
            XPathNodeIterator srcAttributes = srcNode.Select(string.Format("@*[namespace-uri() != '{0}']", XSL_NAMESPACE_URI_NIL));
            XPathNodeIterator destAttributes = destNode.Select(string.Format("@*[namespace-uri() != '{0}']", XSL_NAMESPACE_URI_NIL));

            if (srcAttributes.Count != destAttributes.Count)
            {
                List<string> srcAttrNames = NodeList(srcAttributes);
                List<string> destAttrNames = NodeList(destAttributes);
                throw new System.InvalidOperationException(COPYTABLE_ERROR_STRUCTURE_MISMATCH, new Exception(string.Format("Source attribute count: {0}. Destination attribute count: {1}. Source attribute name list: {2}. Destination attribute name list: {3}.", srcAttributes.Count.ToString(), destAttributes.Count.ToString(), string.Join(", ", srcAttrNames.ToArray()), string.Join(", ", destAttrNames.ToArray()))));
            }

            //Then test for matching child elements, but only if at the top level
            if (!isInside)
            {
                XPathNodeIterator srcElements = srcNode.Select(@"*");
                XPathNodeIterator destElements = destNode.Select(@"*");

                if (srcElements.Count != destElements.Count)
                {
                    List<string> srcElementNames = NodeList(srcElements);
                    List<string> destElementNames = NodeList(destElements);
                    throw new System.InvalidOperationException(COPYTABLE_ERROR_STRUCTURE_MISMATCH, new Exception(string.Format("Source element count: {0}. Destination element count: {1}. Source element name list: {2}. Destination element name list: {3}.", srcElements.Count.ToString(), destElements.Count.ToString(), string.Join(", ", srcElementNames.ToArray()), string.Join(", ", destElementNames.ToArray()))));
                }
            }
        }

        private static List<string> NodeList(XPathNodeIterator nodes)
        {
            List<string> list = new List<string>();

            foreach (XPathNavigator node in nodes)
            {
                list.Add(node.Name);
            }

            return list;
        }
        #endregion

        protected static bool ValidateParameters(string[] validParameters, string errorMessage)
        {
            int paramCount = validParameters == null ? 0 : validParameters.Length;
            Array.Resize(ref validParameters, paramCount + 2);
            validParameters[paramCount] = "?resultdestds";
            validParameters[paramCount + 1] = "?resultxpath";

            if ((paramCount == 0) && (null == g_Parameter)) return true;

            if ( (paramCount == 0) && (null != g_Parameter) )
            {
                Dictionary<String, String> tempPresetDic = g_Parameter;
             
                if (((!tempPresetDic.ContainsKey(PARAM_RESULTDS) && !tempPresetDic.ContainsKey(PARAM_RESULTPATH)) || (2 < tempPresetDic.Count)))
                {
                    throw new RulesLibraryException(errorMessage);
                }
                    
            }

            // If the rule does not accept any parameters then just ignore ?resultdestds and ?resultxpath (if specified)
            if ( g_Parameter == null )
            {
                foreach ( String paramStr in validParameters )
                    if ( false == paramStr.StartsWith("?"))
                        throw new RulesLibraryException(errorMessage);

                return true;
            }

            // Make a copy of the global parameter list, so that we can check it off as we validate it
            Dictionary<string, string> tempParamList = 
                new Dictionary<string, string>(g_Parameter);

            foreach (string validParamWithModifiers in validParameters)
            {
                string validParam = validParamWithModifiers;

                bool isRequired;

                if (validParam.Substring(0, 1) == "?")
                {
                    isRequired = false;
                }
                else
                {
                    isRequired = true;
                }

                if (!isRequired)
                {
                    validParam = validParam.Remove(0, 1);
                }

                QRulesCommandParameter foundParam = FindParameter(tempParamList, validParam);

                // Remove the base parameter, the -xpath version, and the -dsname version.
                // But only if they were specified.
                if (foundParam != null)
                {
                    RemoveParameter(tempParamList, foundParam);
                }

                // Even though we removed foundParam from the parameter list,
                // we will still check if its not-null here and not check the
                // paramList itself for a value. Otherwise itemization parameters
                // won't get validated as expected.
                bool paramIsBlank = (foundParam == null || (string.IsNullOrEmpty(foundParam.Value) && string.IsNullOrEmpty(foundParam.XPath)));

                if (isRequired && paramIsBlank)
                {
                    throw new RulesLibraryException("Required parameter unspecified: "
                        + validParam + ". " + errorMessage);
                }
            }

            if (tempParamList.Count > 0)
            {
                string unexpectedParams = string.Join(", "
                    , new List<string>(tempParamList.Keys).ToArray());

                throw new RulesLibraryException(
                    string.Format("Unexpected parameter(s): {0}. {1}"
                        , unexpectedParams
                        , errorMessage
                    )
                );
            }

            return true;
        }

        private static QRulesCommandParameter FindParameter(Dictionary<string, string> parameterSet, string name)
        {
            if (parameterSet == null) { return null; }

            string value, xpath, dataSource;
            bool hasValue = parameterSet.TryGetValue(name, out value);
            bool hasXpath = parameterSet.TryGetValue(name + "-xpath", out xpath);
            bool hasDataSource = parameterSet.TryGetValue(name + "-dsname", out dataSource);

            if (hasValue && hasXpath)
            {
                throw new RulesLibraryException(
                    "{0} and {0}-xpath cannot both be specified.", name);
            }

            if (hasDataSource && !hasXpath)
            {
                throw new RulesLibraryException(
                    "{0}-dsname cannot be specified unless {0}-xpath is specified.", name);
            }

            if (!hasValue && !hasXpath) { return null; }

            return new QRulesCommandParameter()
            {
                Name = name,
                Value = value,
                XPath = xpath,
                DSName = dataSource
            };
        }

        private static void RemoveParameter(Dictionary<string, string> parameterSet, QRulesCommandParameter parameter)
        {
            string[] keys = new string[] { parameter.Name, parameter.Name + "-xpath", parameter.Name + "-dsname" };
            foreach (string key in keys)
            {
                if (parameterSet.ContainsKey(key))
                {
                    parameterSet.Remove(key);
                }
            }
        }

        // Default behavior is to return false if bad string or not found
        protected static bool GetBoolParamValue(string key, bool defaultValue = false)
        {
            string paramVal = GetParamValue(key, null);
            if (paramVal == null)
            {
                return defaultValue;
            }

            paramVal = paramVal.ToLower();
            if (paramVal == "yes" || paramVal == SUCCESS_TRUE || paramVal == "1")
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        //Default behavior is to return 0 if bad string or not found.
        protected static decimal GetDecimalParamValue(string key, decimal defaultValue = 0)
        {
            decimal returnVal;
            string paramVal = GetParamValue(key, null);
            if (paramVal == null || !decimal.TryParse(paramVal, out returnVal))
            {
                return defaultValue;
            }
            return returnVal;
        }

        //Default behavior is to return 0 if bad string or not found.
        protected static double GetDoubleParamValue(string key, double defaultValue = 0, bool allowInvalid = true, bool allowBlanks = true)
        {
            double returnVal;
            string paramVal = GetParamValue(key, null);

            // First, check blank case (account for nulls)
            if (allowBlanks && string.IsNullOrEmpty(paramVal))
            {
                return defaultValue;
            }
            // If we don't allow blanks, the above falls down to those checks;
            // and this throws a proper exception when allowInvalid == false
            if (!double.TryParse(paramVal, out returnVal))
            {
                if (allowInvalid)
                {
                    return defaultValue;
                }

                // If we didn't allow blank returns, this is where we need to throw
                throw new RulesLibraryException("Value '" + paramVal + "' for parameter '" + key + "' is not a valid number.");
            }
            return returnVal;
        }

        //Default behavior is to return 0 if bad string or not found.
        // This cannot differentiate between missing value/param and '0'.
        protected static int GetIntParamValue(string key, int defaultValue = 0, bool allowInvalid = true, bool allowBlanks = true)
        {
            int returnVal;
            string paramVal = GetParamValue(key, null);

            // First, check blank case (account for nulls)
            if (allowBlanks && string.IsNullOrEmpty(paramVal))
            {
                return defaultValue;
            }
            // If we don't allow blanks, the above falls down to those checks;
            // and this throws a proper exception when allowInvalid == false
            if (!int.TryParse(paramVal, out returnVal))
            {
                if (allowInvalid)
                {
                    return defaultValue;
                }

                // If we didn't allow blank returns, this is where we need to throw
                throw new RulesLibraryException("Value '" + paramVal + "' for parameter '" + key + "' is not a valid integer.");
            }
            return returnVal;
        }

        protected static string GetParamValue(string key, string defaultValue = null)
        {
            QRulesCommandParameter param = FindParameter(g_Parameter, key);

            if (param != null)
            {
                if (string.IsNullOrEmpty(param.XPath))
                {
                    return param.Value;
                }
                XPathNavigator root = GetDataSource(param.DSName);
                XPathNavigator node = GetValidNode(
                    root
                    , param.XPath
                    , CreateParamNotFoundByXPathMessage(param));

                return node.Value;
            }
            else
            {
                // Param doesn't exist
                return defaultValue;
            }
        }

        protected static bool IsParamSpecified(string key)
        {
            return (null != FindParameter(g_Parameter, key));
        }

        private static string CreateParamNotFoundByXPathMessage(QRulesCommandParameter param)
        {
            string errorFormat = "Could not find valid node for parameter {0} at XPath {1}"
                    + (string.IsNullOrEmpty(param.DSName) ? "" : " in data source {2}.");

            return string.Format(errorFormat, param.Name, param.XPath, param.DSName);
        }

        #region Get DataSource Methods

        protected static DataConnection GetDataConnection(string dsname)
        {
            VerifyDataConnectionExists(dsname);
            return FormHost.DataConnections[dsname];
        }

        protected static XPathNavigator GetDataSource()
        {
            return FormHost.MainDataSource.CreateNavigator();
        }

        protected static XPathNavigator GetDataSource(string dsname)
        {
            if (dsname != null)
            {
                VerifySecondaryDataSourceExists(dsname);
                return FormHost.DataSources[dsname].CreateNavigator();
            }
            return GetDataSource();
        }

        internal static XPathNavigator TryGetDataSource(string domName)
        {
            DataSource ds = FindDataSource(domName);
            return ds == null ? null : ds.CreateNavigator();
        }
        #endregion

        #region XML Helper Methods    

        #region GET Node/NodeSet methods
        /// <summary>
        /// Takes XPath and returns the node. If the XPath is not valid
        ///     then it raises a Command exception with errorMessage
        /// </summary>
        protected static XPathNavigator GetValidNode(XPathNavigator start, string xpath, string errorMessage)
        {
            XPathNavigator node = GetNode(start, xpath);
            CheckValidNode(node, errorMessage);

            return node;
        }

        protected static XPathNavigator CheckValidNode(XPathNavigator node, string errorMessage)
        {
            if (node == null)
            {
                throw new RulesLibraryException(errorMessage);
            }

            return node;
        }

        /// <summary>
        /// Takes XPath and returns the node. The node passed to this method should
        ///     have the namespace manager
        /// </summary>
        protected static XPathNavigator GetNode(XPathNavigator start, string xpath)
        {
            XPathNavigator node = start.SelectSingleNode(xpath, FormHost.NamespaceManager);
            return node;
        }

        /// <summary>
        /// Takes XPath and returns the node collection. If the XPath is not valid
        ///     then it raises a Command exception with errorMessage
        /// </summary>
        protected static XPathNodeIterator GetValidNodeSet(XPathNavigator start, string xpath,
            string errorMessage = "Error: No nodes were found using the specified XPath.")
        {
            XPathNodeIterator nodes = start.Select(xpath, FormHost.NamespaceManager);

            VerifyXPathExists(nodes.Count, errorMessage);

            return nodes;
        }

        protected IEnumerable<XPathNavigator> GetValidNodes(XPathNavigator context, string path,
            string errorMessage = "Error: No nodes were found using the specified XPath.")
        {
            XPathNodeIterator nodes = context.Select(path, FormHost.NamespaceManager);

            VerifyXPathExists(nodes.Count, errorMessage);

            return GetNodes(nodes);
        }

        protected IEnumerable<XPathNavigator> GetNodes(XPathNodeIterator nodes)
        {
            return nodes.OfType<XPathNavigator>();
        }

        protected IEnumerable<XPathNavigator> GetNodes(XPathNavigator context, string path)
        {
            return GetNodes(context.Select(path, FormHost.NamespaceManager));
        }

        protected IEnumerable<XPathNavigator> GetNodes(string dataSourceName, string path)
        {
            return GetNodes(GetDataSource(dataSourceName), path);
        }
        /// <summary>
        /// Get all the nodes values
        /// </summary>
        /// <param name="dataSourceName">The name of the data source</param>
        /// <param name="path">The xpath to the nodes</param>
        /// <returns>A colelction of each node's value</returns>
        protected IEnumerable<string> GetNodeValues(string dataSourceName, string path)
        {
            return GetNodes(dataSourceName, path).Select(n => n.Value);
        }
        /// <summary>
        /// Get the first node's value
        /// </summary>
        /// <param name="dataSourceName">The name of the data source</param>
        /// <param name="path">The xpath to the nodes</param>
        /// <returns>The value of the first node, or null if there is none</returns>
        protected string GetSingleNodeValue(string dataSourceName, string path)
        {
            return GetNodeValues(dataSourceName, path).FirstOrDefault();
        }
        #endregion

        private static string GetSampleData2dsXPath(string dsname, string xpath)
        {
            if (dsname != null && !xpath.Contains("xd:DataConnection[@Name="))
            {
                xpath = string.Format(SAMPLEDATA_2DS_XPATH_PREFIX, dsname) + (xpath.StartsWith("/") ? "" : "/") + xpath;
            }

            return xpath;
        }


        #region XML DOM manipulation methods
        /// <summary>
        /// Deletes all the nodes and returns the number of nodes deleted.
        /// </summary>
        internal static int DeleteNodes(XPathNodeIterator nodes)
        {
            if (nodes == null) return 0;
            ArrayList copyOfNodes = new ArrayList();

            foreach (XPathNavigator node in nodes)
            {
                copyOfNodes.Add(node.Clone());
            }

            int returnCount = copyOfNodes.Count;

            if (returnCount > 0)
            {
                foreach (XPathNavigator node in copyOfNodes)
                {
                    node.DeleteSelf();
                }
            }

            return returnCount;
        }

        /// <summary>
        /// Calls dom.Select(xpath, namespaceManager) and then passes 
        /// resulting nodes to DeleteNodes(XPathNodeIterator)
        /// </summary>
        internal static int DeleteNodes(XPathNavigator dom, XmlNamespaceManager namespaceManager, string xpath)
        {
            return DeleteNodes(dom.Select(xpath, namespaceManager));
        }

        protected static int DeleteNodes(XPathNavigator dom, string xpath)
        {
            return DeleteNodes(dom, FormHost.NamespaceManager, xpath);
        }

        internal static void SetNil(XPathNavigator node)
        {
            Utilities.SetNil(node);
        }

        protected static void SetNodeValue(XPathNavigator node, string xpath, object valueObject)
        {
            SetNodeValue(node, xpath, FormHost.NamespaceManager, valueObject);
        }

        protected static void SetNodeValue(XPathNavigator node, string xpath, XmlNamespaceManager namespaceManager, object valueObject)
        {
            SetNodeValue(node.SelectSingleNode(xpath, namespaceManager), valueObject);
        }

        protected static void SetNodeValue(XPathNavigator node, object valueObject)
        {
            if (node == null) return;

            string value = valueObject.ToString();

            if (valueObject is bool) value = value.ToLower();

            if (XPathNodeType.Attribute != node.NodeType && value.CompareTo(string.Empty) != 0)
            {
                //If we're giving a non-blank value to a node that is NIL, remove the NIL attribute
                XPathNavigator nilAttr = node.SelectSingleNode(string.Format("@*[local-name() = 'nil' and namespace-uri() = '{0}']", XSL_NAMESPACE_URI_NIL));
                if (nilAttr != null) nilAttr.DeleteSelf();
            }

            if (string.Compare(node.Value, value) != 0)
                node.SetValue(value);
        }

        protected static void SetNodeInnerXml(XPathNavigator node, object valueObject)
        {
            if (node == null) { return; }

            string value = valueObject.ToString();

            if (valueObject is bool)
            {
                value = value.ToLower();
            }

            if (XPathNodeType.Attribute != node.NodeType && !string.IsNullOrEmpty(value))
            {
                // If we're giving a non-blank value to a node that is NIL, remove the NIL attribute
                XPathNavigator nilAttr = node.SelectSingleNode(string.Format("@*[local-name() = 'nil' and namespace-uri() = '{0}']", XSL_NAMESPACE_URI_NIL));
                if (nilAttr != null)
                {
                    nilAttr.DeleteSelf();
                }
            }

            // Setting InnerXml every time can be very expensive. Check if value actually gets changed.
            if (!node.InnerXml.Equals(value))
            {
                SetInnerXml(node, value);
            }
        }

        internal static void AppendNodes(XPathNavigator destNode, IEnumerable<XPathNavigator> newNodes)
        {
            foreach (XPathNavigator node in newNodes)
            {
                destNode.AppendChild(node);
            }
        }

        /// <summary>
        /// Removes any child nodes for node
        /// </summary>
        internal static void RemoveChildren(XPathNavigator node)
        {
            while (node.MoveToFirstChild())
            {
                node.DeleteSelf();
            }
        }

        /// <summary>
        /// Assigns the InnerXml property to the node.
        /// </summary>
        /// <param name="node"></param>
        /// <param name="value"></param>
        private static void SetInnerXml(XPathNavigator node, string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                RemoveChildren(node);
            }
            else
            {
                node.InnerXml = value;
            }
        }

        /// <summary>
        /// Gets string representation of node
        /// </summary>
        protected internal static string GetXmlString(XPathNavigator node, bool inner)
        {
            return inner ? node.InnerXml : node.OuterXml;
        }
        #endregion XML DOM manipulation methods

        #endregion Xml Helper Methods

        private static void SetDestinationNode(string dsnamedest, string xpathdest, string error)
        {
            if (string.IsNullOrEmpty(xpathdest) && !string.IsNullOrEmpty(dsnamedest))
            {
                throw new RulesLibraryException(ERROR_XPATH_FOR_DEST);
            }

            if (!string.IsNullOrEmpty(xpathdest))
            {
                XPathNodeIterator nodes = GetValidNodeSet(GetDataSource(dsnamedest), xpathdest, error);

                foreach (XPathNavigator node in nodes)
                {
                    SetNodeValue(node, g_LastResult);
                }
            }
        }

        #region Set Result/Error

        public static void ClearCommand()
        {
            XPathNavigator node = domQRules.SelectSingleNode(QRULES_COMMAND_XPATH);
            if (node != null)
            {
                // Clear the qRules action
                // This fixes format rule loop issues
                node.SetValue(string.Empty);
            }
        }

        public static void ClearError()
        {
            XPathNavigator node = domQRules.SelectSingleNode(QRULES_ERROR_XPATH);
            if (null != node)
            {
                node.SetValue(string.Empty);
            }

            node = domQRules.SelectSingleNode(QRULES_QUERYDATA_ERROR_XPATH);
            if (null != node)
            {
                node.SetValue(string.Empty);
            }
        }

        public static void SetResult(string value)
        {
            ClearCommand();
            XPathNavigator result = GetValidNode(domQRules, QRULES_RESULT_XPATH, COMMANDS_ERROR_FAILED_TO_SET_RESULT);
            result.SetValue(value);
            g_LastResult = value;
        }

        public static void SetError(Exception ex, string message)
        {
            ClearCommand();
            XPathNavigator error = domQRules.SelectSingleNode(QRULES_ERROR_XPATH);
            if (null != error)
            {
                string errorMsg = message;
                if (ex != null && UseExtendedErrorMessages())
                {
                    StringBuilder b = new StringBuilder(message);
                    b.Append(" Extended Details: ");
                    b.Append(ex.ToString());
                    if (ex.InnerException != null)
                    {
                        b.Append("Inner exception detail: ");
                        b.Append(ex.InnerException.ToString());
                    }
                    errorMsg = b.ToString();
                }

                error.SetValue(errorMsg);
            }
        }

        public static void SetError(string message)
        {
            SetError(null, message);
        }

        internal static void SetSuccess(SuccessValue value)
        {
            String literal;
            if (value == SuccessValue.True) 
                literal = SUCCESS_TRUE;
            else
                literal = SUCCESS_FALSE;

            SetSuccess(literal);
        }

        private static void SetSuccess(bool success)
        {
            SetSuccess(success ? SUCCESS_TRUE : SUCCESS_FALSE);
        }

        private static void SetSuccess(string value)
        {
            ClearCommand();

            XPathNavigator success = GetValidNode(domQRules, QRULES_SUCCESS_XPATH, COMMANDS_ERROR_FAILED_TO_SET_SUCCESS);
            success.SetValue(value);
        }

        /// <summary>
        /// Use this flag to set a flag in the form host telling the form in which to swap the DOM
        /// it shouldn't attempt to execute new qRules commands based on possibly processed data from the server
        /// This fixes loop issues
        /// </summary>
        protected static bool IsSwappingDom
        {
            set
            {
                SetNodeValue(domQRules, QRULES_ISSWAPPINGDOM_XPATH, System.Xml.XmlConvert.ToString(value));
            }
        }
        #endregion

        #region Auto Update methods
        protected static void DisableAutoUpdate()
        {
            if (OpenedInClient())
            {
                try
                {
                    FormHost.CurrentView.DisableAutoUpdate();
                }
                catch
                {
                    // Do nothing
                }
            }
        }

        protected static void EnableAutoUpdate()
        {
            if (OpenedInClient())
            {
                try
                {
                    FormHost.CurrentView.EnableAutoUpdate();
                }
                catch{}
            }
        }
        // takes the action as a delegate to run after DisableAutoUpdate.
        protected static void DisableAutoUpdate(Action action)
        {
            try
            {
                DisableAutoUpdate();
                action();
            }
            finally
            {
                EnableAutoUpdate();
            }
        }
        #endregion

        #region Password methods
        /// <summary>
        /// Retrieves and validates the password node.
        /// </summary>
        /// <param name="dsnamepass">Name of the data source to which the password node belongs.</param>
        /// <param name="passwordXPath">XPath identifying the password node.</param>
        /// <param name="error">Message if the node is invalid.</param>
        /// <returns>The validated password node.</returns>
        private static XPathNavigator GetPassword(string dsnamepass, string passwordXPath, string error)
        {
            XPathNavigator passwordNode = GetValidNode(GetDataSource(dsnamepass), passwordXPath, error);
            return passwordNode;
        }
        #endregion

        #region Misc methods
        private static bool ValidDate(string date)
        {
            DateTime dateTest = new DateTime();
            DateTime.TryParse("1/1/0001 12:00:00 AM", out dateTest);

            DateTime valueDate;
            DateTime.TryParse(date, out valueDate);
            if (dateTest == valueDate)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Adds the QDW and QUK namespaces to the FormHost's namespace manager if they're not already there.
        /// </summary>
        protected static void EnsureNorrevikNamespace()
        {
            XmlNamespaceManager nm = FormHost.NamespaceManager;
            if (!nm.HasNamespace("QDW"))
            {
                nm.AddNamespace("QDW", "http://norrevik.com/webservices/");
            }
            if (!nm.HasNamespace("QUK"))
            {
                nm.AddNamespace("QUK", "http://norrevik.com/querydbxldocumentwithuserkey");
            }
        }

        private static XPathNavigator SelectDocServiceElement(XPathNavigator start, string name)
        {
            if (start == null) { return null; }
            return start.SelectSingleNode(
                string.Concat("*[self::QDW:", name, " or self::QUK:", name, "]")
                , FormHost.NamespaceManager
                );
        }

        private static IList<XPathNavigator> SelectDocServiceElements(XPathNavigator start, string name)
        {
            if (start == null) { return new XPathNavigator[0]; }
            return start.Select(
                string.Concat("*[self::QDW:", name, " or self::QUK:", name, "]")
                , FormHost.NamespaceManager
                ).Cast<XPathNavigator>().ToList();
        }

        protected static string BuildErrorList(XPathNavigator resultNode)
        {
            IList<XPathNavigator> errorInfos = SelectDocServiceElements(
                SelectDocServiceElement(resultNode, "Errors")
                , "ErrorInfo"
                );

            if (!errorInfos.Any()) { return "No specific errors were returned."; }

            IEnumerable<string> errorStrings = errorInfos.Select(
                n => string.Format("{0}: {1}\r\n"
                        , SelectDocServiceElement(n, "Code").Value
                        , SelectDocServiceElement(n, "Description").Value
                    )
                );

            return string.Join(string.Empty, errorStrings.ToArray());
        }
        #endregion Misc Methods

        #region Get DOM Reference methods

        internal static Stream GetTemplateFile(string fileName)
        {
            return FormHost.Template.OpenFileFromPackage(fileName);
        }

        protected static XPathNavigator GetDnsLookupGroup()
        {
            return domQRules.SelectSingleNode(QRULES_DNSLOOKUP_XPATH);
        }

        protected static XPathNavigator GetManifest()
        {
            return FormHost.Template.Manifest;
        }
        #endregion Get DOM Reference methods  

        /// <summary>
        /// Returns FormHost.CurrentView
        /// The CurrentView property was introduced in SPV1, it is now the preferred way to access
        /// the InfoPath view
        /// </summary>
        protected static View GetCurrentView()
        {
            return FormHost.CurrentView;
        }

        #region Check Environment methods

        /// <summary>
        /// Returns true if the form is running in Browser Environment, and false
        /// otherwise.
        /// </summary>
        protected static bool IsBrowser
        {
            get
            {
                return (Application.Environment.IsBrowser);
            }
        }

        /// <summary>
        /// Returns true if the form is running in Mobile Environment, and false
        /// otherwise.
        /// </summary>
        protected static bool IsMobile
        {
            get
            {
                return (Application.Environment.IsMobile);
            }
        }
        #endregion

        #region Plugin Methods
        private static readonly List<Norrevik.Tools.RulesLibrary.Plugins.qRulesPlugin> Plugins = new List<Norrevik.Tools.RulesLibrary.Plugins.qRulesPlugin>();

        protected internal static void RegisterPlugin(Plugins.qRulesPlugin plugin)
        {
            Plugins.Add(plugin);
        }

        protected internal static Command GetCommandFromPlugin(string commandName)
        {
            return Plugins
                .Select(plugin => plugin.GetCommand(commandName))
                .Where(command => command != null)
                .LastOrDefault(); // There's only supposed to be one command registered for the command
        }
        #endregion

        #region Trigonometry helper methods
        protected static void VerifyTrigParamType(string decType, bool input)
        {
            if (decType != "rad" && decType != "deg")
            {
                throw new RulesLibraryException(string.Format(TRIG_INCORRECT_TYPE, input ? "Input" : "Output"));
            }
        }
        #endregion

        #region Input Parameter methods

        private static T FindValue<T>(IEnumerable<KeyValuePair<string, T>> items, string key, StringComparison comparisonType)
        {
            return items
                .Where(kv => string.Equals(kv.Key, key, comparisonType))
                .Select(kv => kv.Value)
                .FirstOrDefault();
        }

        protected static IEnumerable<KeyValuePair<string, string>> GetInputParameters()
        {
            if (!InputParametersLoaded)
            {
                throw new InvalidOperationException("Input parameters have not yet been loaded.");
            }

            List<KeyValuePair<string, string>> inputParameters = FormHost.FormState[QRULES_INPUT_PARAMS_KEY] as List<KeyValuePair<string, string>>;
            if (inputParameters == null)
            {
                throw new InvalidOperationException("Unexpected error: Unable to retrieve list of input parameters.");
            }

            return inputParameters;
        }

        protected static string GetInputParameter(string key)
        {
            List<KeyValuePair<string, string>> inputParameters = GetInputParameters().ToList();
            return FindValue(inputParameters, key, StringComparison.InvariantCulture)
                ?? FindValue(inputParameters, key, StringComparison.InvariantCultureIgnoreCase);
        }

        internal static ViewInfo FindView(XmlFormHostItem formHost, string name)
        {
            return FormHost.ViewInfos
                .OfType<ViewInfo>()
                .FirstOrDefault(view => view.Name == name);
        }
        #endregion

        #region State Retrieval Helpers

        /// <summary>
        /// This is used by qRulesLibraryBase to keep deprecated commands from running in the loading event.
        /// </summary>
        protected bool LoadingEventFinished
        {
            get
            {
                return FormHost.FormState[QRULES_LOADING_EVENT_FINISHED_KEY] as bool? ?? false;
            }
        }

        /// <summary>
        /// Provide a key/value pair of information to store in the form state.
        /// </summary>
        /// <param name="key">The key of the key/value pair to store.</param>
        /// <param name="value">The value of the key/value pair to store.</param>
        protected void SetState(string key, object value)
        {
            FormHost.FormState[key] = value;
        }

        /// <summary>
        /// Returns the value stored in the form state under the given key,
        /// or null if no value has been stored.
        /// </summary>
        /// <param name="key">The key by which you identify the property to return.</param>
        /// <returns>Returns a value stored in the form state.</returns>
        protected object GetState(string key)
        {
            return FormHost.FormState[key] as object;
        }

        protected bool GetBoolState(string key)
        {
            return FormHost.FormState[key] as bool? ?? false;
        }

        #endregion

        #region Xml Manipulation Methods

        #region Delete
        /// <summary>
        /// Removes the node to which xpath evaluates. 
        /// Raises a command exception if no nodes are deleted.
        /// </summary>
        public static void Delete()
        {
            string[] deleteValidParameters = {
                                                 "?dsname",
                                                 PARAM_XPATH
                                             };

            ValidateParameters(deleteValidParameters, DELETE_ERROR_USAGE);

            string dsname = GetParamValue(PARAM_DSNAME, null);
            string xpath = GetParamValue(PARAM_XPATH, null);

            XPathNavigator dom = GetDataSource(dsname);
            int deletedCount = DeleteNodes(dom, xpath);

            if (deletedCount > 0)
            {
                SetSuccess(SUCCESS_TRUE);
            }
            else
            {
                throw new RulesLibraryException(DELETE_ERROR_MISSING_NODE);
            }
        }
        #endregion

        #region Execute
        private static void ExecuteAction()
        {
            throw new RulesLibraryException("ExecuteAction is not available for browser forms.");
        }

        #endregion

        #region GenerateGUIDCommand
        private static void GenerateGuid()
        {
            string[] generateGuidValidParameters = { "?format" };
            ValidateParameters(generateGuidValidParameters, GENERATEGUID_ERROR_USAGE);

            string format = GetParamValue(PARAM_FORMAT, "D").ToUpper();

            if (format != "N" && format != "D" &&
                format != "B" && format != "P")
            {
                throw new RulesLibraryException(GENERATEGUID_ERROR_FORMAT);
            }
            string result = Guid.NewGuid().ToString(format);
            SetResult(result);
            SetSuccess(SUCCESS_TRUE);
        }
        #endregion

        #region GetUserName
        private static void GetUserName()
        {
            string[] validParameters = null;
            ValidateParameters(validParameters, GETUSERNAME_ERROR_USAGE);

            string result = GetUserNameValue();

            SetResult(result);
            SetSuccess(result.Equals("") ? SUCCESS_FALSE : SUCCESS_TRUE);
        }
        #endregion

        internal static string GetUserNameValue()
        {
            string userName = Application.User.UserName;

            return userName;
        }
        #region RemoveDbxlPi
        public static void RemoveDbxlPi()
        {
            string[] removeDbxlPiValidParameters = {                                                
                                                "?dsname"
                                            };

            ValidateParameters(removeDbxlPiValidParameters, REMOVEDBXLPI_ERROR_USAGE);
            string dsname = GetParamValue(PARAM_DSNAME, null);
            RemovePi(NORREVIK_DBXL_PI_NAME, dsname);
        }
        #endregion  
        #endregion      
    }
}
