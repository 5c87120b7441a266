/*
 * Runs the SubmitDocumentAsUser operation of an InfoPath web service data connection, which
 * submits a document for a named user. The properties write request fields under
 * dfs:queryFields/tns:SubmitDocumentAsUser. QuerySubmitDocumentAsUser fills those fields and
 * executes the connection, and docId, refId, Success and Errors are then read from fixed paths
 * under dfs:dataFields. As in DbxlDocumentSubmitter, an exception from Execute is kept so that
 * GetError can report it.
 */
namespace Norrevik
{
    #region Namespaces

    using System;
    using System.Xml;
    using System.Xml.XPath;
    using Microsoft.Office.InfoPath;

    #endregion
    class SubmitDocumentAsUser
    {
        private readonly XPathNavigator _dataSourceRoot;
        private readonly DataConnection _dataConnection;
        /// <summary>
        /// Null after a successful Execute, otherwise what it threw.
        /// </summary>
        private Exception _exception;

        /// <summary>
        /// Shared by all instances. It maps dfs to the InfoPath form namespace and tns to the
        /// service namespace used in every path here.
        /// </summary>
        public static XmlNamespaceManager NamespaceManager = CreateNamespaceManager();

        private static XmlNamespaceManager CreateNamespaceManager()
        {
            var result = new XmlNamespaceManager(new NameTable());
            result.AddNamespace("dfs", "http://schemas.microsoft.com/office/infopath/2003/dataFormSolution");
            result.AddNamespace("tns", "http://norrevik.com/webservices/");
            return result;
        }

        public SubmitDocumentAsUser(XPathNavigator dataSourceRoot, DataConnection dataConnection)
        {
            // A clone, so selections here never move the caller's navigator. It still points into
            // the same data source, so the connection's response is visible through it.
            _dataSourceRoot = dataSourceRoot.Clone();
            _dataConnection = dataConnection;
        }

        /// <summary>
        /// Both the operation element and the field must exist, because neither lookup is checked
        /// for null here.
        /// </summary>
        private void SetQueryValue(string xpath, string value)
        {
            XPathNavigator node = _dataSourceRoot.SelectSingleNode("/dfs:myFields/dfs:queryFields/tns:SubmitDocumentAsUser", NamespaceManager);
            node.SelectSingleNode(xpath, NamespaceManager).SetValue(value);
        }

        private String GetQueryValue(string xpath)
        {
            XPathNavigator node = _dataSourceRoot.SelectSingleNode("/dfs:myFields/dfs:queryFields/tns:SubmitDocumentAsUser", NamespaceManager);
            return node.SelectSingleNode(xpath, NamespaceManager).Value;
        }

        public string DocTypeName
        {
            set { SetQueryValue("tns:docTypeName", value); }
            get { return GetQueryValue("tns:docTypeName"); }
        }

        public string UserName
        {
            set { SetQueryValue("tns:submitAsUser", value); }
            get { return GetQueryValue("tns:submitAsUser"); }
        }

        public string Xml
        {
            set { SetQueryValue("tns:xml", value); }
            get { return GetQueryValue("tns:xml"); }
        }

        public string Name
        {
            set { SetQueryValue("tns:name", value); }
            get { return GetQueryValue("tns:name"); }
        }

        public string Author
        {
            set { SetQueryValue("tns:author", value); }
            get { return GetQueryValue("tns:author"); }
        }

        public string Description
        {
            set { SetQueryValue("tns:description", value); }
            get { return GetQueryValue("tns:description"); }
        }

        /// <summary>
        /// Read from the result element; any value other than "true" in any letter case is false.
        /// </summary>
        public bool Success
        {
            get { return _dataSourceRoot.SelectSingleNode("/dfs:myFields/dfs:dataFields/tns:SubmitDocumentAsUserResponse/tns:SubmitDocumentAsUserResult/tns:Success", NamespaceManager).Value.Equals("true", StringComparison.InvariantCultureIgnoreCase); }
        }

        /// <summary>
        /// Writes all six query fields and then executes. It returns false with docId "-1" when
        /// Execute throws or the service answers "-1", and it reads refId only on success.
        /// </summary>
        public bool QuerySubmitDocumentAsUser(string docType, string user, String xml, String name, String author, String description, out string docId, out string refId)
        {
            DocTypeName = docType;
            UserName = user;
            Xml = xml;
            Name = name;
            Author = author;
            Description = description;

            try
            {
                // Cleared first so GetError never reports a failure from an earlier call.
                _exception = null;
                _dataConnection.Execute();
            }
            catch (Exception ex)
            {
                _exception = ex;
            }

            if (_exception == null)
            {
                docId = _dataSourceRoot.SelectSingleNode(
                    @"/dfs:myFields/dfs:dataFields/tns:SubmitDocumentAsUserResponse/tns:docId",
                    NamespaceManager)
                    .Value;
                if (docId == "-1")
                {
                    refId = String.Empty;
                    return false;
                }
                else
                {
                    refId = _dataSourceRoot.SelectSingleNode(
                        @"/dfs:myFields/dfs:dataFields/tns:SubmitDocumentAsUserResponse/tns:refId", NamespaceManager)
                        .Value;
                    return true;
                }
            }
            else
            {
                docId = "-1";
                refId = String.Empty;
                return false;
            }
        }

        /// <summary>
        /// The exception text wins when Execute failed. Otherwise the Errors element under the
        /// result is read, with a fixed message when it is absent.
        /// </summary>
        public String GetError()
        {
            if (_exception == null)
            {
                var node =
                    _dataSourceRoot.SelectSingleNode(
                        @"/dfs:myFields/dfs:dataFields/tns:SubmitDocumentAsUserResponse/tns:SubmitDocumentAsUserResult/tns:Errors"
                        , NamespaceManager);
                return (node == null) ? "Error data unavailable" : node.Value;
            }
            else
            {
                return Utilities.GetError(_exception);
            }
        }
    }
}
