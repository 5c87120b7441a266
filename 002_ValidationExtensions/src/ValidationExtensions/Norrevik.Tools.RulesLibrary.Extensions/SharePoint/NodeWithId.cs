/*
 * Holds an XML node together with an ID string, implementing INodeWithId.
 */
using System.Xml.XPath;

namespace Norrevik.Tools.RulesLibrary.SharePoint
{
    internal class NodeWithId : INodeWithId
    {
        public string ID { get; set; }
        public XPathNavigator Node { get; set; }

        internal NodeWithId()
            : base()
        {
            // ID starts as an empty string rather than null.
            ID = string.Empty;
        }
    }
}
