using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace Norrevik.Tests
{
    /// <summary>The taxonomy and user profile commands through RunForm: in the browser on the SharePoint stand-in's store
    /// (Forms/Taxonomy/store), in the client through the form's web service connections, answered by a loopback server
    /// that plays SharePoint's Lists, TaxonomyClientService and UserProfileService from the same store and termstore.xml.</summary>
    public class TaxonomyTests : IDisposable
    {
        private const string Ssp = "6f2ab3c1-7d35-4c6e-9d1e-2a4b0c8e1f01";
        private const string Departments = "1b7e2c44-0a5d-4f3e-8c21-3d9f6a7b8c01";
        private const string Regions = "2c8f3d55-1b6e-4a4f-9d32-4eaf7b8c9d02";
        private const string Query = "/dfs:myFields/dfs:queryFields/ns3:GetTermSets/ns3:";
        private const string Soap = "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>{0}</soap:Body></soap:Envelope>";
        private static readonly string Data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Forms", "Taxonomy");
        private static readonly string[] Users = { @"norrevik\ada", @"norrevik\bo" };

        public TaxonomyTests()
        {
            Environment.SetEnvironmentVariable("NORREVIK_SHAREPOINT_STORE", Path.Combine(Data, "store"));
            Environment.SetEnvironmentVariable("INFOPATH_SHAREPOINT_SITE_URL", "http://localhost/sites/tax");
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("NORREVIK_SHAREPOINT_STORE", null);
            Environment.SetEnvironmentVariable("INFOPATH_SHAREPOINT_SITE_URL", null);
        }

        [Fact]
        public void GetTermSetIdsReadsTheManagedMetadataFieldsOfAList()
        {
            using (var server = Server())
            {
                string form = Form(server.Url);
                string get = "GetValue /dsname=GetTermSets /xpath=" + Query + "termSetIds\n", reset = "SetValue /dsname=GetTermSets /xpath=" + Query + "termSetIds /value=\n";
                string[][] browser = RunFormHelper.Results(RunFormHelper.Run(form, "GetTermSetIds /list=Documents\n" + get +
                    "GetValue /dsname=GetTermSets /xpath=" + Query + "sharedServiceIds\n" + reset + "GetTermSetIds /list={11111111-2222-3333-4444-555555555555}\n" + get +
                    reset + "GetTermSetIds\n" + get));
                string[][] client = RunFormHelper.Results(RunFormHelper.Run(form, "GetTermSetIds /list=Nothing\nGetTermSetIds /list=Documents\n" + get, "--client"));

                string both = "<termSetIds><termSetId>" + Departments + "</termSetId><termSetId>" + Regions + "</termSetId></termSetIds>";
                Assert.Equal(both, browser[1][0]);
                Assert.Equal("<sspIds><sspId>" + Ssp + "</sspId><sspId>" + Ssp + "</sspId></sspIds>", browser[2][0]);
                Assert.Equal("<termSetIds></termSetIds>", browser[5][0]);
                Assert.Equal(both, browser[8][0]);
                Assert.Equal("soap:ServerList does not exist.", client[0][2]);
                Assert.Equal(new[] { "", "true", "" }, client[1]);
                Assert.Equal(both, client[2][0]);
            }
        }

        [Fact]
        public void GetTermSetsFillsTheTermSetCacheThatGetTermPathReads()
        {
            using (var server = Server())
            {
                string[][] results = RunFormHelper.Results(RunFormHelper.Run(Form(server.Url),
                    "GetTermSetIds /list=Documents\nGetTermSets\nGetTermPath /termId=e2000000-0000-4000-8000-000000000003\n" +
                    "GetTermPath /termId=d1000000-0000-4000-8000-000000000002 /pathsep=/\nGetTermPath /termId=d1000000-0000-4000-8000-000000000003\n" +
                    "GetTermPath /termId=99999999-0000-4000-8000-000000000009\n" +
                    "SetValue /dsname=GetTermSets /xpath=" + Query + "termSetIds /value=<termSetIds><termSetId>99999999-0000-4000-8000-000000000009</termSetId></termSetIds>\n" +
                    "GetTermSets\n", "--client"));

                Assert.Equal(new[] { "", "true", "" }, results[1]);
                Assert.Equal("Europe;North;Fjords", results[2][0]);
                Assert.Equal("Sales/Export", results[3][0]);
                Assert.Equal("Finance", results[4][0]);
                Assert.Equal("false", results[5][1]);
                Assert.Equal(new[] { "", "false", "GetTermSets returned no result" }, results[7]);
            }
        }

        [Fact]
        public void GetTermSetsInTheBrowserSetsTheTermSetQueryFromTheListFields()
        {
            using (var server = Server())
            {
                string list = "SetValue /dsname=GetList /xpath=/dfs:myFields/dfs:queryFields/ns0:GetList/ns0:listName /value=";
                string[][] results = RunFormHelper.Results(RunFormHelper.Run(Form(server.Url),
                    list + "Nothing\nGetTermSets /dsnamesrc=GetList /dsnamedest=GetTermSets\nGetValue /dsname=GetTermSets /xpath=" + Query + "termSetIds\n" +
                    list + "Documents\nGetTermSets /dsnamesrc=GetList /dsnamedest=GetTermSets\nGetValue /dsname=GetTermSets /xpath=" + Query + "sharedServiceIds\n" +
                    "QueryData /dsname=GetTermSets\n"));

                Assert.Equal("soap:ServerList does not exist.", results[1][2]);
                Assert.Equal("<termSetIds><termSetId>00000000-0000-0000-0000-000000000000</termSetId></termSetIds>", results[2][0]);
                Assert.Equal("<sspIds><sspId>" + Ssp + "</sspId><sspId>" + Ssp + "</sspId></sspIds>", results[5][0]);
                string request = server.Requests.Last();
                Assert.Contains("&lt;termSetIds&gt;&lt;termSetId&gt;" + Departments + "&lt;/termSetId&gt;&lt;termSetId&gt;" + Regions + "&lt;/termSetId&gt;&lt;/termSetIds&gt;", request);
                Assert.Contains("&lt;version&gt;0&lt;/version&gt;&lt;version&gt;0&lt;/version&gt;", request);
            }
        }

        [Fact]
        public void GetTermsByLabelWritesTheTermsFoundIntoTheTermSetsDataSource()
        {
            using (var server = Server())
            {
                string url = "ChangeConnectionUrl /dsname=GetTermsByLabel /url=" + server.Url + "_layouts/GetTermsByLabel.aspx?label=";
                string get = "GetValue /dsname=NorrevikRules_TermSets /xpath=/q:NorrevikRulesTermSets/q:GetTermsByLabel\n";
                string[][] results = RunFormHelper.Results(RunFormHelper.Run(Form(server.Url), url + "e\nGetTermsByLabel\n" + get + url + "zz\nGetTermsByLabel\n" + get));

                string found = "e:Export:Sales:" + Departments + ":d1000000-0000-4000-8000-000000000002;e:Europe::" + Regions + ":e2000000-0000-4000-8000-000000000001;";
                Assert.Equal(new[] { "", "true", "" }, results[1]);
                Assert.Equal(found, results[2][0]);
                Assert.Equal(new[] { "", "true", "" }, results[4]);
                Assert.Equal(found, results[5][0]);
            }
        }

        [Fact]
        public void GetUserProfileByNameWritesTheUserProfileProperties()
        {
            using (var server = Server())
            {
                string form = Form(server.Url);
                string values = "DelimitedList /dsname=GetUserProfileByName /xpath=//tns:PropertyData/tns:Values/tns:ValueData/tns:Value\n";
                string[][] browser = RunFormHelper.Results(RunFormHelper.Run(form, "GetUserProfileByName\n" + values +
                    "DelimitedList /dsname=GetUserProfileByName /xpath=//tns:PropertyData/tns:Name\nGetUserProfileByName /user=norrevik\\bo\n" + values + "GetUserProfileByName /user=norrevik\\nobody\n"));
                string[][] client = RunFormHelper.Results(RunFormHelper.Run(form, "GetUserProfileByName /user=norrevik\\bo\n" + values + "GetUserProfileByName /user=norrevik\\nobody\n", "--client"));

                Assert.Equal(@"ada@norrevik.example;norrevik\ada;Ada Lund;Finance lead;true;false;false", browser[1][0]);
                Assert.Equal("Email;LoginName;PreferredName;Notes;IsSiteAdmin;IsDomainGroup;IsSiteAuditor", browser[2][0]);
                Assert.Equal(@"bo@norrevik.example;norrevik\bo;Bo Strand;;false;false;true", browser[4][0]);
                Assert.Equal(new[] { @"Username 'norrevik\nobody' not found", "false", "" }, browser[5]);
                Assert.Equal(@"norrevik\bo;Bo Strand", client[1][0]);
                Assert.Equal("false", client[2][1]);
                Assert.StartsWith(@"A user with the account name norrevik\nobody could not be found.", client[2][2]);
            }
        }

        /// <summary>The sample form with the term set data source MireNix injects and the GetList, GetTermSets,
        /// GetTermsByLabel and GetUserProfileByName connections of Forms/Taxonomy, pointed at the server.</summary>
        private static string Form(string serverUrl)
        {
            string folder = RunFormHelper.CopyOfSampleForm();
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "NorrevikRules_TermSets*").Concat(Directory.GetFiles(Data, "Get*.xml")))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            File.WriteAllText(Path.Combine(folder, "manifest.xsf"), File.ReadAllText(Path.Combine(Data, "manifest.xsf")).Replace("{server}", serverUrl));
            return folder;
        }

        private static DataConnectionTests.LoopbackServer Server()
        {
            return new DataConnectionTests.LoopbackServer((request, body) =>
            {
                string action = request.Headers["SOAPAction"] ?? "";
                XDocument store = XDocument.Load(Path.Combine(Data, "termstore.xml"));
                if (action.EndsWith("/GetTermSets\""))
                {
                    string[] ids = Regex.Matches(body, "termSetId&gt;([^&]+)&lt;").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
                    store.Descendants("T").Where(t => !ids.Contains((string)t.Element("TMS").Element("TM").Attribute("a24"))).Remove();
                    string result = store.Descendants("T").Any() ? SecurityElement.Escape(store.ToString(SaveOptions.DisableFormatting)) : "";
                    return Answer(200, "<GetTermSetsResponse xmlns=\"http://schemas.microsoft.com/sharepoint/taxonomy/soap/\"><GetTermSetsResult>" + result + "</GetTermSetsResult></GetTermSetsResponse>");
                }
                if (action.EndsWith("/GetList\""))
                {
                    string list = Path.Combine(Data, "store", "localhost_sites_tax", "lists", Regex.Match(body, "listName>([^<]*)<").Groups[1].Value + ".xml");
                    return File.Exists(list) ? Answer(200, "<GetListResponse xmlns=\"http://schemas.microsoft.com/sharepoint/soap/\"><GetListResult>" + XElement.Load(list) + "</GetListResult></GetListResponse>") : Fault("List does not exist.");
                }
                if (action.EndsWith("/GetUserProfileByName\""))
                {
                    string name = Regex.Match(body, "AccountName>([^<]*)<").Groups[1].Value;
                    XElement user = XDocument.Load(Path.Combine(Data, "store", "localhost_sites_tax", "users.xml")).Root.Elements().FirstOrDefault(u => (string)u.Attribute("LoginName") == (name.Length == 0 ? Users[0] : name));
                    return user == null ? Fault("A user with the account name " + name + " could not be found.") : Answer(200,
                        "<GetUserProfileByNameResponse xmlns=\"http://microsoft.com/webservices/SharePointPortalServer/UserProfileService\"><GetUserProfileByNameResult>" +
                        string.Concat(new[] { "AccountName:LoginName", "PreferredName:Name" }.Select(p => "<PropertyData><IsPrivacyChanged>false</IsPrivacyChanged><IsValueChanged>false</IsValueChanged><Name>" + p.Split(':')[0] +
                            "</Name><Privacy>Public</Privacy><Values><ValueData><Value>" + (string)user.Attribute(p.Split(':')[1]) + "</Value></ValueData></Values></PropertyData>")) +
                        "</GetUserProfileByNameResult></GetUserProfileByNameResponse>");
                }
                string label = request.QueryString["label"] ?? "";
                return Tuple.Create(200, "<q:NorrevikRulesGetTerms xmlns:q=\"http://norrevik.com/schemas/qrules/taxonomy/\">" + string.Concat(store.Descendants("T")
                    .Where(t => ((string)t.Element("LS").Element("TL").Attribute("a32")).StartsWith(label, StringComparison.OrdinalIgnoreCase))
                    .Select(t => "<q:GroupTerm><mname>" + label + "</mname><tname>" + t.Element("LS").Element("TL").Attribute("a32").Value + "</tname><tpath>" + t.Element("TMS").Element("TM").Attribute("a40").Value +
                        "</tpath><termsetid>" + t.Element("TMS").Element("TM").Attribute("a24").Value + "</termsetid><termid>" + t.Attribute("a9").Value + "</termid></q:GroupTerm>")) + "</q:NorrevikRulesGetTerms>");
            });
        }

        private static Tuple<int, string> Answer(int status, string body)
        {
            return Tuple.Create(status, string.Format(Soap, body));
        }

        private static Tuple<int, string> Fault(string message)
        {
            return Answer(500, "<soap:Fault><faultcode>soap:Server</faultcode><faultstring>" + SecurityElement.Escape(message) + "</faultstring></soap:Fault>");
        }
    }
}
