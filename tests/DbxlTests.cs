/*
 * Runs the DBXL commands through RunFormHelper.Run with "--dump" and checks both the printed
 * replies and what the server wrote into its store folder. xUnit builds a new instance for each
 * test, so every test gets its own form copy, store and server from the constructor, and Dispose
 * clears the environment variables and deletes both folders. Run turns the output into one
 * {Success, Result, Error} triple per command and parses the dumped form, and Value then queries
 * that dump. Info and Stored read store/documents/<docId>/ on disk, which shows which document
 * ids, versions and types each command created.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using Dbxl;
using Xunit;

namespace Norrevik.Tests
{
    /// <summary>The DBXL commands through RunForm, on the sample form with the DBXL connections of tests/Forms/Dbxl, against
    /// the DBXL replacement (stubs/Dbxl) on a free loopback port, which INFOPATH_DBXL_URL points the connections at.</summary>
    public class DbxlTests : IDisposable
    {
        /// <summary>
        /// Separate unique folders for the form copy and the server's store, both removed in
        /// Dispose.
        /// </summary>
        private readonly string form = Path.Combine(Path.GetTempPath(), "dbxlform-" + Guid.NewGuid().ToString("N"));
        private readonly string store = Path.Combine(Path.GetTempPath(), "dbxlstore-" + Guid.NewGuid().ToString("N"));
        private readonly DbxlServer server;

        public DbxlTests()
        {
            Directory.CreateDirectory(form);
            // Sample form files are copied first and the Dbxl files after them with overwrite on,
            // so a Dbxl file replaces a sample file of the same name.
            foreach (string folder in new[] { RunFormHelper.SampleForm, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Forms", "Dbxl") })
            {
                foreach (string file in Directory.GetFiles(folder)) File.Copy(file, Path.Combine(form, Path.GetFileName(file)), true);
            }
            Directory.CreateDirectory(Path.Combine(store, "users"));
            // Only user ann exists in the store, with the display name Ann Berg; submits as bob
            // are refused as an unknown user.
            File.WriteAllText(Path.Combine(store, "users", "ann.txt"), "sAMAccountName=ann\ncn=Ann Berg\n");
            server = new DbxlServer(store);
            Environment.SetEnvironmentVariable("INFOPATH_DBXL_URL", server.Url);
            // The tests expect this name as the author and alias whenever a command names no other
            // user.
            Environment.SetEnvironmentVariable("INFOPATH_USERNAME", "tester");
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("INFOPATH_DBXL_URL", null);
            Environment.SetEnvironmentVariable("INFOPATH_USERNAME", null);
            server.Dispose();
            Directory.Delete(form, true);
            Directory.Delete(store, true);
        }

        /// <summary>Runs the command lines; gives each command's { Success, Result, Error without its details } and the form.</summary>
        private string[][] Run(out XmlDocument dump, params string[] commands)
        {
            // "--dump" makes the run print the form after the command replies, and
            // RunFormHelper.Dump parses it back into XmlDocument.
            string output = RunFormHelper.Run(form, string.Join("\n", commands) + "\n", "--dump");
            dump = RunFormHelper.Dump(output);
            // Multiline lets ^ match at each "Result:" line; Singleline lets the lazy error text
            // span lines until it meets extended details, ". Stack:", the next reply or the dump's
            // "<?mso-" line. "Result: 1\nSuccess: true\nError: \nResult: …" becomes { "true", "1",
            // "" }.
            string[][] replies = Regex.Matches(output, @"^Result: (.*?)\nSuccess: (.*?)\nError: (.*?)(?=\r?\n Extended Details:|\. Stack:|\nResult: |\n<\?mso-)", RegexOptions.Singleline | RegexOptions.Multiline)
                .Cast<Match>().Select(m => new[] { m.Groups[2].Value, m.Groups[1].Value, m.Groups[3].Value }).ToArray();
            // One match per command, so a reply the pattern misses fails here instead of shifting
            // the indexes the tests use.
            Assert.Equal(commands.Length, replies.Length);
            return replies;
        }

        private static string Value(XmlDocument dump, string xpath)
        {
            XmlNamespaceManager namespaces = RunFormHelper.My(dump);
            // Needed for the @xsi:nil checks on saved file nodes.
            namespaces.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");
            // Attributes and processing instructions give their Value; elements, whose Value is
            // null, give their InnerText; several matches are joined with '|'.
            return string.Join("|", dump.SelectNodes(xpath, namespaces).Cast<XmlNode>().Select(n => n.Value ?? n.InnerText));
        }

        /// <summary>info.xml of a stored document: "docType|name|author|user|key|version".</summary>
        private string Info(int docId)
        {
            XmlDocument info = new XmlDocument();
            info.Load(Path.Combine(store, "documents", docId.ToString(), "info.xml"));
            // GetAttribute returns "" for a missing attribute, so "Order||||A-1|2" is an Order
            // with no name, author or user, key A-1 and version 2.
            return string.Join("|", new[] { "docType", "name", "author", "user", "key", "version" }.Select(info.DocumentElement.GetAttribute));
        }

        /// <summary>A stored version of a document, without the white space between its tags.</summary>
        private string Stored(int docId, int version)
        {
            // Joining tags lets Contains match adjacent elements as one string whatever
            // indentation the file has.
            return Regex.Replace(File.ReadAllText(Path.Combine(store, "documents", docId.ToString(), version + ".xml")), @">\s+<", "><");
        }

        [Fact]
        public void SubmitToDbxlStoresTheFormAndItsNodesUpdatingThemByDocIdKeyAndUser()
        {
            XmlDocument dump;
            // Submits each my:Order separately under its my:Key and writes the resulting id into
            // that order's my:DocId; running it twice creates documents 2 and 3, then makes
            // version 2 of each.
            string orders = "SubmitToDbxl /submit=SubmitWithKey /doctype=Order /xpath=/my:myFields/my:Orders/my:Order /keyxpath=my:Key /resultdocidxpath=my:DocId";
            string[][] r = Run(out dump,
                "SetValue /xpath=/my:myFields/my:Customer /value=Ada",
                "SubmitToDbxl /submit=Submit /doctype=Order /name=First /author=ann /desc=one /resultdocidxpath=/my:myFields/my:DocId /resultrefidxpath=/my:myFields/my:Total",
                "SetValue /xpath=/my:myFields/my:Customer /value=Bea",
                "SubmitToDbxl /submit=Submit /doctype=Order /name=Second /timeout=5 /resultrefidxpath=/my:myFields/my:Total",
                orders, orders,
                "SubmitToDbxl /submit=SubmitAsUser /user=ann /doctype=Order /name=ByAnn");

            // The first submit creates document 1, and the second submit updates that same
            // document.
            Assert.Equal(new[] { "true", "1", "" }, r[1]);
            Assert.Equal(new[] { "true", "1", "" }, r[3]);
            Assert.All(r, reply => Assert.Equal("true", reply[0]));
            // The union comes back in document order, giving the Total and DocId values as a
            // '|'-joined pair.
            Assert.Equal("2|1", Value(dump, "/my:myFields/my:Total | /my:myFields/my:DocId"));
            Assert.Equal("2|3", Value(dump, "/my:myFields/my:Orders/my:Order/my:DocId"));
            // The SubmitAsUser run made version 3 of document 1, renamed it ByAnn, set its user to
            // ann and left its author empty.
            Assert.Equal("Order|ByAnn||ann||3", Info(1));
            Assert.Contains("<my:Customer>Ada</my:Customer>", Stored(1, 1));
            Assert.Contains("<my:Customer>Bea</my:Customer>", Stored(1, 2));
            Assert.Equal("Order||||A-1|2", Info(2));
            Assert.Equal("Order||||B-2|2", Info(3));
            // A node submitted on its own is stored with its own processing instruction naming its
            // document and version.
            Assert.Contains("<?NorrevikDBXL docid=\"3\" version=\"2\"?><my:Order", Stored(3, 2));
            // After all submits the form's processing instruction names document 1 with the ByAnn
            // values of the last submit.
            Assert.Equal("docid=\"1\" doctype=\"Order\" name=\"ByAnn\" author=\"\" description=\"\" ", Value(dump, "/processing-instruction('NorrevikDBXL')"));
        }

        [Fact]
        public void SubmitToDbxlRefusesAWrongAdapterAnUnknownDocumentAndAnUnknownUser()
        {
            XmlDocument dump;
            string[][] r = Run(out dump,
                "SubmitToDbxl /submit=NoSuch",
                "SubmitToDbxl /submit=Submit /key=x",
                "SubmitToDbxl /submit=SubmitWithKey",
                "SubmitToDbxl /submit=Submit /user=ann",
                "SubmitToDbxl /submit=Submit /xpath=/my:myFields/my:Orders/my:Order[1] /docid=99",
                "SubmitToDbxl /submit=SubmitAsUser /user=bob");

            // An unknown adapter fails before any DBXL call, with no result.
            Assert.Equal(new[] { "false", "", "Error: The specified secondary DOM is not present." }, r[0]);
            Assert.Equal("The submit adapter must use the SubmitDocumentWithKey web method when using submit keys.", r[1][2]);
            Assert.Equal("The submit adapter must use the SubmitDocument web method when not using submit keys or submitting as another user.", r[2][2]);
            Assert.Equal("The submit adapter must use the SubmitDocumentAsUser web method when submitting as a specific user.", r[3][2]);
            // Errors from the server end with "Details:" followed by a code and a message.
            Assert.EndsWith("Details: DocumentNotFoundDocument 99 does not exist.", r[4][2]);
            Assert.EndsWith("Details: UnknownUserThe user 'bob' does not exist.", r[5][2]);
            Assert.All(r, reply => Assert.Equal("false", reply[0]));
            // The store's documents folder is expected to exist but be empty, since none of the
            // six commands stored anything.
            Assert.False(Directory.EnumerateFileSystemEntries(Path.Combine(store, "documents")).Any());
        }

        [Fact]
        public void SaveToDbxlStoresFilesAsQdFilesWithTheirAttachmentAndImageDocuments()
        {
            XmlDocument dump;
            string files = "/my:myFields/my:Files/my:File";
            string[][] r = Run(out dump,
                "SaveToDbxl /submit=Submit /xpath=" + files + "[position() < 3]",
                "SaveToDbxl /submit=Submit /xpath=" + files + "[3] /qdimage=yes /autoopen=yes /domainid=7",
                "SaveToDbxl /submit=Submit /xpath=" + files,
                "SaveToDbxl /submit=Submit /xpath=/my:myFields/my:Rows/my:Row/my:Item",
                "SaveToDbxl /submit=NoSuch /xpath=" + files);

            string documents = server.Url + "DbxlWorkspace/Documents/";
            Assert.Equal(new[] { "true", "2", "" }, r[0]);
            // File 3 comes from a file attachment control, so no QdImage is made, but the QdFile
            // is still saved and the explanation is returned alongside the success.
            Assert.Equal(new[] { "true", "1", "In order to create a QdImage document type along with the QdFile document type, the file must be attached using a picture control, not a file attachment control, and /qdimage must be set to yes." }, r[1]);
            // By now every file node is nil, and this run over all three saves nothing and reports
            // 0 without an error.
            Assert.Equal(new[] { "false", "0", "" }, r[2]);
            // Nodes lacking the qRulesFilename and qRulesLink attributes cannot be saved.
            Assert.Equal(new[] { "false", "", "Error: The required attributes are missing: 'qRulesFilename' and 'qRulesLink'." }, r[3]);
            Assert.Equal(new[] { "false", "", "Error: The specified secondary DOM is not present." }, r[4]);
            Assert.Equal("notes.txt|Picture.png|notes.txt", Value(dump, files + "/@my:qRulesFilename"));
            Assert.Equal(documents + "1/1.xml|" + documents + "4/4.xml|" + documents + "5/5.xml?cmd=file", Value(dump, files + "/@my:qRulesLink"));
            Assert.Equal("true|true|true", Value(dump, files + "/@xsi:nil"));
            // Saving notes.txt first created a QdFile, a QdAttachment and a QdEmailFlow (documents
            // 1 to 3); Picture.png became 4 and the third file 5.
            Assert.Equal(new[] { "QdFile|notes.txt|tester|||1", "QdAttachment|notes.txt|tester|||1", "QdEmailFlow|Document Assignment|tester|||1",
                "QdFile|Picture.png|tester|||1", "QdFile|notes.txt|tester|||1" },
                Enumerable.Range(1, 5).Select(Info));
            // The file's base64 content is stored as it is, and DomainId is nil when /domainid is
            // not given.
            Assert.Contains("<my:File>x0lGQRQAAAABAAAAAAAAAAoAAAAKAAAAbgBvAHQAZQBzAC4AdAB4AHQAAABoZWxsbyBkYnhs</my:File><my:DomainId xsi:nil=\"true\" /></my:QdFile>", Stored(1, 1));
            Assert.Contains("<my:DomainId>7</my:DomainId>", Stored(5, 1));
            // The failed commands after document 5 stored nothing.
            Assert.False(Directory.Exists(Path.Combine(store, "documents", "6")));
        }

        [Fact]
        public void SaveToDbxlMakesQdImagesOfPictures()
        {
            XmlDocument dump;
            string[][] r = Run(out dump, "SaveToDbxl /submit=Submit /xpath=/my:myFields/my:Files/my:File[2] /qdimage=yes /autoopen=yes /domainid=7");

            string documents = server.Url + "DbxlWorkspace/Documents/";
            Assert.Equal(new[] { "true", "1", "" }, r[0]);
            // With /qdimage=yes on the picture, the QdImage is document 2 and the email flow
            // document 3 points at it.
            Assert.Equal(new[] { "QdFile|Picture.png|tester|||1", "QdImage|[New Untitled - tester]|tester|||1", "QdEmailFlow|Document Assignment|tester|||1" },
                Enumerable.Range(1, 3).Select(Info));
            // The QdImage links back to the QdFile's own document 1 and carries the domain id.
            Assert.Contains("my:qRulesLink=\"" + documents + "1/1.xml?cmd=file\" my:qRulesFilename=\"Picture.png\" my:qdFileDocId=\"1\" my:qdDomainId=\"7\"", Stored(2, 1));
            Assert.Contains("<my:HostDocId>2</my:HostDocId>", Stored(3, 1));
        }

        [Fact]
        public void AssignDocumentSubmitsAnEmailFlowDocumentNamingTheUserFromGetUserInfo()
        {
            XmlDocument dump;
            string[][] r = Run(out dump,
                "AssignDocument /submit=Submit /docid=12 /alias=bob /comment=Please check /status=Open /cc=cid;dan /ccEmail=cid@example.org;dan@example.org",
                "SetValue /dsname=UserInfo /xpath=/dfs:myFields/dfs:queryFields/qws:GetUserInfo/qws:username /value=ann",
                "AssignDocument /submit=Submit /docid=12 /alias=bob /name=Bob Lund /email=bob@example.org /myinfo=UserInfo",
                "AssignDocument /submit=Submit /docid=12 /alias=bob /cc=a;b /ccEmail=a@example.org",
                "AssignDocument /submit=NoSuch /docid=12 /alias=bob",
                "AssignDocument /submit=Submit /docid=12 /alias=bob /myinfo=NoSuch");

            Assert.Equal(new[] { "true", "1", "" }, r[0]);
            Assert.Equal(new[] { "true", "2", "" }, r[2]);
            // Two /cc aliases against one /ccEmail address.
            Assert.Equal(new[] { "false", "", "If providing a value for the /ccEmail parameter, you must include the same number of emails as aliases in the /cc parameter" }, r[3]);
            Assert.Equal(new[] { "false", "", "Error: The specified secondary DOM is not present." }, r[4]);
            // An unknown /myinfo connection fails with the same reply as an unknown /submit.
            Assert.Equal(r[4], r[5]);
            Assert.Equal("QdEmailFlow|Document Assignment|tester|||1", Info(1));
            Assert.Equal("QdEmailFlow|Document Assignment|ann|||1", Info(2));
            string first = Stored(1, 1);
            // Without /myinfo the assigning user is INFOPATH_USERNAME, used as both alias and
            // name.
            Assert.Contains("<my:HostDocId>12</my:HostDocId><my:Alias>tester</my:Alias><my:Name>tester</my:Name><my:Comment>Please check</my:Comment>", first);
            Assert.Contains("<my:Status>Open</my:Status><my:AssignedToAlias>bob</my:AssignedToAlias><my:AssignedToName>bob</my:AssignedToName><my:CCAddresses>" +
                "<my:CCAddress><my:CCAlias>cid</my:CCAlias><my:CCName>cid</my:CCName><my:CCEmail>cid@example.org</my:CCEmail></my:CCAddress>" +
                "<my:CCAddress><my:CCAlias>dan</my:CCAlias><my:CCName>dan</my:CCName><my:CCEmail>dan@example.org</my:CCEmail></my:CCAddress></my:CCAddresses>", first);
            // With /myinfo=UserInfo the alias is ann and the name Ann Berg comes from the user
            // store.
            Assert.Contains("<my:Alias>ann</my:Alias><my:Name>Ann Berg</my:Name>", Stored(2, 1));
            Assert.Contains("<my:AssignedToName>Bob Lund</my:AssignedToName><my:AssignedToEmail>bob@example.org</my:AssignedToEmail>", Stored(2, 1));
        }

        [Fact]
        public void SwapDomWithDocumentLoadsAStoredDocumentOrOneOfItsVersions()
        {
            XmlDocument dump;
            string[][] r = Run(out dump,
                "SetValue /xpath=/my:myFields/my:Customer /value=Ada", "SubmitToDbxl /submit=Submit /doctype=Order /name=Ada's /author=ann",
                "SetValue /xpath=/my:myFields/my:Customer /value=Bea", "SubmitToDbxl /submit=Submit /doctype=Order /name=Bea's /author=bob",
                "SetValue /xpath=/my:myFields/my:Customer /value=Cid",
                "SwapDomWithDocument /getdocument=GetDocumentVersion /docid=1 /version=1", "GetValue /xpath=/my:myFields/my:Customer",
                "SwapDomWithDocument /getdocument=GetDocument /docid=1 /upgradedocument=true",
                "SwapDomWithDocument /getdocument=GetDocument /docid=99",
                "SwapDomWithDocument /getdocument=GetDocumentVersion /docid=1 /version=7");

            Assert.Equal(new[] { "true", "", "" }, r[5]);
            // After swapping in version 1, Customer reads Ada again, replacing the unsubmitted
            // Cid.
            Assert.Equal("Ada", r[6][1]);
            Assert.Equal(new[] { "true", "", "" }, r[7]);
            // Swap errors carry the server's code and message, ending in a line break.
            Assert.Equal(new[] { "false", "", "DocumentNotFound: Document 99 does not exist.\r\n" }, r[8]);
            Assert.Equal(new[] { "false", "", "DocumentNotFound: Document 1 has no version 7.\r\n" }, r[9]);
            // The last successful swap loaded the latest version, so the dump shows Bea.
            Assert.Equal("Bea", Value(dump, "/my:myFields/my:Customer"));
            Assert.Equal("docid=\"1\" name=\"Bea's\" author=\"bob\" description=\"\" ", Value(dump, "/processing-instruction('NorrevikDBXL')"));
        }

        [Fact]
        public void ResetDbxlVersionRemoveDbxlPiAndRelinkChangeWhatTheNextSubmitStores()
        {
            XmlDocument dump;
            string submit = "SubmitToDbxl /submit=Submit /doctype=Order";
            // Makes the form claim document 1 at version 1, as if that version had been opened.
            string openedAtVersion1 = "InsertPi /name=NorrevikDBXL /data=docid=\"1\" version=\"1\" /update=yes";
            // Trace: submits make versions 1 and 2; the claim of version 1 conflicts; /version=2
            // allows version 3; ResetDbxlVersion without /version leaves only the docid, so the
            // relinked submit makes version 4; after RemoveDbxlPi the submit creates document 2.
            string[][] r = Run(out dump,
                "ResetDbxlVersion", submit, submit,
                openedAtVersion1, submit,
                "ResetDbxlVersion /version=2", submit,
                openedAtVersion1, "ResetDbxlVersion", "GetXml /xpath=/processing-instruction('NorrevikDBXL')",
                "Relink /href=http://forms.invalid/orders.xsn /version=1.0.0.9", submit,
                "RemoveDbxlPi", submit);

            // Without a DBXL processing instruction there is no version to reset.
            Assert.Equal(new[] { "false", "", "The XML has no DBXL Processing Instructions" }, r[0]);
            // Results of commands 1 to 13: the submits return their document ids, and the GetXml
            // shows the instruction with its version removed.
            Assert.Equal(new[] { "1", "1", "", "", "", "1", "", "", "<?NorrevikDBXL docid=\"1\" ?>", "", "1", "", "2" }, r.Skip(1).Take(13).Select(reply => reply[1]));
            Assert.EndsWith("Details: VersionConflictDocument 1 is at version 2, not 1.", r[4][2]);
            Assert.Equal("Order|||||4", Info(1));
            // The stored version 4 carries the version and href that Relink set.
            Assert.Contains("solutionVersion=\"1.0.0.9\" productVersion=\"14.0.0\" PIVersion=\"1.0.0.0\" href=\"http://forms.invalid/orders.xsn\"", Stored(1, 4));
            Assert.Contains("<?NorrevikDBXL docid=\"2\" version=\"1\"?>", Stored(2, 1));
            // Document 2 gets a fresh processing instruction in the form after RemoveDbxlPi.
            Assert.Equal("docid=\"2\" doctype=\"Order\" name=\"\" author=\"\" description=\"\" ", Value(dump, "/processing-instruction('NorrevikDBXL')"));
        }
    }
}
