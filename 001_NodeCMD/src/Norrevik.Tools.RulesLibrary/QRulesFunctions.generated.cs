/*
 * Parses XML text into a document and wraps a navigator over it together with a namespace manager,
 * so that every XPath call made through the wrapper resolves the same prefixes. SetNodeValue
 * returns the wrapper itself, so calls can be chained. SelectSingle hands back a new wrapper
 * rooted at the matched node, which lets a caller narrow the scope step by step.
 */
using System;
using System.Linq;
using System.Xml;
using System.Xml.XPath;
using Norrevik.Tools.RulesLibrary;

namespace Norrevik {
    internal class XmlWrapper : IXPathNavigable {
        private XPathNavigator Navigator { get; set; }

        private XmlNamespaceManager NamespaceManager { get; set; }

        internal XmlWrapper(IXPathNavigable doc, XmlNamespaceManager namespaces) {
            this.Navigator = doc.CreateNavigator();
            this.NamespaceManager = namespaces;
        }

        internal XmlWrapper SetNodeValue(string xpath, string value) {
            // Every node that matches gets the same value. When nothing matches, nothing is
            // written and no error is raised.
            foreach (XPathNavigator matching in this.Navigator.Select(xpath, this.NamespaceManager)) {
                matching.SetValue(value);
            }
            return this;
        }

        internal XmlWrapper SelectSingle(string xpath) {
            XPathNavigator node = this.Navigator.SelectSingleNode(xpath, this.NamespaceManager);
            // The child wrapper reuses this namespace manager, so the same prefixes still resolve
            // inside it. The method returns null rather than throwing when nothing matches.
            return node == null ? null : new XmlWrapper(node, this.NamespaceManager);
        }

        public XPathNavigator CreateNavigator() {
            // Returns a new navigator instead of the stored one, so a caller moving its copy does
            // not move this wrapper's position.
            return this.Navigator.CreateNavigator();
        }
    }

    internal static class Extensions {
        internal static XmlWrapper ToXmlWrapper(this string xmlString, XmlNamespaceManager namespaces) {
            return new XmlWrapper(xmlString.ToXmlDocument(), namespaces);
        }

        internal static XmlDocument ToXmlDocument(this string xmlString) {
            // The failure message quotes the entire input string, so very large XML ends up inside
            // the message.
            return Commands.TryFunction(() => CreateDocumentFromString(xmlString), "The following value is not valid XML: '" + xmlString + "'");
        }

        private static XmlDocument CreateDocumentFromString(string xmlString) {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(xmlString);
            return xmlDoc;
        }

        public static bool EqualsIgnoreCase(this string thisString, string other) {
            return thisString.Equals(other, StringComparison.InvariantCultureIgnoreCase);
        }

        internal static string GetAttribute(this XPathNavigator nav, string name) {
            // The empty namespace URI means only attributes with no namespace are matched.
            return nav.GetAttribute(name, "");
        }

        /// <summary>
        /// Wraps the action in a function that always returns null, so the action can be passed
        /// where a Func is required.
        /// </summary>
        internal static Func<T, object> ToDummyFunction<T>(this Action<T> action) {
            return val => {
                action(val);
                return null;
            };
        }
    }
}
