/*
 * Pairs a node with an ID string, and the ID starts empty rather than null.
 */
using System;
using System.Xml.XPath;

namespace Norrevik.Tools.RulesLibrary.SharePoint
{
    class NodeWithId : INodeWithId
    {
        internal NodeWithId()
        {
            this.ID = String.Empty;
        }

        public string ID { get; set; }

        public XPathNavigator Node { get; set; }
    }
}
