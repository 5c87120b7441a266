/*
 * Runs the data connection commands through RunFormHelper.Run on a copy of the sample form, whose
 * manifest Form rewrites so that each HTTP connection points at a given base URL. A test that
 * needs a server starts a LoopbackServer before calling Form, because the manifest needs its Url.
 * The server's answer function builds each reply from the request, and its Requests list lets the
 * test count and inspect what was sent. The ADO test instead creates and drops a PostgreSQL
 * database of its own, and the submit test works in temporary folders. Process-wide environment
 * variables a test sets are restored or cleared in finally blocks, and every check is made on the
 * printed "Result:", "Error:" and "Success:" lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Npgsql;
using Xunit;

namespace Norrevik.Tests
{
    /// <summary>The data connection commands through RunForm, on a form whose connections point at this machine only.</summary>
    public class DataConnectionTests
    {
        /// <summary>
        /// Rowset envelope for the server's replies; {0} receives the concatenated z:row elements,
        /// each carrying its values as ows_Item and ows_Amount attributes.
        /// </summary>
        private const string Rows = "<xml xmlns:z=\"#RowsetSchema\"><rs:data xmlns:rs=\"urn:schemas-microsoft-com:rowset\">{0}</rs:data></xml>";
        /// <summary>
        /// Pears occurs twice (30 and 5), so filtering on Item alone leaves two rows and filtering
        /// on Item and Amount leaves exactly one.
        /// </summary>
        private static readonly string[][] Items = { new[] { "Pears", "30" }, new[] { "Apples", "120" }, new[] { "Figs", "7" }, new[] { "Pears", "5" } };

        [Fact]
        public void FileQueryAndFilterOwssvrReadRowsFromAFileAndALoopbackServer()
        {
            // The answer function applies the FilterFieldN/FilterValueN query pairs to Items,
            // which is how the filtered URL that FilterOwssvr builds is checked end to end.
            using (LoopbackServer server = new LoopbackServer((request, body) =>
            {
                IEnumerable<string[]> rows = Items;
                // Pairs are read from index 1 upwards and reading stops at the first missing
                // FilterField; a URL without filters returns all four rows.
                for (int i = 1; request.QueryString["FilterField" + i] != null; i++)
                {
                    // Any field name other than "Item" selects column 1, the amount.
                    int column = request.QueryString["FilterField" + i] == "Item" ? 0 : 1;
                    string value = request.QueryString["FilterValue" + i];
                    // Each pair narrows the result of the previous one:
                    // FilterField1=Item&FilterValue1=Pears leaves rows 30 and 5, and
                    // FilterField2=Amount&FilterValue2=5 then leaves only 5.
                    rows = rows.Where(r => r[column] == value).ToList();
                }
                return Tuple.Create(200, string.Format(Rows, string.Concat(rows.Select(r => "<z:row ows_Item=\"" + r[0] + "\" ows_Amount=\"" + r[1] + "\"/>"))));
            }))
            {
                // No submit folder is given, because this test uses only the query connections.
                string form = Form(server.Url, null);
                // The form's own template.xml as a file: URI; switching Items to it makes the last
                // QueryData read a file instead of the server.
                string file = new Uri(Path.Combine(form, "template.xml")).ToString();
                // The fileUrl the manifest gives Items, with &amp; already unescaped; FilterOwssvr
                // results are expected to be this URL plus the filter pairs.
                string list = server.Url + "_vti_bin/owssvr.dll?Cmd=Display&List=%7B11111111-2222-3333-4444-555555555555%7D&XMLDATA=TRUE";
                // The commands in order: read all rows, filter on one field, filter on two fields
                // joined with ';', filter on two fields with one value, point the connection at
                // the file, then read the file.
                string output = RunFormHelper.Run(form,
                    "QueryData /dsname=Items\nDelimitedList /dsname=Items /xpath=//@ows_Item\n" +
                    "FilterOwssvr /dsname=Items /filter=Item /value=Pears\nDelimitedList /dsname=Items /xpath=//@ows_Amount\n" +
                    "FilterOwssvr /dsname=Items /filter=Item;Amount /value=Pears;5 /delimiter=;\nDelimitedList /dsname=Items /xpath=//@ows_Amount\n" +
                    "FilterOwssvr /dsname=Items /filter=Item,Amount /value=Pears\n" +
                    "ChangeConnectionUrl /dsname=Items /url=" + file + "\nGetConnectionUrl /dsname=Items\n" +
                    "QueryData /dsname=Items\nDelimitedList /dsname=Items /xpath=//my:Item\n");

                Assert.Contains("Result: Pears;Apples;Figs;Pears", output);
                // FilterOwssvr reports as its result the list URL with the appended filter pairs.
                Assert.Contains("Result: " + list + "&FilterField1=Item&FilterValue1=Pears\n", output);
                Assert.Contains("Result: 30;5", output);
                Assert.Contains("Result: " + list + "&FilterField1=Item&FilterValue1=Pears&FilterField2=Amount&FilterValue2=5\n", output);
                Assert.Contains("Result: 5\n", output);
                // "Item,Amount" with the default delimiter names two fields against a single
                // value, so the command fails before any request is made.
                Assert.Contains("Error: Parameter count mismatch for filter and value.", output);
                Assert.Contains("Result: " + file + "\n", output);
                // Three items are expected from the template's my:Item nodes, against four rows
                // from the server.
                Assert.Contains("Result: Pears;Apples;Figs\n", output);
                // Only the first QueryData and the two successful FilterOwssvr calls reach the
                // server; the mismatched filter and the file query do not.
                Assert.Equal(3, server.Requests.Count);
            }
        }

        [Fact]
        public void WebServiceQueryPostsItsQueryFieldsAsSoapAndFillsItsDataFields()
        {
            // A body containing the symbol BAD gets a 500 SOAP fault; any other body gets two
            // Price values.
            using (LoopbackServer server = new LoopbackServer((request, body) => body.Contains(">BAD<")
                    ? Tuple.Create(500, "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><soap:Fault><faultcode>soap:Client</faultcode><faultstring>Unknown symbol BAD</faultstring></soap:Fault></soap:Body></soap:Envelope>")
                    : Tuple.Create(200, "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><GetQuoteResponse xmlns=\"http://example.org/quotes\"><GetQuoteResult><Price>10.5</Price><Price>11.25</Price></GetQuoteResult></GetQuoteResponse></soap:Body></soap:Envelope>")))
            {
                string form = Form(server.Url, null);
                // Prefix of the SetValue command that writes the symbol into the query fields; the
                // partFragment in the manifest copies that node into the request body.
                string symbol = "SetValue /dsname=GetQuote /xpath=/dfs:myFields/dfs:queryFields/tns:GetQuote/tns:symbol /value=";
                // Query with NRV, move the connection to v2/quotes.asmx, then query again with BAD
                // to reach the fault.
                string output = RunFormHelper.Run(form,
                    symbol + "NRV\nQueryData /dsname=GetQuote\nDelimitedList /dsname=GetQuote /xpath=/dfs:myFields/dfs:dataFields//*[local-name()='Price']\n" +
                    "ChangeConnectionUrl /dsname=GetQuote /url=" + server.Url + "v2/quotes.asmx\nGetConnectionUrl /dsname=GetQuote\n" +
                    symbol + "BAD\nQueryData /dsname=GetQuote\n");

                Assert.Contains("Result: 10.5;11.25", output);
                Assert.Contains("Result: " + server.Url + "v2/quotes.asmx\n", output);
                // The fault's faultstring is surfaced as the command's error.
                Assert.Contains("Success: false\nError: Unknown symbol BAD", output);
                // One request before the URL change and one after it.
                Assert.Equal(2, server.Requests.Count);
                // Requests are recorded as "METHOD path SOAPAction body", so this checks the path,
                // the soapAction from the manifest's operation, and a body that opens with an XML
                // declaration.
                Assert.StartsWith("POST /quotes.asmx \"http://example.org/quotes/GetQuote\" <?xml", server.Requests[0]);
                Assert.Contains("<soap:Body><tns:GetQuote xmlns:tns=\"http://example.org/quotes\">", server.Requests[0]);
                Assert.Contains("<tns:symbol>NRV</tns:symbol>", server.Requests[0]);
                // After ChangeConnectionUrl the service URL itself changes, not only the URL the
                // connection reports.
                Assert.StartsWith("POST /v2/quotes.asmx", server.Requests[1]);
            }
        }

        [Fact]
        public void AdoQueryRunsItsSqlOnPostgreSqlAndFillsItsDataFieldsWithTheRows()
        {
            // The variable both chooses the server, if set, and, reset below, redirects the form's
            // ADO connection; its value is kept so the finally block can restore it.
            string setting = Environment.GetEnvironmentVariable("INFOPATH_ADO_CONNECTION_STRING");
            NpgsqlConnectionStringBuilder server = new NpgsqlConnectionStringBuilder(setting ?? "Host=127.0.0.1;Username=norrevik;Password=norrevik;Database=postgres");
            // The "N" format gives 32 hex digits without hyphens, so the name is unique per run
            // and is usable unquoted in CREATE and DROP DATABASE.
            string database = "norrevik_tests_" + Guid.NewGuid().ToString("N");
            // Same server and credentials, aimed at the new database; Pooling = false keeps closed
            // connections from being held open in a pool while the finally block drops the
            // database.
            NpgsqlConnectionStringBuilder own = new NpgsqlConnectionStringBuilder(server.ConnectionString) { Database = database, Pooling = false };
            // The database is created before the try, so the finally block only drops a database
            // that exists.
            Sql(server.ConnectionString, "CREATE DATABASE " + database);
            try
            {
                Environment.SetEnvironmentVariable("INFOPATH_ADO_CONNECTION_STRING", own.ConnectionString);
                // Nothing listens on port 1; none of the HTTP connections are used here.
                string output = RunFormHelper.Run(Form("http://127.0.0.1:1/", null),
                    "ExecuteSqlQuery /dsname=orders /sql=create table orders (item text, amount int)\n" +
                    "ExecuteSqlQuery /dsname=orders /sql=insert into orders values ('Pears', 30), ('Apples', 120), ('Figs', 7)\n" +
                    "QueryData /dsname=orders\nDelimitedList /dsname=orders /xpath=/dfs:myFields/dfs:dataFields/d:orders/@item\n" +
                    "ModifySqlQuery /dsname=orders /where=where amount > 10 order by item\nDelimitedList /dsname=orders /xpath=/dfs:myFields/dfs:dataFields/d:orders/@item\n" +
                    "ExecuteSqlQuery /dsname=orders /sql=select count(*) as n, sum(amount) as total from orders\nDelimitedList /dsname=orders /xpath=/dfs:myFields/dfs:dataFields/*/@*\n" +
                    "ExecuteSqlQuery /dsname=orders /sql=select * from no_such_table\n");

                // The manifest's commandText "select item, amount from orders" returns the rows in
                // insert order.
                Assert.Contains("Result: Pears;Apples;Figs\n", output);
                // ModifySqlQuery appends the clause to that command text: amount > 10 drops Figs
                // (7), and ordering by item gives Apples before Pears.
                Assert.Contains("Result: Apples;Pears\n", output);
                // The @* on every child of dataFields yields n = 3 and total = 30 + 120 + 7 = 157.
                Assert.Contains("Result: 3;157\n", output);
                // 42P01 is the SQLSTATE code PostgreSQL gives for an undefined table.
                Assert.Contains("Error: ExecuteSqlQuery error: 42P01: relation \"no_such_table\" does not exist", output);
            }
            finally
            {
                // Passing the saved value back, null included, leaves the process environment as
                // it was before the test.
                Environment.SetEnvironmentVariable("INFOPATH_ADO_CONNECTION_STRING", setting);
                Sql(server.ConnectionString, "DROP DATABASE " + database);
            }
        }

        [Fact]
        public void FileAndEmailSubmitWriteTheFormThroughTheirConnections()
        {
            // Private temporary root; the default submit folder, the "other" folder and the mail
            // folder all sit under it, so one recursive delete cleans up.
            string folder = Path.Combine(Path.GetTempPath(), "dc-" + Guid.NewGuid().ToString("N"));
            string other = Path.Combine(folder, "other"), mail = Path.Combine(folder, "mail");
            Directory.CreateDirectory(other);
            // E-mail submits are expected to write .eml files into this folder instead of sending
            // them.
            Environment.SetEnvironmentVariable("INFOPATH_EMAIL_FOLDER", mail);
            try
            {
                // The davAdapter's folderURL becomes the folder's file: URI, and its file name
                // expression gives Ada.xml once Customer is Ada; the second QueryData runs after
                // ChangeSubmitUrl and writes into "other".
                string output = RunFormHelper.Run(Form("http://127.0.0.1:1/", folder),
                    "SetValue /xpath=/my:myFields/my:Customer /value=Ada\nQueryData /dsname=SubmitFile\n" +
                    "ChangeSubmitUrl /submit=SubmitFile /url=" + new Uri(other) + "\nGetConnectionUrl /dsname=SubmitFile\nQueryData /dsname=SubmitFile\n" +
                    "SendEmail /submit=Mail /to=a@example.org;b@example.org /cc=c@example.org /bcc=d@example.org;e@example.org /subject=Two rows /intro=Hello there\n");

                Assert.Contains("Result: " + new Uri(other) + "\n", output);
                Assert.Contains("<my:Customer>Ada</my:Customer>", File.ReadAllText(Path.Combine(folder, "Ada.xml")));
                Assert.Contains("<my:Customer>Ada</my:Customer>", File.ReadAllText(Path.Combine(other, "Ada.xml")));
                string message = File.ReadAllText(Directory.GetFiles(mail, "*.eml").Single());
                // ';'-separated addresses come out joined with ", " in the headers.
                Assert.Contains("To: a@example.org, b@example.org\r\nCc: c@example.org\r\nBcc: d@example.org, e@example.org\r\nSubject: Two rows\r\n", message);
                Assert.Contains("\r\n\r\nHello there\r\n", message);
                Assert.Contains("filename=\"Order.xml\"", message);
                // The attachment's base64 text runs from the blank line after "base64" up to the
                // first '-', which opens the MIME boundary because '-' is not in the base64
                // alphabet; Convert.FromBase64String skips the trailing line breaks.
                string form = message.Split(new[] { "base64\r\n\r\n" }, StringSplitOptions.None)[1].Split('-')[0];
                Assert.Contains("<my:Customer>Ada</my:Customer>", Encoding.UTF8.GetString(Convert.FromBase64String(form)));
            }
            finally
            {
                Environment.SetEnvironmentVariable("INFOPATH_EMAIL_FOLDER", null);
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void MakeRequestAndLookupDnsReachThisMachine()
        {
            // The reply echoes the request method and content type, so each MakeRequest result
            // shows what was sent.
            using (LoopbackServer server = new LoopbackServer((request, body) => Tuple.Create(200, request.HttpMethod + " " + request.ContentType)))
            {
                string output = RunFormHelper.Run(Form(server.Url, null),
                    "MakeRequest /path=" + server.Url + "echo /content=hello world\n" +
                    "MakeRequest /path=" + server.Url + "echo /method=PUT /contenttype=application/json /content={\"a\":1}\n" +
                    "LookupDns /value=localhost\nDelimitedList /dsname=NorrevikRules /xpath=/NorrevikRules/DnsLookup/IPAddresses/IPAddress\n" +
                    "LookupDns /type=GetLocalHostName\nDelimitedList /dsname=NorrevikRules /xpath=/NorrevikRules/DnsLookup/HostName\n");

                // Without /method and /contenttype, MakeRequest sends a POST with text/plain.
                Assert.Contains("Result: POST text/plain\n", output);
                Assert.Contains("Result: PUT application/json\n", output);
                // Neither request has a SOAPAction header, which leaves two spaces between the
                // path and the body in each record.
                Assert.Equal(new[] { "POST /echo  hello world", "PUT /echo  {\"a\":1}" }, server.Requests);
                Assert.Matches("Result: (.*;)?127\\.0\\.0\\.1(;.*)?\n", output);
                Assert.Contains("Result: " + Dns.GetHostName() + "\n", output);
            }
        }

        [Fact]
        public void DataConnectionCommandsRefuseMissingAndUnsupportedConnections()
        {
            // Eleven commands, each expected to fail: two missing connections, connections of the
            // wrong kind for the command, a missing or wrong /submit, a LookupDns without /value,
            // and a request to port 1, where nothing listens.
            string output = RunFormHelper.Run(Form("http://127.0.0.1:1/", null),
                "QueryData /dsname=NoSuch\nQueryData /dsname=Mail\nGetConnectionUrl /dsname=Mail\nChangeConnectionUrl /dsname=orders /url=http://127.0.0.1:1/\n" +
                "ChangeSubmitUrl /submit=NoSuch /url=file:///tmp\nExecuteSqlQuery /dsname=Items /sql=select 1\nModifySqlQuery /dsname=GetQuote /where=where 1=1\n" +
                "SendEmail /to=a@example.org\nSendEmail /submit=SubmitFile\nLookupDns\nMakeRequest /path=http://127.0.0.1:1/\n");
            // QueryData /dsname=NoSuch and ChangeSubmitUrl /submit=NoSuch both give this message,
            // with "Error:" twice.
            Assert.Equal(2, Count(output, "Error: Error: The specified data connection is not present."));
            Assert.Contains("Error: QueryData not supported for this connection type", output);
            Assert.Contains("Error: GetConnectionUrl is not supported for this connection type", output);
            Assert.Contains("Error: ChangeConnectionUrl is not supported for this connection type", output);
            Assert.Contains("Error: ExecuteSqlQuery is only for use with SQL data connections", output);
            Assert.Contains("Error: ModifySQLQuery is only for use with SQL data connections", output);
            Assert.Contains("Error: submit parameter is required when using the connection method.", output);
            // SubmitFile is a file submit connection, so using it as an e-mail connection fails
            // with a cast error.
            Assert.Contains("Error: Send Email failed: \r\nSpecified cast is not valid.", output);
            // LookupDns without /type defaults to GetHostEntry, which needs /value.
            Assert.Contains("Error: /value must be specified if /type is GetHostEntry", output);
            // The connection refused on port 1 is only checked by the action name in the error
            // text.
            Assert.Contains("Action: MakeRequest.", output);
            // One "Success: false" for each of the eleven commands.
            Assert.Equal(11, Count(output, "Success: false"));
        }

        [Fact]
        public void SharePointListConnectionsAnswerTheirSiteAndTheReadWriteOneMovesWithItsList()
        {
            // Both list connections point at sites/sales/; the read-write Tasks connection is
            // moved once with a listguid and once without.
            string output = RunFormHelper.Run(Form("http://127.0.0.1:1/", null),
                "GetConnectionUrl /dsname=Contacts\nGetConnectionUrl /dsname=Tasks\n" +
                "ChangeConnectionUrl /dsname=Tasks /url=http://127.0.0.1:1/sites/north/ /listguid={66666666-7777-8888-9999-000000000000}\nGetConnectionUrl /dsname=Tasks\n" +
                "ChangeConnectionUrl /dsname=Tasks /url=http://127.0.0.1:1/sites/west/\n");
            // GetConnectionUrl reports the site URL for both Contacts and Tasks.
            Assert.Equal(2, Count(output, "Result: http://127.0.0.1:1/sites/sales/\nSuccess: true"));
            // The successful ChangeConnectionUrl and the GetConnectionUrl after it both report the
            // new site.
            Assert.Equal(2, Count(output, "Result: http://127.0.0.1:1/sites/north/\nSuccess: true"));
            Assert.Contains("Error: You must provide the listguid parameter if changing the URL for a SharePoint List data connection.", output);
        }

        private static int Count(string text, string part)
        {
            // Counts non-overlapping occurrences: n matches split the text into n + 1 pieces, so
            // text without the part gives 0.
            return text.Split(new[] { part }, StringSplitOptions.None).Length - 1;
        }

        /// <summary>The sample form with a file query (owssvr.dll on the server), a web service query, an ADO query, two
        /// SharePoint list queries (a site on the server, loaded with the form), a file submit (into the folder, if one is
        /// given) and an e-mail submit connection.</summary>
        private static string Form(string serverUrl, string submitFolder)
        {
            // A fresh copy of the sample form each call, so manifest edits never leak between
            // tests.
            string folder = RunFormHelper.CopyOfSampleForm();
            // Input template for the web service query; the manifest's xsf:input names it as its
            // source.
            File.WriteAllText(Path.Combine(folder, "GetQuote.xml"), "<tns:GetQuote xmlns:tns=\"http://example.org/quotes\"><tns:symbol></tns:symbol></tns:GetQuote>");
            // Declares the dfs, d and tns prefixes beside my so command XPaths can use them, and
            // appends the five query data objects and a dataAdapters section with the two submit
            // connections after the existing data objects. Replace is used for {0} and {1} instead
            // of string.Format, so the braced list GUIDs stay as written. Both replacements depend
            // on the sample manifest containing " xmlns:my=" and "</xsf:dataObjects>".
            string manifest = File.ReadAllText(Path.Combine(folder, "manifest.xsf"))
                .Replace(" xmlns:my=", " xmlns:dfs=\"http://schemas.microsoft.com/office/infopath/2003/dataFormSolution\" xmlns:d=\"http://schemas.microsoft.com/office/infopath/2003/ado/dataFields\" xmlns:tns=\"http://example.org/quotes\" xmlns:my=")
                .Replace("</xsf:dataObjects>", (@"
    <xsf:dataObject name=""Items"" schema=""Items.xsd"" initOnLoad=""no""><xsf:query>
      <xsf:xmlFileAdapter fileUrl=""{0}_vti_bin/owssvr.dll?Cmd=Display&amp;List=%7B11111111-2222-3333-4444-555555555555%7D&amp;XMLDATA=TRUE"" name=""Items""></xsf:xmlFileAdapter>
    </xsf:query></xsf:dataObject>
    <xsf:dataObject name=""GetQuote"" schema=""GetQuote.xsd"" initOnLoad=""no""><xsf:query>
      <xsf:webServiceAdapter wsdlUrl=""{0}quotes.asmx?WSDL"" queryAllowed=""yes"" submitAllowed=""no"" name=""GetQuote"">
        <xsf:operation name=""GetQuote"" soapAction=""http://example.org/quotes/GetQuote"" serviceUrl=""{0}quotes.asmx"">
          <xsf:input source=""GetQuote.xml""><xsf:partFragment match=""/dfs:myFields/dfs:queryFields/tns:GetQuote/tns:symbol"" replaceWith=""/tns:GetQuote/tns:symbol""></xsf:partFragment></xsf:input>
        </xsf:operation>
      </xsf:webServiceAdapter>
    </xsf:query></xsf:dataObject>
    <xsf:dataObject name=""orders"" schema=""orders.xsd"" initOnLoad=""no""><xsf:query>
      <xsf:adoAdapter connectionString=""Provider=SQLOLEDB.1;Data Source=(local);Initial Catalog=shop"" commandText=""select item, amount from orders"" queryAllowed=""yes"" submitAllowed=""no"" name=""orders""></xsf:adoAdapter>
    </xsf:query></xsf:dataObject>
    <xsf:dataObject name=""Contacts"" schema=""Contacts.xsd"" initOnLoad=""yes""><xsf:query>
      <xsf:sharepointListAdapter siteUrl=""{0}sites/sales/"" sharepointGuid=""{11111111-2222-3333-4444-555555555555}"" infopathGroup=""Contacts"" queryAllowed=""yes"" submitAllowed=""no"" name=""Contacts""></xsf:sharepointListAdapter>
    </xsf:query></xsf:dataObject>
    <xsf:dataObject name=""Tasks"" schema=""Tasks.xsd"" initOnLoad=""yes""><xsf:query>
      <xsf2:sharepointListAdapterRW siteURL=""{0}sites/sales/"" sharePointListID=""{AAAAAAAA-2222-3333-4444-555555555555}"" queryAllowed=""yes"" submitAllowed=""no"" name=""Tasks""></xsf2:sharepointListAdapterRW>
    </xsf:query></xsf:dataObject>
  </xsf:dataObjects>
  <xsf:dataAdapters>
    <xsf:davAdapter name=""SubmitFile"" overwriteAllowed=""yes"">
      <xsf:folderURL value=""{1}""></xsf:folderURL>
      <xsf:fileName value=""concat(my:Customer, '.xml')"" valueType=""expression""></xsf:fileName>
    </xsf:davAdapter>
    <xsf:emailAdapter name=""Mail"" submitAllowed=""yes"">
      <xsf:to value=""concat(my:Customer, '@example.org')"" valueType=""expression""></xsf:to>
      <xsf:cc value="""" valueType=""literal""></xsf:cc>
      <xsf:bcc value="""" valueType=""literal""></xsf:bcc>
      <xsf:subject value=""Order"" valueType=""literal""></xsf:subject>
      <xsf:intro value=""Please see the order.""></xsf:intro>
      <xsf:attachmentFileName value=""Order.xml"" valueType=""literal""></xsf:attachmentFileName>
    </xsf:emailAdapter>
  </xsf:dataAdapters>").Replace("{0}", serverUrl).Replace("{1}", submitFolder == null ? "" : new Uri(submitFolder).ToString()));
            File.WriteAllText(Path.Combine(folder, "manifest.xsf"), manifest);
            return folder;
        }

        private static void Sql(string connectionString, string sql)
        {
            // Opens a connection for a single statement and disposes both the command and the
            // connection, so nothing stays connected to a database that is about to be dropped.
            using (NpgsqlConnection connection = new NpgsqlConnection(connectionString))
            using (NpgsqlCommand command = new NpgsqlCommand(sql, connection))
            {
                connection.Open();
                command.ExecuteNonQuery();
            }
        }

        /// <summary>An HTTP server on a free loopback port; it records each request ("METHOD /path SOAPAction body") and
        /// answers with the status and text the answer function gives.</summary>
        internal sealed class LoopbackServer : IDisposable
        {
            /// <summary>
            /// Listens on Url, the loopback address with the port found in the constructor.
            /// </summary>
            private readonly HttpListener listener = new HttpListener();
            /// <summary>
            /// Filled by the serving thread under a lock; each entry is "METHOD rawUrl SOAPAction
            /// body".
            /// </summary>
            internal readonly List<string> Requests = new List<string>();
            /// <summary>
            /// Maps the request and its body text to the status code and reply text.
            /// </summary>
            private readonly Func<HttpListenerRequest, string, Tuple<int, string>> answer;
            /// <summary>
            /// Ends with '/', so paths such as "quotes.asmx" are appended directly.
            /// </summary>
            internal string Url { get; private set; }

            internal LoopbackServer(Func<HttpListenerRequest, string, Tuple<int, string>> answer)
            {
                this.answer = answer;
                // Port 0 makes the system assign a free port; the probe only reads that number and
                // is stopped so HttpListener can take the port.
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
                probe.Stop();
                listener.Prefixes.Add(Url);
                listener.Start();
                // A background thread does not keep the process alive after the tests end.
                new Thread(Serve) { IsBackground = true }.Start();
            }

            private void Serve()
            {
                while (true)
                {
                    HttpListenerContext context;
                    // GetContext throws once Dispose closes the listener, which ends the loop and
                    // the thread.
                    try { context = listener.GetContext(); }
                    catch (Exception) { return; }
                    // The body is read in full first, so it can be both recorded and passed to the
                    // answer function.
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    lock (Requests) Requests.Add(context.Request.HttpMethod + " " + context.Request.RawUrl + " " + context.Request.Headers["SOAPAction"] + " " + body);
                    Tuple<int, string> reply = answer(context.Request, body);
                    byte[] bytes = Encoding.UTF8.GetBytes(reply.Item2);
                    context.Response.StatusCode = reply.Item1;
                    // Every reply is labelled as UTF-8 XML, matching the bytes encoded above,
                    // whatever the answer text contains.
                    context.Response.ContentType = "text/xml; charset=utf-8";
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    // Closing the response sends it to the client.
                    context.Response.Close();
                }
            }

            public void Dispose() { listener.Close(); }
        }
    }
}
