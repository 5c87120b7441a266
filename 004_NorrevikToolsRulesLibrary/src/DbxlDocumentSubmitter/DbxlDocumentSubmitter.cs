/*
 * Fills the query fields of a document-submitting web-service connection, runs that connection,
 * and reads the outcome from its response. Element names come from the method name given to the
 * constructor: query fields sit under that element, the response under the name plus Response, and
 * the result under the name plus Result. PerformSubmit keeps any exception from the call. GetError
 * then reports either that exception or the service's Errors element for the same call.
 */
using System;
using System.Xml.XPath;
using Microsoft.Office.InfoPath;
using System.Collections.Generic;

namespace Norrevik.Tools.RulesLibrary.SharedCode
{
    internal abstract class DbxlDocumentSubmitter : WebServiceWrapper
    {
        #region Fields and Properties

        private DataConnection _dataConnection;
        private Exception _exception;

        private string MethodName { get; set; }

        #endregion

        #region ctors

        /// <summary>
        /// Namespaces is a static field, so it is already initialized when this constructor passes
        /// it to the base.
        /// </summary>
        protected DbxlDocumentSubmitter(XPathNavigator dataSourceRoot, DataConnection dataConnection, string methodName)
            : base(dataSourceRoot, Namespaces)
        {
            _dataConnection = dataConnection;
            MethodName = methodName;
        }

        #endregion

        #region Node Navigation

        protected override XPathNavigator QueryFieldsNode()
        {
            return GetServiceElement(DfsQueryFields(), MethodName);
        }

        /// <summary>
        /// For a method name M, this finds MResponse under the dfs data fields, matched in either
        /// registered service namespace.
        /// </summary>
        protected XPathNavigator ResponseNode()
        {
            return GetServiceElement(DfsDataFields(), MethodName + "Response");
        }

        protected XPathNavigator ResultNode()
        {
            return GetServiceElement(ResponseNode(), MethodName + "Result");
        }

        /// <summary>
        /// A field missing from the query node is ignored, and GetQueryValue returns null for it.
        /// </summary>
        protected void SetQueryValue(string fieldName, string value)
        {
            XPathNavigator field = GetQueryField(fieldName);
            if (field != null)
            {
                field.SetValue(value);
            }
        }

        protected XPathNavigator GetQueryField(string name)
        {
            return GetServiceElement(QueryFieldsNode(), name);
        }

        protected string GetQueryValue(string name)
        {
            XPathNavigator node = GetQueryField(name);
            return node == null ? null : node.Value;
        }
        #endregion

        private static readonly Dictionary<string, string> Namespaces 
            = new Dictionary<string, string>() { { "qws", "http://norrevik.com/webservices/" }, 
                                                 { "quk", "http://norrevik.com/querydbxldocumentwithuserkey" } 
        };

        #region Publics
        public virtual string DocTypeName { get { return GetQueryValue("docTypeName"); } set { SetQueryValue("docTypeName", value); } }
        public string Xml { get { return GetQueryValue("xml"); } set { SetQueryValue("xml", value); } }
        public string Name { get { return GetQueryValue("name"); } set { SetQueryValue("name", value); } }
        public string Author { get { return GetQueryValue("author"); } set { SetQueryValue("author", value); } }
        public string Description { get { return GetQueryValue("description"); } set { SetQueryValue("description", value); } }
        /// <summary>
        /// The Success element must exist under the response node, and its text is compared with
        /// true ignoring case.
        /// </summary>
        public bool Success { get { return GetServiceElement(ResponseNode(), "Success").Value.Equals("true", StringComparison.InvariantCultureIgnoreCase); } }
        /// <summary>
        /// An exception from Execute is kept rather than rethrown, and the method then returns
        /// docId -1 and an empty refId. A docId of -1 returned by the service also counts as
        /// failure, with refId left empty. Otherwise refId is read from the response and the result
        /// is true.
        /// </summary>
        protected bool PerformSubmit(out string docId, out string refId)
        {
            try
            {
                // Clearing the exception first makes GetError reflect only the latest call.
                _exception = null;
                _dataConnection.Execute();
            }
            catch (Exception e)
            {
                _exception = e;
            }
            if (_exception == null)
            {
                XPathNavigator responseNode = ResponseNode();
                docId = GetServiceElement(responseNode, "docId").Value;
                if (docId == "-1")
                {
                    refId = string.Empty;
                    return false;
                }
                refId = GetServiceElement(responseNode, "refId").Value;
                return true;
            }
            docId = "-1";
            refId = string.Empty;
            return false;
        }

        public string GetError()
        {
            if (_exception == null)
            {
                // No stored exception means the call ran, so the service's own Errors text under
                // the result node is reported.
                XPathNavigator error = GetServiceElement(ResultNode(), "Errors");
                return error == null ? "Error data unavailable" : error.Value;
            }
            return Utilities.GetError(_exception); 
        }
        #endregion

    }
}
