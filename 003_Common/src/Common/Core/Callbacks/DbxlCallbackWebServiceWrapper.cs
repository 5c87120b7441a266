/*
 * Runs one web service operation through an InfoPath data connection and reads its outcome. The
 * request fields sit under dfs:queryFields and the response under dfs:dataFields of the
 * connection's data source. A subclass fixes the operation name. The public properties write
 * request fields under the element with that name, and PerformSubmit then executes the connection
 * and reads the result from the element named after the operation plus "Response". Every lookup
 * goes through the base class, so each element may be in either registered service namespace. The
 * exception from the last PerformSubmit is kept, and GetError reports it in place of the
 * response's Errors element.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.XPath;
using Microsoft.Office.InfoPath;

namespace Norrevik.Tools.RulesLibrary.SharedCode
{
    abstract class DbxlDocumentSubmitter : WebServiceWrapper
    {
        /// <summary>
        /// These prefixes go to the base class, so every lookup matches an element in either
        /// namespace.
        /// </summary>
        private static readonly Dictionary<string, string> Namespaces = new Dictionary<string, string>
                                                                            {
                                                                                {@"qws", @"http://norrevik.com/webservices/"},
                                                                                {
                                                                                    @"quk",
                                                                                    @"http://norrevik.com/querydbxldocumentwithuserkey"
                                                                                    }
                                                                            };
        private DataConnection _dataConnection;
        /// <summary>
        /// Set only by PerformSubmit: null after a successful Execute, otherwise the exception it
        /// threw.
        /// </summary>
        private Exception _exception;
        /// <summary>
        /// Response and result element names are derived from this, e.g. "Foo" gives FooResponse
        /// and FooResult.
        /// </summary>
        private string MethodName { get; set; }

        protected DbxlDocumentSubmitter(XPathNavigator dataSourceRoot, DataConnection dataConnection, string methodName)
            :base(dataSourceRoot, Namespaces)
        {
            _dataConnection = dataConnection;
            MethodName = methodName;
        }

        protected override XPathNavigator QueryFieldsNode()
        {
            return GetServiceElement(DfsQueryFields(), MethodName);
        }

        protected XPathNavigator ResponseNode()
        {
            return GetServiceElement(DfsDataFields(), MethodName + "Response");
        }

        protected XPathNavigator ResultNode()
        {
            return GetServiceElement(ResponseNode(), MethodName + "Result");
        }

        /// <summary>
        /// Does nothing when the field element is missing, so setting a property the operation does
        /// not declare has no effect.
        /// </summary>
        protected void SetQueryValue(string fieldName, string value)
        {
            XPathNavigator node = GetQueryField(fieldName);
            if (node != null)
            {
                node.SetValue(value);
            }
        }

        protected XPathNavigator GetQueryField(string name)
        {
            return GetServiceElement(QueryFieldsNode(), name);
        }

        /// <summary>
        /// Returns null when the field element is absent.
        /// </summary>
        protected string GetQueryValue(string name)
        {
            var n = GetQueryField(name);
            return n == null ? null : n.Value;
        }

        public virtual string DocTypeName
        {
            set { SetQueryValue("docTypeName", value); }
            get { return GetQueryValue("docTypeName"); }
        }

        public string Xml
        {
            set { SetQueryValue("xml", value); }
            get { return GetQueryValue("xml"); }
        }

        public string Name
        {
            set { SetQueryValue("name", value); }
            get { return GetQueryValue("name"); }
        }

        public string Author
        {
            set { SetQueryValue("author", value); }
            get { return GetQueryValue("author"); }
        }

        public string Description
        {
            set { SetQueryValue("description", value); }
            get { return GetQueryValue("description"); }
        }

        public bool Success
        {
            // Read from the Success child of the response element, not of the result. The element
            // must be present, and any value other than "true" in any letter case counts as false.
            get { return GetServiceElement(ResponseNode(), @"Success").Value.Equals("true", StringComparison.InvariantCultureIgnoreCase); }
        }

        /// <summary>
        /// Callers set the query properties first. A thrown Execute and a returned docId of "-1"
        /// both give false with an empty refId, and refId is read only on success. Example: a
        /// response with docId "42" returns true with refId taken from the response.
        /// </summary>
        protected bool PerformSubmit(out string docId,
                          out string refId)
        {
            try
            {
                // Cleared before each run so GetError never reports an earlier failure.
                _exception = null;
                _dataConnection.Execute();
            }
            catch (Exception ex)
            {
                _exception = ex;
            }

            if (_exception == null)
            {
                var resp = ResponseNode();
                docId = GetServiceElement(resp, @"docId").Value;
                if (docId == @"-1")
                {
                    refId = string.Empty;
                    return false;
                }
                else
                {
                    refId = GetServiceElement(resp, @"refId").Value;
                    return true;
                }
            }
            else
            {
                // Uses the same "-1" value as a service failure, so callers can test docId the
                // same way in both cases.
                docId = @"-1";
                refId = string.Empty;
                return false;
            }
        }

        /// <summary>
        /// Call after PerformSubmit returns false. The stored exception wins; otherwise the Errors
        /// element under the result is read, with a fixed message when it is absent.
        /// </summary>
        public string GetError()
        {
            if (_exception == null)
            {
                var node = GetServiceElement(ResultNode(), @"Errors");
                return node != null ? node.Value : @"Error data unavailable";
            }
            else
            {
                return Utilities.GetError(_exception);
            }
        }
    }
}
