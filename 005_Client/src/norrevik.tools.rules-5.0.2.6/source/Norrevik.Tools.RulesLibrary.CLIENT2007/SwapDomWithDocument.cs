/*
 * Replaces the contents of the main form DOM with a document fetched through a document-retrieval
 * data connection. Run validates the parameters, requires a numeric document id, and sets the id
 * and optional version on a wrapper over the connection's data source. It then executes the
 * connection and checks its Success node. ReplaceDom takes the first element under Content, can
 * upgrade it with the template's upgrade transform, and copies its content and matching root
 * attributes onto the main root while IsSwappingDom is set. Finally the document id and metadata
 * are written to the form with SetFormPI, and success is reported.
 */
using System;
using Microsoft.Office.InfoPath;
using Norrevik.Tools.RulesLibrary.HelperCode;
using Norrevik.Tools.RulesLibrary.SharedCode;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;

namespace Norrevik.Tools.RulesLibrary
{
    class SwapDomWithDocument : Commands
    {
        private const string SWAPDOMWITHDOCUMENT_ERROR_USAGE = "Usage is: \r\n" +
            "SwapDomWithDocument \r\n\t" +
            "/getdocument=DBXL GetDocument data connection name \r\n\t" +
            "/docid=ID of document to retrieve\r\n\t" +
            "[/upgradedocument=(boolean) Attempt to apply the template's built-in upgrade to the incoming document]\r\n\t" +
            "[/version=version of document to return - if using /version, /getdocument must be a DBXL GetDocumentHistory data connection";

        private const string INVALID_DOC_ID_FORMAT = "Invalid document id: {0}";
        private const string DOM_SWAP_FAILED = "Error swapping DOM: The indicated document did not match the schema of the current InfoPath form template.";

        internal override void Run()
        {
            const string SWAPDOMWITHDOCUMENT_PARAM_GETDOCUMENT = "getdocument";
            const string SWAPDOMWITHDOCUMENT_PARAM_DOCID = "docid";
            const string UPGRADE_DOCUMENT = "upgradedocument";
            const string DOC_VERSION = "version";

            // The '?' prefix marks upgradedocument and version as optional, matching the bracketed
            // entries in the usage text.
            var optionalParamsList = new[]
                                         {
                                             SWAPDOMWITHDOCUMENT_PARAM_GETDOCUMENT,
                                             SWAPDOMWITHDOCUMENT_PARAM_DOCID,
                                             "?" + UPGRADE_DOCUMENT,
                                             "?" + DOC_VERSION
                                         };
            ValidateParameters(optionalParamsList, SWAPDOMWITHDOCUMENT_ERROR_USAGE);

            string getDocumentConnectionName = GetParamValue(SWAPDOMWITHDOCUMENT_PARAM_GETDOCUMENT, null);
            string docid = GetParamValue(SWAPDOMWITHDOCUMENT_PARAM_DOCID, null);
            string version = GetParamValue(DOC_VERSION, null);

            int docIdInt;
            // docid must parse as an Int32 because SetFormPI needs it as a number. A value such as
            // 'abc' throws before any connection runs.
            if (!Int32.TryParse(docid, out docIdInt))
            {
                throw new RulesLibraryException(INVALID_DOC_ID_FORMAT, docid);
            }

            var upgradeDocument = GetBoolParamValue(UPGRADE_DOCUMENT, false);

            EnsureNorrevikNamespace();

            XPathNavigator norrevikNode = GetDataSource(getDocumentConnectionName);
            var wrapper = new GetDocument(norrevikNode);

            // The query has to succeed before the DOM is replaced, and the document id is written
            // only after the swap has completed.
            QueryDocument(getDocumentConnectionName, docid, wrapper, version);
            ReplaceDom(wrapper, upgradeDocument);

            SetFormPI(docIdInt, wrapper);

            SetSuccess(SuccessValue.True);

        }

        private static void ReplaceDom(GetDocument docInfoNode, bool upgradeDocument)
        {

            XPathNavigator contentNavigator = CheckValidNode(docInfoNode.ContentNode(), "Unable to find Content element");

            XPathNavigator newDocRoot = GetValidNode(contentNavigator, "*", "Unable to select contents of document to swap");

            if (upgradeDocument)
            {
                newDocRoot = TryToUpgrade(newDocRoot);
            }


            XPathNavigator rootNode = GetDataSource(null);
            XPathNavigator mainDocNode = GetValidNode(rootNode, "/*", "Unable to locate main document root");

            // IsSwappingDom stays set only during the replacement, and the finally block clears it
            // even when the swap throws.
            IsSwappingDom = true;

            try
            {
                // Child content is replaced wholesale, but only those root attributes that already
                // exist on the main root are updated. Attributes present only on the incoming root
                // are dropped, and main-root attributes absent from the incoming document keep
                // their values.
                mainDocNode.InnerXml = newDocRoot.InnerXml;

                foreach (XPathNavigator att in newDocRoot.Select("@*"))
                {
                    var ourAtt = GetNode(mainDocNode, "@" + att.Name);
                    if (ourAtt != null)
                    {
                        ourAtt.SetValue(att.Value);
                    }
                }
            }
            catch (InvalidOperationException)
            {
                throw new RulesLibraryException(DOM_SWAP_FAILED);
            }
            finally
            {
                IsSwappingDom = false;
            }
        }

        /// <summary>
        /// With no upgrade info in the manifest, the document is returned unchanged. Otherwise it
        /// is loaded into an XmlDocument, run through the upgrade transform and re-parsed, and the
        /// new root is returned. Any exception along the way is wrapped with its message.
        /// </summary>
        private static XPathNavigator TryToUpgrade(XPathNavigator newDoc)
        {
            try
            {
                var upgradeInfo = TemplateUtility.GetUpgradeInfo(GetManifest());
                if (upgradeInfo != null)
                {
                    var doc = new XmlDocument();
                    doc.LoadXml(newDoc.OuterXml);

                    XslCompiledTransform transform = Transform.GetTransform(upgradeInfo.UpgradeFile, null);

                    string result = Transform.PerformTransform(doc, transform, null, null, false);
                    // read the new doc

                    var newResult = new XmlDocument();
                    newResult.LoadXml(result);

                    return newResult.DocumentElement.CreateNavigator();
                }
            }
            catch(Exception ex)
            {
                throw new RulesLibraryException("An error occurred trying to upgrade the document: " + ex.Message, ex);
            }
            return newDoc;
        }

        /// <summary>
        /// DocId and any version are written to the wrapper before Execute, so the connection runs
        /// with them set. If Success is false, the error list is built from the result node and
        /// thrown.
        /// </summary>
        private static void QueryDocument(string getDocumentConnectionName, string docid, GetDocument wrapper, string version)
        {
            wrapper.DocId = docid;
            if (!string.IsNullOrEmpty(version))
            {
                wrapper.Version = version;
            }
            DataConnection getDoc = GetDataConnection(getDocumentConnectionName);
            getDoc.Execute();
            XPathNavigator resultNode = CheckValidNode(wrapper.ResultNode(), "Unable to locate GetDocumentResult node");
            XPathNavigator successNode = CheckValidNode(wrapper.SuccessNode(), "Unable to locate Success node");
            if (!successNode.ValueAsBoolean)
            {
                throw new RulesLibraryException(BuildErrorList(resultNode));
            }
        }


        /// <summary>
        /// Writes the numeric id with an empty second argument, plus the name, author and
        /// description read back from the query result.
        /// </summary>
        private static void SetFormPI(int docIdInt, GetDocument wrapper)
        {
            XPathNavigator rootNode = GetDataSource(null);
            Utilities.SetDocumentIDToDbxlPI(rootNode, docIdInt, string.Empty, wrapper.Name, wrapper.Author, wrapper.Description);
        }
    }
}
