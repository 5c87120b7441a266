// Stand-in for the DBXL document web service, the SOAP services the rules library's DBXL commands call through the
// form's web service connections: a loopback HTTP server answering SubmitDocument, SubmitDocumentWithKey,
// SubmitDocumentAsUser, GetDocument, GetDocumentVersion, GetUserInfo and GetColumnsForRows (SOAP 1.1), in the namespace
// of the request (http://norrevik.com/webservices/, http://norrevik.com/querydbxldocumentwithuserkey or
// http://norrevik.com/databaseservice). Written from those callers, not from vendor code. It keeps its data as plain
// files in a folder:
//   documents/<docId>/<version>.xml  each version of a document as submitted, its NorrevikDBXL processing instruction
//                                    set to docid="<docId>" version="<version>";
//   documents/<docId>/info.xml       its <document/>: id, docType, key, version, name, author, description, user;
//   users/<name>.txt                 a user's directory properties (GetUserInfo), one "Key=Value" a line; a user
//                                    named in SubmitDocumentAsUser must have this file;
//   tables/<database>/<table>.xml    <Rows><row><Column>value</Column>...</row>...</Rows> (GetColumnsForRows).
// A submit saves a new version of the document stored under its key (SubmitDocumentWithKey, per document type) or under
// the docid of its NorrevikDBXL processing instruction, else a new document; when that instruction also names a
// version, it must be the stored one. refId is the version saved.
// Usage: mono Dbxl.exe <folder> [port]   (prints its URL; port 0 or none: a free one)
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

namespace Dbxl
{
    public sealed class DbxlServer : IDisposable
    {
        private const string SoapNamespace = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly string[] Namespaces = { "http://norrevik.com/webservices/", "http://norrevik.com/querydbxldocumentwithuserkey", "http://norrevik.com/databaseservice" };
        private readonly HttpListener listener = new HttpListener();
        private readonly string folder;

        public string Url { get; private set; }

        public DbxlServer(string folder, int port = 0)
        {
            this.folder = Path.GetFullPath(folder);
            Directory.CreateDirectory(Path.Combine(this.folder, "documents"));
            Url = Loopback.Start(listener, port);
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose() { listener.Close(); }

        public static int Main(string[] args)
        {
            return Loopback.Main(args, "Dbxl", (folder, port) => new DbxlServer(folder, port).Url);
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                string body;
                try
                {
                    XmlDocument request = new XmlDocument();
                    request.Load(context.Request.InputStream);
                    XmlNamespaceManager soap = new XmlNamespaceManager(request.NameTable);
                    soap.AddNamespace("soap", SoapNamespace);
                    body = Answer((XmlElement)request.SelectSingleNode("/soap:Envelope/soap:Body/*", soap));
                }
                catch (Exception e)
                {
                    context.Response.StatusCode = 500;
                    body = "<soap:Fault><faultcode>soap:Client</faultcode><faultstring>" + SecurityElement.Escape(e.Message) + "</faultstring></soap:Fault>";
                }
                byte[] bytes = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"" + SoapNamespace + "\"><soap:Body>" + body + "</soap:Body></soap:Envelope>");
                try
                {
                    context.Response.ContentType = "text/xml; charset=utf-8";
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
                catch (HttpListenerException) { }
            }
        }

        private string Answer(XmlElement operation)
        {
            if (operation == null || !Namespaces.Contains(operation.NamespaceURI))
                throw new InvalidOperationException("Server did not recognize the request " + (operation == null ? "" : "{" + operation.NamespaceURI + "}" + operation.LocalName) + ".");
            switch (operation.LocalName)
            {
                case "SubmitDocument":
                case "SubmitDocumentWithKey":
                case "SubmitDocumentAsUser":
                    return Submit(operation);
                case "GetDocument":
                case "GetDocumentVersion":
                    return GetDocument(operation);
                case "GetUserInfo":
                    string user = UserFile(Field(operation, "username"));
                    return Response(operation, user == null || !File.Exists(user) ? "" : string.Concat(File.ReadAllLines(user).Where(line => line.Contains("="))
                        .Select(line => line.Split(new[] { '=' }, 2)).Select(p => Element("ADProp", Element("Key", Text(p[0].Trim())) + Element("Value", Text(p[1].Trim()))))), "");
                case "GetColumnsForRows":
                    return GetColumnsForRows(operation);
                default:
                    throw new InvalidOperationException("Server did not recognize the operation " + operation.LocalName + ".");
            }
        }

        private string Submit(XmlElement operation)
        {
            bool withKey = operation.LocalName == "SubmitDocumentWithKey";
            string docType = Field(operation, withKey ? "documentType" : "docTypeName") ?? "";
            string key = withKey ? Field(operation, "dockey") ?? Field(operation, "key") ?? "" : "";
            string user = operation.LocalName == "SubmitDocumentAsUser" ? Field(operation, "submitAsUser") : null;
            XmlDocument xml = new XmlDocument { PreserveWhitespace = true };
            xml.LoadXml(Field(operation, "xml") ?? "");
            XmlProcessingInstruction pi = (XmlProcessingInstruction)xml.SelectSingleNode("/processing-instruction('NorrevikDBXL')");
            string docId = PiValue(pi, "docid"), version = PiValue(pi, "version");

            int id = 0;
            XmlElement info = null;
            if (withKey)
                info = Directory.GetDirectories(Path.Combine(folder, "documents")).Select(d => Info(Path.GetFileName(d)))
                    .FirstOrDefault(i => i != null && key.Length > 0 && i.GetAttribute("key") == key && i.GetAttribute("docType") == docType);
            else if (int.TryParse(docId, out id) && id > 0)
                info = Info(docId);
            string error = null;
            if (id > 0 && info == null)
                error = Error("DocumentNotFound", "Document " + docId + " does not exist.");
            else if (user != null && !File.Exists(UserFile(user) ?? ""))
                error = Error("UnknownUser", "The user '" + user + "' does not exist.");
            else if (info != null && version != null && version != info.GetAttribute("version"))
                error = Error("VersionConflict", "Document " + info.GetAttribute("id") + " is at version " + info.GetAttribute("version") + ", not " + version + ".");
            if (error != null) return Response(operation, Element("Success", "false") + error, Element("docId", "-1") + Element("refId", ""));

            if (info == null)
            {
                id = Directory.GetDirectories(Path.Combine(folder, "documents")).Select(d => int.Parse(Path.GetFileName(d))).DefaultIfEmpty(0).Max() + 1;
                info = new XmlDocument().CreateElement("document");
                info.SetAttribute("id", id.ToString());
                info.SetAttribute("docType", docType);
                info.SetAttribute("key", key);
                info.SetAttribute("version", "0");
                Directory.CreateDirectory(Path.Combine(folder, "documents", id.ToString()));
            }
            else if (docType.Length > 0) info.SetAttribute("docType", docType);
            id = int.Parse(info.GetAttribute("id"));
            version = (int.Parse(info.GetAttribute("version")) + 1).ToString();
            info.SetAttribute("version", version);
            info.SetAttribute("name", Field(operation, "name") ?? "");
            info.SetAttribute("author", Field(operation, "author") ?? "");
            info.SetAttribute("description", Field(operation, "description") ?? "");
            info.SetAttribute("user", user ?? "");
            if (pi != null) pi.ParentNode.RemoveChild(pi);
            xml.InsertBefore(xml.CreateProcessingInstruction("NorrevikDBXL", "docid=\"" + id + "\" version=\"" + version + "\""), xml.DocumentElement);
            xml.Save(Path.Combine(folder, "documents", id.ToString(), version + ".xml"));
            File.WriteAllText(Path.Combine(folder, "documents", id.ToString(), "info.xml"), info.OuterXml);
            return Response(operation, Element("Success", "true"), Element("docId", id.ToString()) + Element("refId", version));
        }

        private string GetDocument(XmlElement operation)
        {
            string docId = Field(operation, "docId") ?? "";
            XmlElement info = Regex.IsMatch(docId, "^[0-9]+$") ? Info(docId) : null;
            string version = operation.LocalName == "GetDocumentVersion" ? Field(operation, "version") ?? "" : info == null ? "" : info.GetAttribute("version");
            string path = info != null && Regex.IsMatch(version, "^[0-9]+$") ? Path.Combine(folder, "documents", docId, version + ".xml") : "";
            if (!File.Exists(path))
                return Response(operation, Element("Success", "false") + Error("DocumentNotFound", info == null ? "Document " + docId + " does not exist." : "Document " + docId + " has no version " + version + "."), "");
            XmlDocument document = new XmlDocument { PreserveWhitespace = true };
            document.Load(path);
            return Response(operation, Element("Success", "true"), Element("docInfo", Element("Name", Text(info.GetAttribute("name"))) +
                Element("Author", Text(info.GetAttribute("author"))) + Element("Description", Text(info.GetAttribute("description"))) + Element("Content", document.DocumentElement.OuterXml)));
        }

        private string GetColumnsForRows(XmlElement operation)
        {
            string database = Field(operation, "database") ?? "", table = Field(operation, "table") ?? "";
            string path = Path.Combine(folder, "tables", Path.GetFileName(database), Path.GetFileName(table) + ".xml");
            if (!File.Exists(path)) throw new InvalidOperationException("There is no table " + table + " in database " + database + ".");
            XmlDocument rows = new XmlDocument();
            rows.Load(path);
            string[] columns = Strings(operation, "columns"), filters = Strings(operation, "filterColumns"), criteria = Strings(operation, "filterCriteria");
            StringBuilder answer = new StringBuilder("<Rows>");
            foreach (XmlElement row in rows.SelectNodes("/Rows/row"))
            {
                if (Enumerable.Range(0, filters.Length).Any(i => row[filters[i]] == null || row[filters[i]].InnerText != (i < criteria.Length ? criteria[i] : ""))) continue;
                answer.Append("<row>");
                foreach (XmlElement cell in row.ChildNodes.OfType<XmlElement>().Where(c => columns.Length == 0 || columns.Contains(c.LocalName))) answer.Append(cell.OuterXml);
                answer.Append("</row>");
            }
            return Response(operation, answer.Append("</Rows>").ToString(), "");
        }

        /// <summary>The info.xml element of the stored document, or null.</summary>
        private XmlElement Info(string docId)
        {
            string path = Path.Combine(folder, "documents", docId, "info.xml");
            if (!File.Exists(path)) return null;
            XmlDocument info = new XmlDocument();
            info.Load(path);
            return info.DocumentElement;
        }

        private string UserFile(string name)
        {
            return string.IsNullOrEmpty(name) || Path.GetFileName(name) != name ? null : Path.Combine(folder, "users", name + ".txt");
        }

        private static string Field(XmlElement operation, string name)
        {
            XmlNode field = operation.SelectSingleNode("*[local-name() = '" + name + "']");
            return field == null ? null : field.InnerText;
        }

        private static string[] Strings(XmlElement operation, string name)
        {
            return operation.SelectNodes("*[local-name() = '" + name + "']/*").Cast<XmlNode>().Select(n => n.InnerText).ToArray();
        }

        private static string PiValue(XmlProcessingInstruction pi, string name)
        {
            Match match = pi == null ? Match.Empty : Regex.Match(pi.Value, @"\b" + name + @"\s*=\s*(?:""([^""]*)""|'([^']*)')");
            return match.Success ? match.Groups[1].Value + match.Groups[2].Value : null;
        }

        private static string Error(string code, string description)
        {
            return Element("Errors", Element("ErrorInfo", Element("Code", code) + Element("Description", Text(description))));
        }

        /// <summary>The operation's answer: &lt;{op}Response&gt;&lt;{op}Result&gt;result&lt;/…&gt;out parameters&lt;/…&gt;, in its namespace.</summary>
        private static string Response(XmlElement operation, string result, string outParameters)
        {
            string name = operation.LocalName;
            return "<dbxl:" + name + "Response xmlns:dbxl=\"" + operation.NamespaceURI + "\">" + Element(name + "Result", result) + outParameters + "</dbxl:" + name + "Response>";
        }

        private static string Element(string name, string content)
        {
            return "<dbxl:" + name + ">" + content + "</dbxl:" + name + ">";
        }

        private static string Text(string value)
        {
            return SecurityElement.Escape(value);
        }
    }
}
