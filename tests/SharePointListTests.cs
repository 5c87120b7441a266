/*
 * Drives RunForm's SharePoint list and library commands, then checks both the dumped form data and
 * the files the commands leave in a temporary store directory. Each test instance points the store
 * and site environment variables at a fresh folder. Form seeds the site's web directory from
 * Forms/SharePointStore, then builds a form folder from the sample form and the SharePointList
 * files. List items are read from and edited in lists/<name>.xml and library files under files/,
 * so a test can act as a second user between runs. The client tests start a SharePointServer on
 * the same store and run with --client.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Microsoft.SharePoint.Utilities;
using SharePointServices;
using Xunit;

namespace Norrevik.Tests
{
    /// <summary>The SharePoint list and library commands through RunForm, on the SharePoint stand-in's store: the browser
    /// form through the server object model, the InfoPath client through the Lists web service, owssvr.dll and WebDAV of the
    /// SharePoint web services replacement (stubs/SharePointServices), which answers from the same store.</summary>
    public class SharePointListTests : IDisposable
    {
        /// <summary>
        /// Replaces {site} in the form files and is expected at the start of returned links and
        /// error messages; the client tests use the server's URL instead.
        /// </summary>
        private const string Site = "http://localhost/sites/test";
        /// <summary>
        /// XPath of the rows that the mapping submits to the Orders list; a trailing index picks
        /// one row.
        /// </summary>
        private const string Rows = "/my:myFields/my:Rows/my:Row";
        /// <summary>
        /// Base64 attachments built once: Notes is notes.txt holding hello, and Data is data.xml
        /// holding &lt;a/&gt;; the store files are compared with those contents.
        /// </summary>
        private static readonly string Notes = Attachment("notes.txt", "hello"), Data = Attachment("data.xml", "<a/>");
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own store folder.
        /// </summary>
        private readonly string store = Path.Combine(Path.GetTempPath(), "sp-store-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Both variables are process-wide, and Dispose clears them so that later test classes run
        /// without them; this sharing works only because RunFormHelper turns off test
        /// parallelization.
        /// </summary>
        public SharePointListTests()
        {
            Environment.SetEnvironmentVariable("NORREVIK_SHAREPOINT_STORE", store);
            Environment.SetEnvironmentVariable("INFOPATH_SHAREPOINT_SITE_URL", Site);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("NORREVIK_SHAREPOINT_STORE", null);
            Environment.SetEnvironmentVariable("INFOPATH_SHAREPOINT_SITE_URL", null);
            // The store exists only once Form has seeded it, so a test that never got that far
            // leaves nothing to delete.
            if (Directory.Exists(store)) Directory.Delete(store, true);
        }

        [Fact]
        public void SubmitToSharePointListAddsNewRowsUpdatesRowsWithAnIdAndWritesIdsAndModifiedBack()
        {
            // The first submit adds the three rows as items 1 to 3 and stores row 2's file as an
            // attachment of item 2. Row 1 is then changed and a fourth row inserted, and the
            // second submit updates item 1, whose row now has an ID, and adds the new row as item
            // 4.
            string output = Run(Form(Site), "SetValue /xpath=" + Rows + "[2]/my:File /value=" + Notes + "\nSubmitToSharePointList\n" +
                "SetValue /xpath=" + Rows + "[1]/my:Amount /value=35\nInsert /parent=/my:myFields/my:Rows /child=my:Row\n" +
                "SetValue /xpath=" + Rows + "[4]/my:Item /value=Figs\nSetValue /xpath=" + Rows + "[4]/my:Done /value=true\nSubmitToSharePointList /mappingName=Rows\n");

            Assert.All(RunFormHelper.Results(output), r => Assert.Equal("true", r[1]));
            XmlDocument form = RunFormHelper.Dump(output);
            // IDs are written back into the rows, each with a qRulesLastModified time; ParseExact
            // throws unless that time has exactly this format.
            Assert.Equal(new[] { "1", "2", "3", "4" }, Values(form, Rows + "/my:ID"));
            Assert.All(Values(form, Rows + "/my:ID/@qRulesLastModified"), m => DateTime.ParseExact(m, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
            XElement[] items = Items("Orders");
            Assert.Equal(4, items.Length);
            // Category holds the lookup's number, and the rich-text Notes field is stored as an
            // XHTML div.
            Assert.Equal(new[] { "Pears", "35", "true", "1" }, new[] { "Title", "Amount", "Done", "Category" }.Select(f => Value(items[0], f)));
            Assert.Equal("<div xmlns=\"http://www.w3.org/1999/xhtml\">Ripe <b>only</b></div>", Value(items[0], "Notes"));
            // Amount was left empty in the new row, so the item has no Value element for it and
            // Value returns null.
            Assert.Equal(new[] { "Figs", "true", null }, new[] { "Title", "Done", "Amount" }.Select(f => Value(items[3], f)));
            // Item 2 keeps the amount it was first submitted with, since only row 1 changed before
            // the second submit.
            Assert.Equal("120", Value(items[1], "Amount"));
            Assert.Equal("hello", File.ReadAllText(StorePath("Lists/Orders/Attachments/2/notes.txt")));
        }

        [Fact]
        public void SubmitToSharePointListReportsAMissingListFieldOrMapping()
        {
            // Both forms share one site and store: form maps Amount to a Quantity column that the
            // list lacks, and other names a list that does not exist. mapping.xml is edited before
            // Run deletes the folders.
            string form = Form(Site), other = Form(Site);
            string mapping = File.ReadAllText(Path.Combine(form, "mapping.xml"));
            File.WriteAllText(Path.Combine(form, "mapping.xml"), mapping.Replace("<SharePointColumn>Amount<", "<SharePointColumn>Quantity<"));
            File.WriteAllText(Path.Combine(other, "mapping.xml"), mapping.Replace("ListName=\"Orders\"", "ListName=\"Ordres\""));
            string[][] wrongField = RunFormHelper.Results(Run(form, "SubmitToSharePointList\nSubmitToSharePointList /mappingName=Other\nSubmitToSharePointList /mapping=NoSuch\n"));
            string[][] wrongList = RunFormHelper.Results(Run(other, "SubmitToSharePointList\n"));

            Assert.Equal("false", wrongField[0][1]);
            // The submit tries each of the three rows and joins the failures with |, so the same
            // missing-field message appears three times.
            Assert.Equal(3, wrongField[0][2].Split('|').Count(e => e.Trim() == "Error occurred adding a new item: Field not found: Quantity"));
            Assert.StartsWith("Failed to get mapping. Can't find mapping node for mapping name Other.", wrongField[1][2]);
            // A /mapping value that names no secondary data source is reported as a missing
            // secondary DOM.
            Assert.StartsWith("Error: The specified secondary DOM is not present.", wrongField[2][2]);
            Assert.Equal("Error ocurred submitting data to list: List 'Ordres' does not exist at site with URL '" + Site + "'.", wrongList[0][2]);
            // None of the failed submits added anything to Orders.
            Assert.Empty(Items("Orders"));
        }

        [Fact]
        public void RefreshSharePointListItemsReportsAndTakesChangedAndDeletedItemsFromTheList()
        {
            // The first form submits the three rows, and its dump, which now holds their IDs,
            // becomes the template of a second form on the same store.
            string submitted = Run(Form(Site), "SubmitToSharePointList\n");
            string form = Form(Site);
            File.WriteAllText(Path.Combine(form, "template.xml"), RunFormHelper.Dump(submitted).OuterXml);
            // Between the two runs, item 2 gets a newer Modified time and new title, boolean,
            // lookup and HTML values, and item 3 is removed, as another user would do.
            ChangeItems("Orders", rows =>
            {
                SetValue(rows[1], "Title", "Green apples");
                SetValue(rows[1], "Done", "1");
                SetValue(rows[1], "Category", "2;#Vegetables");
                SetValue(rows[1], "Notes", "<div class=ExternalClass1>Sour&nbsp;<b>crisp</b></div>");
                SetValue(rows[1], "Modified", "2030-01-02T03:04:05");
                rows[2].Remove();
            });
            // The first Refresh only reports. With /mode=Update the same report is printed and the
            // form takes the changes, dropping row 3, so the third Refresh finds every item
            // matching. Row 1 is then deleted and the remaining row changed before the final
            // submit.
            string output = Run(form, "RefreshSharePointListItems\nRefreshSharePointListItems /mode=Update\nRefreshSharePointListItems\n" +
                "Delete /xpath=" + Rows + "[1]\nSetValue /xpath=" + Rows + "[1]/my:Amount /value=99\nSubmitToSharePointList\n");

            string[][] results = RunFormHelper.Results(output);
            // Item 2 differs, item 3 is gone, and only item 1 matches.
            Assert.Equal("Report for mapping: Rows. Item 2 does not match. Item 3 is no longer present in SharePoint List. 1 matching items found. ", results[0][0]);
            Assert.Equal(results[0][0], results[1][0]);
            Assert.Equal("Report for mapping: Rows. All items match. ", results[2][0]);
            Assert.All(results, r => Assert.Equal("true", r[1]));
            XmlDocument dump = RunFormHelper.Dump(output);
            // One row remains, item 2, with the edited title and Done, the amount set before the
            // submit, and only the number of the lookup value.
            Assert.Equal(new[] { "2", "Green apples", "99", "true", "2" }, new[] { "ID", "Item", "Amount", "Done", "Category" }.Select(f => Values(dump, Rows + "/my:" + f).Single()));
            // The HTML from the list is wrapped in an XHTML div, with its attribute quoted and
            // &nbsp; turned into the U+00A0 character.
            Assert.Equal("<div xmlns=\"http://www.w3.org/1999/xhtml\"><div class=\"ExternalClass1\">Sour\u00a0<b>crisp</b></div></div>",
                dump.SelectSingleNode(Rows + "/my:Notes", RunFormHelper.My(dump)).InnerXml);
            // Submitting without row 1 removed item 1 from the list, and item 2 now carries the
            // amount 99.
            XElement[] items = Items("Orders");
            Assert.Equal("2", (string)items.Single().Attribute("ID"));
            Assert.Equal("99", Value(items[0], "Amount"));
        }

        [Fact]
        public void AttachToSharePointListAddsFilesToListItemsAndLinksThem()
        {
            // Results: 0 submits the rows as items 1 to 3, and 1 and 2 set files. 3 attaches row
            // 1's file to item 1, keeping the field with /clear=no, and 4 reads the attachment's
            // name. 5 attaches the Files entry to item 2 under the name report, and 6 to 9 fail on
            // a missing item, a non-numeric ID, an unknown list and an empty field.
            string output = Run(Form(Site), "SubmitToSharePointList\n" +
                "SetValue /xpath=" + Rows + "[1]/my:File /value=" + Notes + "\nSetValue /xpath=/my:myFields/my:Files/my:File[1] /value=" + Data + "\n" +
                "AttachToSharePointList /id=1 /guid=Orders /xpath=" + Rows + "[1]/my:File /clear=no\nGetAttachmentAttribute /xpath=" + Rows + "[1]/my:File /attr=Name\n" +
                "AttachToSharePointList /dsname=AddAttachment /id=2 /xpath=/my:myFields/my:Files/my:File[1] /name=report\n" +
                "AttachToSharePointList /id=9 /guid=Orders /xpath=" + Rows + "[1]/my:File\nAttachToSharePointList /id=one /guid=Orders /xpath=" + Rows + "[1]/my:File\n" +
                "AttachToSharePointList /id=1 /guid=Nope /xpath=" + Rows + "[1]/my:File\nAttachToSharePointList /id=2 /guid=Orders /xpath=" + Rows + "[2]/my:File\n");

            string[][] results = RunFormHelper.Results(output);
            Assert.Equal(new[] { "true", "true", "true" }, results.Skip(3).Take(3).Select(r => r[1]));
            // A successful attach returns the attachment's URL under the item's Attachments
            // folder.
            Assert.Equal(Site + "/Lists/Orders/Attachments/1/notes.txt", results[3][0]);
            Assert.Equal("notes.txt", results[4][0]);
            // Only the text before " Extended" is compared, so anything the message adds from
            // there on is ignored.
            Assert.Equal("An error occurred adding the attachment: Item '9' does not exist. It may have been deleted by another user.", results[6][2].Split(new[] { " Extended" }, 2, StringSplitOptions.None)[0]);
            Assert.StartsWith("ID provided is not a valid numeric value", results[7][2]);
            Assert.StartsWith("List 'Nope' does not exist at site with URL '" + Site + "'.", results[8][2]);
            Assert.Equal(new[] { "false", "The attachment field is blank." }, results[9].Skip(1));
            XmlDocument form = RunFormHelper.Dump(output);
            // With /clear=no the row's File field keeps the attachment data.
            Assert.Equal(Notes, Values(form, Rows + "[1]/my:File").Single());
            // The Files entry, attached without /clear=no, ends up empty and carries
            // qRulesFilename and qRulesLink; /name=report keeps the .xml extension of data.xml.
            Assert.Equal(new[] { "report.xml", Site + "/Lists/Orders/Attachments/2/report.xml", "" },
                new[] { "@qRulesFilename", "@qRulesLink", "." }.Select(a => Values(form, "/my:myFields/my:Files/my:File[1]/" + a).Single()));
            Assert.Equal("hello", File.ReadAllText(StorePath("Lists/Orders/Attachments/1/notes.txt")));
            Assert.Equal("<a/>", File.ReadAllText(StorePath("Lists/Orders/Attachments/2/report.xml")));
        }

        [Fact]
        public void SaveSubmitAndDeleteWriteAndRemoveLibraryFiles()
        {
            string library = Site + "/Shared Documents";
            // Results 2 to 9: a save of both Files entries with /uniquename=no, a save of the
            // rows' File fields, a submit through the Library connection, a change of Customer, a
            // submit into the Archive subfolder, a submit through UpdateListItems, a delete of
            // data.xml, and a delete with an empty URL.
            string output = Run(Form(Site),
                "SetValue /xpath=/my:myFields/my:Files/my:File[1] /value=" + Notes + "\nSetValue /xpath=/my:myFields/my:Files/my:File[2] /value=" + Data + "\n" +
                "SaveToSharePoint /url=" + library + " /xpath=/my:myFields/my:Files/my:File /uniquename=no\nSaveToSharePoint /url=" + library + " /xpath=" + Rows + "/my:File\n" +
                "SubmitToSharePoint /dssubmit=Library\nSetValue /xpath=/my:myFields/my:Customer /value=Bob\nSubmitToSharePoint /dssubmit=Library /url=" + library + "/Archive\n" +
                "SubmitToSharePoint /dssubmit=UpdateListItems\nDeleteFromSharePoint /url=" + library + "/data.xml\nDeleteFromSharePoint /url=\n");

            string[][] results = RunFormHelper.Results(output);
            Assert.Equal(new[] { "true", "false", "true", "true", "true", "false", "true", "false" }, results.Skip(2).Select(r => r[1]));
            // The rows' File fields lack the qRulesFilename and qRulesLink attributes, so they
            // cannot be saved to the library.
            Assert.StartsWith("Error: The required attributes are missing: 'qRulesFilename' and 'qRulesLink'.", results[3][2]);
            Assert.StartsWith("Invalid connection type for dssubmit", results[7][2]);
            Assert.StartsWith("Required parameter unspecified: url.", results[9][2]);
            XmlDocument form = RunFormHelper.Dump(output);
            // With /uniquename=no the links use the files' own names.
            Assert.Equal(new[] { library + "/notes.txt", library + "/data.xml" }, Values(form, "/my:myFields/my:Files/my:File/@qRulesLink"));
            Assert.Equal("hello", File.ReadAllText(StorePath("Shared Documents/notes.txt")));
            // data.xml was saved and then removed by DeleteFromSharePoint.
            Assert.False(File.Exists(StorePath("Shared Documents/data.xml")));
            // Each submitted form is named after its Customer value: the first after the sample's
            // value, the second after the SetValue, and /url puts the second in the Archive
            // folder.
            Assert.Contains("<my:Customer>Ada</my:Customer>", File.ReadAllText(StorePath("Shared Documents/Ada.xml")));
            Assert.Contains("<my:Customer>Bob</my:Customer>", File.ReadAllText(StorePath("Shared Documents/Archive/Bob.xml")));
        }

        [Fact]
        public void CreateSharePointFolderMakesNestedFoldersAndDocumentSetsWithTheirProperties()
        {
            // Results 0 to 6: a nested folder under Documents, a second one with the Folder
            // content type, and a document set from the Project definition in Definitions. Then
            // come failures for the Stranger definition's unknown user, an unknown content type,
            // an unknown library, and a name containing ../.
            string output = Run(Form(Site),
                "CreateSharePointFolder /siteurl=" + Site + " /library=Documents /name=2024/Q1\nCreateSharePointFolder /siteurl=" + Site + " /library=Documents /name=2024/Q2 /contenttype=Folder\n" +
                "CreateSharePointFolder /definitionsrc=Definitions /definitionname=Project /name=Project X\n" +
                "CreateSharePointFolder /definitionsrc=Definitions /definitionname=Stranger /name=Project Y\nCreateSharePointFolder /definitionsrc=Definitions /definitionname=Project /name=Z /contenttype=Nope\n" +
                "CreateSharePointFolder /siteurl=" + Site + " /library=Nope /name=A\nCreateSharePointFolder /siteurl=" + Site + " /library=Documents /name=../A\n");

            string[][] results = RunFormHelper.Results(output);
            Assert.Equal(new[] { "true", "true", "true", "false", "false", "false", "false" }, results.Select(r => r[1]));
            Assert.StartsWith("Invalid user name: nobody", results[3][2]);
            Assert.StartsWith("The Nope content type could not be found in the library Documents.", results[4][2]);
            Assert.Contains("List 'Nope' does not exist at site with URL '" + Site + "'.", results[5][2]);
            Assert.StartsWith("Path cannot contain \"/../\".", results[6][2]);
            XElement[] items = Items("Documents");
            // Creating 2024/Q1 also created its parent 2024 as an item of its own, which appears
            // only once after 2024/Q2; the document set is a folder item too.
            Assert.Equal(new[] { "2024", "2024/Q1", "2024/Q2", "Project X" }, items.Select(i => Value(i, "Name")));
            Assert.All(items, i => Assert.Equal("1", Value(i, "FSObjType")));
            Assert.Equal("Folder", Value(items[2], "ContentType"));
            // The document set carries its content type ID and the Owner and Budget values given
            // by the Project definition.
            Assert.Equal(new[] { "0x0120D520", "7;#Ada Lovelace", "30" }, new[] { "ContentTypeId", "Owner", "Budget" }.Select(f => Value(items[3], f)));
            // The Documents library keeps its files under Shared Documents in the store.
            Assert.True(Directory.Exists(StorePath("Shared Documents/2024/Q2")));
            Assert.True(Directory.Exists(StorePath("Shared Documents/Project X")));
        }

        [Fact]
        public void GetListGuidFilteredBcsCountAndSubmitAsUserAnswerAsThisEditionDoes()
        {
            // Nothing has been submitted in this test, so FilteredBcsCount with a View query
            // counts 0. Without /queryxml and /siteurl it fails, and SubmitAsUser is refused for
            // this form.
            string[][] results = RunFormHelper.Results(Run(Form(Site),
                "GetListGuid /dsname=GetListCollection /listname=Orders\nGetListGuid /dsname=GetListCollection /listname=Nope\nGetListGuid /dsname=NoSuch /listname=Orders\n" +
                "FilteredBcsCount /queryxml=<View/> /siteurl=" + Site + " /list=Orders\nFilteredBcsCount /list=Orders\nSubmitAsUser /dsname=Library /username=ada\n"));

            // In the browser the GUID comes back lower case without braces.
            Assert.Equal(new[] { "5b1c1e38-0d1e-4c34-9a61-3f2b8c0a7d11", "true" }, results[0].Take(2));
            Assert.StartsWith("Failed to get GUID for list: \nList 'Nope' does not exist", results[1][2]);
            Assert.StartsWith("Error: The specified data connection is not present.", results[2][2]);
            Assert.Equal(new[] { "0", "true" }, results[3].Take(2));
            Assert.Equal("false", results[4][1]);
            Assert.StartsWith("SubmitAsUser is only available for admin deploy browser forms.", results[5][2]);
        }

        [Fact]
        public void InTheClientTheListCommandsGoThroughTheListsWebServiceOwssvrAndWebDav()
        {
            // The server answers from the same store folder, so Items, ChangeItems and StorePath
            // see what its web-service calls wrote.
            using (SharePointServer server = new SharePointServer(store))
            {
                string site = server.Url + "sites/test";
                // Points the site at the server, replacing the URL set in the constructor.
                Environment.SetEnvironmentVariable("INFOPATH_SHAREPOINT_SITE_URL", site);
                // First client run: result 1 submits through UpdateListItems and sends row 2's
                // file with /dsname=AddAttachment, and result 3 updates item 1. Result 4, a submit
                // without /submit, fails with the usage text.
                string submitted = Run(Form(site), "SetValue /xpath=" + Rows + "[2]/my:File /value=" + Data + "\n" +
                    "SubmitToSharePointList /submit=UpdateListItems /dsname=AddAttachment\nSetValue /xpath=" + Rows + "[1]/my:Amount /value=35\n" +
                    "SubmitToSharePointList /submit=UpdateListItems\nSubmitToSharePointList\n", "--client");
                // The first run's dump, with the IDs, seeds a second form, and item 2 is then
                // changed in the store.
                string form = Form(site);
                File.WriteAllText(Path.Combine(form, "template.xml"), RunFormHelper.Dump(submitted).OuterXml);
                ChangeItems("Orders", rows => { SetValue(rows[1], "Title", "Green apples"); SetValue(rows[1], "Category", "2;#Vegetables"); SetValue(rows[1], "Modified", "2030-01-02T03:04:05"); }, site);
                string library = site + "/Shared Documents";
                // Second client run: an update Refresh through the Owssvr connection, the list
                // GUID, an attachment to item 3, a save of both Files entries under the name file,
                // a delete of file.txt, and a nested folder made through UpdateListItems.
                string output = Run(form, "RefreshSharePointListItems /dsname=Owssvr /mode=Update\nGetListGuid /dsname=GetListCollection /listname=Orders\n" +
                    "SetValue /xpath=/my:myFields/my:Files/my:File[1] /value=" + Notes + "\nSetValue /xpath=/my:myFields/my:Files/my:File[2] /value=" + Data + "\n" +
                    "AttachToSharePointList /dsname=AddAttachment /id=3 /xpath=/my:myFields/my:Files/my:File[1] /clear=no\n" +
                    "SaveToSharePoint /url=" + library + " /xpath=/my:myFields/my:Files/my:File /name=file\nDeleteFromSharePoint /url=" + library + "/file.txt\n" +
                    "CreateSharePointFolder /webservice=UpdateListItems /siteurl=" + site + " /library=Documents /name=2024/Q1\n", "--client");

                string[][] first = RunFormHelper.Results(submitted), results = RunFormHelper.Results(output);
                Assert.Equal(new[] { "true", "true", "true", "true", "false" }, first.Select(r => r[1]));
                Assert.StartsWith("Usage is:\n\nSubmitToSharePointList\n\t/submit=", first[4][2]);
                // On this path the list reports no Notes field, which the report warns about, and
                // items 1 and 3 match.
                Assert.Equal("Report for mapping: Rows. Item 2 does not match. Warning: The field 'Notes' was not found in the list.\n2 matching items found. ", results[0][0]);
                // The client returns the GUID upper case in braces.
                Assert.Equal("{5B1C1E38-0D1E-4C34-9A61-3F2B8C0A7D11}", results[1][0]);
                Assert.Equal(site + "/Lists/Orders/Attachments/3/notes.txt", results[4][0]);
                Assert.All(results, r => Assert.Equal("true", r[1]));
                XmlDocument dump = RunFormHelper.Dump(output);
                Assert.Equal(new[] { "Pears", "Green apples", "Leeks" }, Values(dump, Rows + "/my:Item"));
                // Row 2 takes the lookup number 2 from the changed Category.
                Assert.Equal(new[] { "1", "2", "2" }, Values(dump, Rows + "/my:Category"));
                // The Modified value written into the store comes back with a space in place of
                // its T.
                Assert.Equal("2030-01-02 03:04:05", Values(dump, Rows + "[2]/my:ID/@qRulesLastModified").Single());
                Assert.Equal(new[] { "Pears", "35" }, new[] { "Title", "Amount" }.Select(f => Value(Items("Orders", site)[0], f)));
                Assert.Equal(3, Items("Orders", site).Length);
                Assert.Equal("hello", File.ReadAllText(StorePath("Lists/Orders/Attachments/3/notes.txt", site)));
                Assert.Equal("<a/>", File.ReadAllText(StorePath("Lists/Orders/Attachments/2/data.xml", site)));
                // Saving with /name=file keeps each file's extension, so data.xml became file.xml
                // and notes.txt became file.txt, which was then deleted.
                Assert.Equal("<a/>", File.ReadAllText(StorePath("Shared Documents/file.xml", site)));
                Assert.False(File.Exists(StorePath("Shared Documents/file.txt", site)));
                // Items made through UpdateListItems carry BaseName rather than Name.
                Assert.Equal(new[] { "2024", "2024/Q1" }, Items("Documents", site).Select(i => Value(i, "BaseName")));
            }
        }

        [Fact]
        public void InTheClientAnItemThatSharePointRefusesLeavesTheIdsOfTheNextItemsInTheirRows()
        {
            using (SharePointServer server = new SharePointServer(store))
            {
                string site = server.Url + "sites/test";
                Environment.SetEnvironmentVariable("INFOPATH_SHAREPOINT_SITE_URL", site);
                // Row 2 is given ID 99, which no list item has, so its update is refused while
                // rows 1 and 3 are added.
                string output = Run(Form(site), "SetValue /xpath=" + Rows + "[2]/my:ID /value=99\nSubmitToSharePointList /submit=UpdateListItems\n", "--client");

                Assert.Equal("false", RunFormHelper.Results(output)[1][1]);
                // Rows 1 and 3 still get IDs 1 and 2 after the refusal, and row 2 keeps 99.
                Assert.Equal(new[] { "1", "99", "2" }, Values(RunFormHelper.Dump(output), Rows + "/my:ID"));
                // Only the two added items are in the list.
                Assert.Equal(new[] { "Pears", "Leeks" }, Items("Orders", site).Select(i => Value(i, "Title")));
            }
        }

        private static string Run(string form, string commands, params string[] options)
        {
            // --dump is always added so the form data can be read back, and the form folder is
            // deleted even when RunForm fails.
            try { return RunFormHelper.Run(form, commands, options.Concat(new[] { "--dump" }).ToArray()); }
            finally { Directory.Delete(form, true); }
        }

        /// <summary>The SharePoint list form (tests/Forms/SharePointList) for the site, with its SharePoint store.</summary>
        private string Form(string site)
        {
            // The seed is copied only when the site's web directory is missing, so forms made
            // later in the same test share the list items and files that earlier runs wrote.
            string web = SPStandInUrl.WebDirectory(site);
            if (!Directory.Exists(web)) RunFormHelper.CopyFolder(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Forms", "SharePointStore"), web);
            // Files of Forms/SharePointList overwrite those of the same name in the sample copy,
            // with {site} replaced by the site URL; the other sample files stay.
            string folder = RunFormHelper.CopyOfSampleForm();
            foreach (string file in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Forms", "SharePointList")))
                File.WriteAllText(Path.Combine(folder, Path.GetFileName(file)), File.ReadAllText(file).Replace("{site}", site));
            return folder;
        }

        private static string StorePath(string siteRelativeUrl, string site = Site)
        {
            // Library and attachment files lie under the web's files folder at their site-relative
            // path.
            return Path.Combine(SPStandInUrl.WebDirectory(site), "files", siteRelativeUrl);
        }

        private static XElement[] Items(string list, string site = Site)
        {
            // Returns the Item elements of every Items element, in file order.
            return XDocument.Load(Path.Combine(SPStandInUrl.WebDirectory(site), "lists", list + ".xml")).Root.Elements("Items").Elements("Item").ToArray();
        }

        /// <summary>Changes the items of a list in the store, as another user would.</summary>
        private static void ChangeItems(string list, Action<XElement[]> change, string site = Site)
        {
            string file = Path.Combine(SPStandInUrl.WebDirectory(site), "lists", list + ".xml");
            XDocument document = XDocument.Load(file);
            // The XElements passed to change belong to the loaded document, so edits and Remove
            // calls on them are saved with it; only the first Items element is offered.
            change(document.Root.Element("Items").Elements("Item").ToArray());
            document.Save(file);
        }

        private static string Value(XElement item, string field)
        {
            // Returns null when the item has no Value of that name, which is how an unset field
            // shows.
            return item.Elements("Value").Where(v => (string)v.Attribute("Name") == field).Select(v => v.Value).FirstOrDefault();
        }

        private static void SetValue(XElement item, string field, string value)
        {
            // Any existing values of that name are removed first, so the item ends with exactly
            // one, added last.
            item.Elements("Value").Where(v => (string)v.Attribute("Name") == field).Remove();
            item.Add(new XElement("Value", new XAttribute("Name", field), value));
        }

        private static string[] Values(XmlDocument form, string xpath)
        {
            // Returns the InnerText of each selected node; for an attribute step that is the
            // attribute's value.
            return form.SelectNodes(xpath, RunFormHelper.My(form)).Cast<XmlNode>().Select(n => n.InnerText).ToArray();
        }

        /// <summary>InfoPath's file attachment: header, the UTF-16 name, then the file.</summary>
        private static string Attachment(string name, string text)
        {
            // The file bytes are UTF-8, so their count is the byte length written after the
            // header.
            byte[] file = Encoding.UTF8.GetBytes(text);
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write(new byte[] { 0xC7, 0x49, 0x46, 0x41 });
            // BinaryWriter writes each value as a little-endian 32-bit unsigned integer. The
            // fourth is the file's byte length and the fifth the name's length in UTF-16
            // characters, counting its closing NUL: 10 for notes.txt.
            foreach (int value in new[] { 20, 1, 0, file.Length, name.Length + 1 }) writer.Write((uint)value);
            // Encoding.Unicode writes UTF-16 little-endian without a byte order mark, two bytes
            // per character here, so 20 bytes for notes.txt.
            writer.Write(Encoding.Unicode.GetBytes(name + "\0"));
            writer.Write(file);
            // The whole buffer is returned as base64, the text form that the File fields hold.
            return Convert.ToBase64String(stream.ToArray());
        }
    }
}
