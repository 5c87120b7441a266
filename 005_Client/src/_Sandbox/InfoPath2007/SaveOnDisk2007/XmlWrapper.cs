/*
 * Wraps an XPath navigator together with a namespace manager, so callers can select and set nodes
 * by prefixed XPath in a chained style. Extensions.ToXmlWrapper builds one of these from a parsed
 * string.
 */
using System.Xml;
using System.Xml.Schema;
using System.Xml.XPath;

namespace Norrevik
{
  class XmlWrapper : IXPathNavigable
  {
    private XPathNavigator Navigator { get; set; }
    private XmlNamespaceManager NamespaceManager { get; set; }

    internal XmlWrapper(IXPathNavigable doc, XmlNamespaceManager namespaces)
    {
      Navigator = doc.CreateNavigator();
      NamespaceManager = namespaces;
    }

    /// <summary>
    /// Sets every node the XPath matches, zero or more, and returns this wrapper so calls can be
    /// chained.
    /// </summary>
    internal XmlWrapper SetNodeValue(string xpath, string value)
    {
      foreach (XPathNavigator iFields in
        Navigator.Select(
          xpath,
          NamespaceManager))
      {
        iFields.SetValue(value);
      }
      return this;
    }

    internal XmlWrapper SelectSingle(string xpath)
    {
      XPathNavigator node =
        Navigator.SelectSingleNode(
          xpath,
          NamespaceManager);
      // A match is wrapped with the same namespace manager. No match gives null, so a following
      // chained call throws NullReferenceException.
      return node == null ? null : new XmlWrapper(node, NamespaceManager);
    }

    public XPathNavigator CreateNavigator()
    {
      return Navigator.CreateNavigator();
    }
  }
}
