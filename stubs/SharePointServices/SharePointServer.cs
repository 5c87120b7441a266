// Stand-in for the SharePoint web services that client forms (and, in the browser, GetTermSets, GetTermsByLabel and
// GetUserProfileByName) call through the form's connections: a loopback HTTP server answering, from the SharePoint
// stand-in's store (stubs/SharePoint, folder NORREVIK_SHAREPOINT_STORE) and for the web its URL names
// (http://127.0.0.1:<port>/sites/test -> <store>/127.0.0.1_<port>_sites_test), only what the rules library calls:
// _vti_bin/Lists.asmx GetListCollection, GetList, UpdateListItems (New, Update, Delete; folders) and AddAttachment;
// _vti_bin/owssvr.dll rows (List, Query, FilterField<n>/FilterValue<n>); _vti_bin/TaxonomyClientService.asmx GetTermSets
// and _layouts/GetTermsByLabel.aspx?label= (terms whose label starts with it) from the term store file <store>/termstore.xml
// (<Container><TermStore><T a9="term id"><LS><TL a32="label"/></LS><TMS><TM a24="term set id" a40="parent path"/></TMS></T>);
// _vti_bin/UserProfileService.asmx GetUserProfileByName (AccountName, PreferredName) from the web's users.xml (no name: the
// current user); WebDAV GET, PUT and DELETE of any other URL's file. A list or user that does not exist is a SOAP fault
// (HTTP 500), from Lists.asmx as SharePoint's SoapServerException with the message in detail/errorstring.
// Written from the callers, not from vendor code. Usage: mono SharePointServices.exe <store folder> [port]
// (prints its root URL; port 0 or none: a free one)
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Microsoft.SharePoint;

namespace SharePointServices
{
    public sealed class SharePointServer : IDisposable
    {
        private static readonly XNamespace Soap = "http://schemas.microsoft.com/sharepoint/soap/", Envelope = "http://schemas.xmlsoap.org/soap/envelope/";
        private readonly HttpListener listener = new HttpListener();
        private readonly string store;

        public string Url { get; private set; }

        /// <summary>Serves the store folder (and makes it this process's NORREVIK_SHAREPOINT_STORE).</summary>
        public SharePointServer(string store, int port = 0)
        {
            this.store = Path.GetFullPath(store);
            Environment.SetEnvironmentVariable("NORREVIK_SHAREPOINT_STORE", this.store);
            Url = Loopback.Start(listener, port);
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose() { listener.Close(); }

        public static int Main(string[] args)
        {
            return Loopback.Main(args, "SharePointServices", (folder, port) => new SharePointServer(folder, port).Url);
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                MemoryStream body = new MemoryStream();
                context.Request.InputStream.CopyTo(body);
                string url = context.Request.Url.GetLeftPart(UriPartial.Path);
                int status = 200;
                byte[] answer = new byte[0];
                try
                {
                    using (SPSite site = new SPSite(url))
                    using (SPWeb web = site.OpenWeb())
                    {
                        SPFile file = web.GetFile(url);
                        switch (context.Request.HttpMethod)
                        {
                            // Every POST, whatever its path, is read as a SOAP call and dispatched
                            // by the local name of the body's first element, so any operation
                            // answers at any URL. ASP.NET web services instead route by the
                            // SOAPAction header and answer only at their own .asmx endpoint.
                            case "POST": answer = Answer(Operation(web, url, XElement.Parse(Encoding.UTF8.GetString(body.ToArray())).Element(Envelope + "Body").Elements().First())); break;
                            case "PUT": file.SaveBinary(body.ToArray()); status = 201; break;
                            case "DELETE": if (file.Exists) file.Delete(); else status = 404; break;
                            default:
                                if (url.EndsWith("/owssvr.dll", StringComparison.OrdinalIgnoreCase)) answer = Encoding.UTF8.GetBytes(Owssvr(web, context.Request.QueryString).ToString());
                                else if (url.EndsWith("/_layouts/GetTermsByLabel.aspx", StringComparison.OrdinalIgnoreCase)) answer = Encoding.UTF8.GetBytes(Terms(context.Request.QueryString["label"] ?? "").ToString());
                                else if (file.Exists) answer = file.OpenBinary();
                                else status = 404;
                                break;
                        }
                    }
                }
                catch (Exception e)
                {
                    status = 500;
                    bool lists = url.EndsWith("/Lists.asmx", StringComparison.OrdinalIgnoreCase);
                    answer = Answer(new XElement(Envelope + "Fault", new XElement("faultcode", "soap:Server"),
                        new XElement("faultstring", lists ? "Exception of type 'Microsoft.SharePoint.SoapServer.SoapServerException' was thrown." : e.Message),
                        lists ? new XElement("detail", new XElement(Soap + "errorstring", e.Message)) : null));
                }
                try
                {
                    context.Response.StatusCode = status;
                    // Every answer is sent as text/xml, including a file's bytes from a GET, where
                    // SharePoint gives a file its own content type.
                    context.Response.ContentType = "text/xml; charset=utf-8";
                    context.Response.OutputStream.Write(answer, 0, answer.Length);
                    context.Response.Close();
                }
                catch (HttpListenerException) { }
            }
        }

        private static byte[] Answer(XElement body)
        {
            return Encoding.UTF8.GetBytes(new XElement(Envelope + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Envelope), new XElement(Envelope + "Body", body)).ToString(SaveOptions.DisableFormatting));
        }

        /// <summary>The &lt;{op}Response&gt;&lt;{op}Result&gt; of a SOAP operation, in its namespace.</summary>
        private XElement Operation(SPWeb web, string url, XElement request)
        {
            string name = request.Name.LocalName;
            object result;
            switch (name)
            {
                case "GetListCollection":
                    result = new XElement(Soap + "Lists", web.Lists.Cast<SPList>().Select(l => new XElement(Soap + "List", new XAttribute("Title", l.Title), new XAttribute("ID", Id(l)))));
                    break;
                case "GetList":
                    SPList list = List(web, Field(request, "listName"));
                    result = XElement.Parse("<List xmlns=\"" + Soap + "\" Title=\"" + SecurityElement.Escape(list.Title) + "\" ID=\"" + Id(list) + "\"><Fields>" +
                        string.Concat(list.Fields.Cast<SPField>().Select(f => f.SchemaXml)) + "</Fields></List>");
                    break;
                case "UpdateListItems":
                    SPList target = List(web, Field(request, "listName"));
                    result = new XElement(Soap + "Results", request.Descendants().Where(e => e.Name.LocalName == "Method").Select(m => Update(target, m)));
                    break;
                case "AddAttachment":
                    SPListItem item = List(web, Field(request, "listName")).GetItemById(int.Parse(Field(request, "listItemID")));
                    item.Attachments.AddNow(Field(request, "fileName"), Convert.FromBase64String(Field(request, "attachment")));
                    result = item.Attachments.UrlPrefix.Substring(url.IndexOf("/_vti_bin/", StringComparison.OrdinalIgnoreCase) + 1) + Field(request, "fileName");
                    break;
                case "GetTermSets":
                    string[] ids = XElement.Parse(Field(request, "termSetIds")).Elements().Select(e => e.Value).ToArray();
                    XDocument terms = XDocument.Load(Path.Combine(store, "termstore.xml"));
                    terms.Descendants("T").Where(t => !ids.Contains((string)t.Element("TMS").Element("TM").Attribute("a24"))).Remove();
                    result = terms.Descendants("T").Any() ? terms.ToString(SaveOptions.DisableFormatting) : "";
                    break;
                case "GetUserProfileByName":
                    string account = Field(request, "AccountName") ?? "";
                    SPUser user;
                    try { user = account.Length == 0 ? web.CurrentUser : web.EnsureUser(account); }
                    catch (ArgumentException) { throw new ArgumentException("A user with the account name " + account + " could not be found."); }
                    XNamespace profile = request.Name.Namespace;
                    // Only AccountName and PreferredName are returned, where SharePoint's
                    // GetUserProfileByName returns the user's whole set of profile properties.
                    result = new[] { Tuple.Create("AccountName", user.LoginName), Tuple.Create("PreferredName", user.Name) }.Select(p => new XElement(profile + "PropertyData",
                        new XElement(profile + "Name", p.Item1), new XElement(profile + "Values", new XElement(profile + "ValueData", new XElement(profile + "Value", p.Item2)))));
                    break;
                default:
                    throw new InvalidOperationException("Server did not recognize the value of HTTP Header SOAPAction: " + request.Name.NamespaceName + name + ".");
            }
            return new XElement(request.Name.Namespace + (name + "Response"), new XElement(request.Name.Namespace + (name + "Result"), result));
        }

        private static string Field(XElement request, string name)
        {
            return request.Elements().Where(e => e.Name.LocalName == name).Select(e => e.Value).FirstOrDefault();
        }

        private static string Id(SPList list)
        {
            return list.ID.ToString("B").ToUpperInvariant();
        }

        /// <summary>A list by GUID or title; ArgumentException when there is none.</summary>
        private static SPList List(SPWeb web, string nameOrGuid)
        {
            Guid id;
            return (Guid.TryParse(nameOrGuid, out id) ? web.Lists[id] : null) ?? web.Lists[nameOrGuid];
        }

        /// <summary>One Method of an UpdateListItems batch: New (an item, or a folder for FSObjType 1), Update or Delete.</summary>
        private static XElement Update(SPList list, XElement method)
        {
            Dictionary<string, string> fields = method.Elements().Where(f => f.Name.LocalName == "Field").GroupBy(f => (string)f.Attribute("Name")).ToDictionary(g => g.Key, g => g.First().Value);
            string command = (string)method.Attribute("Cmd");
            try
            {
                bool folder = fields.ContainsKey("FSObjType") && fields["FSObjType"] == "1" || fields.ContainsKey("ContentType");
                if (folder && list.Folders.Cast<SPListItem>().Any(f => f.Url == list.RootFolder.Url + "/" + fields["BaseName"]))
                    return Result(method, "0x8107090d", new XElement(Soap + "ErrorText", "A folder with this name already exists."));
                SPListItem item = command == "New" ? list.AddItem("", folder ? SPFileSystemObjectType.Folder : SPFileSystemObjectType.File) : list.GetItemById(int.Parse(fields["ID"]));
                if (command == "Delete")
                {
                    item.Delete();
                    return Result(method, "0x00000000", null);
                }
                if (folder) item["Name"] = fields["BaseName"];
                foreach (KeyValuePair<string, string> field in fields.Where(f => f.Key != "ID"))
                {
                    if (!folder) list.Fields.GetFieldByInternalName(field.Key);
                    item[field.Key] = field.Value.Length == 0 ? null : field.Value;
                }
                item.Update();
                return Result(method, "0x00000000", new XElement(XNamespace.Get("#RowsetSchema") + "row", new XAttribute("ows_ID", item.ID), new XAttribute("ows_Modified", Owssvr(item["Modified"]))));
            }
            catch (ArgumentException e)
            {
                return Result(method, "0x81020014", new XElement(Soap + "ErrorText", e.Message));
            }
        }

        private static XElement Result(XElement method, string code, XElement more)
        {
            return new XElement(Soap + "Result", new XAttribute("ID", method.Attribute("ID").Value + "," + method.Attribute("Cmd").Value), new XElement(Soap + "ErrorCode", code), more);
        }

        /// <summary>owssvr.dll?Cmd=Display&amp;List={guid}&amp;XMLDATA=TRUE&amp;Query=columns: the schema and the rows the filters select.</summary>
        private static XElement Owssvr(SPWeb web, NameValueCollection query)
        {
            XNamespace sc = "uuid:BDC6E3F0-6DA3-11d1-A2A3-00AA00C14882", dt = "uuid:C2F41010-65B3-11d1-A29F-00AA00C14882", rs = "urn:schemas-microsoft-com:rowset", z = "#RowsetSchema";
            // The Cmd and XMLDATA parameters are never read, so every GET of owssvr.dll gets the
            // XML rowset, while SharePoint's owssvr.dll returns XML only when XMLDATA=TRUE is
            // given.
            SPList list = List(web, query["List"]);
            string[] columns = (query["Query"] ?? "*") == "*" ? list.Fields.Cast<SPField>().Select(f => f.StaticName).ToArray() : query["Query"].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string where = string.Concat(Enumerable.Range(1, 9).Where(i => query["FilterField" + i] != null)
                .Select(i => "<Eq><FieldRef Name='" + SecurityElement.Escape(query["FilterField" + i]) + "'/><Value>" + SecurityElement.Escape(query["FilterValue" + i]) + "</Value></Eq>"));
            return new XElement("xml", new XAttribute(XNamespace.Xmlns + "s", sc), new XAttribute(XNamespace.Xmlns + "dt", dt), new XAttribute(XNamespace.Xmlns + "rs", rs), new XAttribute(XNamespace.Xmlns + "z", z),
                new XElement(sc + "Schema", new XElement(sc + "ElementType", new XAttribute("name", "row"), columns.Select(c => new XElement(sc + "AttributeType", new XAttribute("name", "ows_" + c),
                    new XElement(sc + "datatype", list.Fields.GetFieldByInternalName(c).Type == SPFieldType.Lookup ? new XAttribute(dt + "lookup", "true") : null))))),
                new XElement(rs + "data", list.GetItems(new SPQuery { Query = where.Length == 0 ? "" : "<Where><And>" + where + "</And></Where>" }).Cast<SPListItem>()
                    .Select(item => new XElement(z + "row", columns.Where(c => item[c] != null).Select(c => new XAttribute("ows_" + c, Owssvr(item[c])))))));
        }

        private static string Owssvr(object value)
        {
            if (value is DateTime) return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            if (value is bool) return (bool)value ? "1" : "0";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>GetTermsByLabel.aspx: the terms of the term store whose label starts with the label.</summary>
        private XElement Terms(string label)
        {
            XNamespace q = "http://norrevik.com/schemas/qrules/taxonomy/";
            return new XElement(q + "NorrevikRulesGetTerms", new XAttribute(XNamespace.Xmlns + "q", q), XDocument.Load(Path.Combine(store, "termstore.xml")).Descendants("T")
                .Where(t => ((string)t.Element("LS").Element("TL").Attribute("a32")).StartsWith(label, StringComparison.OrdinalIgnoreCase))
                .Select(t => new XElement(q + "GroupTerm", new XElement("mname", label), new XElement("tname", (string)t.Element("LS").Element("TL").Attribute("a32")),
                    new XElement("tpath", (string)t.Element("TMS").Element("TM").Attribute("a40")), new XElement("termsetid", (string)t.Element("TMS").Element("TM").Attribute("a24")), new XElement("termid", (string)t.Attribute("a9")))));
        }
    }
}
