/*
 * Saves base64 file values from picture or attachment nodes to DBXL and replaces each value with a
 * link to the stored document. Execute reads the parameters and SaveOutFiles picks the non-empty
 * nodes. SaveOutFile handles each node by first submitting a QdFile manifest through the named
 * submit connection. If that submit returns a document id, it writes the file name and link onto
 * the node, and SubmitMetaDocument may then submit a QdImage or QdAttachment manifest pointing
 * back to the QdFile. The per-node outcomes are collected in SaveFileToDbxlResult values and
 * folded into one command result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
using Microsoft.Office.InfoPath;
using System.Xml;
using Norrevik.Tools.RulesLibrary.HelperCode;

namespace Norrevik.Tools.RulesLibrary
{
    /// <summary>
    /// Takes one or more base64 values contained in some picture or attachment controls
    /// and submits each of them to DBXL.
    /// 
    /// This calls a related function SubmitQdFileToDbxl that will produce
    /// a QdFile manifest for the file, which may or may not contain additional metadata.
    /// 
    /// If the system is asked to make a QdImage or QdAttachment, this will also be submitted
    /// concurrently.
    /// </summary>
    class SaveToDbxl : CommandStarter
    {
        // element and file templates for QdFile manifests
        private const string SAVETODBXL_QDFILE_DOCTYPE_NAME = "QdFile";
        /// <summary>
        /// QdFile manifest. Its root element has exactly two children, File and DomainId, which
        /// SubmitQdFileToDbxl fills by position rather than by name.
        /// </summary>
        private const string SAVETODBXL_QDFILE_XML_TEMPLATE =
@"<?xml version='1.0' encoding='UTF-8'?><?mso-infoPathSolution name='urn:schemas-microsoft-com:office:infopath:QdFile:-myXSD-2008-08-21T22-28-06' href='manifest.xsf' solutionVersion='1.0.0.3' productVersion='12.0.0' PIVersion='1.0.0.0' ?><?mso-application progid='InfoPath.Document'?><?mso-infoPath-file-attachment-present?><my:QdFile xmlns:my='http://schemas.microsoft.com/office/infopath/2003/myXSD/2008-08-21T22:28:06' xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance'><my:File/><my:DomainId xsi:nil='true'/></my:QdFile>";

        // element and file templates for QdImage manifests
        private const string SAVETODBXL_QDIMAGE_DOCTYPE_NAME = "QdImage";
        /// <summary>
        /// QdImage manifest. Its Image attributes start empty and are filled by SubmitQdImageToDbxl
        /// once the QdFile document id is known.
        /// </summary>
        private const string SAVETODBXL_QDIMAGE_XML_TEMPLATE =
@"<?xml version='1.0' encoding='UTF-8'?><?mso-infoPathSolution name='urn:schemas-microsoft-com:office:infopath:QdImage:-myXSD-2009-01-23T19-16-16' href='manifest.xsf' solutionVersion='1.0.0.1' productVersion='12.0.0' PIVersion='1.0.0.0'?><?mso-application progid='InfoPath.Document' versionProgid='InfoPath.Document.2'?><my:QdImage xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' xmlns:my='http://schemas.microsoft.com/office/infopath/2003/myXSD/2009-01-23T19:16:16'><my:DatePublished/><my:UserName/><my:Image my:qRulesLink='' my:qRulesFilename='' my:qdFileDocId='' my:qdDomainId='' xsi:nil='true'/><my:DateTaken/><my:Title/><my:Subject/><my:Location/><my:Creator/><my:Copyright/><my:IsPrivate>false</my:IsPrivate><my:Tags/></my:QdImage>";

        // element and file templates for QdAttachment manifests
        private const string SAVETODBXL_QDATTACHMENT_DOCTYPE_NAME = "QdAttachment";
        private const string SAVETODBXL_QDATTACHMENT_XML_TEMPLATE =
@"<?xml version='1.0' encoding='UTF-8'?><?mso-infoPathSolution name='urn:schemas-microsoft-com:office:infopath:QdAttachment:-myXSD-2009-01-23T19-16-16' href='manifest.xsf' solutionVersion='1.0.0.1' productVersion='12.0.0' PIVersion='1.0.0.0'?><?mso-application progid='InfoPath.Document' versionProgid='InfoPath.Document.2'?><?mso-infoPath-file-attachment-present ?><my:QdAttachment xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' xmlns:my='http://schemas.microsoft.com/office/infopath/2003/myXSD/2009-01-23T19:16:16'><my:DatePublished/><my:UserName/><my:File my:qRulesLink='' my:qRulesFilename='' my:qdFileDocId='' my:qdDomainId='' xsi:nil='true'/><my:DateCreated/><my:Title/><my:Subject/><my:Description/><my:Creator/><my:Copyright/><my:IsPrivate>false</my:IsPrivate><my:Tags/></my:QdAttachment>";

        // error message if the /qdimage bool is yes, but the file attachment is not a picture
        private const string SAVETODBXL_ERROR_QDIMAGE = "In order to create a QdImage document type along with the QdFile document type, the file must be attached using a picture control, not a file attachment control, and /qdimage must be set to yes.";

        /// <summary>
        /// Appended to a document URL, turning "P/42/42.xml" into "P/42/42.xml?cmd=file".
        /// </summary>
        private const string SAVETODBXL_LINK_FORMAT = "{0}?cmd=file";

        protected override IEnumerable<QRulesParameter> RequiredParameters
        {
            get
            {
                return new QRulesParameterSet
                {
                    { PARAM_SUBMIT, "DBXL Submit Adapter Name" },
                    { PARAM_XPATH, "XPath to Picture(s) or Attachment(s)" }
                };
            }
        }

        protected override IEnumerable<QRulesParameter> OptionalParameters
        {
            get
            {
                return new QRulesParameterSet
                {
                    { PARAM_DSNAME, "Data Source Name" },
                    { "qdimage", "(boolean, defaults to false) Create a QdImage Document for a Saved Picture (yes | no)]" },
                    { "autoopen", "(boolean, defaults to false) Use links that automatically open the saved-out files rather than the documents they are stored in." },
                    { "domainid", "A DBXL domain with which to associate the saved-out file" }
                };
            }
        }

        /// <summary>
        /// The qdimage and autoopen flags default to false when absent. domainid defaults to an
        /// empty string, which leaves the manifest's DomainId nil.
        /// </summary>
        protected override ICommandResult Execute()
        {
            string submit = Commands.GetParamValue(PARAM_SUBMIT);
            string dsname = Commands.GetParamValue(PARAM_DSNAME);
            string xpath = Commands.GetParamValue(PARAM_XPATH);

            bool qdimage = Commands.GetBoolParamValue("qdimage", false);
            string domainid = Commands.GetParamValue("domainid", string.Empty);
            bool autoopen = Commands.GetBoolParamValue("autoopen", false);
            
            return SaveOutFiles(submit, dsname, xpath, qdimage, domainid, autoopen);
        }

        private ICommandResult SaveOutFiles(string submit, string dsname, string xpath, bool qdimage, string domainid, bool autoopen)
        {
            // The submit data source is checked once, before any node is read, so a wrong adapter
            // name fails before anything is submitted.
            Commands.VerifySecondaryDataSourceExists(submit);

            // Empty nodes are skipped before any submission. ToList runs every submit now, in
            // document order. If one SaveOutFile throws, the exception leaves ToList, so later
            // nodes are not saved and no command result is built.
            List<SaveFileToDbxlResult> savedNodes = GetValidNodes(Commands.GetDataSource(dsname), xpath, "Error: No nodes were found using the specified XPath.")
                .Where(n => !String.IsNullOrEmpty(n.Value))
                .Select(n => SaveOutFile(submit, qdimage, domainid, n, autoopen))
                .ToList();

            // SaveOutFile either returns Saved = true or throws, so saved equals the number of
            // non-empty nodes. The only error carried forward is a refused QdImage request.
            bool hasError = savedNodes.Any(r => r.Error);
            int saved = savedNodes.Count(r => r.Saved);

            // With three saved nodes, one of them an attachment sent with qdimage=yes, the result
            // is Succeeded with "3" plus the QdImage error text. Zero nodes gives Failed with "0".
            return (saved > 0 ? CommandResult.Succeeded : CommandResult.Failed)
                    .WithResult(saved.ToString())
                    .WithError(hasError ? SAVETODBXL_ERROR_QDIMAGE : "");
        }

        /// <summary>
        /// Saves one node, returning Saved plus whether the optional metadata document was refused.
        /// It throws RulesLibraryException when the QdFile submit yields no id.
        /// </summary>
        private static SaveFileToDbxlResult SaveOutFile(string submit, bool qdimage, string domainid, XPathNavigator node, bool autoOpen)
        {
            Commands.VerifyRequiredAttributesExist(node);

            // The value is read before anything is written back to the node, because
            // SubmitQdFileToDbxl needs the original base64 content.
            string base64Value = node.Value;
            XPathNavigator submitNavigator = Commands.FormHost.DataSources[submit].CreateNavigator();
            string fileName; string fileExtension;

            string docId = SubmitQdFileToDbxl(submit, domainid, ref base64Value, out fileName, out fileExtension);

            if (docId != null)
            {
                // For a documents path P and id 42 this yields "P/42/42.xml".
                string urlToFile = System.String.Format(@"{0}/{1}/{1}.xml", DbxlUtils.GetDbxlDocumentsPath(submit, Commands.FormHost), docId);
                string autoOpenUrl = System.String.Format(SAVETODBXL_LINK_FORMAT, urlToFile);

                // The node is set nil and its file-name and link attributes are written.
                // VerifyRequiredAttributesExist was called before the submit, so these writes
                // happen only after a successful save.
                Commands.SetNil(node);
                Commands.SetNodeValue(node, QDIMAGE_ATTRIBUTE_XPATH_QRULESFILENAME, fileName);
                // Only the node's own link follows the autoopen flag.
                Commands.SetNodeValue(node, QDIMAGE_ATTRIBUTE_XPATH_QRULESLINK, (autoOpen ? autoOpenUrl : urlToFile));

                bool hasError = false;

                // The metadata document always receives the auto-open form of the link, whatever
                // autoopen says.
                hasError = SubmitMetaDocument(submit, qdimage, domainid, base64Value, autoOpenUrl, fileName, docId);

                return new SaveFileToDbxlResult { Saved = true, Error = hasError  };
            }
            else
            {
                // On failure, the first error description is read from the submit data source's
                // response. If none is present, a generic message is used.
                XPathNavigator msg = submitNavigator.SelectSingleNode("/dfs:myFields/dfs:dataFields/tns:SubmitDocumentResponse/tns:SubmitDocumentResult/tns:Errors/tns:ErrorInfo/tns:Description", Commands.FormHost.NamespaceManager);
                throw new RulesLibraryException((msg != null) ? msg.Value : "Unable to save out the file.");
            }
        }

        /// <summary>
        /// Returns true only when qdimage is requested for a value carrying the attachment
        /// signature. In that case no metadata document is submitted.
        /// </summary>
        private static bool SubmitMetaDocument(string submit, bool qdimage, string domainid, string base64Value, string autoOpenUrl, string fileName, string docId)
        {
            // Any value not starting with the attachment signature counts as a picture.
            bool isImage = !base64Value.StartsWith(BASE64_SIGNATURE_ATTACHMENT);

            // With qdimage=yes, a picture gets a QdImage and an attachment is refused. With
            // qdimage=no, an attachment gets a QdAttachment and a picture gets nothing extra.
            if (qdimage)
            {
                if (isImage)
                {
                    // create QdImage
                    SubmitQdImageToDbxl(submit, autoOpenUrl, fileName, docId, domainid);
                }
                else
                {
                    // can't do this, error out
                    return true;
                }
            }
            else if (!isImage)
            {
                // create QdAttachment
                SubmitQdAttachmentToDbxl(submit, autoOpenUrl, fileName, docId, domainid);
            }

            return false;
        }

        /// <summary>
        /// Builds and submits the QdFile manifest with the full base64 value as its File content.
        /// Returns the new document id, or null when the submit produced none. The file name and
        /// extension are decoded from the base64 header and passed back out.
        /// </summary>
        private static string SubmitQdFileToDbxl(string submit, string domainId, ref string base64Value, out string fileName, out string fileExtension)
        {
            int fileSize; byte[] fileBytes;
            Commands.GetBase64Values(base64Value, out fileName, out fileExtension, out fileSize, out fileBytes);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(SAVETODBXL_QDFILE_XML_TEMPLATE);

            XPathNavigator qdnav = doc.CreateNavigator();
            
            // The root's processing instructions have no children, so "/node()/node()[1]" matches
            // only the QdFile element's first child, File. Likewise, "[2]" below matches DomainId.
            Commands.SetNodeValue(qdnav, @"/node()/node()[1]", base64Value);

            // Without a domain id, DomainId keeps its xsi:nil from the template.
            if (!string.IsNullOrEmpty(domainId))
            {
                Commands.SetNodeValue(qdnav, @"/node()/node()[2]", domainId);
            }

            DataConnection submitConnection = Commands.FormHost.DataConnections[submit];
            DataSource dataSource = Commands.FormHost.DataSources[submit];
            SubmitDocument sDocument = new SubmitDocument(dataSource.CreateNavigator(), submitConnection);
            string docId, docOrd;
            // The size is sent as text such as "2048 bytes". The document id comes back through
            // docId.
            Utilities.SubmitDocument(SAVETODBXL_QDFILE_DOCTYPE_NAME, fileName, Commands.Application.User.UserName, fileSize.ToString() + " bytes", sDocument, qdnav, out docId, out docOrd);

            return docId;
        }

        /// <summary>
        /// Submits a QdImage manifest linked to the saved QdFile by its document id and link, then
        /// hands the new document to AssignDocument. Every exception is swallowed, so a failure
        /// here still leaves the QdFile saved and the node updated, and no error is reported.
        /// </summary>
        private static void SubmitQdImageToDbxl(string submit, string link, string fileName, string qdFileDocId, string domainId)
        {
            try
            {
                string submitUserName = Commands.Application.User.UserName;
                // The "s" format is yyyy-MM-ddTHH:mm:ss. Its first ten characters, used for
                // DateTaken, are the date part yyyy-MM-dd.
                string mydate = DateTime.Now.ToString("s");
                string title = "[New Untitled - " + submitUserName + "]";

                // create the class of manifest to use
                XmlNamespaceManager nsManager = new XmlNamespaceManager(new NameTable());
                // The prefix must match the namespace declared in the QdImage template, or the
                // XPaths below would not match.
                nsManager.AddNamespace("my", "http://schemas.microsoft.com/office/infopath/2003/myXSD/2009-01-23T19:16:16");
                XmlWrapper qdNav = SAVETODBXL_QDIMAGE_XML_TEMPLATE.ToXmlWrapper(nsManager);

                // Each path is relative to the root element. An empty domainId is written as an
                // empty attribute.
                qdNav.SelectSingle("/my:QdImage")
                    .SetNodeValue("my:DatePublished", mydate)
                    .SetNodeValue("my:UserName", submitUserName)
                    .SetNodeValue("my:Image/@my:qRulesLink", link)
                    .SetNodeValue("my:Image/@my:qRulesFilename", fileName)
                    .SetNodeValue("my:Image/@my:qdFileDocId", qdFileDocId)
                    .SetNodeValue("my:Image/@my:qdDomainId", domainId)
                    .SetNodeValue("my:DateTaken", mydate.Substring(0, 10))
                    .SetNodeValue("my:Title", title);

                DataConnection submitConnection = Commands.FormHost.DataConnections[submit];
                DataSource dataSource = Commands.FormHost.DataSources[submit];
                SubmitDocument sDocument = new SubmitDocument(dataSource.CreateNavigator(), submitConnection);

                string docId, docOrd;
                // The generated title, rather than the file name, names the QdImage document, and
                // no size text is sent.
                Utilities.SubmitDocument(SAVETODBXL_QDIMAGE_DOCTYPE_NAME, title, submitUserName, string.Empty, sDocument, qdNav.CreateNavigator(), out docId, out docOrd);

                AssignDocument.DoAssignDocument(submit, docId, "New Image Submitted", "Submitted", submitUserName, submitUserName, string.Empty, null);
            }
            catch
            { /* this doesn't work from time to time. ignore the issue */ }
        }

        /// <summary>
        /// Same flow as SubmitQdImageToDbxl, applied to the QdAttachment template. Its title is the
        /// file name and DateCreated takes the date part. Exceptions are likewise swallowed.
        /// </summary>
        private static void SubmitQdAttachmentToDbxl(string submit, string link, string fileName, string qdFileDocId, string domainId)
        {
            try
            {
                string submitUserName = Commands.Application.User.UserName;
                string mydate = DateTime.Now.ToString("s");

                // create the class of manifest to use
                XmlNamespaceManager nsManager = new XmlNamespaceManager(new NameTable());
                // Same namespace as the QdAttachment template, so the "my:" paths resolve.
                nsManager.AddNamespace("my", "http://schemas.microsoft.com/office/infopath/2003/myXSD/2009-01-23T19:16:16");
                XmlWrapper qdNav = SAVETODBXL_QDATTACHMENT_XML_TEMPLATE.ToXmlWrapper(nsManager);

                qdNav.SelectSingle("/my:QdAttachment")
                    .SetNodeValue("my:DatePublished", mydate)
                    .SetNodeValue("my:UserName", submitUserName)
                    .SetNodeValue("my:File/@my:qRulesLink", link)
                    .SetNodeValue("my:File/@my:qRulesFilename", fileName)
                    .SetNodeValue("my:File/@my:qdFileDocId", qdFileDocId)
                    .SetNodeValue("my:File/@my:qdDomainId", domainId)
                    .SetNodeValue("my:DateCreated", mydate.Substring(0, 10))
                    .SetNodeValue("my:Title", fileName);

                DataConnection submitConnection = Commands.FormHost.DataConnections[submit];
                DataSource dataSource = Commands.FormHost.DataSources[submit];
                SubmitDocument sDocument = new SubmitDocument(dataSource.CreateNavigator(), submitConnection);

                string docId, docOrd;
                Utilities.SubmitDocument(SAVETODBXL_QDATTACHMENT_DOCTYPE_NAME, fileName, submitUserName, string.Empty, sDocument, qdNav.CreateNavigator(), out docId, out docOrd);

                AssignDocument.DoAssignDocument(submit, docId, "New Attachment Submitted", "Submitted", submitUserName, submitUserName, string.Empty, null);
            }
            catch
            { /* this doesn't work from time to time. ignore the issue */ }
        }
    }

    /// <summary>
    /// Outcome of one saved node. Both flags default to false, and SaveOutFile sets Saved to true
    /// on every value it returns.
    /// </summary>
    struct SaveFileToDbxlResult
    {
        bool _saved;
        bool _error;

        internal bool Saved { get { return _saved; } set { _saved = value; } }
        internal bool Error { get { return _error; } set { _error = value; } }
    }
}
