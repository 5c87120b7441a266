/*
 * Bundles the inputs for one file upload (target URL, requested name, overwrite setting,
 * attachment node and name-preservation flag) with two delegate types for a status callback and a
 * parameterless link update.
 */
using System.Xml.XPath;

namespace Norrevik.Tools.RulesLibrary
{
    internal delegate void CallBackDelegate(string status);

    internal delegate void UpdateLinkDelegate();

    /// <summary>
    /// A file attachment node that SaveToSharePoint uploads asynchronously, and the URL it was uploaded to.
    /// </summary>
    internal class AsyncFile
    {
        internal AsyncFile(string url, string requestedName, string overwrite, XPathNavigator fileNode, bool preserveName)
        {
            Url = url;
            RequestedName = requestedName;
            Overwrite = overwrite;
            FileNode = fileNode;
            PreserveName = preserveName;
        }

        /// <summary>
        /// Only Url keeps a setter after construction; every other property is fixed by the
        /// constructor.
        /// </summary>
        internal string Url { get; set; }
        internal string RequestedName { get; private set; }
        internal string Overwrite { get; private set; }
        internal XPathNavigator FileNode { get; private set; }
        internal bool PreserveName { get; private set; }
    }
}
