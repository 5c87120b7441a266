/*
 * Gives subclasses namespace-aware XPath access to an InfoPath main data source whose web-service
 * query and data fields sit under the dfs myFields root. The constructor builds one namespace
 * manager that every lookup uses. The service prefixes it records decide how GetServiceElement
 * matches element names. Subclasses supply QueryFieldsNode, and SetQueryField writes into the node
 * it returns.
 */
using System.Linq;
using System.Xml.XPath;
using Norrevik.Tools.RulesLibrary;
using System.Collections.Generic;
using System.Xml;

namespace Norrevik.Tools.RulesLibrary.SharedCode
{
    internal abstract class WebServiceWrapper
    {
        private XmlNamespaceManager NamespaceManager { get; set; }
        private XPathNavigator DataSource { get; set; }
        private IList<string> ServiceNamespaces { get; set; }


        /// <summary>
        /// The dfs prefix is always registered. ServiceNamespaces stays null when no dictionary is
        /// given, and GetServiceElement then uses the name as a plain relative path.
        /// </summary>
        internal WebServiceWrapper(XPathNavigator dataSource, Dictionary<string,string> namespaces=null )
        {
            DataSource = dataSource;
            NamespaceManager = new XmlNamespaceManager(new NameTable());
            NamespaceManager.AddNamespace("dfs", "http://schemas.microsoft.com/office/infopath/2003/dataFormSolution");
            if (namespaces != null)
            {
                foreach (KeyValuePair<string, string> pair in namespaces)
                {
                    NamespaceManager.AddNamespace(pair.Key, pair.Value);
                }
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
            // Returning null for a null start lets callers chain lookups, such as a child of a
            // response node that may be absent, without checking each step.
            if (start == null) return null;
            if (ServiceNamespaces == null)
                return SelectNode(start, name);

            // With prefixes qws and quk and the name docId, this builds *[self::qws:docId or
            // self::quk:docId], so a child matches in either service namespace.
            string nsAxisString = string.Join(" or ", ServiceNamespaces.Select(pref => "self::" + pref + ":" + name).ToArray());
            string elemPath = "*[" + nsAxisString + "]";
            
            return SelectNode(start, elemPath);
        }

        protected string GetServiceElementValue(XPathNavigator start, string name)
        {
            XPathNavigator node = GetServiceElement(start, name);
            return node == null? null : node.Value;
        }

        protected void SetServiceElement(XPathNavigator start, string name, string value)
        {
            XPathNavigator node = GetServiceElement(start, name);
            // A missing element is skipped without error.
            if (node != null) node.SetValue(value);
        }

        protected void SetQueryField(string name, string value)
        {
            SetServiceElement(QueryFieldsNode(), name, value);
        }
    }
}
