/*
 * String and navigator helpers for the form code: parsing a string into an XmlDocument or an
 * XmlWrapper, comparing strings without regard to case, reading unqualified attributes, and
 * adapting an Action to a Func.
 */
using System;
using System.Xml;
using System.Xml.XPath;

namespace Norrevik
{
  static class Extensions
  {
    internal static XmlWrapper ToXmlWrapper(this string xmlString, XmlNamespaceManager namespaces)
    {
      return new XmlWrapper(ToXmlDocument(xmlString), namespaces);
    }

    internal static System.Xml.XmlDocument ToXmlDocument(this string xmlString)
    {
      // Parsing runs through Commands.TryFunction, which is given a message that quotes the
      // rejected input.
      return Tools.RulesLibrary.Commands.TryFunction(
        () => CreateDocumentFromString(xmlString),
        "The following value is not valid XML: '" + xmlString + "'");
    }

    static XmlDocument CreateDocumentFromString(string xmlString)
    {
      XmlDocument xml = new XmlDocument();
      xml.LoadXml(xmlString);
      return xml;
    }

    public static bool EqualsIgnoreCase(this string thisString, string other)
    {
      // Called on a null string this throws NullReferenceException; a null other compares unequal.
      return thisString.Equals(other, StringComparison.InvariantCultureIgnoreCase);
    }

    internal static string GetAttribute(this XPathNavigator nav, string name)
    {
      // The empty namespace URI means only attributes without a namespace are found.
      return nav.GetAttribute(name, "");
    }

    internal static Func<T, object> ToDummyFunction<T>(this Action<T> action)
    {
      // The wrapper runs the action and returns null, so an action can be passed where a function
      // with a result is expected.
      return val =>
      {
        action(val);
        return null;
      };
    }
  }
}
