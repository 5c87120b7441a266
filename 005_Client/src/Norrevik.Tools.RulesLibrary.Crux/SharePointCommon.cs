/*
 * Helpers for SharePoint-backed form data: rebuilding a SharePointItems list of ids and
 * last-modified stamps, parsing GUIDs, supplying the SharePoint SOAP namespace, and turning
 * arbitrary text into a usable file name. UpdateFormItemList clears the SharePointItems group
 * under the mapping's base node, creating the group when absent, then adds one entry per id node
 * that carries a last-modified attribute. MakeSharePointFileName cleans the name with two regexes
 * and the platform's invalid file name characters, then shortens it to at most 128 characters.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.XPath;
using System.IO;

namespace Norrevik.Tools.RulesLibrary
{
  class SharePointCommon
  {
    /// <summary>
    /// Matches any attribute whose local name starts with qRulesLastModified, whatever its prefix
    /// or suffix.
    /// </summary>
    internal const string SHAREPOINTLISTITEM_ATTRIBUTE_XPATH_QRULESLASTMODIFIED = "@*[starts-with(local-name(), 'qRulesLastModified')]";
    internal const string ERROR_LIST_DOES_NOT_EXIST = "List specified does not exist: {0}";

    internal static void UpdateFormItemList(IEnumerable<XPathNavigator> nodes, XmlNamespaceManager namespaceManager, string pathToIds, Mapping mapping)
    {
      // With pathToIds "my:Id" this gives "my:Id[. != '' and @*[starts-with(local-name(),
      // 'qRulesLastModified')]]", keeping only non-empty ids that have a last-modified attribute.
      string xpath = string.Format("{0}[. != '' and {1}]", pathToIds,
        SHAREPOINTLISTITEM_ATTRIBUTE_XPATH_QRULESLASTMODIFIED);
      var idNodes = nodes.SelectMany(n => n.Select(xpath, namespaceManager).OfType<XPathNavigator>());

      var sharepointitems = GetShpItemsGroup(mapping);
      var sharepointItemNodes = sharepointitems.Select("SharePointItem");

      if (sharepointItemNodes.Count > 0)
      {
        // All existing entries are removed before re-adding, so ids no longer present in the nodes
        // disappear from the list.
        Commands.DeleteNodes(sharepointItemNodes);
      }

      foreach (var item in idNodes)
      {
        // When the same id appears twice, the second hit updates the entry the first one created,
        // so the later stamp wins.
        UpdateOrAddShpItem(namespaceManager, sharepointitems, item);
      }
    }

    private static void UpdateOrAddShpItem(XmlNamespaceManager namespaceManager, XPathNavigator shpItemsGroup, XPathNavigator item)
    {
      var thisId = item.Value;
      var thisLastModified = item.SelectSingleNode(SHAREPOINTLISTITEM_ATTRIBUTE_XPATH_QRULESLASTMODIFIED, namespaceManager).Value;
      var shpItemWithId = shpItemsGroup.SelectSingleNode("SharePointItem[Id='" + thisId + "']");
      // does this item exist? If not, create it.
      if (shpItemWithId == null)
      {
        AppendSharePointItem(shpItemsGroup, thisId, thisLastModified);
      }
      // else update the lastmodified stamp
      else
      {
        shpItemWithId.SelectSingleNode("LastModified", namespaceManager).SetValue(thisLastModified);
      }
    }

    private static XPathNavigator GetShpItemsGroup(Mapping mapping)
    {
      var baseNode = mapping.BaseNode;
      var group = baseNode.SelectSingleNode("SharePointItems");
      if (group == null)
      {
        // The group is reselected after appending because AppendChild with a string does not
        // return the new node.
        baseNode.AppendChild("<SharePointItems />");
        group = baseNode.SelectSingleNode("SharePointItems");
      }
      return group;
    }

    private static void AppendSharePointItem(XPathNavigator shpItemsGroup, string id, string lastModified)
    {
      using (var shpNode = shpItemsGroup.AppendChild())
      {
        shpNode.WriteStartElement("SharePointItem");
        shpNode.WriteElementString("Id", id);
        shpNode.WriteElementString("LastModified", lastModified);
        shpNode.WriteEndElement();
      }
    }

    /// <summary>
    /// Returns false with Guid.Empty for any text the Guid constructor rejects, including null.
    /// </summary>
    internal static bool TryParseGuid(string sGuid, out Guid guid)
    {
      try
      {
        guid = new Guid(sGuid);
        return true;
      }
      catch
      {
        guid = Guid.Empty;
        return false;
      }
    }

    internal static XmlNamespaceManager GetSoapManager()
    {
      var mgr = new XmlNamespaceManager(new NameTable());
      mgr.AddNamespace("s", "http://schemas.microsoft.com/sharepoint/soap/");
      return mgr;
    }

    /// <summary>
    /// Cached as strings so each character can be handed to String.Replace.
    /// </summary>
    private static readonly string[] InvalidFileNameCharStrings = GetInvalidCharStrings();
    private static string[] GetInvalidCharStrings()
    {
      char[] invalidCharsAsChar = Path.GetInvalidFileNameChars();
      string[] invalidCharsAsStrings = new string[invalidCharsAsChar.Length];

      for (var i = 0; i < invalidCharsAsChar.Length; ++i)
        invalidCharsAsStrings[i] = invalidCharsAsChar[i].ToString();

      return invalidCharsAsStrings;
    }

    internal static string GetValidFileName(string fileName, string fileExtension)
    {
      // Path.ChangeExtension replaces an existing extension or appends one; the result is then
      // cleaned.
      string newFileName = Path.ChangeExtension(fileName, fileExtension);

      return MakeSharePointFileName(newFileName);
    }

    internal static string MakeSharePointFileName(string fileName)
    {
      // Replace disallowed characters, a leading or trailing ., and spaces at beginning and end of string with _
      fileName = Regex.Replace(fileName, @"[#%&\*:;@<>?\\/{|}~\[\]\t]|^\.|\.$|^\s+|\s+$", "_");

      // collapse any repeated .s in the string
      fileName = Regex.Replace(fileName, @"\.{2,}", ".");

      // replace any other unallowable chars with _
      fileName = InvalidFileNameCharStrings.Aggregate(fileName, (current, invalidChar) => current.Replace(invalidChar, "_"));

      // now if the length is more than 128, trim that down
      if (fileName.Length > 128)
      {
         // Example: a 140-character name ending in ".xml" keeps 128 - 4 - 1 = 123 characters of
         // its stem plus the extension, 127 in all; the result is cleaned again, since trimming
         // can leave a trailing space or dot.
         var name = System.IO.Path.GetFileNameWithoutExtension(fileName);
         var ext = System.IO.Path.GetExtension(fileName);
         var nameExt = name.Substring(0, 128 - (ext.Length) - 1); // trim to 128 - (extension length + 1)
         var newFileName = string.IsNullOrEmpty(ext) ? nameExt : nameExt + ext;
         return MakeSharePointFileName(newFileName);
      }
      return fileName;
    }
  }

}
