// Stand-in for the InfoPath form object model (Microsoft.Office.InfoPath): only the types and members the
// rules library calls, working on the form template that FormContext opened. Not Microsoft's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Xml;
using System.Xml.XPath;
using System.AddIn.Contract.Collections;

namespace Microsoft.Office.InfoPath
{
    public delegate void LoadingEventHandler(object sender, LoadingEventArgs e);
    public delegate void ViewSwitchedEventHandler(object sender, ViewSwitchedEventArgs e);
    public delegate void XmlChangedEventHandler(object sender, XmlEventArgs e);

    [Flags]
    public enum XmlFormOpenMode
    {
        Default = 0, FailOnVersionMismatch = 1, FailOnVersionOlder = 2, UseExistingVersion = 4, ReadOnly = 8,
        TransformEvenIfSigned = 16, PromptIfSigned = 32, IgnoreDataConnectionsFailure = 64
    }

    public class XPathException : Exception
    {
        public XPathException(string message) : base(message) { }
    }

    /// <summary>The form's code base class: every member reads the <see cref="FormContext"/> the host started it with.</summary>
    public abstract class XmlFormHostItem
    {
        private readonly FormContext context;
        private readonly Hashtable formState = new Hashtable();

        protected XmlFormHostItem(IRemoteArgumentArrayContract initArgs)
        {
            context = (FormContext)initArgs;
        }

        protected virtual string PrimaryCookie { get { return "XmlForm"; } }
        protected virtual void OnStartup() { }
        protected virtual void FinishInitialization() { }
        protected virtual void OnShutdown() { }

        protected object GetHostObject(string primaryType, string primaryCookie)
        {
            if (primaryCookie == "Application") return context.Application;
            if (primaryCookie == "EventManager") return context.EventManager;
            return null;
        }

        internal void Start()
        {
            OnStartup();
            FinishInitialization();
        }

        public DataConnectionCollection DataConnections { get { return context.DataConnections; } }
        public DataSourceCollection DataSources { get { return context.DataSources; } }
        public DataSource MainDataSource { get { return context.DataSources[""]; } }
        public FormErrorCollection Errors { get { return context.Errors; } }
        public FormTemplate Template { get { return context.Template; } }
        public IDictionary FormState { get { return formState; } }
        public ServerInfo ServerInfo { get { return context.ServerInfo; } }
        public SaveObject SaveObject { get { return context.SaveObject; } }
        public View CurrentView { get { return context.CurrentView; } }
        public ViewInfoCollection ViewInfos { get { return context.ViewInfos; } }
        public XmlNamespaceManager NamespaceManager { get { return context.NamespaceManager; } }
        public XPathNavigator CreateNavigator() { return MainDataSource.CreateNavigator(); }
        public bool Dirty { get { return context.Dirty; } set { context.Dirty = value; } }
        public bool New { get { return context.DocumentPath == null; } }
        public bool ReadOnly { get { return context.ReadOnly; } }
        public string Uri { get { return context.DocumentPath; } }
    }

    public class Application
    {
        private readonly FormContext context;
        internal Application(FormContext context) { this.context = context; }

        /// <summary>Browser, mobile or client: the INFOPATH_ENVIRONMENT setting.</summary>
        public HostEnvironment Environment { get { return context.Environment; } }
        public User User { get { return context.User; } }
        public Window ActiveWindow { get { return context.Window; } }
        public XmlFormCollection XmlForms { get { return context.XmlForms; } }

        /// <summary>True when a TCP connection to the URL's host and port can be opened.</summary>
        public bool IsDestinationReachable(string url)
        {
            try
            {
                Uri uri = new Uri(url);
                using (TcpClient client = new TcpClient())
                {
                    return client.ConnectAsync(uri.Host, uri.Port).Wait(3000) && client.Connected;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>InfoPath's Environment class, renamed so that it does not hide System.Environment in the form code.</summary>
    public class HostEnvironment
    {
        private readonly string mode;
        internal HostEnvironment(string mode) { this.mode = mode; }
        public bool IsBrowser { get { return mode == "browser"; } }
        public bool IsMobile { get { return mode == "mobile"; } }
    }

    public class User
    {
        internal User(string userName) { UserName = userName; }
        public string UserName { get; private set; }
    }

    /// <summary>The form's window: its caption is the opened form's file name, or for a new form the template's
    /// caption (manifest initialXmlDocument/@caption).</summary>
    public class Window
    {
        public string Caption { get; set; }
    }

    public class EventManager
    {
        internal EventManager(FormContext context)
        {
            FormEvents = new FormEvents();
            XmlEvents = new XmlEvents(context);
        }

        public FormEvents FormEvents { get; private set; }
        public XmlEvents XmlEvents { get; private set; }
    }

    public class FormEvents
    {
        public event LoadingEventHandler Loading;
        public event ViewSwitchedEventHandler ViewSwitched;

        internal void RaiseLoading(object sender, LoadingEventArgs e) { if (Loading != null) Loading(sender, e); }
        internal void RaiseViewSwitched(object sender) { if (ViewSwitched != null) ViewSwitched(sender, new ViewSwitchedEventArgs()); }
    }

    public class XmlEvents
    {
        private readonly FormContext context;
        internal XmlEvents(FormContext context) { this.context = context; }

        public XmlEvent this[string xpath, string dataSourceName]
        {
            get { return new XmlEvent(context.DataSources[dataSourceName ?? ""], xpath, context.NamespaceManager); }
        }
    }

    /// <summary>Raises Changed after each change to the data source that leaves the selected node with another value.</summary>
    public class XmlEvent
    {
        private readonly DataSource source;
        private readonly string xpath;
        private readonly XmlNamespaceManager namespaces;
        private string lastValue;
        private XmlChangedEventHandler changed;

        internal XmlEvent(DataSource source, string xpath, XmlNamespaceManager namespaces)
        {
            this.source = source;
            this.xpath = xpath;
            this.namespaces = namespaces;
        }

        public event XmlChangedEventHandler Changed
        {
            add
            {
                if (changed == null)
                {
                    lastValue = CurrentValue();
                    source.Document.NodeChanged += OnChange;
                    source.Document.NodeInserted += OnChange;
                    source.Document.NodeRemoved += OnChange;
                }
                changed += value;
            }
            remove { changed -= value; }
        }

        private string CurrentValue()
        {
            XPathNavigator node = source.CreateNavigator().SelectSingleNode(xpath, namespaces);
            return node == null ? null : node.Value;
        }

        private void OnChange(object sender, XmlNodeChangedEventArgs e)
        {
            string value = CurrentValue();
            if (value == lastValue) return;
            lastValue = value;
            changed(this, new XmlEventArgs(value));
        }
    }

    /// <summary>
    /// InfoPath's XmlEventArgs also carries OldValue, Site and Operation, among others; the args in
    /// this stub carry only the new value of the node the event was bound to.
    /// </summary>
    public class XmlEventArgs : EventArgs
    {
        internal XmlEventArgs(string newValue) { NewValue = newValue; }
        public string NewValue { get; private set; }
    }

    public class LoadingEventArgs : EventArgs
    {
        internal LoadingEventArgs(IDictionary<string, string> inputParameters) { InputParameters = inputParameters; }
        public IDictionary<string, string> InputParameters { get; private set; }
        internal ViewInfo DefaultView { get; private set; }
        public void SetDefaultView(ViewInfo viewInfo) { DefaultView = viewInfo; }
    }

    public class ViewSwitchedEventArgs : EventArgs
    {
    }

    public class DataSource
    {
        internal DataSource(string name, XmlDocument document) { Name = name; Document = document; }
        public string Name { get; private set; }
        internal XmlDocument Document { get; private set; }
        public XPathNavigator CreateNavigator() { return Document.CreateNavigator(); }

        /// <summary>Puts the given document's content in place of this data source's, keeping its event handlers.</summary>
        internal void Replace(XmlDocument content)
        {
            Document.RemoveAll();
            Document.AppendChild(Document.ImportNode(content.DocumentElement, true));
        }
    }

    public class DataSourceCollection : IEnumerable
    {
        private readonly Dictionary<string, DataSource> sources = new Dictionary<string, DataSource>();
        internal void Add(DataSource source) { sources[source.Name] = source; }

        public DataSource this[string name]
        {
            get
            {
                DataSource source;
                return sources.TryGetValue(name ?? "", out source) ? source : null;
            }
        }

        public IEnumerator GetEnumerator() { return sources.Values.GetEnumerator(); }
    }

    /// <summary>The opened template: Uri is the .xsn's, or the manifest.xsf's of a template folder; its files are read
    /// from the folder it was unpacked into.</summary>
    public class FormTemplate
    {
        private readonly string folder;
        internal FormTemplate(string folder, XPathNavigator manifest, string uri)
        {
            this.folder = folder;
            Manifest = manifest;
            Uri = uri;
        }

        public XPathNavigator Manifest { get; private set; }
        public string Uri { get; private set; }
        public Stream OpenFileFromPackage(string fileName) { return File.OpenRead(Path.Combine(folder, fileName)); }
    }

    public class ViewInfo
    {
        internal ViewInfo(string name, string caption) { Name = name; Caption = caption; }
        public string Name { get; private set; }
        public string Caption { get; private set; }
    }

    public class ViewInfoCollection : IEnumerable
    {
        internal readonly List<ViewInfo> Views = new List<ViewInfo>();
        public IEnumerator GetEnumerator() { return Views.GetEnumerator(); }
    }

    public class View
    {
        internal View(ViewInfo viewInfo) { ViewInfo = viewInfo; }
        public ViewInfo ViewInfo { get; private set; }

        // The stand-in renders no view, so there is nothing to hold back or refresh.
        public void DisableAutoUpdate() { }
        public void EnableAutoUpdate() { }
        public void ForceUpdate() { }
    }

    public class FormError
    {
        internal FormError(XPathNavigator site, string message) { Site = site; Message = message; }
        public XPathNavigator Site { get; private set; }
        public string Message { get; private set; }
    }

    public class FormErrorCollection : IEnumerable
    {
        private readonly List<FormError> errors = new List<FormError>();
        public int Count { get { return errors.Count; } }
        internal void Add(XPathNavigator site, string message) { errors.Add(new FormError(site, message)); }
        public void DeleteAll() { errors.Clear(); }
        public IEnumerator GetEnumerator() { return errors.GetEnumerator(); }
    }

    /// <summary>The SharePoint addresses of the form, from the INFOPATH_SHAREPOINT_SITE_URL setting.</summary>
    public class ServerInfo
    {
        internal ServerInfo(Uri siteUrl) { SharePointSiteUrl = siteUrl; }
        public Uri SharePointSiteUrl { get; private set; }
        /// <summary>
        /// This stub returns the site URL itself, and SharePointListUrl does the same; SharePoint
        /// returns the root site of the site collection here and the form's list for
        /// SharePointListUrl, and both differ from the site URL when the form lives in a subsite.
        /// </summary>
        public Uri SharePointSiteCollectionUrl { get { return SharePointSiteUrl; } }
        public Uri SharePointServerRootUrl { get { return SharePointSiteUrl == null ? null : new Uri(SharePointSiteUrl.GetLeftPart(UriPartial.Authority) + "/"); } }
        public Uri SharePointListUrl { get { return SharePointSiteUrl; } }
    }

    /// <summary>The state of a save in progress (browser forms).</summary>
    public class SaveObject
    {
        public bool SaveInProgress { get; internal set; }
        public Dictionary<string, Dictionary<string, string>> PrefillFormDataFilesForSave { get; private set; }
        internal SaveObject() { PrefillFormDataFilesForSave = new Dictionary<string, Dictionary<string, string>>(); }
    }

    public class XmlForm
    {
    }

    /// <summary>Opening another form: the stand-in shows no window, so it only hands back a form.</summary>
    public class XmlFormCollection
    {
        public XmlForm New(string uri) { return new XmlForm(); }
        public XmlForm New(string uri, XmlFormOpenMode mode) { return new XmlForm(); }
        public XmlForm Open(string uri) { return new XmlForm(); }
        public XmlForm NewFromFormTemplate(string template) { return new XmlForm(); }
        public XmlForm NewFromFormTemplate(string template, string data) { return new XmlForm(); }
        public XmlForm NewFromFormTemplate(string template, string data, XmlFormOpenMode mode) { return new XmlForm(); }
        public XmlForm NewFromFormTemplate(string template, XPathNavigator data) { return new XmlForm(); }
    }
}
