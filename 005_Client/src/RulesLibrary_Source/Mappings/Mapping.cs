/*
 * Wraps one mapping element from a mapping XML document and reads its settings once, in the
 * constructor, into read-only properties. These include the level, parent mapping, list name, list
 * id path, repeating group path, mapping name, list URL and the repeating flag. Elements are
 * matched by local-name(), so lookups do not depend on namespace prefixes. Field mappings are
 * exposed through GetFields. GetWholeFieldPath prefixes field paths with the repeating group path
 * when there is one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
using System.Xml;

namespace Norrevik.Tools.RulesLibrary
{
    class Mapping
    {
        internal const string PathLevel = @"*[local-name() = 'Properties']/*[local-name() = 'Level']";
        internal static XmlNamespaceManager NamespaceManager { get; set; }

        internal int Level { get; private set; }
        internal string Parent { get; private set; }
        internal string MappingName { get; private set; }
        internal ListName ListName { get; private set; }
        internal string ListIdPath { get; private set; }
        internal string BasePath { get; private set; }
        internal XPathNavigator BaseNode { get; private set; }
        internal string ListUrl { get; private set; }
        internal bool IsRepeating { get; private set; }

        internal Mapping(XPathNavigator node)
        {
            // BaseNode must be set first, because GetSharePointListUrl and GetFieldNodes read it
            // instead of taking the node as an argument.
            this.BaseNode = node;

            this.Level = GetMappingLevelNumber(node);
            this.Parent = GetParentMappingName(node);
            this.ListName = GetListName(node);
            this.ListIdPath = GetListIdPath(node);
            this.BasePath = GetRepeatingItemPath(node);
            this.MappingName = GetMappingName(node);
            this.ListUrl = this.GetSharePointListUrl();
            this.IsRepeating = this.GetIsRepeating(node);

            // Construct fields from field nodes
            this.m_fields = from n in this.GetFieldNodes().OfType<XPathNavigator>()
                            select new MappingField(n);
        }

        internal static XPathNavigator SelectNode(XPathNavigator nav, string xpath)
        {
            return nav.SelectSingleNode(xpath, Mapping.NamespaceManager);
        }

        internal static string SelectNodeValueOrBlank(XPathNavigator nav, string xpath)
        {
            XPathNavigator node = Mapping.SelectNode(nav, xpath);

            if (node != null)
            {
                return node.Value;
            }
            else
            {
                return string.Empty;
            }
        }

        private bool GetIsRepeating(XPathNavigator node)
        {
            XPathNavigator n = SelectNode(node, @"*[local-name() = 'IsRepeating']");
            // Only the exact strings "true" and "1" count. "True" or a missing element gives
            // false.
            return n != null && (n.Value.Equals("true") || n.Value.Equals("1")); 
        }

        internal static XPathNavigator GetMappingLevelNode(XPathNavigator mappingNode)
        {
            return SelectNode(mappingNode, PathLevel);
        }

        internal static int GetMappingLevelNumber(XPathNavigator mappingNode)
        {
            XPathNavigator levelNode = GetMappingLevelNode(mappingNode);

            int num;
            // A missing Level element or a non-integer value yields 0, which MappingSource treats
            // as a top-level mapping.
            if (levelNode == null || !int.TryParse(levelNode.Value, out num))
            {
                num = 0;
            }

            return num;
        }

        internal static string GetParentMappingName(XPathNavigator mappingNode)
        {
            return SelectNodeValueOrBlank(
                mappingNode,
                @"*[local-name() = 'Properties']/*[local-name() = 'ParentMapping']");
        }

        internal static string GetMappingName(XPathNavigator mappingNode)
        {
            return SelectNodeValueOrBlank(
                mappingNode,
                @"@*[local-name() = 'mappingName']");
        }

        private static ListName GetListName(XPathNavigator mapping)
        {
            // Try to populate the list name and ID using the mapping info
            XPathNavigator nListCollection = mapping.SelectSingleNode(".//*[local-name() = 'ListCollection']");
            // The list collection is looked up inside this mapping first and then anywhere in the
            // document, so a ListCollection elsewhere serves mappings that lack their own.
            if (nListCollection == null)
            {
                nListCollection = mapping.SelectSingleNode("//*[local-name() = 'ListCollection']");

                if (nListCollection == null)
                {
                    throw new RulesLibraryException("Unable to find ListCollection element in mapping.");
                }
            }

            XPathNavigator nUseName = nListCollection.SelectSingleNode("@*[local-name() = 'useName']");
            XPathNavigator nListName = nListCollection.SelectSingleNode("@*[local-name() = 'ListName']");

            // ID is the element's text. UseName is set only by the exact attribute value "true". A
            // missing ListName attribute gives an empty Name.
            ListName listName = new ListName()
            {
                ID = nListCollection.Value,
                UseName = nUseName != null && nUseName.Value == "true",
                Name = nListName != null ? nListName.Value : string.Empty,
            };

            return listName;
        }

        internal static string GetListIdPath(XPathNavigator mapping)
        {
            // Set the XPath for determining sharepoint ID
            XPathNavigator n = mapping.SelectSingleNode(
                    ".//*[local-name() = 'FormField']" +
                        "[@*[local-name() = 'IsId'] = 'true']");
            // Returns the text of the first FormField under this mapping whose IsId attribute is
            // "true", or null when there is none.
            if (n != null)
            {
                return n.Value;
            }
            return null;
        }

        private static string GetRepeatingItemPath(XPathNavigator mappingNode)
        {
            // A RepeatingGroup descendant is required. Without one, SelectSingleNode returns null
            // and reading Value throws during construction.
            return mappingNode.SelectSingleNode(".//*[local-name() = 'RepeatingGroup']").Value;
        }

        private string GetSharePointListUrl()
        {
            // The leading // searches from the document root, so every mapping in one document
            // gets the same first SharePointListURL.
            return this.BaseNode.SelectSingleNode("//*[local-name() = 'SharePointListURL']").Value;
        }

        private XPathNodeIterator GetFieldNodes()
        {
            // Matches Mapping elements at any depth below this node, and each one becomes a
            // MappingField.
            string xpath = @".//*[local-name() = 'Mapping']";
            return this.BaseNode.Select(xpath);
        }

        // Full mapping functions
        private IEnumerable<MappingField> m_fields;
        /// <summary>
        /// m_fields holds a deferred LINQ query, so each enumeration of GetFields runs the XPath
        /// again and builds new MappingField objects.
        /// </summary>
        internal IEnumerable<MappingField> GetFields()
        {
            return m_fields;
        }

        // Utility
        internal bool HasBasePath
        {
            get { return !Utilities.IsNullOrWhitespace(this.BasePath); }
        }

        internal string GetWholeFieldPath(string relPath)
        {
            // With BasePath "/my:root/my:items" and relPath "my:item", the result is
            // "/my:root/my:items/my:item". A blank BasePath returns relPath unchanged.
            if (!this.HasBasePath)
                return relPath;
            return this.BasePath + "/" + relPath;
        }
    }
}
