/*
 * Helpers shared by the form code, centred on a processing instruction before a form's root
 * element that records the document's id and metadata. The Submit methods run a submitter and, on
 * success, write the returned id into that instruction through SetDocumentIDToDbxlPI;
 * GetMetaDataFromDbxlPI reads it back. An unsubmitted document has no instruction, or one with
 * docid='-1'. Other helpers format exception chains, copy nodes, build namespace managers, look up
 * values in GetColumnsForRows results, and mark empty nillable elements with xsi:nil.
 */
using System;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Schema;
using Microsoft.Office.InfoPath;

namespace Norrevik
{
  internal class Utilities
  {
    public const string DbxlProcessingInstructionName = "NorrevikDBXL";

    /// <summary>
    /// Makes a detached copy by reparsing the node's outer XML into a new document that shares its
    /// name table, and returns the copy's root element. Changes to the copy do not reach the
    /// original.
    /// </summary>
    public static XPathNavigator Clone(XPathNavigator node)
    {
      if (node == null)
      {
        return null;
      }
      XmlDocument doc = new XmlDocument(node.NameTable);
      doc.LoadXml(node.OuterXml);
      return doc.CreateNavigator().SelectSingleNode("/*");
    }

    public static string GetError(Exception topException, bool showDetails)
    {
      StringBuilder stb = new StringBuilder();
      // Walks from the outer exception through each InnerException, one line per message. An outer
      // "A" wrapping an inner "B" gives "A" and "B" on two lines; a null exception gives an empty
      // string.
      for (Exception top = topException; top != null; top = top.InnerException)
      {
        stb.AppendLine(top.Message);
        if (showDetails) stb.AppendLine(top.StackTrace);
      }
      return stb.ToString();
    }
    public static string GetError(Exception topException)
    {
      return GetError(topException, false);
    }

    /// <summary>
    /// Matches only a processing instruction at document level whose name is
    /// DbxlProcessingInstructionName, and returns null when there is none.
    /// </summary>
    public static XPathNavigator GetDbxlPIFromNavigator(XPathNavigator navigator)
    {
      return
        navigator.SelectSingleNode("/processing-instruction()[local-name() = '" + DbxlProcessingInstructionName + "']");
    }

    public static XPathNavigator GetOrAddDbxlPIFromNavigator(XPathNavigator navigator)
    {
      XPathNavigator pi =
        GetDbxlPIFromNavigator(navigator);
      if (pi == null)
      {
        // This doc was not submitted, add a default PI
        XmlDocument doc = new XmlDocument();
        XmlProcessingInstruction piNode = doc.CreateProcessingInstruction(
          DbxlProcessingInstructionName, "docid='-1'");
        // The instruction is created in a scratch document and inserted before the root element.
        // It is then looked up again, so the returned navigator points into the form's own
        // document.
        navigator.SelectSingleNode("/*").InsertBefore(piNode.CreateNavigator());
        pi = GetDbxlPIFromNavigator(navigator);
      }
      return pi;
    }

    public static void SetDocumentIDToDbxlPI(XPathNavigator navigator, int docId, string docType,
      string name, string author, string description)
    {
      XPathNavigator pi =
        GetOrAddDbxlPIFromNavigator(navigator);

      // Create a new XML doc in which to perform the manipulation
      XmlDocument piDoc = new XmlDocument();
      // Attributes are built on a throwaway element so that XmlDocument handles the quoting and
      // escaping of values, such as names that contain quotes or ampersands.
      piDoc.LoadXml("<root docid='' doctype='' name='' author='' description=''/>");
      XmlNode root = piDoc.SelectSingleNode("/root");
      root.SelectSingleNode("@docid").Value = docId.ToString();

      if (String.IsNullOrEmpty(docType))
      {
        // An empty document type is left out of the instruction altogether instead of being stored
        // as an empty attribute.
        root.Attributes.Remove(root.Attributes["doctype"]);
      }
      else
      {
        root.SelectSingleNode("@doctype").Value = docType;
      }

      root.SelectSingleNode("@name").Value = name;
      root.SelectSingleNode("@author").Value = author;
      root.SelectSingleNode("@description").Value = description;

      // Set the PI value properly
      string piValue = piDoc.InnerXml;
      // Strips the leading "<root " (6 characters) and the trailing "/>", which leaves only the
      // attribute text as the instruction's value. If the serialized form does not match, only the
      // id is written.
      if (piValue.StartsWith("<root ") && piValue.EndsWith("/>"))
      {
        piValue = piValue.Substring(6);
        piValue = piValue.Substring(0, piValue.Length - 2);
        pi.SetValue(piValue);
      }
      else
      {
        pi.SetValue("docid='" + docId.ToString() + "'");
      }
    }

    public static void GetMetaDataFromDbxlPI(
      XPathNavigator navigator,
      out string docTypeName,
      out int docId,
      out string name, out string author, out string description)
    {
      XPathNavigator pi = GetDbxlPIFromNavigator(navigator);

      // Every out value starts at its not-submitted default, so a missing instruction or attribute
      // leaves "" and -1.
      docTypeName = name = author = description = "";
      docId = -1;

      if (pi == null)
      {
        // Document has not been submitted, default doc information
        return;
      }

      // Parse the PI into its component pieces
      XmlDocument piDoc = new XmlDocument();
      // Wrapping the instruction text in an element lets XmlDocument parse its attribute pairs.
      // Text that is not valid attribute syntax makes LoadXml throw.
      piDoc.LoadXml("<root " + pi.Value + "/>");
      XmlNode attr = piDoc.SelectSingleNode("/root/@docid");
      if (attr != null)
        docId = Convert.ToInt32(attr.Value);

      attr = piDoc.SelectSingleNode("/root/@doctype");
      if (attr != null)
        docTypeName = attr.Value.Trim();

      attr = piDoc.SelectSingleNode("/root/@name");
      if (attr != null)
        name = attr.Value;

      attr = piDoc.SelectSingleNode("/root/@author");
      if (attr != null)
        author = attr.Value;

      attr = piDoc.SelectSingleNode("/root/@description");
      if (attr != null)
        description = attr.Value;

    }

    // SubmitDocument returns null if successful, otherwise it throws an exception.
    public static string SubmitDocument(
      string docType, string name, string author, string description,
      SubmitDocument submitDocument,
      XPathNavigator xml,
      out string docId,
      out string refId)
    {
      // The XML is serialized for the submit before the instruction is updated, so the stored copy
      // carries the instruction as it was before this call.
      bool success = submitDocument.QuerySubmitDocument(
        docType, xml.OuterXml,
        name, author, description,
        out docId, out refId);
      if (success)
      {
        // Submit was successful, fill in the DocID in the
        // processing instruction.
        SetDocumentIDToDbxlPI(xml, int.Parse(docId), docType, name, author, description);
      }
      else
      {
        // Submit not successful, use standard error handling
        throw new ApplicationException(submitDocument.GetError());
      }
      return null;
    }

    // SubmitDocumentAsUser returns null if the submit was successful, otherwise throws an exception.
    public static string SubmitDocumentAsUser(
      string docType, string user,
      string name, string author, string description,
      SubmitDocumentAsUser submitDocumentAsUser,
      XPathNavigator xml,
      out string docId,
      out string refId)
    {
      bool success = submitDocumentAsUser.QuerySubmitDocumentAsUser(
        docType, user, xml.OuterXml,
        name, author, description,
        out docId, out refId);
      if (success)
      {
        // Submit was successful, fill in the DocID in the
        // processing instruction.
        SetDocumentIDToDbxlPI(xml, int.Parse(docId), docType, name, author, description);
      }
      else
      {
        // Submit not successful, use standard error handling
        throw new ApplicationException(submitDocumentAsUser.GetError());
      }
      return null;
    }

    // SubmitDocumentWithKey returns null if successful, otherwise it throws an exception.
    public static string SubmitDocumentWithKey(
      string docType, string name, string author, string description,
      SubmitDocumentWithKey submitDocumentWithKey,
      XPathNavigator xml,
      string key,
      out string docId,
      out string refId)
    {
      bool success = submitDocumentWithKey.QuerySubmitDocumentWithKey(
        docType, xml.OuterXml,
        name, author, description, key,
        out docId, out refId);
      if (success)
      {
        // Submit was successful, fill in the DocID in the
        // processing instruction.
        SetDocumentIDToDbxlPI(xml, int.Parse(docId), docType, name, author, description);
      }
      else
      {
        // Submit not successful, use standard error handling
        throw new ApplicationException(submitDocumentWithKey.GetError());
      }
      return null;
    }


    public static XmlNamespaceManager GetNamespaceManger(XPathNavigator navigator)
    {
      XPathNavigator root = navigator.SelectSingleNode("//*");

      if (!root.MoveToFirstNamespace())
        return null;

      XmlNamespaceManager retVal =
        new XmlNamespaceManager(navigator.NameTable);
      do
      {
        retVal.AddNamespace(root.LocalName, root.Value);
      } while (root.MoveToNextNamespace());

      return retVal;
    }

    /// <summary>
    /// filteredPath is a format string with filterValue put in place of {0}, evaluated against the
    /// result's Rows node. For example, "row[Id='{0}']/Name" with "7" becomes row[Id='7']/Name. No
    /// namespace manager is used, so the path can hold only unprefixed names. Null means there is
    /// no Rows node or no match.
    /// </summary>
    public static string GetFilteredValue(
      GetColumnsForRowsBase dataSource,
      string filteredPath,
      string filterValue)
    {
      XPathNavigator srcRows = dataSource.GetRowsNavigator();
      if (srcRows != null)
      {
        XPathNavigator cell =
          srcRows.SelectSingleNode(String.Format(filteredPath, filterValue));
        if (cell != null)
          return cell.Value;
      }
      return null;
    }

    internal static void AddNils(XPathNavigator node, XmlSchemaSet schemaSet)
    {
      // Selects every descendant element with neither child elements nor text, such as <a/> or
      // <a></a>.
      XPathNodeIterator iter = node.Select(".//*[not(* | text())]");

      foreach (XPathNavigator child in iter)
      {
        if (child.NodeType == XPathNodeType.Element)
        {
          XmlSchemaElement elementDef = FindNodeDef(child, schemaSet);

          // Only nillable elements are marked; an element whose declaration is not found is left
          // unchanged.
          if (elementDef != null && elementDef.IsNillable)
          {
            SetNil(child);
          }
        }
      }
    }

    /// <summary>
    /// Looks only among the global element declarations of the schemas for the node's namespace,
    /// and returns the first match or null.
    /// </summary>
    private static XmlSchemaElement FindNodeDef(XPathNavigator node, XmlSchemaSet schemaSet)
    {
      XmlSchemaElement retVal = null;

      foreach (XmlSchema schema in schemaSet.Schemas(node.NamespaceURI))
      {
        retVal = schema.Elements[new XmlQualifiedName(node.LocalName, node.NamespaceURI)] as XmlSchemaElement;
        if (retVal != null)
          break;
      }

      return retVal;
    }

    internal static void SetNil(XPathNavigator node)
    {
      if (node == null || !node.IsNode)
        return;

      // Any existing attribute in the XML Schema instance namespace, not only nil, makes the
      // method leave the node as it is.
      XPathNavigator xsiNil =
        node.SelectSingleNode("@*[namespace-uri() = '" +
                              "http://www.w3.org/2001/XMLSchema-instance" + "']");
      if (xsiNil != null && xsiNil.IsNode)
        return;

      // DeleteSelf moves the navigator back to the parent, so the loop removes children one at a
      // time until none remain. These can be comments or processing instructions that the
      // empty-element test let through.
      while (node.MoveToFirstChild())
      {
        node.DeleteSelf();
      }
      // Exceptions from creating the attribute are caught and discarded; by then the children have
      // already been removed.
      try
      {
        node.CreateAttribute("xsi", "nil", "http://www.w3.org/2001/XMLSchema-instance", "true");
      }
      catch { }
    }

    public static void SetFilteredValue(
      IState iState,
      GetColumnsForRowsBase dataSource,
      string filteredPath,
      string filterValue,
      string targetPath)
    {
      // The value is written to targetPath through iState only when GetFilteredValue found a cell,
      // so a miss leaves the target unchanged.
      string retVal = Utilities.GetFilteredValue(dataSource, filteredPath, filterValue);
      if (retVal != null)
      {
        iState.SetNodeValue(targetPath, retVal);
      }
    }

    public static void DumpDataConnections(XmlFormHostItem formHost)
    {
      foreach (DataSource ds in formHost.DataSources)
      {
      }
    }

    internal static bool HasExceptionAncestorOrSelf<T>(Exception e)
    {
      // Recurses through the InnerException chain. An exception whose inner exception is a T
      // returns true even when the outer one is not.
      return e != null &&
        (e is T || HasExceptionAncestorOrSelf<T>(e.InnerException));
    }

    internal static string EnsureSlash(string url)
    {
      // "api" becomes "api/", while "api/" is returned unchanged.
      if (!url.EndsWith("/")) return url + "/";
      return url;
    }

    internal static bool IsNullOrWhitespace(string value)
    {
      // Trim removes all leading and trailing white space, so both "  " and "" count as blank.
      return value == null || value.Trim().Length == 0;
    }
  }
}
