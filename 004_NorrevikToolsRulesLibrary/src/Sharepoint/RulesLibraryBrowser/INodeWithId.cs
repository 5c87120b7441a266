/*
 * Pairs a string ID with an XPath navigator on the node it identifies.
 */
using System.Xml.XPath;

namespace Norrevik.Tools.RulesLibrary.SharePoint
{
	interface INodeWithId
	{
		string ID { get; }

		XPathNavigator Node { get; }
	}
}
