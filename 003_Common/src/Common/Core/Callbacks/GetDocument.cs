/*
 * Wraps the data connection for fetching a stored document, and one class serves both the
 * GetDocument and GetDocumentVersion operations. Each lookup tries the GetDocument element name
 * first and falls back to the Version name, so whichever operation the connection declares is
 * found. Query fields are written through DocId and Version. After the connection has run, Name,
 * Author, Description and Content are read from the docInfo element of the response.
 */
using System.Collections.Generic;
using System.Xml.XPath;

namespace Norrevik.Tools.RulesLibrary.SharedCode
{
    class GetDocument : WebServiceWrapper
    {
        private static readonly Dictionary<string, string> Namespaces = new Dictionary<string, string>
                                                                            {
                                                                                {@"qws", @"http://norrevik.com/webservices/"},
                                                                                {
                                                                                    @"quk",
                                                                                    @"http://norrevik.com/querydbxldocumentwithuserkey"
                                                                                    }
                                                                            };
        internal GetDocument(XPathNavigator dataSource) : base(dataSource, Namespaces)
        {                   
        }

        /// <summary>
        /// If both operation elements existed, the GetDocument one would be used.
        /// </summary>
        protected override XPathNavigator QueryFieldsNode()
        {
            var node = DfsQueryFields();
            return GetServiceElement(node, @"GetDocument") ??
                   GetServiceElement(node, "GetDocumentVersion");
        }

        private XPathNavigator ResponseNode()
        {
            var node = DfsDataFields();
            return GetServiceElement(node, @"GetDocumentResponse") ??
                   GetServiceElement(node, @"GetDocumentVersionResponse");
        }

        internal XPathNavigator ResultNode()
        {
            var response = ResponseNode();
            return GetServiceElement(response, @"GetDocumentResult") ??
                   GetServiceElement(response, @"GetDocumentVersionResult");
        }

        /// <summary>
        /// Write-only. SetQueryField ignores missing elements, so Version does nothing on a
        /// connection without a version field.
        /// </summary>
        internal string DocId { set { SetQueryField(@"docId", value); } }
        internal string Version { set { SetQueryField(@"version", value); } }

        /// <summary>
        /// Success is under the result element here, while docInfo sits directly under the
        /// response.
        /// </summary>
        internal XPathNavigator SuccessNode()
        {
            var result = ResultNode();
            return GetServiceElement(result, "Success");
        }

        internal XPathNavigator DocInfoNode()
        {
            return GetServiceElement(ResponseNode(), "docInfo");
        }

        internal XPathNavigator ContentNode()
        {
            return GetServiceElement(DocInfoNode(),"Content");
        }

        /// <summary>
        /// Each value is null when docInfo or the child is absent, because every lookup in the
        /// chain passes null through.
        /// </summary>
        internal string Name
        {
            get { return GetServiceElementValue(DocInfoNode(), "Name"); }
        }
        internal string Author
        {
            get { return GetServiceElementValue(DocInfoNode(), "Author"); }
        }
        internal string Description
        {
            get { return GetServiceElementValue(DocInfoNode(), "Description"); }
        }
    }
}
