/*
 * Checks the term set, term path, label lookup and user profile commands by running
 * newline-separated command scripts through RunForm and comparing the reply to each command. Some
 * scripts run in browser mode and again with --client. Each test gets its own server and store
 * folder from the constructor, seeded before any run, and Dispose removes them. Form builds the
 * folder that each run loads. Several scripts chain commands, so one command writes a query field
 * or cache that a later command reads, and the reply indices follow that command order.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.SharePoint.Utilities;
using SharePointServices;
using Xunit;

namespace Norrevik.Tests
{
    /// <summary>The taxonomy and user profile commands through RunForm: in the browser on the SharePoint stand-in's store,
    /// in the client through the form's web service connections, answered by the SharePoint web services replacement
    /// (stubs/SharePointServices) from the same store, seeded with the site of Forms/Taxonomy/site and its termstore.xml.</summary>
    public class TaxonomyTests : IDisposable
    {
        /// <summary>
        /// Ssp, Departments and Regions are ids the seeded store is expected to return. Departments
        /// comes before Regions in the expected termSetIds list, and Ssp appears once per term set
        /// in the sspIds list.
        /// </summary>
        private const string Ssp = "6f2ab3c1-7d35-4c6e-9d1e-2a4b0c8e1f01";
        private const string Departments = "1b7e2c44-0a5d-4f3e-8c21-3d9f6a7b8c01";
        private const string Regions = "2c8f3d55-1b6e-4a4f-9d32-4eaf7b8c9d02";
        /// <summary>
        /// XPath prefix into the GetTermSets query fields. Callers append a local name such as
        /// termSetIds or sharedServiceIds, so the trailing "ns3:" must stay.
        /// </summary>
        private const string Query = "/dfs:myFields/dfs:queryFields/ns3:GetTermSets/ns3:";
        /// <summary>
        /// Seed files are read from the Forms/Taxonomy folder next to the test assembly, so they
        /// must be copied to the output directory.
        /// </summary>
        private static readonly string Data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Forms", "Taxonomy");
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets a fresh, uniquely named
        /// store folder, which Dispose deletes recursively.
        /// </summary>
        private readonly string store = Path.Combine(Path.GetTempPath(), "sp-store-" + Guid.NewGuid().ToString("N"));
        private readonly SharePointServer server;
        private readonly string site;

        public TaxonomyTests()
        {
            // The server must exist first because the site URL is built from its Url.
            server = new SharePointServer(store);
            site = server.Url + "sites/tax";
            // Seeds the site's web directory and the store's term store file before any form run,
            // so browser and client runs read the same data.
            RunFormHelper.CopyFolder(Path.Combine(Data, "site"), SPStandInUrl.WebDirectory(site));
            File.Copy(Path.Combine(Data, "termstore.xml"), Path.Combine(store, "termstore.xml"));
            // This setting is process-wide, so Dispose resets it to null to keep it from reaching
            // other test classes.
            Environment.SetEnvironmentVariable("INFOPATH_SHAREPOINT_SITE_URL", site);
        }

        public void Dispose()
        {
            // The server is disposed before the store folder is deleted, and both environment
            // variables are reset to null.
            server.Dispose();
            Environment.SetEnvironmentVariable("NORREVIK_SHAREPOINT_STORE", null);
            Environment.SetEnvironmentVariable("INFOPATH_SHAREPOINT_SITE_URL", null);
            Directory.Delete(store, true);
        }

        [Fact]
        public void GetTermSetIdsReadsTheManagedMetadataFieldsOfAList()
        {
            // One form folder serves both runs, so the browser and client scripts start from the
            // same files.
            string form = Form();
            // get reads the termSetIds query field. reset empties it, so each following
            // GetTermSetIds is judged only on what it writes itself.
            string get = "GetValue /dsname=GetTermSets /xpath=" + Query + "termSetIds\n", reset = "SetValue /dsname=GetTermSets /xpath=" + Query + "termSetIds /value=\n";
            // Replies follow the script: [1] the ids for Documents, [2] the sspIds written with
            // them, [3] reset, [4] a list id unknown to the site, [5] its empty result, [6] reset,
            // [7] no /list, [8] its ids.
            string[][] browser = RunFormHelper.Results(RunFormHelper.Run(form, "GetTermSetIds /list=Documents\n" + get +
                "GetValue /dsname=GetTermSets /xpath=" + Query + "sharedServiceIds\n" + reset + "GetTermSetIds /list={11111111-2222-3333-4444-555555555555}\n" + get +
                reset + "GetTermSetIds\n" + get));
            // In client mode the unknown list name fails with the SOAP exception text in the Error
            // column, while Documents succeeds with an empty Result.
            string[][] client = RunFormHelper.Results(RunFormHelper.Run(form, "GetTermSetIds /list=Nothing\nGetTermSetIds /list=Documents\n" + get, "--client"));

            string both = "<termSetIds><termSetId>" + Departments + "</termSetId><termSetId>" + Regions + "</termSetId></termSetIds>";
            Assert.Equal(both, browser[1][0]);
            Assert.Equal("<sspIds><sspId>" + Ssp + "</sspId><sspId>" + Ssp + "</sspId></sspIds>", browser[2][0]);
            Assert.Equal("<termSetIds></termSetIds>", browser[5][0]);
            // Without /list the command is expected to write the same two ids as for Documents.
            Assert.Equal(both, browser[8][0]);
            Assert.StartsWith("Exception of type 'Microsoft.SharePoint.SoapServer.SoapServerException' was thrown.", client[0][2]);
            Assert.Equal(new[] { "", "true", "" }, client[1]);
            Assert.Equal(both, client[2][0]);
        }

        [Fact]
        public void GetTermSetsFillsTheTermSetCacheThatGetTermPathReads()
        {
            // GetTermSetIds first writes the ids that GetTermSets sends, and GetTermPath then
            // resolves terms from what GetTermSets loaded, so this order is required.
            string[][] results = RunFormHelper.Results(RunFormHelper.Run(Form(),
                "GetTermSetIds /list=Documents\nGetTermSets\nGetTermPath /termId=e2000000-0000-4000-8000-000000000003\n" +
                "GetTermPath /termId=d1000000-0000-4000-8000-000000000002 /pathsep=/\nGetTermPath /termId=d1000000-0000-4000-8000-000000000003\n" +
                "GetTermPath /termId=99999999-0000-4000-8000-000000000009\n" +
                "SetValue /dsname=GetTermSets /xpath=" + Query + "termSetIds /value=<termSetIds><termSetId>99999999-0000-4000-8000-000000000009</termSetId></termSetIds>\n" +
                "GetTermSets\n", "--client"));

            Assert.Equal(new[] { "", "true", "" }, results[1]);
            // The default separator is a semicolon, with the root first: "Europe;North;Fjords".
            // [3] shows /pathsep=/ replacing it, and [4] shows a top-level term giving a single
            // name.
            Assert.Equal("Europe;North;Fjords", results[2][0]);
            Assert.Equal("Sales/Export", results[3][0]);
            Assert.Equal("Finance", results[4][0]);
            // [5] is an unknown term id. [6] overwrites termSetIds with an unknown term set id, so
            // GetTermSets at [7] gets no result and fails.
            Assert.Equal("false", results[5][1]);
            Assert.StartsWith("Term not found: 99999999-0000-4000-8000-000000000009", results[5][2]);
            Assert.Equal(new[] { "", "false", "GetTermSets returned no result" }, results[7]);
        }

        [Fact]
        public void GetTermSetsInTheBrowserSetsTheTermSetQueryFromTheListFields()
        {
            // Prefix of a SetValue that writes the listName field of the GetList query; each step
            // appends its list name.
            string list = "SetValue /dsname=GetList /xpath=/dfs:myFields/dfs:queryFields/ns0:GetList/ns0:listName /value=";
            // GetTermSets with /dsnamesrc and /dsnamedest takes the fields of the list that
            // GetList answers and writes them into the GetTermSets query. QueryData then sends
            // that query, and [7] reads its result.
            string[][] results = RunFormHelper.Results(RunFormHelper.Run(Form(),
                list + "Nothing\nGetTermSets /dsnamesrc=GetList /dsnamedest=GetTermSets\nGetValue /dsname=GetTermSets /xpath=" + Query + "termSetIds\n" +
                list + "Documents\nGetTermSets /dsnamesrc=GetList /dsnamedest=GetTermSets\nGetValue /dsname=GetTermSets /xpath=" + Query + "sharedServiceIds\n" +
                "QueryData /dsname=GetTermSets\nGetValue /dsname=GetTermSets /xpath=/dfs:myFields/dfs:dataFields/ns3:GetTermSetsResponse/ns3:GetTermSetsResult\n"));

            // [1] is the failure for the list named Nothing, and [2] shows that a single termSetId
            // is left in the query after it.
            Assert.StartsWith("Exception of type 'Microsoft.SharePoint.SoapServer.SoapServerException' was thrown.", results[1][2]);
            Assert.Equal("<termSetIds><termSetId>00000000-0000-0000-0000-000000000000</termSetId></termSetIds>", results[2][0]);
            Assert.Equal("<sspIds><sspId>" + Ssp + "</sspId><sspId>" + Ssp + "</sspId></sspIds>", results[5][0]);
            // The GetTermSets answer is expected to hold six matches of this element pattern.
            Assert.Equal(6, Regex.Matches(results[7][0], "<T a9=").Count);
        }

        [Fact]
        public void GetTermsByLabelWritesTheTermsFoundIntoTheTermSetsDataSource()
        {
            // The label is the last query string parameter, so each step appends it directly to
            // this URL.
            string url = "ChangeConnectionUrl /dsname=GetTermsByLabel /url=" + site + "/_layouts/GetTermsByLabel.aspx?label=";
            string get = "GetValue /dsname=NorrevikRules_TermSets /xpath=/q:NorrevikRulesTermSets/q:GetTermsByLabel\n";
            string[][] results = RunFormHelper.Results(RunFormHelper.Run(Form(), url + "e\nGetTermsByLabel\n" + get + url + "zz\nGetTermsByLabel\n" + get));

            // Each found term is five colon-separated fields ending in a semicolon. The Europe
            // entry has an empty third field.
            string found = "e:Export:Sales:" + Departments + ":d1000000-0000-4000-8000-000000000002;e:Europe::" + Regions + ":e2000000-0000-4000-8000-000000000001;";
            Assert.Equal(new[] { "", "true", "" }, results[1]);
            Assert.Equal(found, results[2][0]);
            // The label "zz" still succeeds, and [5] shows the data source keeping the terms found
            // for "e".
            Assert.Equal(new[] { "", "true", "" }, results[4]);
            Assert.Equal(found, results[5][0]);
        }

        [Fact]
        public void GetUserProfileByNameWritesTheUserProfileProperties()
        {
            string form = Form();
            // Joins with semicolons the Value of each property in the GetUserProfileByName answer,
            // in document order.
            string values = "DelimitedList /dsname=GetUserProfileByName /xpath=//tns:PropertyData/tns:Values/tns:ValueData/tns:Value\n";
            // Without /user the command still answers, and [2] lists the property names in the
            // same order as the values in [1].
            string[][] browser = RunFormHelper.Results(RunFormHelper.Run(form, "GetUserProfileByName\n" + values +
                "DelimitedList /dsname=GetUserProfileByName /xpath=//tns:PropertyData/tns:Name\nGetUserProfileByName /user=norrevik\\bo\n" + values + "GetUserProfileByName /user=norrevik\\nobody\n"));
            string[][] client = RunFormHelper.Results(RunFormHelper.Run(form, "GetUserProfileByName /user=norrevik\\bo\n" + values + "GetUserProfileByName /user=norrevik\\nobody\n", "--client"));

            Assert.Equal(@"ada@norrevik.example;norrevik\ada;Ada Lund;Finance lead;true;false;false", browser[1][0]);
            Assert.Equal("Email;LoginName;PreferredName;Notes;IsSiteAdmin;IsDomainGroup;IsSiteAuditor", browser[2][0]);
            Assert.Equal(@"bo@norrevik.example;norrevik\bo;Bo Strand;;false;false;true", browser[4][0]);
            // In the browser an unknown account is reported in the Result column, with Success
            // false and an empty Error. The client run at [2] puts the web service's message in
            // Error instead.
            Assert.Equal(new[] { @"Username 'norrevik\nobody' not found", "false", "" }, browser[5]);
            // The client answer carries only two values for the same account.
            Assert.Equal(@"norrevik\bo;Bo Strand", client[1][0]);
            Assert.Equal("false", client[2][1]);
            Assert.StartsWith(@"A user with the account name norrevik\nobody could not be found.", client[2][2]);
        }

        /// <summary>The sample form with the term set data source MireNix injects and the GetList, GetTermSets,
        /// GetTermsByLabel and GetUserProfileByName connections of Forms/Taxonomy, pointed at the site.</summary>
        private string Form()
        {
            // CopyOfSampleForm gives a fresh folder on each call. The files added below use
            // File.Copy without overwrite, so none of them may already exist there.
            string folder = RunFormHelper.CopyOfSampleForm();
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "NorrevikRules_TermSets*").Concat(Directory.GetFiles(Data, "Get*.xml")))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            // The manifest is written last, with every {site} placeholder replaced by this test's
            // site URL so the connections target the seeded site.
            File.WriteAllText(Path.Combine(folder, "manifest.xsf"), File.ReadAllText(Path.Combine(Data, "manifest.xsf")).Replace("{site}", site));
            return folder;
        }
    }
}
