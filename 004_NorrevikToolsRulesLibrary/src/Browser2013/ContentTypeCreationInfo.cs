/*
 * Carries the settings for creating a folder or document set and can build them from an XML
 * definition. FromDefinition finds the definition element, by name when given the whole
 * definitions document. It fills Type from the element's type attribute, Fields from its Field
 * children, and the site, library and content type from an optional Properties child. A field
 * value is either a literal or is looked up through the caller's GetValuesAccessor. A missing
 * definition, a missing type or an unknown type raises RulesLibraryException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;

namespace Norrevik.Tools.RulesLibrary
{
    internal class ContentTypeCreationInfo
    {
        internal string SiteUrl { get; set; }
        internal string LibraryName { get; set; }

        internal string ContentType { get; set; }
        internal string Name { get; set; }

        /// <summary>
        /// True when ContentType holds a content type ID rather than a name; set from the typeIsId
        /// attribute or by the command.
        /// </summary>
        internal bool ContentTypeIsId { get; set; }

        internal ContentTypeType Type { get; set; }

        /// <summary>
        /// Maps field name to value; stays null for instances built by the constructor rather than
        /// by FromDefinition.
        /// </summary>
        internal Dictionary<string, string> Fields { get; set; }

        internal ContentTypeCreationInfo()
        {
            // Unspecified marks info whose type is not yet resolved; FromDefinition and the
            // command both replace it.
            Type = ContentTypeType.Unspecified;
        }

        internal static ContentTypeCreationInfo FromDefinition(XPathNavigator definitionsDom, string name, GetValuesAccessor accessor)
        {
            XPathNavigator definitionNode = GetByName(definitionsDom, name);

            return FromDefinition(definitionNode, accessor);
        }

        internal static ContentTypeCreationInfo FromDefinition(XPathNavigator definitionNode, GetValuesAccessor accessor)
        {
            var info = new ContentTypeCreationInfo();

            // Type is read first, so a definition with a missing or unknown type fails before any
            // of its fields are evaluated.
            info.Type = GetDefinitionType(definitionNode);
            info.Fields = GetFields(definitionNode, accessor);
            LoadProperties(definitionNode, info);

            return info;
        }

        private static ContentTypeType GetDefinitionType(XPathNavigator definitionNode)
        {
            var typeString = definitionNode.GetAttribute("type");
            if (string.IsNullOrEmpty(typeString))
            {
                throw new RulesLibraryException("Definition type unspecified.");
            }

            return GetDefinitionType(typeString);
        }

        /// <summary>
        /// Matches case-insensitively: "DocumentSet" and "FOLDER" both map to a type. Any other
        /// value throws, including one padded with whitespace such as " folder".
        /// </summary>
        internal static ContentTypeType GetDefinitionType(string type)
        {
            switch (type.ToLowerInvariant())
            {
                case "documentset":
                    return ContentTypeType.DocumentSet;

                case "folder":
                    return ContentTypeType.Folder;
                
                default:
                    throw new RulesLibraryException(string.Format("Invalid definition type: '{0}'.", type));
            }
        }

        /// <summary>
        /// Only non-empty attributes are copied, so siteUrl="" leaves SiteUrl unchanged. typeIsId
        /// can only turn the flag on, never back to false.
        /// </summary>
        private static void LoadProperties(XPathNavigator definitionNode, ContentTypeCreationInfo info)
        {
            var propertiesNode = definitionNode.SelectSingleNode("Properties");
            if (propertiesNode != null)
            {
                var siteUrl = propertiesNode.GetAttribute("siteUrl");
                var libraryName = propertiesNode.GetAttribute("library");
                var contentType = propertiesNode.GetAttribute("contentType");
                var typeIsId = propertiesNode.GetAttribute("typeIsId");

                if (!string.IsNullOrEmpty(siteUrl))
                {
                    info.SiteUrl = siteUrl;
                }

                if (!string.IsNullOrEmpty(libraryName))
                {
                    info.LibraryName = libraryName;
                }

                if (!string.IsNullOrEmpty(contentType))
                {
                    info.ContentType = contentType;
                }

                if (IsTrueValue(typeIsId))
                {
                    info.ContentTypeIsId = true;
                }
            }
        }

        /// <summary>
        /// Trims the value, then accepts "true" in any case or "1". For example " True " gives
        /// true, while "yes" or "0" give false.
        /// </summary>
        private static bool IsTrueValue(string value)
        {
            value = value.Trim();
            return value.Equals("true", StringComparison.InvariantCultureIgnoreCase)
                   || value.Equals("1", StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Selects Field elements that have a name and at least one of value or path; all other
        /// Field elements are ignored. Two fields with the same name make ToDictionary throw.
        /// </summary>
        private static Dictionary<string, string> GetFields(XPathNavigator definition, GetValuesAccessor accessor)
        {
            return definition.Select("Fields/Field[@name and (@value or @path)]").OfType<XPathNavigator>()
                .ToDictionary(n => n.GetAttribute("name", ""), n => GetFieldValue(n, accessor));
        }

        private static string GetFieldValue(XPathNavigator fieldDef, GetValuesAccessor accessor)
        {
            // A literal value attribute wins when a field has both value and path.
            var valueAttr = fieldDef.SelectSingleNode("@value");
            if (valueAttr != null)
                return valueAttr.Value;

            var xpath = "";
            var selector = fieldDef.GetAttribute("path", "");

            // The accessor receives an empty xpath and the path attribute as selector. Only its
            // first result is kept, and no result yields an empty string.
            var firstValue = accessor(xpath, selector).FirstOrDefault();

            return firstValue ?? "";
        }

        /// <summary>
        /// Compares the name attribute exactly and case-sensitively. With duplicate names the first
        /// in document order is used, and no match throws.
        /// </summary>
        private static XPathNavigator GetByName(XPathNavigator definitions, string name)
        {
            var definition = definitions.Select("/Definitions/Definition[@name]").OfType<XPathNavigator>()
                .Where(n => n.GetAttribute("name", "").Equals(name, StringComparison.InvariantCulture))
                .FirstOrDefault();

            if (definition == null)
            {
                throw new RulesLibraryException(string.Format("Definition not found: '{0}'", name));
            }

            return definition;
        }
    }
}
