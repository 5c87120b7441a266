/*
 * Replaces the form's main data source with a document fetched through a GetDocument data
 * connection. Run validates the parameters, parses docid as an integer, queries the document
 * (optionally a given version), swaps in the root's contents and attributes, then records the
 * document ID, name, author and description through Utilities.SetDocumentIDToDbxlPI and reports
 * success. When upgradedocument is set, the fetched XML first goes through the template's upgrade
 * transform, if the manifest defines one.
 */
using Norrevik.Tools.RulesLibrary.HelperCode;
using Norrevik.Tools.RulesLibrary.SharedCode;
using System;
using System.Xml;
using System.Xml.XPath;

namespace Norrevik.Tools.RulesLibrary
{
    class SwapDomWithDocument : Commands
    {
        const string SWAPDOMWITHDOCUMENT_ERROR_USAGE = "Usage is: \r\nSwapDomWithDocument \r\n\t/getdocument=DBXL GetDocument data connection name \r\n\t/docid=ID of document to retrieve\r\n\t[/upgradedocument=(boolean) Attempt to apply the template's built-in upgrade to the incoming document]\r\n\t[/version=version of document to return - if using /version, /getdocument must be a DBXL GetDocumentHistory data connection";

        const string INVALID_DOC_ID_FORMAT = "Invalid document id: {0}";
        const string DOM_SWAP_FAILED = "Error swapping DOM: The indicated document did not match the schema of the current InfoPath form template.";

        internal override void Run()
        {
            // The "?" entries match the bracketed optional parameters in the usage text.
            ValidateParameters(new[] { "getdocument", "docid", "?upgradedocument", "?version" }, SWAPDOMWITHDOCUMENT_ERROR_USAGE);

            var getDocumentConnectionName = GetParamValue("getdocument");
            var docid = GetParamValue("docid");
            var version = GetParamValue("version");
            int docIdInt;

            // docid is passed to the query as a string but must also parse as an Int32 for
            // SetFormPI. A value like "abc" throws before any connection runs.
            if (!Int32.TryParse(docid, out docIdInt))
            {
                throw new RulesLibraryException(INVALID_DOC_ID_FORMAT, docid);
            }

            bool upgradeDocument = GetBoolParamValue("upgradedocument", false);

            EnsureNorrevikNamespace();

            var wrapper = new GetDocument(GetDataSource(getDocumentConnectionName));
            QueryDocument(getDocumentConnectionName, docid, wrapper, version);

            ReplaceDom(wrapper, upgradeDocument);
            SetFormPI(docIdInt, wrapper);

            SetSuccess(SuccessValue.True);
        }

        /// <summary>
        /// Takes the first child element of Content as the new document and copies its inner XML
        /// over the main root. It then copies attribute values only onto attributes the main root
        /// already has, so new attributes are not added.
        /// </summary>
        private static void ReplaceDom(GetDocument docInfoNode, bool upgradeDocument)
        {
            var content = CheckValidNode(docInfoNode.ContentNode(), "Unable to find Content element");
            var newContentsNavigator = GetValidNode(content, "*", "Unable to select contents of document to swap");

            if (upgradeDocument)
            {
                newContentsNavigator = TryToUpgrade(newContentsNavigator);
            }

            var mainDocRoot = GetValidNode(GetDataSource(), "/*", "Unable to locate main document root");

            // The flag is cleared in finally, so it is reset even when the swap throws.
            IsSwappingDom = true;
            try
            {
                mainDocRoot.InnerXml = newContentsNavigator.InnerXml;

                foreach (XPathNavigator nodeAtt in newContentsNavigator.Select("@*"))
                {
                    var mainDocNode = GetNode(mainDocRoot, "@" + nodeAtt.Name);
                    if (mainDocNode != null)
                        mainDocNode.SetValue(nodeAtt.Value);
                }
            }
            catch (InvalidOperationException)
            {
                // An InvalidOperationException while setting the content is reported as a schema
                // mismatch with the template.
                throw new RulesLibraryException(DOM_SWAP_FAILED);
            }
            finally
            {
                IsSwappingDom = false;
            }
        }

        /// <summary>
        /// Without upgrade info the document is returned unchanged. Otherwise it is reloaded into
        /// an XmlDocument, transformed with the upgrade XSLT, and the root of the result is
        /// returned. Any error is wrapped with its message.
        /// </summary>
        private static XPathNavigator TryToUpgrade(XPathNavigator newDoc)
        {
            try
            {
                var upgradeInfo = TemplateUtility.GetUpgradeInfo(GetManifest());
                if (upgradeInfo != null)
                {
                    var newDom = new XmlDocument();
                    newDom.LoadXml(newDoc.OuterXml);
                    var xslt = Transform.GetTransform(upgradeInfo.UpgradeFile);
                    string newXml = Transform.PerformTransform(newDom, xslt);
                    var upgradedXmlDom = new XmlDocument();
                    upgradedXmlDom.LoadXml(newXml);
                    return upgradedXmlDom.DocumentElement.CreateNavigator();
                }
            }
            catch (Exception ex)
            {
                throw new RulesLibraryException("An error occurred trying to upgrade the document: " + ex.Message, ex);
            }

            return newDoc;
        }

        /// <summary>
        /// DocId is set on the wrapper, and Version only when one is given, before the connection
        /// executes. A false Success node throws with errors built from the result node.
        /// </summary>
        private static void QueryDocument(string getDocumentConnectionName, string docid, GetDocument wrapper, string version)
        {
            wrapper.DocId = docid;

            if (!string.IsNullOrEmpty(version))
            {
                wrapper.Version = version;
            }

            var getDocDataConn = GetDataConnection(getDocumentConnectionName);
            getDocDataConn.Execute();

            var resultNode = CheckValidNode(wrapper.ResultNode(), "Unable to locate GetDocumentResult node");

            var wsSuccessNode = CheckValidNode(wrapper.SuccessNode(), "Unable to locate Success node");
            if (!wsSuccessNode.ValueAsBoolean)
            {
                throw new RulesLibraryException(BuildErrorList(resultNode));
            }
        }

        private static void SetFormPI(int docIdInt, GetDocument wrapper)
        {
            Utilities.SetDocumentIDToDbxlPI(GetDataSource(), docIdInt, string.Empty, wrapper.Name, wrapper.Author, wrapper.Description);
        }
    }
}
