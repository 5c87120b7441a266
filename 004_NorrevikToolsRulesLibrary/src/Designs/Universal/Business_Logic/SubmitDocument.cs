using Microsoft.Office.InfoPath;
using System.Xml;
using System.Xml.XPath;
using Norrevik.Tools.RulesLibrary.SharedCode;

namespace Norrevik
{
    class SubmitDocument
        : DbxlDocumentSubmitter
    {
        public SubmitDocument(XPathNavigator dataSource, DataConnection dataConnection)
            : base(dataSource, dataConnection, "SubmitDocument")
        {

        }

        /// <summary>
        /// Attempts to submit a document to DBXL
        /// </summary>
        /// <param name="xml">The XML to submit.</param>
        /// <param name="docId">The newly assigned document ID.  If the query failed, -1 will be returned.</param>
        /// <returns>True if the query succeeded, false if there was an error.</returns>
        public bool QuerySubmitDocument(string docType, string xml, string name, string author, string description, out string docId, out string refId)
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
