/*
 * Provides a base for XSLT extension functions. Subclasses implement Invoke, and the shared
 * GetNavigator helper turns an XPath argument value into a single navigator. ReturnType defaults
 * to String, while ArgTypes, Maxargs and Minargs throw unless a subclass overrides them.
 */
using System;
using System.Xml.Xsl;
using System.Xml.XPath;

namespace Norrevik.Tools.RulesLibrary.XsltExtensions
{
  abstract class InfoPathFunctionBase : IXsltContextFunction
  {
    public abstract object Invoke(XsltContext context, object[] parameters, XPathNavigator contextNode);

    public virtual XPathResultType[] ArgTypes { get { throw new NotImplementedException(); } }

    public virtual int Maxargs { get { throw new NotImplementedException(); } }

    public virtual int Minargs { get { throw new NotImplementedException(); } }

    public virtual XPathResultType ReturnType { get { return XPathResultType.String; } }

    /// <summary>
    /// Accepts either a navigable object or a node-set iterator. A non-empty iterator is cloned so
    /// the caller's iterator does not move, and its first node is returned. Anything else,
    /// including an empty node-set, yields null.
    /// </summary>
    internal static XPathNavigator GetNavigator(object o)
    {
      IXPathNavigable navable = o as IXPathNavigable;
      if (navable != null)
        return navable.CreateNavigator();

      XPathNodeIterator iter = o as XPathNodeIterator;
      if (iter != null && iter.Count > 0)
      {
        XPathNodeIterator items = iter.Clone();
        items.MoveNext(); // Advancing to the first item
        return items.Current;
      }

      return null;
    }
  }
}
