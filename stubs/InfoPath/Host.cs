// Stand-in for the InfoPath host: opens a form template (a folder with manifest.xsf and the files it names, or an
// .xsn cabinet, unpacked with gcab), loads the main and secondary data sources, and starts the form's code. It checks
// the main data source against the template's schema after each change: what does not match becomes a form error.
// Not Microsoft's code. Settings (environment variables):
//   INFOPATH_ENVIRONMENT          browser (default), client or mobile
//   INFOPATH_USERNAME             the user name (default: the login name)
//   INFOPATH_SHAREPOINT_SITE_URL  the SharePoint site the form is published to (ServerInfo)
//   INFOPATH_ADO_CONNECTION_STRING  the PostgreSQL (Npgsql) connection string every ADO query connection runs its SQL at
//   INFOPATH_EMAIL_FOLDER         the folder e-mail submit connections write their messages (.eml) into
//                                 (default: $TMPDIR/infopath-mail)
using System;
using System.AddIn.Contract.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;
using System.Xml.Schema;
using System.Xml.XPath;

namespace Microsoft.Office.InfoPath
{
    public sealed class FormContext : IRemoteArgumentArrayContract
    {
        internal const string XsfNamespace = "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition";

        internal Application Application;
        internal EventManager EventManager;
        internal readonly DataSourceCollection DataSources = new DataSourceCollection();
        internal readonly DataConnectionCollection DataConnections = new DataConnectionCollection();
        internal readonly FormErrorCollection Errors = new FormErrorCollection();
        internal readonly ViewInfoCollection ViewInfos = new ViewInfoCollection();
        internal readonly XmlFormCollection XmlForms = new XmlFormCollection();
        internal readonly SaveObject SaveObject = new SaveObject();
        internal readonly Window Window = new Window();
        internal FormTemplate Template;
        internal XmlNamespaceManager NamespaceManager;
        internal HostEnvironment Environment;
        internal User User;
        internal ServerInfo ServerInfo;
        internal View CurrentView;
        internal string DocumentPath;
        internal bool ReadOnly;
        internal bool Dirty;
        private bool loaded;
        private bool validating;
        private XmlFormHostItem form;

        /// <summary>The input parameters handed to the Loading event.</summary>
        public IDictionary<string, string> InputParameters { get; private set; }

        /// <summary>The folder that holds the template's files.</summary>
        public string TemplateFolder { get; private set; }

        /// <summary>Opens a form template: a folder, its manifest.xsf, or an .xsn file. With a document path the
        /// form opens that saved form instead of a new one: read-only when its file is, and in the browser (or mobile)
        /// with its location as the XmlLocation input parameter, as Forms Services passes it.</summary>
        public static FormContext Open(string templatePath, string documentPath = null)
        {
            return new FormContext(templatePath, documentPath);
        }

        private FormContext(string templatePath, string documentPath)
        {
            TemplateFolder = FindTemplateFolder(templatePath);
            DocumentPath = documentPath == null ? null : Path.GetFullPath(documentPath);
            ReadOnly = DocumentPath != null && new FileInfo(DocumentPath).IsReadOnly;
            InputParameters = new Dictionary<string, string>();
            Environment = new HostEnvironment(Setting("INFOPATH_ENVIRONMENT", "browser").ToLowerInvariant());
            if (DocumentPath != null && (Environment.IsBrowser || Environment.IsMobile)) InputParameters["XmlLocation"] = new Uri(DocumentPath).AbsoluteUri;
            User = new User(Setting("INFOPATH_USERNAME", System.Environment.UserName));
            string siteUrl = Setting("INFOPATH_SHAREPOINT_SITE_URL", null);
            ServerInfo = new ServerInfo(siteUrl == null ? null : new Uri(siteUrl));
            Application = new Application(this);
            EventManager = new EventManager(this);

            XmlDocument manifest = Load(Path.Combine(TemplateFolder, "manifest.xsf"));
            string templateFile = templatePath.EndsWith(".xsn", StringComparison.OrdinalIgnoreCase) ? Path.GetFullPath(templatePath) : Path.Combine(TemplateFolder, "manifest.xsf");
            Template = new FormTemplate(TemplateFolder, manifest.CreateNavigator(), new Uri(templateFile).ToString());
            NamespaceManager = new XmlNamespaceManager(new NameTable());
            XmlNamespaceManager xsf = new XmlNamespaceManager(manifest.NameTable);
            xsf.AddNamespace("xsf", XsfNamespace);

            string mainFile = documentPath ?? Path.Combine(TemplateFolder, Value(manifest, "/xsf:xDocumentClass/xsf:fileNew/xsf:initialXmlDocument/@href", xsf) ?? "template.xml");
            XmlDocument main = Load(mainFile);
            AddNamespaces(manifest);
            AddNamespaces(main);
            DataSources.Add(new DataSource("", main));
            main.NodeChanged += MarkDirty;
            main.NodeInserted += MarkDirty;
            main.NodeRemoved += MarkDirty;
            foreach (XmlElement schema in manifest.SelectNodes("/xsf:xDocumentClass/xsf:documentSchemas/xsf:documentSchema", xsf))
            {
                string location = schema.GetAttribute("location");
                main.Schemas.Add(null, ResolvePath(location.Substring(location.LastIndexOf(' ') + 1)));
            }
            main.NodeChanged += Validate;
            main.NodeInserted += Validate;
            main.NodeRemoved += Validate;
            Validate(null, null);
            Window.Caption = documentPath != null ? Path.GetFileName(documentPath) : Value(manifest, "/xsf:xDocumentClass/xsf:fileNew/xsf:initialXmlDocument/@caption", xsf);

            foreach (XmlElement dataObject in manifest.SelectNodes("/xsf:xDocumentClass/xsf:dataObjects/xsf:dataObject", xsf))
            {
                DataSources.Add(new DataSource(dataObject.GetAttribute("name"), new XmlDocument()));
            }
            foreach (XmlElement adapter in manifest.SelectNodes("/xsf:xDocumentClass/xsf:query/* | //xsf:dataObject/xsf:query/* | /xsf:xDocumentClass/xsf:dataAdapters/*", xsf))
            {
                DataConnection connection = DataConnection.Create(this, adapter, xsf);
                if (connection != null) DataConnections.Add(connection);
            }
            foreach (XmlElement view in manifest.SelectNodes("/xsf:xDocumentClass/xsf:views/xsf:view", xsf))
            {
                string caption = view.GetAttribute("caption");
                ViewInfos.Views.Add(new ViewInfo(view.GetAttribute("name"), caption.Length > 0 ? caption : view.GetAttribute("name")));
            }
            string defaultView = Value(manifest, "/xsf:xDocumentClass/xsf:views/@default", xsf);
            ViewInfo first = ViewInfos.Views.FirstOrDefault(v => v.Name == defaultView) ?? ViewInfos.Views.FirstOrDefault();
            if (first != null) CurrentView = new View(first);
        }

        /// <summary>Starts the form's code (OnStartup, FinishInitialization), runs the queries of the data objects that
        /// load with the form but the list connections, which query nothing here (their Changed events fire), learns the
        /// prefixes their roots declare, raises Loading, opens the default view (the one Loading chose, if any) and raises
        /// ViewSwitched, as InfoPath does when a form opens.</summary>
        public void Start(XmlFormHostItem formCode)
        {
            form = formCode;
            form.Start();
            XmlNamespaceManager xsf = new XmlNamespaceManager(new NameTable());
            xsf.AddNamespace("xsf", XsfNamespace);
            foreach (XPathNavigator dataObject in Template.Manifest.Select("//xsf:dataObject[@initOnLoad = 'yes']/@name", xsf))
            {
                DataConnection connection = DataConnections[dataObject.Value];
                if (connection != null && !(connection is SharepointListQueryConnection || connection is SharePointListRWQueryConnection)) connection.Execute();
            }
            foreach (DataSource source in DataSources)
            {
                if (source.Name.Length > 0 && source.Document.DocumentElement != null) AddNamespaces(source.Document, false);
            }
            LoadingEventArgs loading = new LoadingEventArgs(InputParameters);
            EventManager.FormEvents.RaiseLoading(form, loading);
            if (loading.DefaultView != null) CurrentView = new View(loading.DefaultView);
            EventManager.FormEvents.RaiseViewSwitched(form);
            loaded = true;
        }

        /// <summary>Switches to another view by name and raises ViewSwitched.</summary>
        public void SwitchView(string name)
        {
            CurrentView = new View(ViewInfos.Views.First(v => v.Name == name));
            EventManager.FormEvents.RaiseViewSwitched(form);
        }

        private void MarkDirty(object sender, XmlNodeChangedEventArgs e)
        {
            if (loaded && !validating) Dirty = true;
        }

        /// <summary>Validates the main data source against the template's schema after each change, as InfoPath does:
        /// each node that does not match its schema becomes a form error (until the next change or DeleteAll).</summary>
        private void Validate(object sender, XmlNodeChangedEventArgs e)
        {
            XmlDocument main = DataSources[""].Document;
            if (validating || main.Schemas.Count == 0) return;
            validating = true;
            Errors.DeleteAll();
            try
            {
                main.Validate((validator, error) =>
                {
                    XmlNode site = ((XmlSchemaValidationException)error.Exception).SourceObject as XmlNode;
                    if (error.Severity == XmlSeverityType.Error) Errors.Add(site == null ? null : site.CreateNavigator(), error.Message);
                });
            }
            finally
            {
                validating = false;
            }
        }

        /// <summary>Adds the prefixes declared on the document's root; for a secondary data source (replace = false) only
        /// those of namespaces that have no prefix yet, as InfoPath knows prefixes for its secondary data sources too.</summary>
        private void AddNamespaces(XmlDocument document, bool replace = true)
        {
            foreach (XmlAttribute attribute in document.DocumentElement.Attributes)
            {
                if (attribute.Prefix == "xmlns" && (replace || NamespaceManager.LookupPrefix(attribute.Value) == null && NamespaceManager.LookupNamespace(attribute.LocalName) == null))
                    NamespaceManager.AddNamespace(attribute.LocalName, attribute.Value);
            }
        }

        internal string ResolvePath(string location)
        {
            if (location.StartsWith("x-soln:///")) location = location.Substring("x-soln:///".Length);
            Uri uri;
            if (Uri.TryCreate(location, UriKind.Absolute, out uri)) return uri.IsFile ? uri.LocalPath : uri.AbsoluteUri;
            return Path.Combine(TemplateFolder, location);
        }

        internal static XmlDocument Load(string path)
        {
            XmlDocument document = new XmlDocument();
            document.XmlResolver = null;
            if (path.StartsWith("http:", StringComparison.OrdinalIgnoreCase) || path.StartsWith("https:", StringComparison.OrdinalIgnoreCase))
            {
                WebRequest request = WebRequest.Create(path);
                request.UseDefaultCredentials = true;
                using (WebResponse response = request.GetResponse()) document.Load(response.GetResponseStream());
            }
            else document.Load(path);
            return document;
        }

        internal static string Value(XmlNode node, string xpath, XmlNamespaceManager namespaces)
        {
            XmlNode found = node.SelectSingleNode(xpath, namespaces);
            return found == null ? null : found.Value;
        }

        internal static string Setting(string name, string defaultValue)
        {
            string value = System.Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(value) ? defaultValue : value;
        }

        private static string FindTemplateFolder(string path)
        {
            path = Path.GetFullPath(path);
            if (Directory.Exists(path)) return path;
            if (!path.EndsWith(".xsn", StringComparison.OrdinalIgnoreCase)) return Path.GetDirectoryName(path);

            string folder = Path.Combine(Path.GetTempPath(), "infopath-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            ProcessStartInfo start = new ProcessStartInfo("gcab", string.Format("-x -C \"{0}\" \"{1}\"", folder, path)) { UseShellExecute = false };
            using (Process gcab = Process.Start(start))
            {
                gcab.WaitForExit();
                if (gcab.ExitCode != 0) throw new IOException("gcab could not unpack " + path);
            }
            return folder;
        }
    }
}
