/*
 * Submits a document together with a key through the DbxlDocumentSubmitter base, bound to the
 * "SubmitDocumentWithKey" operation. The document type goes into a documentType field and the key
 * into whichever key node the query contains. The client time is stamped before PerformSubmit
 * runs.
 */
using System.Xml;
using System.Xml.XPath;
using System;
using Microsoft.Office.InfoPath;

namespace Norrevik
{
  internal class SubmitDocumentWithKey : Tools.RulesLibrary.SharedCode.DbxlDocumentSubmitter
  {
    public SubmitDocumentWithKey(
      XPathNavigator dataSourceRoot,
      DataConnection dataConnection)
      : base(dataSourceRoot, dataConnection, "SubmitDocumentWithKey")
    {
    }

    public override string DocTypeName
    {
      get { return GetQueryValue("documentType"); }
      set { SetQueryValue("documentType", value); }
    }
    /// <summary>
    /// Prefers a dockey query field and falls back to key. If neither exists, the Key accessors
    /// throw NullReferenceException.
    /// </summary>
    private XPathNavigator DocumentKeyNode()
    {
      // Only one of the following nodes should be present in a query
      return GetQueryField("dockey") ??
             GetQueryField("key");
    }
    private string Key
    {
      get
      {
        return DocumentKeyNode().Value;
      }
      set
      {
        DocumentKeyNode().SetValue(value);
      }
    }

    private string ClientDateTime
    {
      get { return GetQueryValue("clientDateTime"); }
      set { SetQueryValue("clientDateTime", value); }
    }
    public bool QuerySubmitDocumentWithKey(
      string docType, string xml,
      string name, string author, string description,
      string key,
      out string docId, out string refId)
    {
      DocTypeName = docType;
      Xml = xml;
      Key = key;
      // The "s" format gives local time as yyyy-MM-ddTHH:mm:ss, with no time zone offset.
      ClientDateTime = System.DateTime.Now.ToString("s");
      Name = name;
      Author = author;
      Description = description;

      return PerformSubmit(out docId, out refId);
    }
  }
}
