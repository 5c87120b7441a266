/*
 * Common base that locates elements of an InfoPath data source by XPath. It registers the dfs
 * prefix for the myFields/queryFields and myFields/dataFields sections plus any service prefixes
 * given, and derived classes name their query node through QueryFieldsNode so SetQueryField can
 * write into it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.XPath;

namespace Norrevik.Tools.RulesLibrary.SharedCode
{
  internal abstract class WebServiceWrapper
  {
    /// <summary>
    /// Static, so every constructor replaces it and all instances resolve prefixes with the
    /// namespaces of the wrapper built last.
    /// </summary>
    private static XmlNamespaceManager NamespaceManager { get; set; }
    private XPathNavigator DataSource { get; set; }
    private IList<string> ServiceNamespaces { get; set; }

    internal WebServiceWrapper(XPathNavigator dataSource, Dictionary<string, string> namespaces = null)
    {
      DataSource = dataSource;
      NamespaceManager = new XmlNamespaceManager(new NameTable());
      NamespaceManager.AddNamespace("dfs", "http://schemas.microsoft.com/office/infopath/2003/dataFormSolution");

      if (namespaces != null)
      {
        foreach (var prefAndns in namespaces)
        {
          NamespaceManager.AddNamespace(prefAndns.Key, prefAndns.Value);
        }
        // Without a namespaces map this stays null and element names are matched unprefixed.
        ServiceNamespaces = namespaces.Keys.ToList();
      }
    }

    protected abstract XPathNavigator QueryFieldsNode();

    protected XPathNavigator DfsQueryFields()
    {
      return DataSource.SelectSingleNode("/dfs:myFields/dfs:queryFields", NamespaceManager);
    }

    protected XPathNavigator DfsDataFields()
    {
      return DataSource.SelectSingleNode("/dfs:myFields/dfs:dataFields", NamespaceManager);
    }

    protected XPathNavigator SelectNode(XPathNavigator start, string path)
    {
      return start.SelectSingleNode(path, NamespaceManager);
    }

    protected XPathNavigator GetServiceElement(XPathNavigator start, string name)
    {
      // A null start gives null, so chained lookups on missing nodes end in null rather than
      // throwing.
      if (start == null) return null;
      if (ServiceNamespaces != null)
      {
        // For prefixes qws and quk and name docId this builds "*[self::qws:docId or
        // self::quk:docId]", the first child element in either namespace.
        var prefedElName = string.Join(" or ", ServiceNamespaces.Select(pref => "self::" + pref + ":" + name).ToArray());
        var xpath = "*[" + prefedElName + "]";
        return SelectNode(start, xpath);
      }
      return SelectNode(start, name);
    }

    protected string GetServiceElementValue(XPathNavigator start, string name)
    {
      var elementNode = GetServiceElement(start, name);
      return elementNode != null ? elementNode.Value : null;
    }

    protected void SetServiceElement(XPathNavigator start, string name, string value)
    {
      var elementNode = GetServiceElement(start, name);     
      if (elementNode != null) 
      {
        elementNode.SetValue(value);
      }
    }

    protected void SetQueryField(string name, string value)
    {
      SetServiceElement(QueryFieldsNode(), name, value);
    }
  }
}
