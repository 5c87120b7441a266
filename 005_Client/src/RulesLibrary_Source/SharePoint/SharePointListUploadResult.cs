/*
 * Collects ID-and-node pairs in the order added, behind a read-only IEnumerable view, plus a
 * Success flag that callers set directly.
 */
using System.Collections.Generic;
using System.Xml.XPath;

namespace Norrevik.Tools.RulesLibrary
{
    class SharePointListUploadResult
    {
        internal SharePointListUploadResult()
        {
            this.m_items = new List<SharePointListUploadResultItem>();
        }

        private List<SharePointListUploadResultItem> m_items;
        internal IEnumerable<SharePointListUploadResultItem> Items
        {
            get { return this.m_items; }
        }

        /// <summary>
        /// This overload wraps the pair in a SharePointListUploadResultItem before adding it.
        /// </summary>
        internal void AddItem(string id, XPathNavigator node)
        {
            this.AddItem(new SharePointListUploadResultItem() { ID = id, Node = node });
        }

        internal void AddItem(SharePointListUploadResultItem item)
        {
            this.m_items.Add(item);
        }

        internal bool Success;
    }

    class SharePointListUploadResultItem : SharePoint.INodeWithId
    {
        public string ID { get; set; }

        public XPathNavigator Node { get; set; }
    }
}
