// Stand-in for InfoPath's data connections (Microsoft.Office.InfoPath), made from the adapters in the form
// template's manifest.xsf, each doing the host's part for real: xmlFileAdapter (a file or HTTP query), webServiceAdapter
// (a SOAP request to its service URL), adoAdapter (SQL on PostgreSQL at INFOPATH_ADO_CONNECTION_STRING), davAdapter
// (the form written to a file: folder, or to a SharePoint library in the SharePoint stand-in's store) and emailAdapter
// (an .eml file in INFOPATH_EMAIL_FOLDER); sharepointListAdapter and xsf2:sharepointListAdapterRW only hold their site
// URL and list id (the library queries no list connection). Not Microsoft's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using Microsoft.SharePoint;
using Npgsql;

namespace Microsoft.Office.InfoPath
{
    public abstract class DataConnection
    {
        internal const string DfsNamespace = "http://schemas.microsoft.com/office/infopath/2003/dataFormSolution";
        internal FormContext Context;
        internal XmlElement Adapter;
        internal XmlNamespaceManager Xsf;

        /// <summary>The data source the connection fills: its data object's, the main one for the main query, else null.</summary>
        internal DataSource Source;

        public string Name { get; internal set; }

        public virtual void Execute()
        {
            throw new NotSupportedException("The " + Adapter.LocalName + " connection " + Name + " can't be run by this host.");
        }

        internal static DataConnection Create(FormContext context, XmlElement adapter, XmlNamespaceManager xsf)
        {
            DataConnection connection;
            switch (adapter.LocalName)
            {
                case "xmlFileAdapter":
                    connection = new FileQueryConnection { FileLocation = adapter.GetAttribute("fileUrl") };
                    break;
                case "webServiceAdapter":
                    connection = new WebServiceConnection { ServiceUrl = WebServiceConnection.OperationUrl(adapter, xsf), Timeout = 30 };
                    break;
                case "adoAdapter":
                    connection = new AdoQueryConnection { Command = adapter.GetAttribute("commandText"), Timeout = 30 };
                    break;
                case "davAdapter":
                    connection = new FileSubmitConnection { FolderUrl = FormContext.Value(adapter, "xsf:folderURL/@value", xsf) };
                    break;
                case "emailAdapter":
                    connection = new EmailSubmitConnection(context, adapter, xsf);
                    break;
                case "sharepointListAdapter":
                    connection = new SharepointListQueryConnection { SiteUrl = new Uri(adapter.GetAttribute("siteUrl")) };
                    break;
                case "sharepointListAdapterRW":
                    connection = new SharePointListRWQueryConnection { SiteUrl = new Uri(adapter.GetAttribute("siteURL")), ListId = adapter.GetAttribute("sharePointListID") };
                    break;
                default:
                    return null;
            }
            XmlElement dataObject = adapter.ParentNode.ParentNode as XmlElement;
            string name = adapter.GetAttribute("name");
            if (name.Length == 0 && dataObject != null) name = dataObject.GetAttribute("name");
            connection.Name = name;
            connection.Context = context;
            connection.Adapter = adapter;
            connection.Xsf = xsf;
            if (adapter.ParentNode.LocalName == "query")
                connection.Source = dataObject.LocalName == "dataObject" ? context.DataSources[dataObject.GetAttribute("name")] : context.DataSources[""];
            if (connection is WebServiceConnection || connection is AdoQueryConnection)
                connection.InitQueryFields(connection is WebServiceConnection ? ((WebServiceConnection)connection).InputTemplate() : null);
            return connection;
        }

        /// <summary>Gives an empty data object of a web service or ADO connection InfoPath's shape:
        /// /dfs:myFields with dfs:queryFields (holding the given query element, if any) and dfs:dataFields.</summary>
        internal void InitQueryFields(XmlNode query)
        {
            if (Source == null || Source.Document.DocumentElement != null) return;
            XmlDocument document = new XmlDocument();
            XmlElement fields = (XmlElement)document.AppendChild(document.CreateElement("dfs", "myFields", DfsNamespace));
            XmlNode queryFields = fields.AppendChild(document.CreateElement("dfs", "queryFields", DfsNamespace));
            fields.AppendChild(document.CreateElement("dfs", "dataFields", DfsNamespace));
            if (query != null) queryFields.AppendChild(document.ImportNode(query, true));
            Source.Replace(document);
        }

        /// <summary>The dfs:dataFields node of the connection's data source, emptied, for the answer.</summary>
        internal XPathNavigator EmptyDataFields()
        {
            XPathNavigator dataFields = Source.CreateNavigator().SelectSingleNode("/dfs:myFields/dfs:dataFields", Dfs());
            while (dataFields.MoveToFirstChild()) { dataFields.DeleteSelf(); }
            return dataFields;
        }

        internal static XmlNamespaceManager Dfs()
        {
            XmlNamespaceManager namespaces = new XmlNamespaceManager(new NameTable());
            namespaces.AddNamespace("dfs", DfsNamespace);
            namespaces.AddNamespace("soap", WebServiceConnection.SoapNamespace);
            return namespaces;
        }
    }

    public class DataConnectionCollection : IEnumerable
    {
        private readonly Dictionary<string, DataConnection> connections = new Dictionary<string, DataConnection>();
        internal void Add(DataConnection connection) { connections[connection.Name] = connection; }

        public DataConnection this[string name]
        {
            get
            {
                DataConnection connection;
                return connections.TryGetValue(name ?? "", out connection) ? connection : null;
            }
        }

        public IEnumerator GetEnumerator() { return connections.Values.GetEnumerator(); }
    }

    /// <summary>Reads an XML file (in the template, at a file URL or at an HTTP URL) into its data source.</summary>
    public class FileQueryConnection : DataConnection
    {
        public string FileLocation { get; set; }

        public override void Execute()
        {
            Source.Replace(FormContext.Load(Context.ResolvePath(FileLocation)));
        }
    }

    /// <summary>Writes the form (or the given node) as an XML file into the folder at FolderUrl (a file: URL, or an http(s)
    /// SharePoint library URL: then into the SharePoint store), under the name the davAdapter's xsf:fileName gives.</summary>
    public class FileSubmitConnection : DataConnection
    {
        public string FolderUrl { get; set; }

        public override void Execute() { Execute(Context.DataSources[""].CreateNavigator()); }

        public void Execute(XPathNavigator input)
        {
            Uri folder = new Uri(FolderUrl);
            if (!folder.IsFile && folder.Scheme != Uri.UriSchemeHttp && folder.Scheme != Uri.UriSchemeHttps) throw new NotSupportedException("This host submits files only to file: folders and SharePoint libraries, not to " + FolderUrl);
            XmlElement fileName = (XmlElement)Adapter.SelectSingleNode("xsf:fileName", Xsf);
            string name = new XPathTypedValue(fileName, Context).Evaluate();
            if (!folder.IsFile)
            {
                SubmitToLibrary(FolderUrl.TrimEnd('/') + "/" + name, input);
                return;
            }
            string path = Path.Combine(folder.LocalPath, name);
            if (File.Exists(path) && Adapter.GetAttribute("overwriteAllowed") != "yes")
                throw new IOException("The file " + path + " already exists and the connection " + Name + " may not overwrite it.");
            using (XmlWriter writer = XmlWriter.Create(path, new XmlWriterSettings { Indent = true }))
            {
                input.WriteSubtree(writer);
            }
        }

        /// <summary>Saves the form as a file of a SharePoint library (an http(s) URL) into the SharePoint store (stubs/SharePoint).</summary>
        private void SubmitToLibrary(string url, XPathNavigator input)
        {
            using (SPSite site = new SPSite(url))
            using (SPWeb web = site.OpenWeb())
            {
                SPFile file = web.GetFile(url);
                if (file.Exists && Adapter.GetAttribute("overwriteAllowed") != "yes")
                    throw new IOException("The file " + url + " already exists and the connection " + Name + " may not overwrite it.");
                using (MemoryStream content = new MemoryStream())
                {
                    using (XmlWriter writer = XmlWriter.Create(content, new XmlWriterSettings { Indent = true }))
                    {
                        input.WriteSubtree(writer);
                    }
                    file.SaveBinary(content.ToArray());
                }
            }
        }
    }

    /// <summary>Posts a SOAP request (its input: the given node or its data source's query fields) to ServiceUrl with
    /// the SOAPAction of the manifest's operation, and puts the answer's body into the output (by default its data
    /// source's dfs:dataFields); a SOAP fault goes into the errors node (when given) and is thrown.</summary>
    public class WebServiceConnection : DataConnection
    {
        internal const string SoapNamespace = "http://schemas.xmlsoap.org/soap/envelope/";

        public Uri ServiceUrl { get; set; }
        public int Timeout { get; set; }

        public override void Execute() { Execute(null, null, null); }

        public void Execute(XPathNavigator input, XPathNavigator output, XPathNavigator errors)
        {
            XmlNamespaceManager dfs = Dfs();
            XPathNavigator body = input == null ? null : input.NodeType == XPathNodeType.Root ? input.SelectSingleNode("*") : input;
            if (body == null && Source != null) body = Source.CreateNavigator().SelectSingleNode("/dfs:myFields/dfs:queryFields/*", dfs);
            if (body == null) body = InputTemplate().CreateNavigator();

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ServiceUrl);
            request.Method = "POST";
            request.ContentType = "text/xml; charset=utf-8";
            request.Headers["SOAPAction"] = "\"" + FormContext.Value(Adapter, "xsf:operation/@soapAction", Xsf) + "\"";
            request.Timeout = Timeout * 1000;
            request.UseDefaultCredentials = true;
            byte[] envelope = new UTF8Encoding(false).GetBytes(
                "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"" + SoapNamespace + "\"><soap:Body>" + body.OuterXml + "</soap:Body></soap:Envelope>");
            request.ContentLength = envelope.Length;
            using (Stream stream = request.GetRequestStream()) stream.Write(envelope, 0, envelope.Length);

            XmlDocument answer = new XmlDocument();
            try
            {
                using (WebResponse response = request.GetResponse()) answer.Load(response.GetResponseStream());
            }
            catch (WebException e)
            {
                XmlNode fault = null;
                try { if (e.Response != null) { answer.Load(e.Response.GetResponseStream()); fault = answer.SelectSingleNode("//soap:Fault", dfs); } }
                catch (XmlException) { }
                if (fault == null) throw;
                if (errors != null) errors.AppendChild(fault.OuterXml);
                throw new WebException(fault.SelectSingleNode("faultstring").InnerText, null, e.Status, e.Response);
            }
            if (output == null && Source == null) return;
            if (output == null) output = EmptyDataFields();
            foreach (XmlNode node in answer.SelectSingleNode("/soap:Envelope/soap:Body", dfs).ChildNodes)
            {
                if (node.NodeType == XmlNodeType.Element) output.AppendChild(node.OuterXml);
            }
        }

        /// <summary>The operation's serviceUrl; a DBXL operation's (its SOAPAction in http://norrevik.com/) goes instead to the
        /// same path on the server of the INFOPATH_DBXL_URL setting, when that is set.</summary>
        internal static Uri OperationUrl(XmlElement adapter, XmlNamespaceManager xsf)
        {
            Uri url = new Uri(FormContext.Value(adapter, "xsf:operation/@serviceUrl", xsf));
            string dbxl = FormContext.Setting("INFOPATH_DBXL_URL", null);
            bool isDbxl = (FormContext.Value(adapter, "xsf:operation/@soapAction", xsf) ?? "").StartsWith("http://norrevik.com/", StringComparison.Ordinal);
            return dbxl != null && isDbxl ? new Uri(new Uri(dbxl), url.PathAndQuery) : url;
        }

        /// <summary>The operation's input message as the template holds it (xsf:input/@source), or null.</summary>
        internal XmlNode InputTemplate()
        {
            string source = FormContext.Value(Adapter, "xsf:operation/xsf:input/@source", Xsf);
            string path = source == null ? null : Path.Combine(Context.TemplateFolder, source);
            return path != null && File.Exists(path) ? FormContext.Load(path).DocumentElement : null;
        }
    }

    /// <summary>Runs Command on PostgreSQL at the INFOPATH_ADO_CONNECTION_STRING setting and fills its data source's
    /// dfs:dataFields with the rows: one element per row, named after the row's table, with a column per attribute.</summary>
    public class AdoQueryConnection : DataConnection
    {
        internal const string DataFieldsNamespace = "http://schemas.microsoft.com/office/infopath/2003/ado/dataFields";

        public string Command { get; set; }
        public int Timeout { get; set; }

        public override void Execute()
        {
            string connectionString = FormContext.Setting("INFOPATH_ADO_CONNECTION_STRING", null);
            if (connectionString == null) throw new InvalidOperationException("No database for the ADO connection " + Name + ": set INFOPATH_ADO_CONNECTION_STRING.");
            XmlDocument rows = new XmlDocument();
            XmlNode dataFields = rows.AppendChild(rows.CreateElement("dataFields"));
            using (NpgsqlConnection connection = new NpgsqlConnection(connectionString))
            using (NpgsqlCommand command = new NpgsqlCommand(Command, connection) { CommandTimeout = Timeout })
            {
                connection.Open();
                using (NpgsqlDataReader reader = command.ExecuteReader())
                {
                    do
                    {
                        if (reader.FieldCount == 0) continue;
                        string table = reader.GetColumnSchema()[0].BaseTableName;
                        while (reader.Read())
                        {
                            XmlElement row = (XmlElement)dataFields.AppendChild(rows.CreateElement("d", XmlConvert.EncodeLocalName(string.IsNullOrEmpty(table) ? Name : table), DataFieldsNamespace));
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                if (reader.IsDBNull(i)) continue;
                                object value = reader.GetValue(i);
                                row.SetAttribute(XmlConvert.EncodeLocalName(reader.GetName(i)), value is DateTime ? XmlConvert.ToString((DateTime)value, XmlDateTimeSerializationMode.Unspecified) : Convert.ToString(value, CultureInfo.InvariantCulture));
                            }
                        }
                    } while (reader.NextResult());
                }
            }
            XPathNavigator target = EmptyDataFields();
            foreach (XmlNode row in dataFields.ChildNodes) target.AppendChild(row.OuterXml);
        }
    }

    public class AdoSubmitConnection : DataConnection
    {
        public int Timeout { get; set; }
    }

    public class SharePointListRWQueryConnection : DataConnection
    {
        public Uri SiteUrl { get; set; }
        public string ListId { get; set; }
    }

    public class SharepointListQueryConnection : DataConnection
    {
        public Uri SiteUrl { get; set; }
    }

    /// <summary>Writes its message (To, CC, BCC, Subject, the Introduction and the form as an attachment) as an .eml
    /// file into the folder of the INFOPATH_EMAIL_FOLDER setting.</summary>
    public class EmailSubmitConnection : DataConnection
    {
        internal EmailSubmitConnection(FormContext context, XmlElement adapter, XmlNamespaceManager xsf)
        {
            To = new XPathTypedValue((XmlElement)adapter.SelectSingleNode("xsf:to", xsf), context);
            CC = new XPathTypedValue((XmlElement)adapter.SelectSingleNode("xsf:cc", xsf), context);
            Bcc = new XPathTypedValue((XmlElement)adapter.SelectSingleNode("xsf:bcc", xsf), context);
            Subject = new XPathTypedValue((XmlElement)adapter.SelectSingleNode("xsf:subject", xsf), context);
            Introduction = FormContext.Value(adapter, "xsf:intro/@value", xsf) ?? "";
        }

        public XPathTypedValue To { get; private set; }
        public XPathTypedValue CC { get; private set; }
        public XPathTypedValue Bcc { get; private set; }
        public XPathTypedValue Subject { get; private set; }
        public string Introduction { get; set; }

        public override void Execute()
        {
            string folder = FormContext.Setting("INFOPATH_EMAIL_FOLDER", Path.Combine(Path.GetTempPath(), "infopath-mail"));
            Directory.CreateDirectory(folder);
            string attachment = FormContext.Value(Adapter, "xsf:attachmentFileName/@value", Xsf);
            if (string.IsNullOrEmpty(attachment)) attachment = "Form.xml";
            string boundary = "=_" + Guid.NewGuid().ToString("N");
            StringBuilder message = new StringBuilder();
            message.Append("Date: ").Append(DateTime.Now.ToString("r", CultureInfo.InvariantCulture)).Append("\r\n");
            message.Append("To: ").Append(Addresses(To)).Append("\r\n");
            message.Append("Cc: ").Append(Addresses(CC)).Append("\r\n");
            message.Append("Bcc: ").Append(Addresses(Bcc)).Append("\r\n");
            message.Append("Subject: ").Append(Subject.Evaluate()).Append("\r\n");
            message.Append("MIME-Version: 1.0\r\nContent-Type: multipart/mixed; boundary=\"").Append(boundary).Append("\"\r\n\r\n");
            message.Append("--").Append(boundary).Append("\r\nContent-Type: text/plain; charset=utf-8\r\n\r\n").Append(Introduction).Append("\r\n");
            message.Append("--").Append(boundary).Append("\r\nContent-Type: text/xml; name=\"").Append(attachment).Append("\"\r\n");
            message.Append("Content-Disposition: attachment; filename=\"").Append(attachment).Append("\"\r\nContent-Transfer-Encoding: base64\r\n\r\n");
            message.Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(Context.DataSources[""].CreateNavigator().OuterXml), Base64FormattingOptions.InsertLineBreaks)).Append("\r\n");
            message.Append("--").Append(boundary).Append("--\r\n");
            File.WriteAllText(Path.Combine(folder, Guid.NewGuid().ToString("N") + ".eml"), message.ToString(), new UTF8Encoding(false));
        }

        private static string Addresses(XPathTypedValue value)
        {
            return string.Join(", ", value.Evaluate().Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(a => a.Trim()));
        }
    }

    /// <summary>A value of an adapter (xsf:to, xsf:fileName ...): a literal, or an XPath expression on the form's main
    /// data source (valueType="expression").</summary>
    public class XPathTypedValue
    {
        private readonly FormContext context;
        private string value;
        private bool expression;

        internal XPathTypedValue(XmlElement element, FormContext context)
        {
            this.context = context;
            value = element == null ? "" : element.GetAttribute("value");
            expression = element != null && element.GetAttribute("valueType") == "expression";
        }

        public void SetStringValue(string value) { this.value = value; expression = false; }

        internal string Evaluate()
        {
            if (!expression) return value;
            XPathNavigator form = context.DataSources[""].CreateNavigator().SelectSingleNode("/*");
            return (string)form.Evaluate("string(" + value + ")", context.NamespaceManager);
        }
    }
}
