/*
 * Reads one field mapping element into a form XPath, an optional SharePoint column and five
 * boolean flags taken from attributes on its FormField element. It also defines ListName, which
 * holds a list's name and ID and picks which of the two identifies the list.
 */
using System;
using System.Xml.XPath;

namespace Norrevik.Tools.RulesLibrary
{
    class MappingField
    {
        internal bool IsRichText { get; private set; }
        internal bool IsId { get; private set; }
        internal bool IsAttachment { get; private set; }
        internal bool IsDate { get; private set; }
        internal bool IsParentId { get; private set; }
        internal string SharePointColumn { get; private set; }
        internal string XPath { get; private set; }

        internal MappingField(XPathNavigator fieldMappingNode)
        {
            // Field maps have two fomats:
            // <d:Mapping>
            //	<d:FormField IsId="true">/my:group1/my:textBox1</d:FormField>
            //	<d:SharePointColumn>19768cf7-0cdd-4e00-be5c-78cb15b8873b</d:SharePointColumn>
            // </d:Mapping>
            // OR
            // <d:Mapping>
            //	<d:FormField>/my:group1/my:textBox2</d:FormField>
            // </d:Mapping>

            // Note: field maps with FormField nodes with no SharePointColumn nodes get an empty SharePointColumn

            XPathNavigator nFormField = fieldMappingNode.SelectSingleNode("*[local-name() = 'FormField']");
            XPathNavigator nColumn = fieldMappingNode.SelectSingleNode("*[local-name() = 'SharePointColumn']");

            this.SharePointColumn = nColumn == null ? string.Empty : nColumn.Value;
            // A FormField child is required. Without one, nFormField is null and reading its Value
            // throws.
            this.XPath = nFormField.Value;

            IsRichText = IsAttributeTrue(nFormField, "IsRichText");
            IsId = IsAttributeTrue(nFormField, "IsId");
            IsAttachment = IsAttributeTrue(nFormField, "IsAttachment");
            IsDate = IsAttributeTrue(nFormField, "IsDate");
            IsParentId = IsAttributeTrue(nFormField, "IsParentId");
        }

        private static bool IsAttributeTrue(XPathNavigator element, string attributeName)
        {
            XPathNavigator n = element.SelectSingleNode(string.Format("@*[local-name() = '{0}']", attributeName));
            // Attributes are matched by local name, and only the exact values "true" or "1" count
            // as set. "True", "yes" or a missing attribute give false.
            return n != null && (n.Value.Equals("true") || n.Value.Equals("1"));
        }
    }

    class ListName
    {
        public ListName()
        {
        }

        internal string Name { get; set; }
        internal string ID { get; set; }
        internal bool UseName { get; set; }

        internal string ListNameToUse
        {
            get
            {
                // UseName picks Name, otherwise ID. A list flagged to use its name but lacking a
                // ListName attribute therefore yields an empty string.
                return this.UseName ? this.Name : this.ID;
            }
        }
    }

}
