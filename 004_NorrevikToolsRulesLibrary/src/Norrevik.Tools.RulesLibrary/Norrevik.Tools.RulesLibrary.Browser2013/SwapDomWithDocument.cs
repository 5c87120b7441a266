/*
 * Replaces the main form data with a document fetched through a document-retrieval data
 * connection. Run validates the parameters and an integer document id, sets DocId (and Version, if
 * given) on the GetDocument wrapper, executes the connection and checks its Success node. The
 * returned content's child XML and matching root attributes are then copied into the main data
 * root, after the template's upgrade transform if one was requested. Finally the document id and
 * metadata are stored in the form's processing instruction and success is reported.
 */
namespace Norrevik.Tools.RulesLibrary
{
    using System;
    using System.Xml;
    using System.Xml.XPath;
    using System.Xml.Xsl;

    using Microsoft.Office.InfoPath;

    using Norrevik.Tools.RulesLibrary.HelperCode;
    using Norrevik.Tools.RulesLibrary.SharedCode;

    /// <summary>
    /// Replace the current DOM with a document from a document store.
    /// </summary>
    /// 
    /// <exception cref="RulesLibraryException">
    /// <para>If the parameters are invalid. Message is the usage text.</para>
    /// <para>If data connection doesn't exist.</para>
    /// <para>If the Id parameter can't be coerced to an integer.</para>
    /// <para>If the document can't be retrieved or its content can't be located.</para>
    /// <para>If the upgrade of the document fails.</para>
    /// <para>
    /// If attempt to replace the InfoPath Document DataDOM and doc is of wrong type. Message is"Error swapping DOM: The indicated 
    /// document did not match the schema of the current InfoPath form template."
    /// </para>
    /// </exception>
    /// 
    /// <seealso cref="Commands"/>
    internal class SwapDomWithDocument : Commands
    {
        private const string SWAPDOMWITHDOCUMENT_ERROR_USAGE = "Usage is: \r\nSwapDomWithDocument \r\n\t/getdocument=DBXL GetDocument data connection name \r\n\t/docid=ID of document to retrieve\r\n\t[/upgradedocument=(boolean) Attempt to apply the template's built-in upgrade to the incoming document]\r\n\t[/version=version of document to return - if using /version, /getdocument must be a DBXL GetDocumentHistory data connection";

        private const string INVALID_DOC_ID_FORMAT = "Invalid document id: {0}";

         // ReSharper disable InconsistentNaming
        private const string DOM_SWAP_FAILED = "Error swapping DOM: The indicated document did not match the schema of the current InfoPath form template.";
        // ReSharper restore InconsistentNaming

        internal override void Run()
        {
            // The names with a leading ? match the options shown in brackets in the usage text.
            string[] parameters = { "getdocument", "docid", "?upgradedocument", "?version" };
            ValidateParameters(parameters, SWAPDOMWITHDOCUMENT_ERROR_USAGE);

            var getDocumentConnectionName = GetParamValue(parameters[0], null);
            var docid = GetParamValue(parameters[1], null);
            var version = GetParamValue("version", null);
            int docIdInt;
            // The id must parse as an integer before any connection runs; the string form is sent
            // in the query and the integer is written to the processing instruction.
            if (!int.TryParse(docid, out docIdInt))
            {
                throw new RulesLibraryException(INVALID_DOC_ID_FORMAT, docid);
            }

            bool upgradeDocument = GetBoolParamValue("upgradedocument", false);

            EnsureNorrevikNamespace();

            var getDocumentDataConnection = GetDataSource(getDocumentConnectionName);

            var wrapper = new GetDocument(getDocumentDataConnection);

            // The query runs before the replace, so a failed retrieval throws before the form data
            // is touched.
            QueryDocument(getDocumentConnectionName, docid, wrapper, version);

            ReplaceDom(wrapper, upgradeDocument);

            SetFormPI(docIdInt, wrapper);

            SetSuccess(SuccessValue.True);
        }

        private static void ReplaceDom(GetDocument docInfoNode, bool upgradeDocument)
        {
            // The element under Content is the document that gets swapped in.
            var contentNode = CheckValidNode(docInfoNode.ContentNode(), "Unable to find Content element");
            var sourceNode = GetValidNode(contentNode, "*", "Unable to select contents of document to swap");

            if (upgradeDocument)
            {
                sourceNode = TryToUpgrade(sourceNode);
            }

            XPathNavigator dataRoot = GetDataSource();
            XPathNavigator node = GetValidNode(dataRoot, "/*", "Unable to locate main document root");

            // IsSwappingDom is true only while the copy runs and is reset in finally, even when
            // the swap throws.
            IsSwappingDom = true;

            try
            {
                // Only the root's children are replaced; the root element stays. Root attributes
                // are copied only where the current root already has an attribute of the same
                // name, and none are added. An InvalidOperationException here becomes
                // DOM_SWAP_FAILED.
                node.InnerXml = sourceNode.InnerXml;

                foreach (XPathNavigator attNode in sourceNode.Select("@*"))
                {
                    XPathNavigator newAttNode = GetNode(node, "@" + attNode.Name);
                    if (newAttNode != null)
                    {
                        newAttNode.SetValue(attNode.Value);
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
        /// With no upgrade info, the incoming node is returned unchanged. Otherwise it is loaded
        /// into a new XmlDocument, run through the template's upgrade XSLT and reparsed, and the
        /// navigator returned points at that separate document's root. Any failure is wrapped in a
        /// RulesLibraryException.
        /// </summary>
        private static XPathNavigator TryToUpgrade(XPathNavigator newDoc)
        {
            try
            {
                UpgradeInfo upgradeInfo = TemplateUtility.GetUpgradeInfo(GetManifest());
                if (upgradeInfo != null)
                {
                    var document = new XmlDocument();
                    document.LoadXml(newDoc.OuterXml);

                    var xslt = Transform.GetTransform(upgradeInfo.UpgradeFile, null);

                    var transformedXmlString = Transform.PerformTransform(document, xslt, null, null /* No parameters */, false /* No whitespace preservation */);

                    var upgradedDoc = new XmlDocument();
                    upgradedDoc.LoadXml(transformedXmlString);

                    return upgradedDoc.DocumentElement.CreateNavigator();
                }
            }
            catch (Exception ex)
            {
                throw new RulesLibraryException("An error occurred trying to upgrade the document: " + ex.Message, ex);
            }

            return newDoc;
        }

        private static void QueryDocument(string getDocumentConnectionName, string docid, GetDocument wrapper, string version)
        {
            wrapper.DocId = docid;
            // An empty or missing version leaves the wrapper's Version unset.
            if (!String.IsNullOrEmpty(version))
            {
                wrapper.Version = version;
            }

            DataConnection getDocumentDataConnection = GetDataConnection(getDocumentConnectionName);
            // Executing the connection fills the result and success nodes that the wrapper reads
            // below.
            getDocumentDataConnection.Execute();

            XPathNavigator resultNode = CheckValidNode(wrapper.ResultNode(), "Unable to locate GetDocumentResult node");
            XPathNavigator successNode = CheckValidNode(wrapper.SuccessNode(), "Unable to locate Success node");

            // When Success is false, the error list built from the result node is thrown.
            if (!successNode.ValueAsBoolean)
            {
                throw new RulesLibraryException(BuildErrorList(resultNode));
            }
        }

        private static void SetFormPI(int docIdInt, GetDocument wrapper)
        {
            var dataNode = GetDataSource();
            // The integer id is stored with the Name, Author and Description returned with the
            // document, and an empty string for the second value.
            Utilities.SetDocumentIDToDbxlPI(dataNode, docIdInt, string.Empty, wrapper.Name, wrapper.Author, wrapper.Description);
        }
    }
}
