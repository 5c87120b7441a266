/*
 * Implements a rules command that saves base64 file or picture contents from form nodes to a DBXL
 * submit connection as separate documents. Execute reads the parameters, and SaveOutFiles runs
 * SaveOutFile over each non-empty node found by the XPath. Each node's contents are first
 * submitted as a QdFile document; on success the node is set to nil and given file-name and link
 * attributes pointing at that document. SubmitMetaDocument may then submit a QdImage or
 * QdAttachment document that refers back to the QdFile through the same connection. The number of
 * saved nodes becomes the command result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.InfoPath;
using System.Xml.XPath;
using System.Xml;
using System.Drawing;

namespace Norrevik.Tools.RulesLibrary
{
    /// <summary>
    /// The InfoPath Rules Library SaveToDbxl command.
    /// </summary>
    class SaveToDbxl : CommandStarter
    {
        #region QdFile Template
        /// <summary>
        /// Document type name sent with the QdFile submission; the template below gets the contents
        /// in my:File and an optional domain in my:DomainId.
        /// </summary>
        const string SAVETODBXL_QDFILE_DOCTYPE_NAME = "QdFile";
        const string SAVETODBXL_QDFILE_XML_TEMPLATE =
            "<?xml version='1.0' encoding='UTF-8'?>" +
            "<?mso-infoPathSolution name='urn:schemas-microsoft-com:office:infopath:QdFile:-myXSD-2008-08-21T22-28-06' href='manifest.xsf' solutionVersion='1.0.0.3' productVersion='12.0.0' PIVersion='1.0.0.0' ?>" +
            "<?mso-application progid='InfoPath.Document'?>" +
            "<?mso-infoPath-file-attachment-present?>" +
            "<my:QdFile xmlns:my='http://schemas.microsoft.com/office/infopath/2003/myXSD/2008-08-21T22:28:06' xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance'>" +
                "<my:File/>" +
                "<my:DomainId xsi:nil='true'/>" +
            "</my:QdFile>";

        #endregion

        #region QdImage Template
        /// <summary>
        /// Type name and template for the optional picture metadata document; its my:Image
        /// attributes receive the link, file name, QdFile document id and domain.
        /// </summary>
        const string SAVETODBXL_QDIMAGE_DOCTYPE_NAME = "QdImage";
        const string SAVETODBXL_QDIMAGE_XML_TEMPLATE =
            "<?xml version='1.0' encoding='UTF-8'?>" +
            "<?mso-infoPathSolution name='urn:schemas-microsoft-com:office:infopath:QdImage:-myXSD-2009-01-23T19-16-16' href='manifest.xsf' solutionVersion='1.0.0.1' productVersion='12.0.0' PIVersion='1.0.0.0'?>" +
            "<?mso-application progid='InfoPath.Document' versionProgid='InfoPath.Document.2'?>" +
            "<my:QdImage xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' xmlns:my='http://schemas.microsoft.com/office/infopath/2003/myXSD/2009-01-23T19:16:16'>" +
                "<my:DatePublished/>" +
                "<my:UserName/>" +
                "<my:Image my:qRulesLink='' my:qRulesFilename='' my:qdFileDocId='' my:qdDomainId='' xsi:nil='true'/>" +
                "<my:DateTaken/>" +
                "<my:Title/>" +
                "<my:Subject/>" +
                "<my:Location/>" +
                "<my:Creator/>" +
                "<my:Copyright/>" +
                "<my:IsPrivate>false</my:IsPrivate>" +
                "<my:Tags/>" +
            "</my:QdImage>";

        #endregion

        #region QdAttachment Template
        /// <summary>
        /// Same as the QdImage pair but for attachments, with the values placed on my:File.
        /// </summary>
        const string SAVETODBXL_QDATTACHMENT_DOCTYPE_NAME = "QdAttachment";
        const string SAVETODBXL_QDATTACHMENT_XML_TEMPLATE =
            "<?xml version='1.0' encoding='UTF-8'?>" +
            "<?mso-infoPathSolution name='urn:schemas-microsoft-com:office:infopath:QdAttachment:-myXSD-2009-01-23T19-16-16' href='manifest.xsf' solutionVersion='1.0.0.1' productVersion='12.0.0' PIVersion='1.0.0.0'?>" +
            "<?mso-application progid='InfoPath.Document' versionProgid='InfoPath.Document.2'?>" +
            "<?mso-infoPath-file-attachment-present ?>" +
            "<my:QdAttachment xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' xmlns:my='http://schemas.microsoft.com/office/infopath/2003/myXSD/2009-01-23T19:16:16'>" +
                "<my:DatePublished/>" +
                "<my:UserName/>" +
                "<my:File my:qRulesLink='' my:qRulesFilename='' my:qdFileDocId='' my:qdDomainId='' xsi:nil='true'/>" +
                "<my:DateCreated/>" +
                "<my:Title/>" +
                "<my:Subject/>" +
                "<my:Description/>" +
                "<my:Creator/>" +
                "<my:Copyright/>" +
                "<my:IsPrivate>false</my:IsPrivate>" +
                "<my:Tags/>" +
            "</my:QdAttachment>";

        #endregion        

        /// <summary>
        /// Reported by SaveOutFiles when qdimage is set and a node holds an attachment rather than
        /// a picture.
        /// </summary>
        const string SAVETODBXL_ERROR_QDIMAGE = "In order to create a QdImage document type along with the QdFile document type, the file must be attached using a picture control, not a file attachment control, and /qdimage must be set to yes.";

        /// <summary>
        /// Appended to a saved document's path to build the link, e.g. "docs/42/42.xml" becomes
        /// "docs/42/42.xml?cmd=file".
        /// </summary>
        const string SAVETODBXL_LINK_FORMAT = "{0}?cmd=file";


        /// <summary>
        /// The submit adapter and the XPath have no default; Execute reads both with a null
        /// fallback.
        /// </summary>
        protected override IEnumerable<QRulesParameter> RequiredParameters
        {
            get { 
                return new QRulesParameterSet
                {   
                    { PARAM_SUBMIT, "DBXL Submit Adapter Name" },
                    { PARAM_XPATH, "XPath to Picture(s) or Attachment(s)" }
                };
            }
        }

        /// <summary>
        /// Keys and descriptions of the parameters Execute reads with defaults: no data source
        /// name, false for both flags and an empty domain id.
        /// </summary>
        protected override IEnumerable<QRulesParameter> OptionalParameters
        {
            get {
                return new QRulesParameterSet
                {
                    { PARAM_DSNAME, "Data Source Name"},
                    { "qdimage", "(boolean, defaults to false) Create a QdImage Document for a Saved Picture (yes | no)]" },
                    { "autoopen", "(boolean, defaults to false) Use links that automatically open the saved-out files rather than the documents they are stored in." },
                    { "domainid", "A DBXL domain with which to associate the saved-out file"}
                }; 
            }
        }
        protected override ICommandResult Execute()
        {
            string submit = Commands.GetParamValue(PARAM_SUBMIT, null);
            string dsname = Commands.GetParamValue(PARAM_DSNAME, null);
            string xpath = Commands.GetParamValue(PARAM_XPATH, null);
            bool qdimage = Commands.GetBoolParamValue("qdimage", false);
            // An empty domain id leaves my:DomainId nil in the QdFile document.
            string domainid = Commands.GetParamValue("domainid", string.Empty);
            bool autoopen = Commands.GetBoolParamValue("autoopen", false);

            return SaveOutFiles(submit, dsname, xpath, qdimage, domainid, autoopen);
        }
        private ICommandResult SaveOutFiles(string submit, string dsname, string xpath, bool qdimage, string domainid, bool autoopen)
        {
            // Done before any node is submitted or changed.
            Commands.VerifySecondaryDataSourceExists(submit);

            // The query is lazy: nodes with an empty value are skipped, and nothing is submitted
            // until ToList below runs it.
            var nodeResults = from n in GetValidNodes(Commands.GetDataSource(dsname), xpath, "Error: No nodes were found using the specified XPath.")
                                                  where !string.IsNullOrEmpty(n.Value)
                                                  select SaveOutFile(submit, qdimage, domainid, n, autoopen);

            // Materialising once keeps Any and Count from re-running the query, which would submit
            // every file again.
            List<SaveFileToDbxlResult> allresults = nodeResults.ToList();
            bool anyerrors = allresults.Any(r => r.Error);
            int nodecount = allresults.Count(r => r.Saved);
            // Example: three nodes, one empty and two saved, one of them an attachment with
            // qdimage set, give Succeeded with result "2" and the QdImage error text; zero saved
            // nodes give Failed.
            return (nodecount > 0 ? CommandResult.Succeeded : CommandResult.Failed)
                                                    .WithResult(nodecount.ToString())
                                                    .WithError(anyerrors ? SAVETODBXL_ERROR_QDIMAGE : "");
        }

        private static SaveFileToDbxlResult SaveOutFile(string submit, bool qdimage, string domainid, XPathNavigator node, bool autoOpen)
        {
            // Verified before the node is submitted or changed.
            Commands.VerifyRequiredAttributesExist(node);
            // Read now because the node is set to nil further down, and the metadata step still
            // needs the original contents.
            string nodeValue = node.Value;


            // Used only when the submission fails, to read the error description from the
            // connection's response.
            XPathNavigator submitDispatcher = Commands.FormHost.DataSources[submit].CreateNavigator();
            string outFileName;
            string outFileExtension;
            // A null document id means the QdFile submission did not succeed.
            string out_docId = SubmitQdFileToDbxl(submit, domainid, ref nodeValue, out outFileName, out outFileExtension);
            if (out_docId != null)
            {
                string docPath = DbxlUtils.GetDbxlDocumentsPath(submit, Commands.FormHost);
                // Example: documents path "docs" and id "42" give "docs/42/42.xml".
                string out_docPath = string.Format("{0}/{1}/{1}.xml", docPath, out_docId);

                string autoOpenUrl = string.Format(SAVETODBXL_LINK_FORMAT, out_docPath);
                Commands.SetNil(node);
                Commands.SetNodeValue(node, QDIMAGE_ATTRIBUTE_XPATH_QRULESFILENAME,
                                              outFileName);
                // With autoopen the link carries ?cmd=file; otherwise it is the plain document
                // path.
                Commands.SetNodeValue(node, QDIMAGE_ATTRIBUTE_XPATH_QRULESLINK,
                                              autoOpen ? autoOpenUrl : out_docPath);

                // The QdImage or QdAttachment document always gets the ?cmd=file link, whatever
                // autoopen says.
                bool error = SubmitMetaDocument(submit, qdimage, domainid, nodeValue, autoOpenUrl, outFileName, out_docId);
                // Every returned result has Saved set; a failed node throws instead, which stops
                // the remaining nodes while nodes already saved keep their changes.
                return new SaveFileToDbxlResult
                {
                    Saved = true,
                    Error = error
                };
            }
            else
            {
                XPathNavigator messagenode =
                    submitDispatcher.SelectSingleNode("/dfs:myFields/dfs:dataFields/tns:SubmitDocumentResponse/tns:SubmitDocumentResult/tns:Errors/tns:ErrorInfo/tns:Description",
                        Commands.FormHost.NamespaceManager);

                // Falls back to a fixed message when the response holds no error description.
                throw new RulesLibraryException(messagenode != null ? messagenode.Value : "Unable to save out the file.");
            }
        }

        /// <summary>
        /// Choices: qdimage with a picture submits a QdImage and returns false; qdimage with an
        /// attachment submits nothing and returns true; no qdimage with an attachment submits a
        /// QdAttachment; no qdimage with a picture submits nothing. The return value flags only the
        /// unsupported attachment case.
        /// </summary>
        private static bool SubmitMetaDocument(string submit, bool qdimage, string domainid, string base64Value, string autoOpenUrl, string fileName, string docId)
        {
            // Attachment contents are recognised by their leading signature; anything else is
            // treated as a picture.
            bool isattachmenttype = base64Value.StartsWith(BASE64_SIGNATURE_ATTACHMENT);
            if (qdimage)
            {
                if(!isattachmenttype)
                    SubmitQdImageToDbxl(submit, autoOpenUrl, fileName, docId, domainid);
                else
                    return true;
            }
            else if(isattachmenttype)
                SubmitQdAttachmentToDbxl(submit, autoOpenUrl, fileName, docId, domainid);
            return false;
        }

        private static string SubmitQdFileToDbxl(string submit, string domainId, ref string base64Value, out string fileName, out string fileExtension)
        {
            int byteCount;
            byte[] trash;

            // Extracts the file name, extension and byte count from the base64 value; the decoded
            // bytes themselves are not used.
            Commands.GetBase64Values(base64Value, out fileName, out fileExtension, out byteCount, out trash);

            // Create doc xml
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(SAVETODBXL_QDFILE_XML_TEMPLATE);

            // Set values
            XPathNavigator docNav = doc.CreateNavigator();
            // Positional paths: the processing instructions before the root have no children, so
            // only the root element's children match, and in the template its first child is
            // my:File and its second my:DomainId, with no whitespace between them.
            Commands.SetNodeValue(docNav, "/node()/node()[1]", base64Value);
            if (!string.IsNullOrEmpty(domainId))
                Commands.SetNodeValue(docNav, "/node()/node()[2]", domainId);


            DataConnection conn = Commands.FormHost.DataConnections[submit];
            // The connection and the data source share the submit name; the navigator over that
            // source is where SaveOutFile later looks for the response's error description.
            DataSource i = Commands.FormHost.DataSources[submit];

            SubmitDocument submitDocument = new SubmitDocument(i.CreateNavigator(), conn);

            string out_docId;
            string result;
            // The size string has the form "2048 bytes"; the returned id is what SaveOutFile
            // checks, and the result text is not used.
            Utilities.SubmitDocument(SAVETODBXL_QDFILE_DOCTYPE_NAME,
                                        fileName,
                                        Commands.Application.User.UserName,
                                        byteCount.ToString() + " bytes",
                                        submitDocument,
                                        docNav,
                                        out out_docId,
                                        out result);


            return out_docId;
        }

        private static void SubmitQdImageToDbxl(string submit, string link,
                                                string fileName, string qdFileDocId, string domainId)
        {
            try // If this fails, it shouldn't interrupt anything. 
            {
                // username
                string userName = Commands.Application.User.UserName;

                // Date of Publication
                string datetimeString = DateTime.Now.ToString("s");

                // Title
                string title = "[New Untitled - " + userName + "]";

                // Create doc xml
                XmlNamespaceManager nsmanager = new XmlNamespaceManager(new NameTable());
                // Binds the my prefix to the template's namespace so the XPaths below resolve.
                nsmanager.AddNamespace("my", "http://schemas.microsoft.com/office/infopath/2003/myXSD/2009-01-23T19:16:16");
                // DatePublished gets the full sortable timestamp (yyyy-MM-ddTHH:mm:ss) and
                // DateTaken its first ten characters, the date alone; the title is built from the
                // user name.
                XmlWrapper doc = SAVETODBXL_QDIMAGE_XML_TEMPLATE.ToXmlWrapper(nsmanager);

                // Set values
                doc.SelectSingle("/my:QdImage")
                        .SetNodeValue("my:DatePublished", datetimeString)
                        .SetNodeValue("my:UserName", userName)
                        .SetNodeValue("my:Image/@my:qRulesLink", link)
                        .SetNodeValue("my:Image/@my:qRulesFilename", fileName)
                        .SetNodeValue("my:Image/@my:qdFileDocId", qdFileDocId)
                        .SetNodeValue("my:Image/@my:qdDomainId", domainId)
                        .SetNodeValue("my:DateTaken", datetimeString.Substring(0, 10))
                        .SetNodeValue("my:Title", title);

                // Fetch connection to use
                DataConnection conn = Commands.FormHost.DataConnections[submit];
                DataSource i = Commands.FormHost.DataSources[submit];

                SubmitDocument submitDocument = new SubmitDocument(i.CreateNavigator(), conn);

                string out_docId;
                string result;
                // Uses the same submit connection as the QdFile; the new document's id is then
                // passed to DoAssignDocument.
                Utilities.SubmitDocument(SAVETODBXL_QDIMAGE_DOCTYPE_NAME, title, userName, "",
                                            submitDocument,
                                            doc.CreateNavigator(),
                                            out out_docId,
                                            out result);

                // Any exception here or above is caught and dropped, so the QdFile and the node
                // changes stand either way.
                AssignDocument.DoAssignDocument(submit, out_docId, "New Image Submitted","Submitted", 
                                                userName, userName, "", null);
            }
            catch { }
        }

        /// <summary>
        /// Mirrors SubmitQdImageToDbxl for attachments: the file name serves as title, the date
        /// alone goes into DateCreated, and the values go on my:File.
        /// </summary>
        private static void SubmitQdAttachmentToDbxl(string submit, string link, string fileName, string qdFileDocId, string domainId)
        {
            try // If this fails, it shouldn't interrupt anything. 
            {
                // username
                string userName = Commands.Application.User.UserName;

                // Date of Publication
                string datetimeString = DateTime.Now.ToString("s");

                // Create doc xml
                XmlNamespaceManager nsmanager = new XmlNamespaceManager(new NameTable());
                nsmanager.AddNamespace("my", "http://schemas.microsoft.com/office/infopath/2003/myXSD/2009-01-23T19:16:16");
                XmlWrapper doc = SAVETODBXL_QDATTACHMENT_XML_TEMPLATE.ToXmlWrapper(nsmanager);

                // Set values
                doc.SelectSingle("/my:QdAttachment")
                        .SetNodeValue("my:DatePublished", datetimeString)
                        .SetNodeValue("my:UserName", userName)
                        .SetNodeValue("my:File/@my:qRulesLink", link)
                        .SetNodeValue("my:File/@my:qRulesFilename", fileName)
                        .SetNodeValue("my:File/@my:qdFileDocId", qdFileDocId)
                        .SetNodeValue("my:File/@my:qdDomainId", domainId)
                        .SetNodeValue("my:DateCreated", datetimeString.Substring(0, 10))
                        .SetNodeValue("my:Title", fileName);

                // Fetch connection to use
                DataConnection conn = Commands.FormHost.DataConnections[submit];
                DataSource i = Commands.FormHost.DataSources[submit];

                SubmitDocument submitDocument = new SubmitDocument(i.CreateNavigator(), conn);

                string out_docId;
                string result;
                Utilities.SubmitDocument(SAVETODBXL_QDATTACHMENT_DOCTYPE_NAME, fileName, userName, "",
                                            submitDocument,
                                            doc.CreateNavigator(),
                                            out out_docId,
                                            out result);

                AssignDocument.DoAssignDocument(submit, out_docId, "New Attachment Submitted", "Submitted",
                                                userName, userName, "", null);
            }
            catch { }
        }
    }

    /// <summary>
    /// Per-node outcome tallied by SaveOutFiles: Saved counts toward the result, and Error triggers
    /// the QdImage error text.
    /// </summary>
    struct SaveFileToDbxlResult
    {
        internal bool Saved { get; set; }
        internal bool Error { get; set; }
    }
}
