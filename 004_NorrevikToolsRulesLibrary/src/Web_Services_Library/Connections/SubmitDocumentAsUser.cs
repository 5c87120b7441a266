/*
 * Submits a document to DBXL on behalf of a named user through the SubmitDocumentAsUser
 * web-service data connection. The query properties read and write fields under the operation's
 * query element in the cloned data source. QuerySubmitDocumentAsUser fills them, executes the
 * connection, and turns the response into docId and refId. After that call, GetError reports
 * either the caught exception or the service's own Errors text, and Success reads the service's
 * result flag.
 */
using System;
using System.Xml;
using System.Xml.XPath;
using Microsoft.Office.InfoPath;

namespace Norrevik
{
    class SubmitDocumentAsUser
    {
        /// <summary>
        /// Here "tns" maps to the web-services namespace, not to the database-service namespace
        /// used by GetColumnsForRows.
        /// </summary>
        public static XmlNamespaceManager NamespaceManager = CreateNamespaceManager();

        private XPathNavigator _dataSourceRoot;
        private DataConnection _dataConnection;
        /// <summary>
        /// Holds the exception from the last execution. It is cleared at the start of each submit,
        /// so GetError always describes the latest call.
        /// </summary>
        private Exception _exception;

        private static XmlNamespaceManager CreateNamespaceManager()
        {
            XmlNameTable nameTable = new NameTable();
            XmlNamespaceManager namespaceManager = new XmlNamespaceManager(nameTable);

            namespaceManager.AddNamespace("dfs", "http://schemas.microsoft.com/office/infopath/2003/dataFormSolution");
            namespaceManager.AddNamespace("tns", "http://norrevik.com/webservices/");

            return namespaceManager;
        }

        public SubmitDocumentAsUser(XPathNavigator dataSourceRoot, DataConnection dataConnection)
        {
            _dataSourceRoot = dataSourceRoot.Clone();
            _dataConnection = dataConnection;
        }

        /// <summary>
        /// Both helpers resolve the xpath relative to the tns:SubmitDocumentAsUser query element
        /// and assume that field exists.
        /// </summary>
        private void SetQueryValue(string xpath, string value)
        {
            XPathNavigator root = _dataSourceRoot.SelectSingleNode(string.Format("/dfs:myFields/dfs:queryFields/tns:SubmitDocumentAsUser"), NamespaceManager);
            XPathNavigator element = root.SelectSingleNode(xpath, NamespaceManager);
            element.SetValue(value);
        }

        private string GetQueryValue(string xpath)
        {
            XPathNavigator root = _dataSourceRoot.SelectSingleNode(string.Format("/dfs:myFields/dfs:queryFields/tns:SubmitDocumentAsUser"), NamespaceManager);
            XPathNavigator element = root.SelectSingleNode(xpath, NamespaceManager);
            return element.Value;
        }

        public string DocTypeName
        {
            get
            {
                return GetQueryValue("tns:docTypeName");
            }
            set
            {
                SetQueryValue("tns:docTypeName", value);
            }
        }

        public string UserName
        {
            get
            {
                return GetQueryValue("tns:submitAsUser");
            }
            set
            {
                SetQueryValue("tns:submitAsUser", value);
            }
        }

        public string Xml
        {
            get
            {
                return GetQueryValue("tns:xml");
            }
            set
            {
                SetQueryValue("tns:xml", value);
            }
        }

        public string Name
        {
            get
            {
                return GetQueryValue("tns:name");
            }
            set
            {
                SetQueryValue("tns:name", value);
            }
        }

        public string Author
        {
            get
            {
                return GetQueryValue("tns:author");
            }
            set
            {
                SetQueryValue("tns:author", value);
            }
        }

        public string Description
        {
            get
            {
                return GetQueryValue("tns:description");
            }
            set
            {
                SetQueryValue("tns:description", value);
            }
        }

        /// <summary>
        /// Compares case-insensitively, so "True" and "TRUE" also count as success; any other text
        /// means false.
        /// </summary>
        public bool Success
        {
            get
            {
                XPathNavigator docRefResultNode = _dataSourceRoot.SelectSingleNode(@"/dfs:myFields/dfs:dataFields/tns:SubmitDocumentAsUserResponse/tns:SubmitDocumentAsUserResult/tns:Success", NamespaceManager);
                return docRefResultNode.Value.Equals("true", StringComparison.InvariantCultureIgnoreCase);
            }
        }

        /// <summary>
        /// Returns true only when the call completes and the service returns a docId other than
        /// "-1". On any failure docId is "-1" and refId is empty.
        /// </summary>
        public bool QuerySubmitDocumentAsUser(string docType, string user, string xml, string name, string author, string description, out string docId, out string refId)
        {
            DocTypeName = docType;
            UserName = user;
            Xml = xml;
            Name = name;
            Author = author;
            Description = description;
            try
            {
                _exception = null;
                _dataConnection.Execute();
            }
            catch (Exception e)
            {
                _exception = e;
            }

            if (_exception == null)
            {
                docId = _dataSourceRoot.SelectSingleNode("/dfs:myFields/dfs:dataFields/tns:SubmitDocumentAsUserResponse/tns:docId", NamespaceManager).Value;

                // A docId of "-1" is the service's failure signal even though no exception was
                // thrown; the Errors node then holds the reason.
                if (docId == "-1")
                {
                    refId = string.Empty;
                    return false;
                }
                else
                {
                    refId = _dataSourceRoot.SelectSingleNode("/dfs:myFields/dfs:dataFields/tns:SubmitDocumentAsUserResponse/tns:refId", NamespaceManager).Value;
                    return true;
                }
            }
            else
            {
                // After a failed execution no response is read, so both out values get their
                // failure defaults.
                docId = "-1";
                refId = string.Empty;
                return false;
            }
        }

        /// <summary>
        /// Without a caught exception, the text comes from the response's Errors node, and "Error
        /// data unavailable" is returned when that node is missing.
        /// </summary>
        public string GetError()
        {
            if (_exception == null)
            {
                XPathNavigator errorNode = _dataSourceRoot.SelectSingleNode(@"/dfs:myFields/dfs:dataFields/tns:SubmitDocumentAsUserResponse/tns:SubmitDocumentAsUserResult/tns:Errors", NamespaceManager);
                if (errorNode == null)
                {
                    return "Error data unavailable";
                }
                else
                {
                    return errorNode.Value;
                }
            }
            else
            {
                return Utilities.GetError(_exception);
            }
        }
    }
}
