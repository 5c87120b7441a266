/*
 * Saves base64 file or picture content held in form nodes out to DBXL as separate documents, and
 * rewrites each node to point at them. Execute reads the parameters and calls SaveOutFiles, which
 * selects the target nodes and runs SaveOutFile on each non-empty one. SaveOutFile submits a
 * QdFile document and writes the file name and a link into the node. SubmitMetaDocument may then
 * submit a QdImage or QdAttachment record describing the file, which is assigned back to the
 * current user through AssignDocument. The number of saved files and any metadata error are folded
 * into one CommandResult.
 */
using System;
using System.Security.Cryptography;
using System.Xml;
using Microsoft.Office.InfoPath;
using System.IO;
using System.Web;
using System.Collections.Generic;
using System.Xml.Schema;
using System.Linq;
using System.Xml.XPath;

namespace Norrevik.Tools.RulesLibrary
{
    class SaveToDbxl : CommandStarter
    {
        private const string SAVETODBXL_QDFILE_DOCTYPE_NAME = "QdFile";
        /// <summary>
        /// The QdFile root has two child elements, my:File then my:DomainId, and SubmitQdFileToDbxl
        /// addresses them by position.
        /// </summary>
        private const string SAVETODBXL_QDFILE_XML_TEMPLATE = "<?xml version='1.0' encoding='UTF-8'?><?mso-infoPathSolution name='urn:schemas-microsoft-com:office:infopath:QdFile:-myXSD-2008-08-21T22-28-06' href='manifest.xsf' solutionVersion='1.0.0.3' productVersion='12.0.0' PIVersion='1.0.0.0' ?><?mso-application progid='InfoPath.Document'?><?mso-infoPath-file-attachment-present?><my:QdFile xmlns:my='http://schemas.microsoft.com/office/infopath/2003/myXSD/2008-08-21T22:28:06' xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance'><my:File/><my:DomainId xsi:nil='true'/></my:QdFile>";
        private const string SAVETODBXL_QDIMAGE_DOCTYPE_NAME = "QdImage";
        /// <summary>
        /// The empty my:Image attributes receive the link, file name, QdFile document id and domain
        /// id in SubmitQdImageToDbxl.
        /// </summary>
        private const string SAVETODBXL_QDIMAGE_XML_TEMPLATE = "<?xml version='1.0' encoding='UTF-8'?><?mso-infoPathSolution name='urn:schemas-microsoft-com:office:infopath:QdImage:-myXSD-2009-01-23T19-16-16' href='manifest.xsf' solutionVersion='1.0.0.1' productVersion='12.0.0' PIVersion='1.0.0.0'?><?mso-application progid='InfoPath.Document' versionProgid='InfoPath.Document.2'?><my:QdImage xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' xmlns:my='http://schemas.microsoft.com/office/infopath/2003/myXSD/2009-01-23T19:16:16'><my:DatePublished/><my:UserName/><my:Image my:qRulesLink='' my:qRulesFilename='' my:qdFileDocId='' my:qdDomainId='' xsi:nil='true'/><my:DateTaken/><my:Title/><my:Subject/><my:Location/><my:Creator/><my:Copyright/><my:IsPrivate>false</my:IsPrivate><my:Tags/></my:QdImage>";
        private const string SAVETODBXL_QDATTACHMENT_DOCTYPE_NAME = "QdAttachment";
        /// <summary>
        /// The empty my:File attributes receive the link, file name, QdFile document id and domain
        /// id in SubmitQdAttachmentToDbxl.
        /// </summary>
        private const string SAVETODBXL_QDATTACHMENT_XML_TEMPLATE = "<?xml version='1.0' encoding='UTF-8'?><?mso-infoPathSolution name='urn:schemas-microsoft-com:office:infopath:QdAttachment:-myXSD-2009-01-23T19-16-16' href='manifest.xsf' solutionVersion='1.0.0.1' productVersion='12.0.0' PIVersion='1.0.0.0'?><?mso-application progid='InfoPath.Document' versionProgid='InfoPath.Document.2'?><?mso-infoPath-file-attachment-present ?><my:QdAttachment xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' xmlns:my='http://schemas.microsoft.com/office/infopath/2003/myXSD/2009-01-23T19:16:16'><my:DatePublished/><my:UserName/><my:File my:qRulesLink='' my:qRulesFilename='' my:qdFileDocId='' my:qdDomainId='' xsi:nil='true'/><my:DateCreated/><my:Title/><my:Subject/><my:Description/><my:Creator/><my:Copyright/><my:IsPrivate>false</my:IsPrivate><my:Tags/></my:QdAttachment>";
        /// <summary>
        /// Reported by SaveOutFiles when a node asked for a QdImage but its value carried the
        /// attachment signature.
        /// </summary>
        private const string SAVETODBXL_ERROR_QDIMAGE = "In order to create a QdImage document type along with the QdFile document type, the file must be attached using a picture control, not a file attachment control, and /qdimage must be set to yes.";
        /// <summary>
        /// Appending ?cmd=file to a document path gives the auto-open link.
        /// </summary>
        private const string SAVETODBXL_LINK_FORMAT = "{0}?cmd=file";

        /// <summary>
        /// The XPath may select several nodes, and each one becomes its own saved file.
        /// </summary>
        protected override IEnumerable<QRulesParameter> RequiredParameters
        {
            get {
                return new QRulesParameterSet
                           {
                               {PARAM_SUBMIT, "DBXL Submit Adapter Name"},
                               {PARAM_XPATH, "XPath to Picture(s) or Attachment(s)"}
                           };
            }
        }

        protected override IEnumerable<QRulesParameter> OptionalParameters
        {
            // qdimage and autoopen are read as booleans defaulting to false. domainid defaults to
            // empty, which means no domain is written.
            get { return new QRulesParameterSet { {PARAM_DSNAME, "Data Source Name"},
                                                  {"qdimage", "(boolean, defaults to false) Create a QdImage Document for a Saved Picture (yes | no)]"},
                                                  {"autoopen", "(boolean, defaults to false) Use links that automatically open the saved-out files rather than the documents they are stored in."},
                                                  {"domainid", "A DBXL domain with which to associate the saved-out file"}, }; }
        }

        protected override ICommandResult Execute()
        {
            string submitName = Commands.GetParamValue(PARAM_SUBMIT, null);
            string dataSourceName = Commands.GetParamValue(PARAM_DSNAME, null);
            string xpath = Commands.GetParamValue(PARAM_XPATH, null);
            bool saveImageAsQdImage = Commands.GetBoolParamValue("qdimage", false);
            string domainId = Commands.GetParamValue("domainid", String.Empty);
            bool autoOpenAttachments = Commands.GetBoolParamValue("autoopen", false);

            return SaveOutFiles(submitName, dataSourceName, xpath, saveImageAsQdImage, domainId, autoOpenAttachments);
        }

        /// <summary>
        /// Success needs at least one saved file, and the result is that count as text. For
        /// example, three selected nodes with one empty give "2" when both submits succeed.
        /// </summary>
        private ICommandResult SaveOutFiles(string submit, string dsname, string xpath, bool qdimage,
                                            string domainid, bool autoopen)
        {
            Commands.VerifySecondaryDataSourceExists(submit);

            var nodes = GetValidNodes(Commands.GetDataSource(dsname), xpath, "Error: No nodes were found using the specified XPath.");

            // Empty nodes are skipped. ToList runs every submission exactly once here; without it,
            // Any and Count would each re-enumerate the query and submit the files again. A node
            // whose QdFile submit fails throws inside the query, so later nodes are not processed
            // while earlier ones stay saved.
            var results = nodes
                .Where(n => !String.IsNullOrEmpty(n.Value))
                .Select(n => SaveOutFile(submit, qdimage, domainid, n, autoopen))
                .ToList();

            // A metadata error does not undo a save, so the command can succeed and still carry
            // the QdImage error text.
            var anyErrors = results.Any(r => r.Error);
            var extractedFiles = results.Count(r => r.Saved);

            return (extractedFiles > 0 ? CommandResult.Succeeded : CommandResult.Failed)
                .WithResult(extractedFiles.ToString())
                .WithError(anyErrors ? SAVETODBXL_ERROR_QDIMAGE : "");
        }

        /// <summary>
        /// Returns Saved true once the QdFile submit yields a document id. Error reflects only the
        /// metadata step.
        /// </summary>
        private static SaveFileToDbxlResult SaveOutFile(string submit, bool qdimage, string domainid, XPathNavigator node, bool autoOpen)
        {
            Commands.VerifyRequiredAttributesExist(node);

            string base64Value = node.Value;
            var nsm = Commands.FormHost.NamespaceManager;
            var instanceRoot = Commands.FormHost.DataSources[submit].CreateNavigator();

            string fileName, fileExtension;
            // docId is the submit result string; null means the file could not be stored.
            string docId = SubmitQdFileToDbxl(submit, domainid, ref base64Value, out fileName, out fileExtension);
            if (docId != null)
            {
                // Build paths to this qdFile document
                string documentPath = String.Format("{0}/{1}/{1}.xml", DbxlUtils.GetDbxlDocumentsPath(submit, Commands.FormHost), docId);
                // The auto-open link is that same path followed by ?cmd=file.
                string autoOpenUrl = String.Format(SAVETODBXL_LINK_FORMAT, documentPath);

                // Fill in this node with links to the external saved-out file and its filename
                Commands.SetNil(node);
                Commands.SetNodeValue(node, QDIMAGE_ATTRIBUTE_XPATH_QRULESFILENAME, fileName);
                // The link attribute holds the auto-open URL only when autoopen was requested, and
                // the plain document path otherwise.
                Commands.SetNodeValue(node, QDIMAGE_ATTRIBUTE_XPATH_QRULESLINK, (autoOpen) ? autoOpenUrl : documentPath);

                // The metadata record always receives the auto-open URL, whatever the autoopen
                // setting.
                bool hadErrors = SubmitMetaDocument(submit, qdimage, domainid, base64Value, autoOpenUrl, fileName, docId);
                return new SaveFileToDbxlResult {Saved = true, Error = hadErrors};
            }
            else
            {
                // Provide detailed info as to what went wrong if the library was able to
                XPathNavigator description = instanceRoot.SelectSingleNode(
                    "/dfs:myFields/dfs:dataFields/tns:SubmitDocumentResponse/tns:SubmitDocumentResult/tns:Errors/tns:ErrorInfo/tns:Description", nsm);
                // Throwing here abandons all remaining nodes in SaveOutFiles.
                throw new RulesLibraryException(description != null ? description.Value : "Unable to save out the file.");
            }
        }

        /// <summary>
        /// The result depends on qdimage and on whether the value starts with the attachment
        /// signature. With qdimage, a picture submits a QdImage and an attachment submits nothing
        /// and returns true. Without qdimage, an attachment submits a QdAttachment and a picture
        /// submits nothing.
        /// </summary>
        private static bool SubmitMetaDocument(string submit, bool qdimage, string domainid, string base64Value, string autoOpenUrl, string fileName, string docId)
        {
            var isAttachment = base64Value.StartsWith(BASE64_SIGNATURE_ATTACHMENT);
            if (qdimage)
            {
                if (!isAttachment)
                    SubmitQdImageToDbxl(submit, autoOpenUrl, fileName, docId, domainid);
                else
                    return true;   // A QdImage document was requested, but the value carries the attachment signature
            }
            else
            {
                if (isAttachment)
                {
                    // Store attachments in QdAttachment documents (and do not store pictures as QdImage documents)
                    SubmitQdAttachmentToDbxl(submit, autoOpenUrl, fileName, docId, domainid);
                }
            }

            return false;   // Either everything worked fine, or we aren't required (or allowed) to save a QdImage
        }

        /// <summary>
        /// Decodes the base64 value for its name, extension, size and bytes, then stores the whole
        /// base64 string in a QdFile document. Returns the submit result, which the caller treats
        /// as the document id.
        /// </summary>
        private static string SubmitQdFileToDbxl(string submit, string domainId, ref string base64Value, out string fileName, out string fileExtension)
        {
            int fileSize;
            byte[] fileBytes;
            Commands.GetBase64Values(base64Value, out fileName, out fileExtension, out fileSize, out fileBytes);

            var doc = new XmlDocument();
            doc.LoadXml(SAVETODBXL_QDFILE_XML_TEMPLATE);

            XPathNavigator node = doc.CreateNavigator();
            // /node() also matches the leading processing instructions, but they have no children,
            // so node()[1] lands only on my:File inside the root.
            Commands.SetNodeValue(node, "/node()/node()[1]", base64Value);
            if (!String.IsNullOrEmpty(domainId))
                Commands.SetNodeValue(node, "/node()/node()[2]", domainId);

            // Generate the document object to submit the file to DBXL
            var submitConnection = Commands.FormHost.DataConnections[submit];
            var submitTarget = new SubmitDocument(Commands.FormHost.DataSources[submit].CreateNavigator(), submitConnection);

            string submitResult, submitClosed;
            // The file name becomes the document name, and the comment records the size, for
            // example "2048 bytes".
            Utilities.SubmitDocument(
                SAVETODBXL_QDFILE_DOCTYPE_NAME, fileName, Commands.Application.User.UserName, String.Format("{0} bytes", fileSize),
                submitTarget, node,
                out submitResult, out submitClosed);

            return submitResult;
        }

        /// <summary>
        /// Builds and submits a QdImage record pointing at the saved QdFile document, then assigns
        /// it to the current user.
        /// </summary>
        private static void SubmitQdImageToDbxl(string submit, string link, string fileName, string qdFileDocId, string domainId)
        {
            // Every exception in this block is swallowed, so SubmitMetaDocument still returns
            // false and the file counts as saved without error.
            try
            {
                // Set variables
                var userName = Commands.Application.User.UserName;
                var dateTimePublished = DateTime.Now.ToString("s");
                // Example: for user user1 the title is [New Untitled - user1].
                var title = "[New Untitled - " + userName + "]";

                // Initialize the XML document
                var namespaceManager = new XmlNamespaceManager(new NameTable());
                // The same namespace is used by both the QdImage and the QdAttachment templates.
                namespaceManager.AddNamespace("my", "http://schemas.microsoft.com/office/infopath/2003/myXSD/2009-01-23T19:16:16");
                // The chain below fills the root's fields. DateTaken takes the first ten
                // characters of the sortable timestamp, which is its date part.
                var doc = SAVETODBXL_QDIMAGE_XML_TEMPLATE.ToXmlWrapper(namespaceManager);

                // Fill in the XML document with values
                doc.SelectSingle("/my:QdImage")
                    .SetNodeValue("my:DatePublished", dateTimePublished)
                    .SetNodeValue("my:UserName", userName)

                    .SetNodeValue("my:Image/@my:qRulesLink", link)
                    .SetNodeValue("my:Image/@my:qRulesFilename", fileName)
                    .SetNodeValue("my:Image/@my:qdFileDocId", qdFileDocId)
                    .SetNodeValue("my:Image/@my:qdDomainId", domainId)

                    .SetNodeValue("my:DateTaken", dateTimePublished.Substring(0, 10))
                    .SetNodeValue("my:Title", title);

                // Generate the XML document from the string and submit it to DBXL
                var submitConnection = Commands.FormHost.DataConnections[submit];
                var submitTarget = new SubmitDocument(Commands.FormHost.DataSources[submit].CreateNavigator(), submitConnection);

                string submitResult, submitClosed;
                // submitResult then serves as the docid of the assignment. The assignment is made
                // through the short overload with no cc and no myInfo, so the modifier is the
                // application user.
                Utilities.SubmitDocument(SAVETODBXL_QDIMAGE_DOCTYPE_NAME, title, userName, String.Empty,
                                                 submitTarget, doc.CreateNavigator(),
                                                 out submitResult, out submitClosed);

                // Assign it to the user. Because we don't know the user's alias or email address, 
                // we send it back to them (so something will appear in their DBXL view). They can 
                // then assign it to whoever they like.
                AssignDocument.DoAssignDocument(submit, submitResult, "New Image Submitted", "Submitted", userName, userName, String.Empty, null);
            }
            catch
            {
                // A failure here does not fail the whole operation.
            }
        }

        /// <summary>
        /// Same sequence as SubmitQdImageToDbxl, but builds a QdAttachment record titled with the
        /// file name and dated in my:DateCreated. Any failure is swallowed the same way.
        /// </summary>
        private static void SubmitQdAttachmentToDbxl(string submit, string link, string fileName, string qdFileDocId, string domainId)
        {
            try
            {
                // Set variables
                var userName = Commands.Application.User.UserName;
                var dateTimePublished = DateTime.Now.ToString("s");

                // Initialize the XML document
                var namespaceManager = new XmlNamespaceManager(new NameTable());
                namespaceManager.AddNamespace("my", "http://schemas.microsoft.com/office/infopath/2003/myXSD/2009-01-23T19:16:16");
                var doc = SAVETODBXL_QDATTACHMENT_XML_TEMPLATE.ToXmlWrapper(namespaceManager);

                // Fill in the XML document with values
                doc.SelectSingle("/my:QdAttachment")
                    .SetNodeValue("my:DatePublished", dateTimePublished)
                    .SetNodeValue("my:UserName", userName)

                    .SetNodeValue("my:File/@my:qRulesLink", link)
                    .SetNodeValue("my:File/@my:qRulesFilename", fileName)
                    .SetNodeValue("my:File/@my:qdFileDocId", qdFileDocId)
                    .SetNodeValue("my:File/@my:qdDomainId", domainId)

                    .SetNodeValue("my:DateCreated", dateTimePublished.Substring(0, 10))
                    .SetNodeValue("my:Title", fileName);

                // Generate the XML document from the string and submit it to DBXL
                var submitConnection = Commands.FormHost.DataConnections[submit];
                var submitTarget = new SubmitDocument(Commands.FormHost.DataSources[submit].CreateNavigator(), submitConnection);

                string submitResult, submitClosed;
                // The assignment that follows uses this submit result as its host document id,
                // with the comment New Attachment Submitted.
                Utilities.SubmitDocument(SAVETODBXL_QDATTACHMENT_DOCTYPE_NAME, fileName, userName, String.Empty,
                                                 submitTarget, doc.CreateNavigator(),
                                                 out submitResult, out submitClosed);

                // Assign it to the user. Because we don't know the user's alias or email address, 
                // we send it back to them (so something will appear in their DBXL view). They can 
                // then assign it to whoever they like.
                AssignDocument.DoAssignDocument(submit, submitResult, "New Attachment Submitted", "Submitted", userName, userName, String.Empty, null);
            }
            catch
            {
                // A failure here does not fail the whole operation.
            }
        }
    }


    /// <summary>
    /// Per-node outcome collected by SaveOutFiles. Saved counts toward the result, and Error
    /// selects the QdImage error text.
    /// </summary>
    internal struct SaveFileToDbxlResult
    {
        internal bool Saved { get; set; }
        internal bool Error { get; set; }
    }
}
