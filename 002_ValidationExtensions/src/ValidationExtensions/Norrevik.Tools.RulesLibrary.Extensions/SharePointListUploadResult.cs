/*
 * Collects the outcome of a list upload: a success flag plus an ordered list of items, each
 * pairing an ID with an XML node. Items can only be added through AddItem.
 */
using System.Collections.Generic;
using System.Xml.XPath;

namespace Norrevik.Tools.RulesLibrary
{
    internal class SharePointListUploadResult
    {
        /// <summary>
        /// Stays false until a caller sets it.
        /// </summary>
        internal bool Success;

        private List<SharePointListUploadResultItem> m_items;
        /// <summary>
        /// Exposes the backing list only as IEnumerable, so callers read items here and add them
        /// through AddItem.
        /// </summary>
        internal IEnumerable<SharePointListUploadResultItem> Items { get { return m_items; } }

        internal SharePointListUploadResult()
        {
            m_items = new List<SharePointListUploadResultItem>();
        }

        internal void AddItem(string id, XPathNavigator node)
        {
            AddItem(new SharePointListUploadResultItem { ID = id, Node = node });
        }

        internal void AddItem(SharePointListUploadResultItem item)
        {
            m_items.Add(item);
        }
    }

    internal class SharePointListUploadResultItem : Norrevik.Tools.RulesLibrary.SharePoint.INodeWithId
    {
        public string ID { get; set; }
        public System.Xml.XPath.XPathNavigator Node { get; set; }
    }
}
