/*
 * Builds a description of a folder or document set to create from an XML definition. The name
 * lookup finds a Definition element under /Definitions, then reads its type attribute, its
 * Fields/Field children and an optional Properties element. A field's value is either a literal
 * value attribute or the first result of an XPath passed to the accessor delegate. Name is never
 * assigned by these loaders, and any property whose Properties attribute is missing keeps its
 * default.
 */
using System.Xml.XPath;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Norrevik.Tools.RulesLibrary
{
	class ContentTypeCreationInfo
	{
		internal ContentTypeCreationInfo()
		{
			Type = ContentTypeType.Unspecified;
		}

		/// <summary>
		/// Name matching is exact and case-sensitive; if several definitions share a name the first
		/// wins, and none found throws RulesLibraryException.
		/// </summary>
		internal static ContentTypeCreationInfo FromDefinition(XPathNavigator definitionsDom, String name, GetValuesAccessor accessor)
		{
			return FromDefinition(GetByName(definitionsDom, name), accessor);
		}

		internal static ContentTypeCreationInfo FromDefinition(XPathNavigator definitionNode, GetValuesAccessor accessor)
		{
			var info = new ContentTypeCreationInfo();
			// Type is resolved first, so a missing or unknown type attribute throws before any
			// field is evaluated through the accessor.
			info.Type = GetDefinitionType(definitionNode);
			info.Fields = GetFields(definitionNode, accessor);
			LoadProperties(definitionNode, info);
			return info;
		}

		private static ContentTypeType GetDefinitionType(XPathNavigator definitionNode)
		{
			var definitionType = definitionNode.GetAttribute("type");
			if (String.IsNullOrEmpty(definitionType))
				throw new RulesLibraryException("Definition type unspecified.");
			return GetDefinitionType(definitionType);
		}

		/// <summary>
		/// Matching ignores case: "Folder" and "FOLDER" both give Folder, while any other text,
		/// "unspecified" included, throws.
		/// </summary>
		internal static ContentTypeType GetDefinitionType(String type)
		{
			switch (type.ToLowerInvariant())
			{
				case "documentset":
					return ContentTypeType.DocumentSet;
				case "folder":
					return ContentTypeType.Folder;
				default:
					throw new RulesLibraryException(String.Format("Invalid definition type: '{0}'.", type));
			}
		}

		private static void LoadProperties(XPathNavigator definitionNode, ContentTypeCreationInfo info)
		{
			var propertiesNode = definitionNode.SelectSingleNode("Properties");
			if (propertiesNode == null)
				return;
			var siteUrl = propertiesNode.GetAttribute("siteUrl");
			var library = propertiesNode.GetAttribute("library");
			var contentType = propertiesNode.GetAttribute("contentType");
			var typeIsId = propertiesNode.GetAttribute("typeIsId");
			if (!String.IsNullOrEmpty(siteUrl))
				info.SiteUrl = siteUrl;
			if (!String.IsNullOrEmpty(library))
				info.LibraryName = library;
			if (!String.IsNullOrEmpty(contentType))
				info.ContentType = contentType;
			if (IsTrueValue(typeIsId))
				info.ContentTypeIsId = true;
		}

		/// <summary>
		/// The value is trimmed and then compared ignoring case, so " TRUE " and "1" give true
		/// while "yes" or "0" give false.
		/// </summary>
		private static bool IsTrueValue(string value)
		{
			value = value.Trim();
			return value.Equals("true", StringComparison.InvariantCultureIgnoreCase) || value.Equals("1", StringComparison.InvariantCultureIgnoreCase);
		}

		private static Dictionary<string, string> GetFields(XPathNavigator definition, GetValuesAccessor accessor)
		{
			// Only Field elements with a name and either a value or a path are taken; two fields
			// with the same name make ToDictionary throw ArgumentException.
			return definition.Select("Fields/Field[@name and (@value or @path)]").OfType<XPathNavigator>()
		.ToDictionary(n => n.GetAttribute("name", ""), n => GetFieldValue(n, accessor));
		}

		private static String GetFieldValue(XPathNavigator fieldDef, GetValuesAccessor accessor)
		{
			// A value attribute takes precedence over path even when it is empty: value="" returns
			// "" without calling the accessor.
			var value = fieldDef.SelectSingleNode("@value");
			if (value != null)
				return value.Value;
			var dsName = "";
			var xpath = fieldDef.GetAttribute("path", "");
			//Return the first result, or empty string if
			//it's empty.
			return accessor(dsName, xpath).FirstOrDefault() ?? "";
		}

		private static XPathNavigator GetByName(XPathNavigator definitions, String name)
		{
			// The XPath is absolute, so it is evaluated from the document root wherever the
			// navigator passed in is positioned.
			var matches = definitions.Select("/Definitions/Definition[@name]").OfType<XPathNavigator>().Where(n => n.GetAttribute("name", "").Equals(name, StringComparison.InvariantCulture));
			var def = matches.FirstOrDefault();
			if (def == null)
				throw new RulesLibraryException(String.Format("Definition not found: '{0}'", name));
			return def;
		}

		internal String SiteUrl { get; set; }

		internal String LibraryName { get; set; }

		internal String ContentType { get; set; }
		internal String Name { get; set; }

		internal bool ContentTypeIsId { get; set; }

		internal ContentTypeType Type { get; set; }

		/// <summary>
		/// Keys are field names and values are the resolved strings; after FromDefinition this is
		/// never null but may be empty.
		/// </summary>
		internal Dictionary<String, String> Fields { get; set; }

	}

}
