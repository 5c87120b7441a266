/*
 * Reads the reply of a GetDocument or GetDocumentVersion call from an InfoPath data source and
 * lets callers set its docId and version query fields. Each lookup first tries the GetDocument
 * element name and falls back to the GetDocumentVersion one, so one class serves whichever call
 * the data source holds. Document details come from the docInfo element of the response.
 */
using System.Collections.Generic;
using System.Xml.XPath;

namespace Norrevik.Tools.RulesLibrary.SharedCode
{
  internal class GetDocument : WebServiceWrapper
  {
    private static readonly Dictionary<string, string> Namespaces =
      new Dictionary<string, string>()
      {
        { "qws", "http://norrevik.com/webservices/" },
        { "quk", "http://norrevik.com/querydbxldocumentwithuserkey" }
      };

    internal GetDocument(XPathNavigator dataSource)
      : base(dataSource, Namespaces)
    {
    }

    protected override XPathNavigator QueryFieldsNode()
    {
      var queryNode = DfsQueryFields();
      return GetServiceElement(queryNode, "GetDocument") ?? GetServiceElement(queryNode, "GetDocumentVersion");
    }

    private XPathNavigator ResponseNode()
    {
      var dataFieldsNode = DfsDataFields();
      return GetServiceElement(dataFieldsNode, "GetDocumentResponse") ?? GetServiceElement(dataFieldsNode, "GetDocumentVersionResponse");
    }

    internal XPathNavigator ResultNode()
    {
      var responseNode = ResponseNode();
      return GetServiceElement(responseNode, "GetDocumentResult") ?? GetServiceElement(responseNode, "GetDocumentVersionResult");
    }

    /// <summary>
    /// Write-only setters; a field missing from the query node is left untouched.
    /// </summary>
    internal string DocId { set { SetQueryField("docId", value); } }

    internal string Version { set { SetQueryField("version", value); } }

    /// <summary>
    /// Success is read under the result node, while docInfo sits directly under the response node.
    /// </summary>
    internal XPathNavigator SuccessNode()
    {
      return GetServiceElement(ResultNode(), "Success");
    }

    internal XPathNavigator DocInfoNode()
    {
      return GetServiceElement(ResponseNode(), "docInfo");
    }

    internal XPathNavigator ContentNode()
    {
      return GetServiceElement(DocInfoNode(), "Content");
    }

    /// <summary>
    /// Returns null when docInfo or its Name element is absent.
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
