/*
 * Describes one folder or document set to create, and builds that description from an XML
 * definition. FromDefinition by name first finds the matching Definition element. The node
 * overload then reads its type attribute, its Fields children and its optional Properties element
 * into a new instance. Field values come either literally from the definition or through the
 * caller's GetValuesAccessor, so the Fields dictionary holds values that are already resolved.
 * Callers may overwrite any property afterwards, and a freshly constructed instance starts with
 * type Unspecified.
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
        /// When true, ContentType holds a content type ID rather than a name.
        /// </summary>
        internal bool ContentTypeIsId { get; set; }
        internal ContentTypeType Type { get; set; }

        /// <summary>
        /// Maps each field name to its resolved value; only FromDefinition fills it, so it stays
        /// null otherwise.
        /// </summary>
        internal Dictionary<string, string> Fields { get; set; }

        internal ContentTypeCreationInfo()
        {
            Type = ContentTypeType.Unspecified;
        }

        internal static ContentTypeCreationInfo FromDefinition(XPathNavigator definitionsDom, string name, GetValuesAccessor accessor)
        {
            var def = GetByName(definitionsDom, name);
            return FromDefinition(def, accessor);
        }

        internal static ContentTypeCreationInfo FromDefinition(XPathNavigator definitionNode, GetValuesAccessor accessor)
        {
            var info = new ContentTypeCreationInfo();

            info.Type = GetDefinitionType(definitionNode);
            info.Fields = GetFields(definitionNode, accessor);
            
            LoadProperties(definitionNode, info);

            return info;
        }

        private static ContentTypeType GetDefinitionType(XPathNavigator definitionNode)
        {
            var typeStr = definitionNode.GetAttribute("type");
            if (string.IsNullOrEmpty(typeStr))
                throw new RulesLibraryException("Definition type unspecified.");

            return GetDefinitionType(typeStr);
        }

        internal static ContentTypeType GetDefinitionType(string type)
        {
            // Matching ignores case, so "DocumentSet", "documentset" and "FOLDER" are all
            // accepted; any other text, including an empty string, throws.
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

        private static void LoadProperties(XPathNavigator definitionNode, ContentTypeCreationInfo info)
        {
            // Properties is optional; without it every location property stays null unless the
            // caller sets it later.
            var propsNode = definitionNode.SelectSingleNode("Properties");
            if (propsNode != null)
            {
                var siteUrl = propsNode.GetAttribute("siteUrl");
                var listName = propsNode.GetAttribute("library");
                var ctName = propsNode.GetAttribute("contentType");
                var ctIsIdStr = propsNode.GetAttribute("typeIsId");

                // An attribute overrides a property only when it is non-empty.
                if (!string.IsNullOrEmpty(siteUrl))
                    info.SiteUrl = siteUrl;

                if (!string.IsNullOrEmpty(listName))
                    info.LibraryName = listName;

                if (!string.IsNullOrEmpty(ctName))
                    info.ContentType = ctName;

                // typeIsId can only switch the flag on; a false or missing value leaves the
                // default false.
                if (IsTrueValue(ctIsIdStr))
                    info.ContentTypeIsId = true;
            }
        }

        private static bool IsTrueValue(string value)
        {
            // Whitespace is trimmed first, so " TRUE " and "1" count as true while "yes" or "0"
            // count as false.
            value = value.Trim();
            return value.Equals("true", StringComparison.InvariantCultureIgnoreCase)
                || value.Equals("1", StringComparison.InvariantCultureIgnoreCase);
        }

        private static Dictionary<string, string> GetFields(XPathNavigator definition, GetValuesAccessor accessor)
        {
            // Only Field elements with a name and either a value or a path attribute are kept; a
            // repeated name makes ToDictionary throw an ArgumentException.
            return (from XPathNavigator n in definition.Select("Fields/Field[@name and (@value or @path)]")
                    select n).ToDictionary(
                        n => n.GetAttribute("name", ""),
                        n => GetFieldValue(n, accessor)
                    );
        }

        private static string GetFieldValue(XPathNavigator fieldDef, GetValuesAccessor accessor)
        {
            // A value attribute wins over path even when both are present, and an empty value
            // attribute still returns the empty string.
            var valueAttr = fieldDef.SelectSingleNode("@value");
            if (valueAttr != null)
                return valueAttr.Value;

            var contextXPath = ""; //Path is relative to root element

            var relativePath = fieldDef.GetAttribute("path", "");
            // Only the first value returned by the accessor is used; when there are no values, the
            // result is an empty string rather than null.
            var value = accessor(contextXPath, relativePath).FirstOrDefault();

            return value ?? "";
        }

        private static XPathNavigator GetByName(XPathNavigator definitions, string name)
        {
            // Names match case-sensitively, and the first matching Definition under the
            // /Definitions root is taken when several share a name.
            var defNode = (from XPathNavigator n in definitions.Select("/Definitions/Definition[@name]")
                          where n.GetAttribute("name", "").Equals(name, StringComparison.InvariantCulture)
                          select n).FirstOrDefault();

            if (defNode == null)
                throw new RulesLibraryException(string.Format("Definition not found: '{0}'", name));

            return defNode;
        }
    }
}
