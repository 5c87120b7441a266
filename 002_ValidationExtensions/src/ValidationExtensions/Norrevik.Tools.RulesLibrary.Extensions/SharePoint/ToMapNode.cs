/*
 * Pairs an XML node with the ID of its parent.
 */
using System.Xml.XPath;

namespace Norrevik.Tools.RulesLibrary.SharePoint
{
    internal class ToMapNode
    {
        internal string ParentId { get; set; }
        internal XPathNavigator Node { get; set; }
    }
}
