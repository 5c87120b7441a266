// Stand-in for the SharePoint server object model (Microsoft.SharePoint) used so the project's code can run on Linux; not Microsoft's code.
using System.IO;

namespace Microsoft.SharePoint
{
    /// <summary>A file at &lt;web&gt;/files/&lt;site-relative url&gt;; it need not exist yet.</summary>
    public class SPFile
    {
        private readonly string path;

        internal SPFile(SPWeb web, string siteRelativeUrl) => path = web.PathOf(siteRelativeUrl);

        public bool Exists => File.Exists(path);

        public byte[] OpenBinary() => File.ReadAllBytes(path);

        /// <summary>Writes the content at once (creating missing folders).</summary>
        public void SaveBinary(byte[] file)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, file);
        }

        public void Update() { }

        public void Delete() => File.Delete(path);
    }

    public class SPFolder
    {
        private readonly SPWeb web;
        internal readonly SPList List;

        internal SPFolder(SPWeb web, string siteRelativeUrl, SPList list)
        {
            this.web = web;
            Url = siteRelativeUrl;
            List = list;
        }

        /// <summary>Site-relative, e.g. "Shared Documents" or "Lists/Tasks".</summary>
        public string Url { get; }
        public string Name => Url.Substring(Url.LastIndexOf('/') + 1);
        public string ServerRelativeUrl => web.ServerRelativeUrl.TrimEnd('/') + "/" + Url;
        public SPFolderCollection SubFolders => new SPFolderCollection(web, List);
    }

    public class SPFolderCollection
    {
        private readonly SPWeb web;
        private readonly SPList list;

        internal SPFolderCollection(SPWeb web, SPList list)
        {
            this.web = web;
            this.list = list;
        }

        /// <summary>Creates the folder on disk; the URL is absolute, server-relative or site-relative.</summary>
        public SPFolder Add(string strUrl)
        {
            string url = web.SiteRelative(strUrl);
            Directory.CreateDirectory(web.PathOf(url));
            return new SPFolder(web, url, list);
        }
    }

    /// <summary>Attachments of an item, kept in &lt;list url&gt;/Attachments/&lt;item id&gt;/.</summary>
    public class SPAttachmentCollection
    {
        private readonly SPListItem item;

        internal SPAttachmentCollection(SPListItem item) => this.item = item;

        private string FolderUrl => item.List.Url + "/Attachments/" + item.ID;

        /// <summary>Absolute URL of the attachment folder, ending in '/'.</summary>
        public string UrlPrefix => item.List.Web.Url + "/" + FolderUrl + "/";

        public void AddNow(string leafName, byte[] data) => new SPFile(item.List.Web, FolderUrl + "/" + leafName).SaveBinary(data);
    }
}
