// Stand-in for the SharePoint server object model (Microsoft.SharePoint) used so the project's code can run on Linux; not Microsoft's code.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>Root folder of the stand-in's on-disk store and XML load/save helpers (layout: see SharePoint.cs).</summary>
    public static class SPStandInStore
    {
        public static string Root
        {
            get
            {
                string root = Environment.GetEnvironmentVariable("NORREVIK_SHAREPOINT_STORE");
                return string.IsNullOrEmpty(root) ? Path.Combine(Path.GetTempPath(), "norrevik-sharepoint") : root;
            }
        }

        /// <summary>Loads an XML file; a missing or empty file gives an empty document with the given root element.</summary>
        public static XDocument Load(string path, string rootName)
        {
            if (File.Exists(path))
            {
                string text = File.ReadAllText(path);
                if (text.Trim().Length > 0) return XDocument.Parse(text);
            }
            return new XDocument(new XElement(rootName));
        }

        public static void Save(XDocument doc, string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            doc.Save(path);
        }
    }
}

namespace Microsoft.SharePoint.Utilities
{
    /// <summary>Maps URLs to webs and to folders of the stand-in store.</summary>
    public static class SPStandInUrl
    {
        /// <summary>Unescaped, non-empty path segments ("." and ".." dropped).</summary>
        public static string[] Segments(string path, bool unescape)
        {
            if (unescape) path = Uri.UnescapeDataString(path);
            return path.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries).Where(s => s != "." && s != "..").ToArray();
        }

        /// <summary>URL of the web holding <paramref name="url"/>: the longest URL prefix whose store folder exists,
        /// else /sites/NAME or /teams/NAME, else the host root.</summary>
        public static string FindWebUrl(string url)
        {
            var uri = new Uri(url);
            string host = uri.GetLeftPart(UriPartial.Authority);
            string[] segs = Segments(uri.AbsolutePath, true);
            for (int i = segs.Length; i > 0; i--)
            {
                string candidate = host + "/" + string.Join("/", segs.Take(i));
                if (Directory.Exists(WebDirectory(candidate))) return candidate;
            }
            if (segs.Length >= 2 && (segs[0].Equals("sites", StringComparison.OrdinalIgnoreCase) || segs[0].Equals("teams", StringComparison.OrdinalIgnoreCase)))
                return host + "/" + segs[0] + "/" + segs[1];
            return host;
        }

        /// <summary>Store folder of a web: host[_port] and path joined by '_', lower case (http://localhost/sites/test -> localhost_sites_test).</summary>
        public static string WebDirectory(string webUrl)
        {
            var uri = new Uri(webUrl);
            string name = string.Join("_", new[] { uri.Host, uri.IsDefaultPort ? null : uri.Port.ToString() }
                .Concat(Segments(uri.AbsolutePath, true)).Where(s => s != null)).ToLowerInvariant();
            return Path.Combine(SPStandInStore.Root, name);
        }
    }
}
