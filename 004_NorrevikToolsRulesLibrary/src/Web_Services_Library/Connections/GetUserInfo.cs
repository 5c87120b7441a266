/*
 * Reads a user's directory properties from a DBXL web-service data connection. A caller creates
 * the object, optionally with a user name written into the query fields, calls PerformQuery, and
 * then reads properties by key through the indexer. Whether the last query succeeded gates every
 * property read; failures are held in _exception and reported by GetError.
 */
using System;
using System.Xml;
using System.Xml.XPath;
using Microsoft.Office.InfoPath;
using System.Security;

namespace Norrevik
{
    // This class is for querying Norrevik DBXL's active directory related functions.
    class GetUserInfo
    {
        private XPathNavigator _dataSourceRoot;
        private DataConnection _dataConnection;
        private Exception _exception;

        /// <summary>
        /// Stays false until PerformQuery succeeds, and a failed query sets it back to false.
        /// </summary>
        private bool _querySucceeded;
        internal bool QuerySucceeded
        {
            get { return _querySucceeded; }
            private set { _querySucceeded = value; }
        }

        /// <summary>
        /// Returns null instead of throwing when the query failed, no data came back, or the key is
        /// absent.
        /// </summary>
        internal string this[string key]
        {
            get
            {
                return GetPropertyValue(key);
            }
        }

        /// <summary>
        /// Only the first two null cases record an exception; a key missing from the data returns
        /// null and keeps the previous _exception.
        /// </summary>
        private string GetPropertyValue(string key)
        {
            if (!QuerySucceeded)
            {
                _exception = new ApplicationException("No query has been successfully performed.  The data is not available");
                return null;
            }

            // Selects the first grandchild of dataFields, meaning the result element inside the
            // response element. The path has no leading slash, so it is resolved from the cloned
            // navigator's position.
            const string XPATH_DATA_FIELDS = "dfs:myFields/dfs:dataFields/node()/node()";
            XPathNavigator dataNode = _dataSourceRoot.SelectSingleNode(XPATH_DATA_FIELDS, NamespaceManager);

            if (dataNode == null)
            {
                _exception = new ApplicationException("No data was found for the specified user.");
                return null;
            }

            // For key "mail" this selects ns2:ADProp[ns2:Key = 'mail']/ns2:Value under the result
            // element.
            string propertyPath = string.Format("ns2:ADProp[ns2:Key = '{0}']/ns2:Value", SecurityElement.Escape(key));
            dataNode = dataNode.SelectSingleNode(propertyPath, NamespaceManager);

            if (dataNode == null)
            {
                return null;
            }

            return dataNode.Value;
        }

        /// <summary>
        /// Adds "ns2" for the web-services namespace that the user-info query and result elements
        /// use.
        /// </summary>
        public static XmlNamespaceManager NamespaceManager = CreateNamespaceManager();

        private static XmlNamespaceManager CreateNamespaceManager()
        {
            XmlNameTable nameTable = new NameTable();
            XmlNamespaceManager namespaceManager = new XmlNamespaceManager(nameTable);

            namespaceManager.AddNamespace("dfs", "http://schemas.microsoft.com/office/infopath/2003/dataFormSolution");
            namespaceManager.AddNamespace("tns", "http://norrevik.com/databaseservice");
            namespaceManager.AddNamespace("ns2", "http://norrevik.com/webservices/");

            return namespaceManager;
        }

        internal GetUserInfo(XPathNavigator dataSourceRoot, DataConnection dataConnection)
        {
            _dataSourceRoot = dataSourceRoot.Clone();
            _dataConnection = dataConnection;
        }

        internal GetUserInfo(XPathNavigator dataSourceRoot, DataConnection dataConnection, string userName)
            : this(dataSourceRoot, dataConnection)
        {
            SetQueryValue("username", userName);
        }

        /// <summary>
        /// The query element is taken as the first child of queryFields, whatever its name; the
        /// parameter is then found by its local name in the ns2 namespace.
        /// </summary>
        private void SetQueryValue(string queryParameter, string userName)
        {
            XPathNavigator root = _dataSourceRoot.SelectSingleNode("dfs:myFields/dfs:queryFields/node()", NamespaceManager);
            root = root.SelectSingleNode("ns2:" + queryParameter, NamespaceManager);
            root.SetValue(userName);
        }
        
        public bool PerformQuery()
        {
            try
            {
                _dataConnection.Execute();
                QuerySucceeded = true;
                return true;
            }
            catch (Exception exc)
            {
                QuerySucceeded = false;
                _exception = exc;
                return false;
            }
        }

        public string GetError()
        {
            // When no exception has been recorded, Utilities.GetError returns an empty string.
            return Utilities.GetError(_exception);
        }
    }
}
