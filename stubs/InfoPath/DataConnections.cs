// Stand-in for InfoPath's data connections (Microsoft.Office.InfoPath), made from the adapters in the form
// template's manifest.xsf. Not Microsoft's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.Xml.XPath;

namespace Microsoft.Office.InfoPath
{
    public abstract class DataConnection
    {
        internal FormContext Context;
        internal XmlElement Adapter;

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
                default:
                    return null;
            }
            XmlElement dataObject = adapter.ParentNode.ParentNode as XmlElement;
            string name = adapter.GetAttribute("name");
            if (name.Length == 0 && dataObject != null) name = dataObject.GetAttribute("name");
            connection.Name = name;
            connection.Context = context;
            connection.Adapter = adapter;
            return connection;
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

    /// <summary>Reads an XML file (in the template or at a file URL) into its data source.</summary>
    public class FileQueryConnection : DataConnection
    {
        public string FileLocation { get; set; }

        public override void Execute()
        {
            Context.DataSources[Name].Replace(FormContext.Load(Context.ResolvePath(FileLocation)));
        }
    }

    public class FileSubmitConnection : DataConnection
    {
        public string FolderUrl { get; set; }
        public void Execute(XPathNavigator input) { base.Execute(); }
    }

    public class WebServiceConnection : DataConnection
    {
        public Uri ServiceUrl { get; set; }
        public int Timeout { get; set; }
        public void Execute(XPathNavigator input, XPathNavigator output, XPathNavigator errors) { base.Execute(); }
    }

    public class AdoQueryConnection : DataConnection
    {
        public string Command { get; set; }
        public int Timeout { get; set; }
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

    public class EmailSubmitConnection : DataConnection
    {
        public XPathTypedValue To { get; private set; }
        public XPathTypedValue CC { get; private set; }
        public XPathTypedValue Bcc { get; private set; }
        public XPathTypedValue Subject { get; private set; }
        public string Introduction { get; set; }
    }

    public class XPathTypedValue
    {
        internal string Value;
        public void SetStringValue(string value) { Value = value; }
    }
}
