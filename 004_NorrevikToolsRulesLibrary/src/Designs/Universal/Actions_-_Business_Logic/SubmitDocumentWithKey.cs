/*
 * Submits a document to DBXL together with a caller-supplied key through a query data source,
 * reusing the submit plumbing of DbxlDocumentSubmitter. QuerySubmitDocumentWithKey writes every
 * query field, stamps the client time, and then lets PerformSubmit execute the connection and
 * return the new ids.
 */
using System;
using Microsoft.Office.InfoPath;
using System.Xml.XPath;
using Norrevik.Tools.RulesLibrary.SharedCode;

namespace Norrevik
{
    class SubmitDocumentWithKey
        : DbxlDocumentSubmitter
    {
        public SubmitDocumentWithKey(XPathNavigator dataSourceRoot, DataConnection dataConnection)
            : base(dataSourceRoot, dataConnection, "SubmitDocumentWithKey")
        {
        }

        public override string DocTypeName
        {
            get
            {
                return GetQueryValue("documentType");
            }
            set
            {
                SetQueryValue("documentType", value);
            }
        }

        private XPathNavigator DocumentKeyNode()
        {
            // Uses the "dockey" query field when the data source has one and otherwise falls back
            // to "key", so forms built against either service schema keep working.
            return GetQueryField("dockey") ?? GetQueryField("key"); //preference for the 1.2 version, but this change is backwards-compatible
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
            get
            {
                return GetQueryValue("clientDateTime");
            }
            set
            {
                SetQueryValue("clientDateTime", value);
            }
        }

        public bool QuerySubmitDocumentWithKey(string docType, string xml, string name, string author, string description, string key, out string docId, out string refId)
        {
            DocTypeName = docType;
            Xml = xml;
            Key = key;
            // The "s" format gives local time as yyyy-MM-ddTHH:mm:ss with no offset, read from the
            // clock at the moment of submission.
            ClientDateTime = DateTime.Now.ToString("s");
            Name = name;
            Author = author;
            Description = description;

            // All query fields must be written before this call, because PerformSubmit sends
            // whatever the data source holds when it executes.
            return PerformSubmit(out docId, out refId);
        }
    }
}
