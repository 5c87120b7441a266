/*
 * Base for wrappers around InfoPath web service data connections that locates elements in the
 * connection's dfs:myFields tree. The constructor builds one namespace manager holding the dfs
 * prefix plus any service prefixes. Subclasses name their request element by overriding
 * QueryFieldsNode. Lookups accept a null start and return null, so chains of GetServiceElement
 * calls need no checks between steps, and only the final value access must handle null.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.XPath;
using Microsoft.Office.InfoPath;

namespace Norrevik.Tools.RulesLibrary.SharedCode
{
    abstract class WebServiceWrapper
    {
        private XmlNamespaceManager NamespaceManager { get; set; }
        private XPathNavigator DataSource { get; set; }
        private IList<string> ServiceNamespaces { get; set; }

        /// <summary>
        /// When namespaces is null, ServiceNamespaces stays null and names are used as plain
        /// relative XPath.
        /// </summary>
        internal WebServiceWrapper(XPathNavigator dataSource, Dictionary<string, string> namespaces = null)
        {
            DataSource = dataSource;
            NamespaceManager = new XmlNamespaceManager(new NameTable());
            NamespaceManager.AddNamespace("dfs", "http://schemas.microsoft.com/office/infopath/2003/dataFormSolution");
            if (namespaces != null)
            {
                foreach (var ns in namespaces)
                {
                    NamespaceManager.AddNamespace(ns.Key, ns.Value);
                }
                ServiceNamespaces = namespaces.Keys.ToList();
            }
        }

        protected abstract XPathNavigator QueryFieldsNode();

        protected XPathNavigator DfsQueryFields()
        {
            return DataSource.SelectSingleNode(@"/dfs:myFields/dfs:queryFields", NamespaceManager);
        }

        protected XPathNavigator DfsDataFields()
        {
            return DataSource.SelectSingleNode(@"/dfs:myFields/dfs:dataFields", NamespaceManager);
        }

        protected XPathNavigator SelectNode(XPathNavigator start, string path)
        {
            return start.SelectSingleNode(path, NamespaceManager);
        }

        protected XPathNavigator GetServiceElement(XPathNavigator start, string name)
        {
            if (start == null)
                return null;
            if (ServiceNamespaces == null)
                return SelectNode(start, name);

            // Matches a child element in any registered namespace. With the prefixes qws and quk
            // and the name "docId", the path is *[self::qws:docId or self::quk:docId], and the
            // first match in document order is returned.
            var pref = string.Join(@" or ", ServiceNamespaces.Select(p => @"self::" + p + @":" + name).ToArray());
            var xpath = string.Format(@"*[{0}]", pref);
            return SelectNode(start, xpath);
        }

        protected string GetServiceElementValue(XPathNavigator start, string name)
        {
            var n = GetServiceElement(start, name);
            return n == null ? null : n.Value;
        }

        /// <summary>
        /// Leaves the tree unchanged when the element is absent, so a misspelled name goes
        /// unnoticed.
        /// </summary>
        protected void SetServiceElement(XPathNavigator start, string name, string value)
        {
            var n = GetServiceElement(start, name);
            if (n != null)
                n.SetValue(value);
        }

        protected void SetQueryField(string name, string value)
        {
            SetServiceElement(QueryFieldsNode(), name, value);
        }
    }
}
