using System;
using System.Linq;
using System.Xml;
using Norrevik.Tools.RulesLibrary;
using System.Xml.XPath;

namespace Norrevik
{
    static class Extensions
    {
        /// <summary>
        /// Creates a new XmlWrapper that wraps the calling string as an XML document within 
        /// an XmlWrapper.
        /// </summary>
        /// <param name="xmlString">The string to create an XmlWrapper from.</param>
        /// <param name="namespaces">The set of namespaces to use for the instantiated XmlWrapper.</param>
        /// <returns>A new XmlWrapper with the given xml as input.</returns>
        internal static XmlWrapper ToXmlWrapper(this string xmlString, XmlNamespaceManager namespaces) {
            return new XmlWrapper(ToXmlDocument(xmlString), namespaces);
        }

        /// <summary>
        /// Creates a new XmlDocument that represents a string.  Raises an error 
        /// if the string is not valid XML.
        /// </summary>
        /// <param name="xmlString">The string to create an XmlDocument from.</param>.
        /// <returns>A new XmlDocument representing the given string.</returns>
        internal static XmlDocument ToXmlDocument(this string xmlString) {
            return Commands.TryFunction(
                () => CreateDocumentFromString(xmlString),
                "The following value is not valid XML: '" + xmlString + "'");
        }

        private static XmlDocument CreateDocumentFromString(string xmlString) {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xmlString);
            return doc;
        }

        public static bool EqualsIgnoreCase(this string thisString, string other) {
            return thisString.Equals(other, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Gets an attribute from the given navigator by name, discarding all namespace information.
        /// </summary>
        internal static string GetAttribute(this XPathNavigator nav, string name) {
            return nav.GetAttribute(name, "");
        }

        internal static Func<T, Object> ToDummyFunction<T>(this Action<T> action) {
            return val => {
                action(val);
                return null;
            };
        }
    }
}
