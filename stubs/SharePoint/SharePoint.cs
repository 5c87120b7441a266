// Stand-in for the SharePoint server object model (Microsoft.SharePoint) used so the project's code can run on Linux; not Microsoft's code.
// Store layout (root = $NORREVIK_SHAREPOINT_STORE, default <temp>/norrevik-sharepoint):
//   <root>/<web>/                    one folder per web, <web> = host[_port]_path lower case (http://localhost/sites/test -> localhost_sites_test)
//   <root>/<web>/lists/<Title>.xml   one file per list; it exists = the list exists (an empty file is a valid list). Content:
//       <List Title="" Id="{guid}" Url="Lists/Title" NextId="1">   (all optional; Url defaults to Lists/<Title>, use e.g. "Shared Documents" for a library)
//         <Fields><Field Name="Done" DisplayName="Done" Type="Boolean" ID="{guid}"/></Fields>   (CAML field schema; ID, Title, Created, Modified are built in)
//         <ContentTypes><ContentType ID="0x0120D520" Name="Document Set"><FieldRef Name="Done"/></ContentType></ContentTypes>
//         <Items><Item ID="1" Folder="Lists/Title"><Value Name="Title">text</Value></Item></Items></List>
//   <root>/<web>/files/<site-relative url>   files and folders (libraries, folders, list attachments at <list url>/Attachments/<item id>/<name>)
//   <root>/<web>/users.xml           <Users Current="login"><User ID="1" LoginName="" Name="" Email="" Notes="" IsSiteAdmin="false" IsDomainGroup="false" IsSiteAuditor="false"/></Users>
//                                    (CurrentUser = @Current, else Environment.UserName; EnsureUser/Users[] only find users listed here)
// A web is the longest URL prefix whose folder exists, else http://host/sites|teams/NAME, else the host root.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

namespace Microsoft.SharePoint
{
    public class SPSite : IDisposable
    {
        private readonly string webUrl;

        /// <summary>Any URL inside the site (file, list, page ...); see FindWebUrl for how the web is chosen.</summary>
        public SPSite(string requestUrl) => webUrl = SPStandInUrl.FindWebUrl(requestUrl);

        public bool AllowUnsafeUpdates { get; set; }
        public SPWeb OpenWeb() => new SPWeb(webUrl);
        public void Dispose() { }
    }

    public class SPWeb : IDisposable
    {
        internal readonly string Url;
        internal readonly string ServerRelativeUrl;
        internal readonly string Folder;

        internal SPWeb(string url)
        {
            Url = url;
            ServerRelativeUrl = "/" + string.Join("/", SPStandInUrl.Segments(new Uri(url).AbsolutePath, true));
            Folder = SPStandInUrl.WebDirectory(url);
        }

        public bool AllowUnsafeUpdates { get; set; }
        public SPListCollection Lists => new SPListCollection(this);
        public SPUserCollection Users => new SPUserCollection(this);

        public SPUser CurrentUser
        {
            get
            {
                string login = (string)LoadUsers().Root.Attribute("Current") ?? Environment.UserName;
                return FindUser(login) ?? new SPUser(new XElement("User", new XAttribute("LoginName", login), new XAttribute("Name", login)), 0);
            }
        }

        /// <summary>Finds a user listed in users.xml; throws, as SharePoint does, when unknown.</summary>
        public SPUser EnsureUser(string logonName) => FindUser(logonName) ?? throw new ArgumentException("The user does not exist or is not unique: " + logonName);

        public SPFile GetFile(string strUrl) => new SPFile(this, SiteRelative(strUrl));

        /// <summary>SPFolder for a folder, SPFile for a file, null when nothing is there.</summary>
        public object GetFileOrFolderObject(string strUrl)
        {
            string url = SiteRelative(strUrl);
            string path = PathOf(url);
            if (Directory.Exists(path)) return new SPFolder(this, url, null);
            if (File.Exists(path)) return new SPFile(this, url);
            return null;
        }

        public void Dispose() { }

        /// <summary>Absolute, server-relative or site-relative URL to a site-relative one ("Shared Documents/a.txt").</summary>
        internal string SiteRelative(string url)
        {
            url = url ?? "";
            bool absolute = url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
            string path = absolute ? new Uri(url).AbsolutePath : url;
            string[] segs = SPStandInUrl.Segments(path, absolute);
            string[] webSegs = SPStandInUrl.Segments(ServerRelativeUrl, false);
            if (path.StartsWith("/") && segs.Take(webSegs.Length).SequenceEqual(webSegs, StringComparer.OrdinalIgnoreCase))
                segs = segs.Skip(webSegs.Length).ToArray();
            return string.Join("/", segs);
        }

        internal string PathOf(string siteRelativeUrl) =>
            Path.Combine(new[] { Folder, "files" }.Concat(SPStandInUrl.Segments(siteRelativeUrl, false)).ToArray());

        internal XDocument LoadUsers() => SPStandInStore.Load(Path.Combine(Folder, "users.xml"), "Users");

        internal SPUser FindUser(string login)
        {
            var users = LoadUsers().Root.Elements("User").ToList();
            int index = users.FindIndex(u => string.Equals((string)u.Attribute("LoginName"), login, StringComparison.OrdinalIgnoreCase));
            return index < 0 ? null : new SPUser(users[index], (int?)users[index].Attribute("ID") ?? index + 1);
        }
    }

    public class SPUserCollection
    {
        private readonly SPWeb web;

        internal SPUserCollection(SPWeb web) => this.web = web;

        /// <summary>By login name; throws ArgumentException for users not in users.xml.</summary>
        public SPUser this[string loginName] => web.FindUser(loginName) ?? throw new ArgumentException("User cannot be found: " + loginName);
    }

    public class SPPrincipal
    {
        internal readonly XElement Data;

        internal SPPrincipal(XElement data) => Data = data;

        public string LoginName => (string)Data.Attribute("LoginName");
        public string Name => (string)Data.Attribute("Name") ?? LoginName;
    }

    public class SPUser : SPPrincipal
    {
        internal readonly int Id;

        internal SPUser(XElement data, int id) : base(data) => Id = id;

        public string Email => (string)Data.Attribute("Email") ?? "";
        public string Notes => (string)Data.Attribute("Notes") ?? "";
        public bool IsSiteAdmin => (bool?)Data.Attribute("IsSiteAdmin") ?? false;
        public bool IsDomainGroup => (bool?)Data.Attribute("IsDomainGroup") ?? false;
        public bool IsSiteAuditor => (bool?)Data.Attribute("IsSiteAuditor") ?? false;
    }
}
