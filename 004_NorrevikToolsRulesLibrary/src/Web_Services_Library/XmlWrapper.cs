using System.Xml;
using System.Xml.XPath;
using Norrevik.Tools.RulesLibrary.SharedCode;

namespace Norrevik
{
    class XmlWrapper : IXPathNavigable 
    {
        /// <summary>
        /// A wrapper around a navigator and namespace manager.
        /// It allows easy setting and selecting of nodes in one line
        /// chains.  This version is built for the generic base class for selection:
        /// IXPathNavigable
        /// </summary>
        /// <param name="doc">A document to manage.</param>
        /// <param name="namespaces">The namespace file.</param>
        internal XmlWrapper(IXPathNavigable doc, XmlNamespaceManager namespaces) {
            this.Navigator = doc.CreateNavigator();
            this.NamespaceManager = namespaces;
        }

        private XPathNavigator Navigator {
            get;
            set;
        }

        private XmlNamespaceManager NamespaceManager {
            get;
            set;
        }

        /// <summary>
        /// Sets the value of the given xpath expression nodes within
        /// this class to the given value.
        /// </summary>
        /// <param name="xpath">The xpath to set a value to.</param>
        /// <param name="value">The new value.</param>
        /// <returns>`this` XmlWrapper.</returns>
        internal XmlWrapper SetNodeValue(string xpath, string value) {
            foreach (XPathNavigator xml in Navigator.Select(xpath, NamespaceManager)) {
                xml.SetValue(value);
            }

            return this;
        }

        /// <summary>
        /// Selects a single node under the existing wrapper
        /// and returns that node as a new XmlWrapper
        /// </summary>
        /// <param name="xpath">The xpath to select.</param>
        /// <returns>A new XpathWrapper representing the given node.</returns>
        internal XmlWrapper SelectSingle(string xpath) {
            XPathNavigator node = Navigator.SelectSingleNode(xpath, NamespaceManager);
            return node == null ? null : new XmlWrapper(node, NamespaceManager);
        }

        // IXpathNavigable Methods
        public XPathNavigator CreateNavigator() {
            return Navigator.CreateNavigator();
        }
    }
}
