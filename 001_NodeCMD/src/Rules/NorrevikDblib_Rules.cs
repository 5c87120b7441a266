/*
 * Wraps form data connections that call web services: each wrapper class holds a navigator on one
 * data source together with the DataConnection that fills it. A caller sets parameters, which are
 * written into the source's queryFields subtree by XPath. It then runs the query, and afterwards
 * reads results or errors from the dataFields subtree. So the order is always set values, execute,
 * then read. Exceptions from Execute are caught and kept, and Utilities.GetError turns them into
 * text. Utilities also keeps submission metadata in a processing instruction on the submitted
 * document, marks empty nillable elements with xsi:nil, and copies a filtered row value to a
 * target through IState.
 */
namespace Norrevik
{
    using System;
    using System.Xml;
    using System.Xml.XPath;
    using System.Collections.Generic;
    using Microsoft.Office.InfoPath;

    /// <summary>
    /// Common base for row-enumerating queries; a subclass supplies the two absolute XPaths that
    /// locate its query parameters and its result set inside the same data source.
    /// </summary>
    internal abstract class GetColumnsForRowsBase
    {
        /// <summary>
        /// A clone of the caller's navigator: it can be moved without disturbing the caller's
        /// navigator, yet SetValue through it still edits the same data source.
        /// </summary>
        protected XPathNavigator _dataSourceRoot;
        protected DataConnection _dataConnection;
        /// <summary>
        /// Configuration document whose /ECOConfig/ErrorHandling/Message and Details nodes receive
        /// the outcome of Query; both nodes must exist or Query itself throws.
        /// </summary>
        protected XPathNavigator _configRoot;
        /// <summary>
        /// Exception from the last failed Query, cleared at the start of each Query so GetError
        /// reports only the latest run.
        /// </summary>
        protected Exception _exception;

        /// <summary>
        /// Absolute path of the parameter element; SetQueryValue and GetQueryValue resolve their
        /// relative paths under it.
        /// </summary>
        public abstract string GetQueryPath();
        /// <summary>
        /// Absolute path of the result element; the rows are expected under its Rows/row children.
        /// </summary>
        public abstract string GetResultsPath();

        private static XmlNamespaceManager CreateNamespaceManager()
        {
            XmlNamespaceManager resolver = new XmlNamespaceManager(new NameTable());
            resolver.AddNamespace("dfs", "http://schemas.microsoft.com/office/infopath/2003/dataFormSolution");
            resolver.AddNamespace("tns", "http://norrevik.com/databaseservice");
            return resolver;
        }

        /// <summary>
        /// Shared by every instance and by the static helpers, because every path in this class
        /// uses the dfs and tns prefixes.
        /// </summary>
        public static XmlNamespaceManager NamespaceManager = CreateNamespaceManager();

        public GetColumnsForRowsBase(XPathNavigator dataSourceRoot, DataConnection dataConnection, XPathNavigator configRoot)
        {
            _dataSourceRoot = dataSourceRoot.Clone();
            _dataConnection = dataConnection;
            _configRoot = configRoot;
        }

        /// <summary>
        /// The query root is looked up again on each call, so a missing element in either path
        /// surfaces as a NullReferenceException here.
        /// </summary>
        protected void SetQueryValue(string xpath, string value)
        {
            XPathNavigator root = _dataSourceRoot.SelectSingleNode(GetQueryPath(), NamespaceManager);
            root.SelectSingleNode(xpath, NamespaceManager).SetValue(value);
        }

        protected string GetQueryValue(string xpath)
        {
            XPathNavigator root = _dataSourceRoot.SelectSingleNode(GetQueryPath(), NamespaceManager);
            return root.SelectSingleNode(xpath, NamespaceManager).Value;
        }

        public string Database
        {
            get { return GetQueryValue("tns:database"); }
            set { SetQueryValue("tns:database", value); }
        }

        public string Table
        {
            get { return GetQueryValue("tns:table"); }
            set { SetQueryValue("tns:table", value); }
        }

        /// <summary>
        /// Returns false instead of throwing; on failure the config document gets a message naming
        /// the current Table plus the full inner-exception text, and GetError returns the same
        /// text.
        /// </summary>
        public bool Query()
        {
            try
            {
                _exception = null;
                // The old message is blanked before executing, so a success leaves no stale error
                // text behind; Details is only written on failure.
                this._configRoot.CreateNavigator().SelectSingleNode("/ECOConfig/ErrorHandling/Message").SetValue(string.Empty);
                _dataConnection.Execute();
                return true;
            }
            catch (Exception ex2)
            {
                this._exception = ex2;
                this._configRoot.CreateNavigator().SelectSingleNode("/ECOConfig/ErrorHandling/Message").SetValue("Could not enumerate table " + this.Table);
                this._configRoot.CreateNavigator().SelectSingleNode("/ECOConfig/ErrorHandling/Details").SetValue(this.GetError());
            }
            return false;
        }

        /// <summary>
        /// Each name must match a data source on the form; every listed source has its rows
        /// removed.
        /// </summary>
        public static void ClearDataSources(XmlFormHostItem form, params string[] dataSourceNames)
        {
            foreach (string dataSourceName in dataSourceNames)
            {
                ClearDataSource(form.DataSources[dataSourceName].CreateNavigator());
            }
        }

        /// <summary>
        /// Deletes every row in one call: DeleteRange removes the first row, the last row and all
        /// siblings in between. An empty source (no row found) is left untouched.
        /// </summary>
        public static void ClearDataSource(XPathNavigator dataSourceRoot)
        {
            XPathNavigator node = dataSourceRoot.SelectSingleNode("//Rows/row", NamespaceManager);
            if (node != null)
            {
                node.DeleteRange(dataSourceRoot.SelectSingleNode("//Rows/row[position()=last()]", NamespaceManager));
            }
        }

        /// <summary>
        /// Returns null when the result element or its Rows child is absent, for example before any
        /// Query has filled the source.
        /// </summary>
        public XPathNavigator GetRowsNavigator()
        {
            return _dataSourceRoot.SelectSingleNode(GetResultsPath() + "/Rows", NamespaceManager);
        }

        /// <summary>
        /// Each row becomes a dictionary keyed by the qualified child element name, prefix
        /// included, mapped to its text value. Two children with the same name make Dictionary.Add
        /// throw.
        /// </summary>
        public List<Dictionary<string, string>> GetRows()
        {
            List<Dictionary<string, string>> rows = new List<Dictionary<string, string>>();
            foreach (XPathNavigator row in _dataSourceRoot.Select(GetResultsPath() + "/Rows/row", NamespaceManager))
            {
                Dictionary<string, string> rowDictionary = new Dictionary<string, string>();
                rows.Add(rowDictionary);
                foreach (XPathNavigator col in row.SelectChildren(XPathNodeType.Element))
                {
                    rowDictionary.Add(col.Name, col.Value);
                }
            }
            return rows;
        }

        /// <summary>
        /// Empty string when the last Query succeeded or none has run yet.
        /// </summary>
        public string GetError()
        {
            if (_exception != null)
            {
                return Utilities.GetError(_exception);
            }
            return string.Empty;
        }

    }

    /// <summary>
    /// Query for the GetColumnsForRows operation; filters are sent as two parallel string lists,
    /// one of column names and one of criteria.
    /// </summary>
    internal class GetColumnsForRows : GetColumnsForRowsBase
    {
        public GetColumnsForRows(XPathNavigator dataSourceRoot, DataConnection dataConnection, XPathNavigator configRoot)
            : base(dataSourceRoot, dataConnection, configRoot)
        {
        }

        public override string GetQueryPath()
        {
            return "/dfs:myFields/dfs:queryFields/tns:GetColumnsForRows";
        }

        public override string GetResultsPath()
        {
            return "/dfs:myFields/dfs:dataFields/tns:GetColumnsForRowsResponse/tns:GetColumnsForRowsResult";
        }

        /// <summary>
        /// Replaces the columns parameter with an empty element, dropping every column previously
        /// listed.
        /// </summary>
        public void ClearColumns()
        {
            XPathNavigator root = _dataSourceRoot.SelectSingleNode("/dfs:myFields/dfs:queryFields/tns:GetColumnsForRows", NamespaceManager);
            root.SelectSingleNode("tns:columns", NamespaceManager).ReplaceSelf("<tns:columns/>");
        }

        /// <summary>
        /// Both lists are emptied together so their entries stay paired by position.
        /// </summary>
        public void ClearFilters()
        {
            XPathNavigator root = _dataSourceRoot.SelectSingleNode("/dfs:myFields/dfs:queryFields/tns:GetColumnsForRows", NamespaceManager);
            root.SelectSingleNode("tns:filterColumns", NamespaceManager).ReplaceSelf("<tns:filterColumns/>");
            root.SelectSingleNode("tns:filterCriteria", NamespaceManager).ReplaceSelf("<tns:filterCriteria/>");
        }

        /// <summary>
        /// Appends one entry to each list; e.g. AddFilter("Status", "Open") after AddFilter("Id",
        /// "7") leaves columns [Id, Status] and criteria [7, Open], paired by index.
        /// </summary>
        public void AddFilter(string filterName, string filterValue)
        {
            XPathNavigator root = _dataSourceRoot.SelectSingleNode("/dfs:myFields/dfs:queryFields/tns:GetColumnsForRows", NamespaceManager);

            XPathNavigator filterForColumns = root.SelectSingleNode("tns:filterColumns", NamespaceManager);
            filterForColumns.AppendChildElement("tns", "string", NamespaceManager.LookupNamespace("tns"), filterName);

            XPathNavigator filterForCriteria = root.SelectSingleNode("tns:filterCriteria", NamespaceManager);
            filterForCriteria.AppendChildElement("tns", "string", NamespaceManager.LookupNamespace("tns"), filterValue);
        }

        /// <summary>
        /// The outcome is not returned; it shows only through GetError and the configuration's
        /// error nodes.
        /// </summary>
        public void QueryWithFilters(string[] filterNames, string[] filterValues)
        {
            ClearFilters();
            // This check runs after ClearFilters, so mismatched arrays still leave the earlier
            // filters removed before the exception is thrown.
            if (filterNames.Length != filterValues.Length)
            {
                throw new ArgumentException("filterNames array length does not match the one of filterValues");
            }
            for (int i = 0; i < filterNames.Length; ++i)
            {
                AddFilter(filterNames[i], filterValues[i]);
            }
            Query();
        }

    }

    /// <summary>This class encapsulates the calls to the GetUserInfo web service.</summary>
    internal class GetUserInfo
    {
        /// <summary>
        /// Navigator on the user-info data source; the paths used with it are relative, so it must
        /// be positioned on the document root.
        /// </summary>
        private XPathNavigator _dataSourceRoot;
        private DataConnection _dataConnection;
        private Exception _exception;
        /// <summary>
        /// Set only by PerformQuery; until a query has succeeded, the indexer refuses to read data.
        /// </summary>
        private bool _querySucceeded;

        internal bool QuerySucceeded
        {
            get
            {
                return this._querySucceeded;
            }
            private set
            {
                _querySucceeded = value;
            }
        }

        /// <summary>
        /// Returns null for a missing key, for no data and for no successful query; only the last
        /// two also record an exception for GetError.
        /// </summary>
        internal string this[string key]
        {
            get { return GetPropertyValue(key); }
        }

        private string GetPropertyValue(string key)
        {
            if (!QuerySucceeded)
            {
                _exception = new ApplicationException("No query has been successfully performed.  The data is not available");
                return null;
            }

            // Takes the first child of the first child of dataFields, i.e. the response's result
            // element, without naming it.
            XPathNavigator dataNode = this._dataSourceRoot.SelectSingleNode("dfs:myFields/dfs:dataFields/node()/node()", NamespaceManager);
            if (dataNode == null)
            {
                _exception = new ApplicationException("No data was found for the specified user.");
                return null;
            }

            // Escape turns XML special characters in the key into entities, so a quote in the key
            // cannot close the XPath string literal. The value is the one from the ADProp entry
            // whose Key matches exactly.
            string xpath = string.Format("ns2:ADProp[ns2:Key = '{0}']/ns2:Value", System.Security.SecurityElement.Escape(key));
            dataNode = dataNode.SelectSingleNode(xpath, NamespaceManager);
            if (dataNode != null)
            {
                return dataNode.Value;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Adds ns2 for the user-info service alongside the dfs and tns prefixes used by the row
        /// queries.
        /// </summary>
        private static XmlNamespaceManager CreateNamespaceManager()
        {
            XmlNamespaceManager resolver = new XmlNamespaceManager(new NameTable());
            resolver.AddNamespace("dfs", "http://schemas.microsoft.com/office/infopath/2003/dataFormSolution");
            resolver.AddNamespace("tns", "http://norrevik.com/databaseservice");
            resolver.AddNamespace("ns2", "http://norrevik.com/webservices/");
            return resolver;
        }

        public static XmlNamespaceManager NamespaceManager = CreateNamespaceManager();

        internal GetUserInfo(XPathNavigator dataSourceRoot, DataConnection dataConnection)
        {
            this._dataSourceRoot = dataSourceRoot.Clone();
            this._dataConnection = dataConnection;
        }

        /// <summary>
        /// Fills the username parameter right away, so a following PerformQuery needs no further
        /// setup.
        /// </summary>
        internal GetUserInfo(XPathNavigator dataSourceRoot, DataConnection dataConnection, string userName)
            : this(dataSourceRoot, dataConnection)
        {
            SetQueryValue("username", userName);
        }

        /// <summary>
        /// The parameter lives under the first child of queryFields, whatever that operation
        /// element is called; the parameter name gets the ns2 prefix.
        /// </summary>
        private void SetQueryValue(string queryParameter, string userName)
        {
            XPathNavigator node = this._dataSourceRoot.SelectSingleNode("dfs:myFields/dfs:queryFields/node()", NamespaceManager);
            node = node.SelectSingleNode("ns2:" + queryParameter, NamespaceManager);
            node.SetValue(userName);
        }

        /// <summary>
        /// Success or failure is remembered in QuerySucceeded, which then gates every indexer read;
        /// the exception is kept for GetError.
        /// </summary>
        public bool PerformQuery()
        {
            try
            {
                this._dataConnection.Execute();
                this.QuerySucceeded = true;
                return true;
            }
            catch (Exception exception)
            {
                this.QuerySucceeded = false;
                _exception = exception;
                return false;
            }

        }

        /// <summary>
        /// With no stored exception the loop in Utilities.GetError does not run, so the result is
        /// an empty string.
        /// </summary>
        public string GetError()
        {
            return Utilities.GetError(this._exception);
        }
    }

    /// <summary>
    /// Sends a document as XML text with its type name and descriptive fields, then reads back the
    /// assigned document id and reference id.
    /// </summary>
    internal class SubmitDocument
    {
        private XPathNavigator _dataSourceRoot;
        private DataConnection _dataConnection;
        private Exception _exception;

        private static XmlNamespaceManager CreateNamespaceManager()
        {
            XmlNamespaceManager resolver = new XmlNamespaceManager(new NameTable());
            resolver.AddNamespace("dfs", "http://schemas.microsoft.com/office/infopath/2003/dataFormSolution");
            resolver.AddNamespace("tns", "http://norrevik.com/webservices/");
            return resolver;
        }

        public static XmlNamespaceManager NamespaceManager = CreateNamespaceManager();

        public SubmitDocument(XPathNavigator dataSourceRoot, DataConnection dataConnection)
        {
            _dataSourceRoot = dataSourceRoot.Clone();
            _dataConnection = dataConnection;
        }

        private void SetQueryValue(string xpath, string value)
        {
            XPathNavigator root = _dataSourceRoot.SelectSingleNode("/dfs:myFields/dfs:queryFields/tns:SubmitDocument", NamespaceManager);
            root.SelectSingleNode(xpath, NamespaceManager).SetValue(value);
        }

        private string GetQueryValue(string xpath)
        {
            XPathNavigator root = _dataSourceRoot.SelectSingleNode("/dfs:myFields/dfs:queryFields/tns:SubmitDocument", NamespaceManager);
            return root.SelectSingleNode(xpath, NamespaceManager).Value;
        }

        public string DocTypeName
        {
            get { return GetQueryValue("tns:docTypeName"); }
            set { SetQueryValue("tns:docTypeName", value); }
        }
        public string Xml
        {
            get { return GetQueryValue("tns:xml"); }
            set { SetQueryValue("tns:xml", value); }
        }
        public string Name
        {
            get { return GetQueryValue("tns:name"); }
            set { SetQueryValue("tns:name", value); }
        }
        public string Author
        {
            get { return GetQueryValue("tns:author"); }
            set { SetQueryValue("tns:author", value); }
        }
        public string Description
        {
            get { return GetQueryValue("tns:description"); }
            set { SetQueryValue("tns:description", value); }
        }

        /// <summary>
        /// Compares case-insensitively with "true". It reads the response directly, so it throws if
        /// no response has been loaded yet.
        /// </summary>
        public bool Success
        {
            get
            {
                return _dataSourceRoot.SelectSingleNode("/dfs:myFields/dfs:dataFields/tns:SubmitDocumentResponse/tns:SubmitDocumentResult/tns:Success", NamespaceManager).Value.Equals("true", StringComparison.InvariantCultureIgnoreCase);
            }
        }

        /// <summary>
        /// A docId of "-1" from the service counts as failure even when Execute did not throw. In
        /// that case, and when Execute throws, refId is empty and false is returned.
        /// </summary>
        public bool QuerySubmitDocument(string docType, string xml, string name, string author, string description, out string docId, out string refId)
        {
            DocTypeName = docType;
            Xml = xml;
            Name = name;
            Author = author;
            Description = description;

            try
            {
                _exception = null;
                _dataConnection.Execute();
            }
            catch (Exception ex)
            {
                this._exception = ex;
            }
            if (this._exception == null)
            {
                docId = _dataSourceRoot.SelectSingleNode("/dfs:myFields/dfs:dataFields/tns:SubmitDocumentResponse/tns:docId", NamespaceManager).Value;
                // refId is only read when an id was actually issued.
                if (docId == "-1")
                {
                    refId = string.Empty;
                    return false;
                }
                refId = _dataSourceRoot.SelectSingleNode("/dfs:myFields/dfs:dataFields/tns:SubmitDocumentResponse/tns:refId", NamespaceManager).Value;
                return true;
            }
            // Matches the service's own failure value, so callers need to test just one sentinel.
            docId = "-1";
            refId = string.Empty;
            return false;
        }

        /// <summary>
        /// When Execute did not throw, the failure came from the service, so its Errors text is
        /// returned; "Error data unavailable" covers a response without that element.
        /// </summary>
        public string GetError()
        {
            if (_exception == null)
            {
                XPathNavigator errorNavigator = _dataSourceRoot.SelectSingleNode("/dfs:myFields/dfs:dataFields/tns:SubmitDocumentResponse/tns:SubmitDocumentResult/tns:Errors", NamespaceManager);
                if (errorNavigator == null)
                {
                    return "Error data unavailable";
                }
                return errorNavigator.Value;
            }
            return Utilities.GetError(_exception);
        }
    }

    /// <summary>
    /// Same flow as SubmitDocument for the SubmitDocumentWithKey operation, which also sends a key
    /// and the client's local time.
    /// </summary>
    internal class SubmitDocumentWithKey
    {
        private XPathNavigator _dataSourceRoot;
        private DataConnection _dataConnection;
        private Exception _exception;

        private static XmlNamespaceManager CreateNamespaceManager()
        {
            XmlNamespaceManager resolver = new XmlNamespaceManager(new NameTable());
            resolver.AddNamespace("dfs", "http://schemas.microsoft.com/office/infopath/2003/dataFormSolution");
            resolver.AddNamespace("tns", "http://norrevik.com/webservices/");
            return resolver;
        }

        public static XmlNamespaceManager NamespaceManager = CreateNamespaceManager();

        public SubmitDocumentWithKey(XPathNavigator dataSourceRoot, DataConnection dataConnection)
        {
            _dataSourceRoot = dataSourceRoot.Clone();
            _dataConnection = dataConnection;
        }

        private void SetQueryValue(string xpath, string value)
        {
            XPathNavigator root = _dataSourceRoot.SelectSingleNode("/dfs:myFields/dfs:queryFields/tns:SubmitDocumentWithKey", NamespaceManager);
            root.SelectSingleNode(xpath, NamespaceManager).SetValue(value);
        }

        private string GetQueryValue(string xpath)
        {
            XPathNavigator root = _dataSourceRoot.SelectSingleNode("/dfs:myFields/dfs:queryFields/tns:SubmitDocumentWithKey", NamespaceManager);
            return root.SelectSingleNode(xpath, NamespaceManager).Value;
        }

        public string DocumentType
        {
            get { return GetQueryValue("tns:documentType"); }
            set { SetQueryValue("tns:documentType", value); }
        }
        public string Xml
        {
            get { return GetQueryValue("tns:xml"); }
            set { SetQueryValue("tns:xml", value); }
        }
        public string Key
        {
            get { return GetQueryValue("tns:key"); }
            set { SetQueryValue("tns:key", value); }
        }
        public string ClientDateTime
        {
            get { return GetQueryValue("tns:clientDateTime"); }
            set { SetQueryValue("tns:clientDateTime", value); }
        }
        public string Name
        {
            get { return GetQueryValue("tns:name"); }
            set { SetQueryValue("tns:name", value); }
        }
        public string Author
        {
            get { return GetQueryValue("tns:author"); }
            set { SetQueryValue("tns:author", value); }
        }
        public string Description
        {
            get { return GetQueryValue("tns:description"); }
            set { SetQueryValue("tns:description", value); }
        }

        public bool Success
        {
            get
            {
                return _dataSourceRoot.SelectSingleNode("/dfs:myFields/dfs:dataFields/tns:SubmitDocumentWithKeyResponse/tns:SubmitDocumentWithKeyResult/tns:Success", NamespaceManager).Value.Equals("true", StringComparison.InvariantCultureIgnoreCase);
            }
        }

        /// <summary>
        /// Parameters are written before executing; docId and refId follow the same "-1" and
        /// empty-string convention as QuerySubmitDocument.
        /// </summary>
        public bool QuerySubmitDocumentWithKey(string docType, string xml, string name, string author, string description, string key, out string docId, out string refId)
        {
            DocumentType = docType;
            Xml = xml;
            Key = key;
            // The sortable "s" pattern gives yyyy-MM-ddTHH:mm:ss in local time with no offset.
            ClientDateTime = DateTime.Now.ToString("s");
            Name = name;
            Author = author;
            Description = description;

            try
            {
                _exception = null;
                _dataConnection.Execute();
            }
            catch (Exception ex)
            {
                this._exception = ex;
            }
            if (this._exception == null)
            {
                docId = _dataSourceRoot.SelectSingleNode("/dfs:myFields/dfs:dataFields/tns:SubmitDocumentWithKeyResponse/tns:docId", NamespaceManager).Value;
                if (docId == "-1")
                {
                    refId = string.Empty;
                    return false;
                }
                refId = _dataSourceRoot.SelectSingleNode("/dfs:myFields/dfs:dataFields/tns:SubmitDocumentWithKeyResponse/tns:refId", NamespaceManager).Value;
                return true;
            }
            docId = "-1";
            refId = string.Empty;
            return false;
        }

        /// <summary>
        /// Service-reported errors come first when nothing was thrown; otherwise the exception
        /// chain is returned.
        /// </summary>
        public string GetError()
        {
            if (_exception == null)
            {
                XPathNavigator errorNavigator = _dataSourceRoot.SelectSingleNode("/dfs:myFields/dfs:dataFields/tns:SubmitDocumentWithKeyResponse/tns:SubmitDocumentWithKeyResult/tns:Errors", NamespaceManager);
                if (errorNavigator == null)
                {
                    return "Error data unavailable";
                }
                return errorNavigator.Value;
            }
            return Utilities.GetError(_exception);
        }
    }

    /// <summary>
    /// Static helpers shared by the query wrappers and by callers that handle the submitted
    /// document.
    /// </summary>
    internal class Utilities
    {
        /// <summary>
        /// Target name of the processing instruction that stores document id and metadata at the
        /// top of the submitted XML.
        /// </summary>
        public const string DbxlProcessingInstructionName = "NorrevikDBXL";

        /// <summary>
        /// Builds a separate XmlDocument from the node's markup, so edits to the result never reach
        /// the source. It returns the new document's root element, or null for a null input.
        /// </summary>
        public static XPathNavigator Clone(XPathNavigator node)
        {
            if (node == null)
            {
                return null;
            }
            XmlDocument doc = new XmlDocument(node.NameTable);
            doc.LoadXml(node.OuterXml);
            return doc.CreateNavigator().SelectSingleNode("/*");
        }

        /// <summary>
        /// Walks the InnerException chain from the outermost exception, one message per line; e.g.
        /// "A" wrapping "B" gives "A", newline, "B", newline. A null exception gives an empty
        /// string.
        /// </summary>
        public static string GetError(Exception topException, bool showDetails)
        {
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();

            for (Exception currentException = topException; currentException != null; currentException = currentException.InnerException)
            {
                stringBuilder.AppendLine(currentException.Message);
                if (showDetails)
                {
                    stringBuilder.AppendLine(currentException.StackTrace);
                }
            }
            return stringBuilder.ToString();
        }
        public static string GetError(Exception topException)
        {
            return GetError(topException, false);
        }
        /// <summary>
        /// Searches only the document level, so the instruction must be a sibling of the root
        /// element; for a processing instruction local-name() is its target.
        /// </summary>
        public static XPathNavigator GetDbxlPIFromNavigator(XPathNavigator navigator)
        {

            XPathNavigator dbxlPi = navigator.SelectSingleNode("/processing-instruction()[local-name() = '" + DbxlProcessingInstructionName + "']");
            return dbxlPi;
        }
        /// <summary>
        /// After this call the document always has the instruction, created with docid='-1' if it
        /// was missing.
        /// </summary>
        public static XPathNavigator GetOrAddDbxlPIFromNavigator(XPathNavigator navigator)
        {
            XPathNavigator dbxlPi = GetDbxlPIFromNavigator(navigator);
            if (dbxlPi == null)
            {
                //This PI shouldn't already exist.  Looks like there isn't one in the form.  
                XmlDocument PIDocument = new XmlDocument();
                // Built in a scratch document because a node can only be created through an owning
                // document.
                XmlProcessingInstruction PI = PIDocument.CreateProcessingInstruction(DbxlProcessingInstructionName, "docid='-1'");
                //We've created the PI, now we have to insert it into the document.
                XPathNavigator root = navigator.SelectSingleNode("/*");
                // InsertBefore copies the node into the form's document, placing it just ahead of
                // the root element.
                root.InsertBefore(PI.CreateNavigator());
                // Selected again so the returned navigator points at the inserted copy, not the
                // scratch node.
                dbxlPi = GetDbxlPIFromNavigator(navigator);
            }
            return dbxlPi;
        }

        /// <summary>
        /// Writes the metadata as attribute-style text inside the instruction, replacing any
        /// earlier content; an empty docType drops the doctype entry.
        /// </summary>
        public static void SetDocumentIDToDbxlPI(XPathNavigator navigator, int docId, string docType, string name, string author, string description)
        {
            XPathNavigator dbxlPi = GetOrAddDbxlPIFromNavigator(navigator);
            XmlDocument doc = new XmlDocument();
            // Values are set on attributes of a scratch element so XmlDocument handles quoting and
            // escaping of the text.
            doc.LoadXml("<root docid='' doctype='' name='' author='' description=''/>");
            XmlNode root = doc.SelectSingleNode("/root");
            root.SelectSingleNode("@docid").Value = docId.ToString();
            if (string.IsNullOrEmpty(docType))
            {
                root.Attributes.Remove(root.Attributes["doctype"]);
            }
            else
            {
                root.SelectSingleNode("@doctype").Value = docType;
            }
            root.SelectSingleNode("@name").Value = name;
            root.SelectSingleNode("@author").Value = author;
            root.SelectSingleNode("@description").Value = description;
            // For docId 42, docType "T", name "n", author "a", description "d" this gives <root
            // docid="42" doctype="T" name="n" author="a" description="d" />, with the markup
            // wrapper then cut away.
            string val = doc.InnerXml;
            // The expected "<root " start and "/>" end are checked before stripping; any other
            // shape falls back to storing just the id.
            if (val.StartsWith("<root ") && val.EndsWith("/>"))
            {
                val = val.Substring("<root ".Length);
                val = val.Substring(0, val.Length - "/>".Length);
                dbxlPi.SetValue(val);
            }
            else
            {
                dbxlPi.SetValue(string.Format("docid='{0}'", docId));
            }
        }

        /// <summary>
        /// Reverse of SetDocumentIDToDbxlPI: defaults are empty strings and -1, and a document
        /// without the instruction returns those unchanged.
        /// </summary>
        public static void GetMetaDataFromDbxlPI(XPathNavigator navigator, out string docTypeName, out int docId, out string name, out string author, out string description)
        {
            XPathNavigator dbxlPi = GetDbxlPIFromNavigator(navigator);
            docTypeName = name = author = description = "";
            docId = -1;
            if (dbxlPi == null)
            {
                return;
            }
            XmlDocument document = new XmlDocument();
            // Wrapping the stored text in an element lets the XML parser read the attribute-style
            // pairs; text that is not valid attribute syntax makes LoadXml throw.
            document.LoadXml(string.Format("<root {0}/>", dbxlPi.Value));
            XmlNode node = document.SelectSingleNode("/root/@docid");
            if (node != null)
            {
                // Convert.ToInt32 throws on a non-numeric docid.
                docId = Convert.ToInt32(node.Value);
            }
            node = document.SelectSingleNode("/root/@doctype");
            if (node != null)
            {
                docTypeName = node.Value.Trim();
            }
            node = document.SelectSingleNode("/root/@name");
            if (node != null)
            {
                name = node.Value;
            }
            node = document.SelectSingleNode("/root/@author");
            if (node != null)
            {
                author = node.Value;
            }
            node = document.SelectSingleNode("/root/@description");
            if (node != null)
            {
                description = node.Value;
            }
        }

        /// <summary>
        /// Always returns null; the ids come back through the out parameters. On failure it throws
        /// ApplicationException with the service or exception text instead of returning.
        /// </summary>
        public static string SubmitDocument(string docType, string name, string author, string description, SubmitDocument submitDocument, XPathNavigator xml, out string docId, out string refId)
        {
            // The XML text is captured here, before the processing instruction is updated, so the
            // sent copy carries the instruction's earlier content.
            bool success = submitDocument.QuerySubmitDocument(docType, xml.OuterXml, name, author, description, out docId, out refId);
            if (success)
            {
                // int.Parse throws if the service returned a non-integer id.
                SetDocumentIDToDbxlPI(xml, int.Parse(docId), docType, name, author, description);
            }
            else
            {
                throw new ApplicationException(submitDocument.GetError());
            }
            return null;
        }

        /// <summary>
        /// Same as SubmitDocument, but sends the key and stores the returned id the same way.
        /// </summary>
        public static string SubmitDocumentWithKey(string docType, string name, string author, string description, SubmitDocumentWithKey submitDocumentWithKey, XPathNavigator xml, string key, out string docId, out string refId)
        {
            bool success = submitDocumentWithKey.QuerySubmitDocumentWithKey(docType, xml.OuterXml, name, author, description, key, out docId, out refId);
            if (success)
            {
                SetDocumentIDToDbxlPI(xml, int.Parse(docId), docType, name, author, description);
            }
            else
            {
                throw new ApplicationException(submitDocumentWithKey.GetError());
            }
            return null;
        }

        /// <summary>
        /// Builds a manager from the namespace nodes in scope on the first element, adding each
        /// prefix with its URI. Returns null when that element has no namespace nodes.
        /// </summary>
        public static XmlNamespaceManager GetNamespaceManger(XPathNavigator navigator)
        {
            XPathNavigator root = navigator.SelectSingleNode("//*");
            if (!root.MoveToFirstNamespace())
            {
                return null;
            }
            XmlNamespaceManager manager = new XmlNamespaceManager(navigator.NameTable);
            do
            {
                // A default namespace node has an empty LocalName, which AddNamespace registers as
                // the default namespace.
                manager.AddNamespace(root.LocalName, root.Value);
            }
            while (root.MoveToNextNamespace());
            return manager;
        }

        /// <summary>
        /// filteredPath is a format string relative to the Rows node, with {0} replaced verbatim by
        /// filterValue; e.g. "row[Id='{0}']/Name" and "7" give "row[Id='7']/Name". Returns null if
        /// there are no rows or no match.
        /// </summary>
        public static string GetFilteredValue(GetColumnsForRowsBase dataSource, string filteredPath, string filterValue)
        {
            XPathNavigator rows = dataSource.GetRowsNavigator();
            if (rows != null)
            {
                XPathNavigator rowNavigator = rows.SelectSingleNode(string.Format(filteredPath, filterValue));
                if (rowNavigator != null)
                {
                    return rowNavigator.Value;
                }
            }
            return null;
        }

        /// <summary>
        /// Every descendant element with neither child elements nor text is marked nil when a
        /// schema in the set declares it nillable.
        /// </summary>
        internal static void AddNils(XPathNavigator node, System.Xml.Schema.XmlSchemaSet schemaSet)
        {

            // The node itself is not included, only its descendants.
            XPathNodeIterator nodes = node.Select(".//*[not(* | text())]");
            System.Xml.Schema.XmlSchemaElement nodeDef;
            foreach (XPathNavigator childNode in nodes)
            {
                if (childNode.NodeType == XPathNodeType.Element)
                {
                    nodeDef = FindNodeDef(childNode, schemaSet);
                    if (nodeDef != null && nodeDef.IsNillable)
                    {
                        SetNil(childNode);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first declaration found in a schema for the element's namespace, or null.
        /// XmlSchema.Elements holds global declarations only, and is filled only once the set is
        /// compiled.
        /// </summary>
        private static System.Xml.Schema.XmlSchemaElement FindNodeDef(XPathNavigator node, System.Xml.Schema.XmlSchemaSet schemaSet)
        {
            System.Xml.Schema.XmlSchemaElement nodeDef = null;
            foreach (System.Xml.Schema.XmlSchema schema in schemaSet.Schemas(node.NamespaceURI))
            {
                // Lookup is by local name plus namespace URI.
                nodeDef = schema.Elements[new System.Xml.XmlQualifiedName(node.LocalName, node.NamespaceURI)] as System.Xml.Schema.XmlSchemaElement;
                if (nodeDef != null)
                {
                    break;
                }
            }
            return nodeDef;
        }

        /// <summary>
        /// Adds xsi:nil="true" unless the element already has any attribute in the schema-instance
        /// namespace.
        /// </summary>
        internal static void SetNil(XPathNavigator node)
        {
            if (node == null || !node.IsNode)
            {
                return;
            }
            //check to see if it already has an xsi:nil attribute
            XPathNavigator attribute = node.SelectSingleNode(string.Format("@*[namespace-uri() = '{0}']", System.Xml.Schema.XmlSchema.InstanceNamespace));
            // Any schema-instance attribute, not only nil, counts as already present and stops the
            // change.
            if (attribute == null || !attribute.IsNode)
            {
                if (node.MoveToFirstChild())
                {
                    //InfoPath inserts an empty xhtml:p when it can't find a value.  Remove it if it is there to prevent errors
                    //when using this node as a service parameter.
                    node.DeleteSelf();
                }
                try
                {
                    // DeleteSelf leaves the navigator on the parent, which is the original element
                    // again, so the attribute lands on the element.
                    node.CreateAttribute("xsi", "nil", System.Xml.Schema.XmlSchema.InstanceNamespace, "true");
                }
                catch
                {
                    //Silently ignore node creation errors as nil causes heck.
                }
            }
        }

        /// <summary>
        /// The target is written only when a value is found; when the lookup returns null the
        /// target keeps its current value.
        /// </summary>
        public static void SetFilteredValue(IState iState, GetColumnsForRowsBase dataSource, string filteredPath, string filterValue, string targetPath)
        {
            string value = Utilities.GetFilteredValue(dataSource, filteredPath, filterValue);
            if (value != null)
            {
                iState.SetNodeValue(targetPath, value);
            }
        }

        public static void DumpDataConnections(XmlFormHostItem formHost)
        {
            foreach (DataSource ds in formHost.DataSources)
            {
                string name = ds.Name;
            }
        }
    }

    /// <summary>
    /// Lets callers decide how a value is written to an XPath target; SetFilteredValue writes only
    /// through this.
    /// </summary>
    public interface IState
    {
        void SetNodeValue(string xpath, string value);
    }
}
