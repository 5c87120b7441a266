/*
 * Submits a document through the shared DbxlDocumentSubmitter base, bound to the "SubmitDocument"
 * operation. QuerySubmitDocument fills the base's query properties and returns the result and out
 * values of PerformSubmit.
 */
using System.Xml;
using System.Xml.XPath;
using Microsoft.Office.InfoPath;

namespace Norrevik
{
  internal class SubmitDocument : Tools.RulesLibrary.SharedCode.DbxlDocumentSubmitter
  {
    public SubmitDocument(
      XPathNavigator dataSource,
      DataConnection dataConnection)
      : base(dataSource, dataConnection, "SubmitDocument")
    {
    }

    public bool QuerySubmitDocument(
      string docType, string xml,
      string name, string author, string description,
      out string docId, out string refId)
    {
      DocTypeName = docType;
      Xml = xml;
      Name = name;
      Author = author;
      Description = description;

      return PerformSubmit(out docId, out refId);
    }
  }
}
