/*
 * Reads and writes the InfoPath fields of a document-retrieval web-service connection built for
 * either the GetDocument or the GetDocumentVersion method. Every node lookup tries the GetDocument
 * element first and falls back to the version variant, so the same code serves either connection.
 * The setters write docId and version into the query fields. The getters read document details
 * from docInfo under the response.
 */
using System.Xml.XPath;
using System.Collections.Generic;

namespace Norrevik.Tools.RulesLibrary.SharedCode
{
        internal class GetDocument : WebServiceWrapper
        {
            private static readonly Dictionary<string, string> Namespaces
               = new Dictionary<string, string>() { { "qws", "http://norrevik.com/webservices/" }, 
                                                 { "quk", "http://norrevik.com/querydbxldocumentwithuserkey" } 
            };

            internal GetDocument(XPathNavigator dataSource)
                : base(dataSource, Namespaces) { }
            
            protected override XPathNavigator QueryFieldsNode()
            {
                // failover to get doc version
                XPathNavigator qf = DfsQueryFields();
                // Returns null when neither element exists, which turns SetQueryField into a
                // no-op.
                return GetServiceElement(qf, "GetDocument") ?? GetServiceElement(qf, "GetDocumentVersion");

            }

            private XPathNavigator ResponseNode()
            {
                // failover to get doc version 
                XPathNavigator df = DfsDataFields();
                return GetServiceElement(df, "GetDocumentResponse") ?? GetServiceElement(df, "GetDocumentVersionResponse");
            }

            internal XPathNavigator ResultNode()
            {
                XPathNavigator response = ResponseNode();
                // A null response passes straight through, because GetServiceElement returns null
                // for a null start.
                return GetServiceElement(response, "GetDocumentResult") ?? GetServiceElement(response, "GetDocumentVersionResult");
            }

            internal string DocId
            {
                set { SetQueryField("docId", value); }
            }

            internal string Version
            {
                set { SetQueryField("version", value); }
            }

            internal XPathNavigator SuccessNode()
            {
                return GetServiceElement(ResultNode(), "Success");
            }
            internal XPathNavigator DocInfoNode()
            {
                // docInfo is looked up under the response node itself, not under the result node
                // that holds Success.
                return GetServiceElement(ResponseNode(), "docInfo");
            }

            internal XPathNavigator ContentNode()
            {
                return GetServiceElement(DocInfoNode(), "Content");
            }

            /// <summary>
            /// Each of these returns null when docInfo or the named child is absent.
            /// </summary>
            internal string Name { get { return GetServiceElementValue(DocInfoNode(), "Name"); } }
            internal string Author { get { return GetServiceElementValue(DocInfoNode(), "Author"); } }
            internal string Description { get { return GetServiceElementValue(DocInfoNode(), "Description"); } }
        }
}
