using System;
using System.Xml.Xsl;
using System.Xml.XPath;

namespace Norrevik.Tools.RulesLibrary.XsltExtensions
{
    /// <summary>
    /// Abstract base for XSLT context functions, where subclasses must implement Invoke. ArgTypes,
    /// Maxargs and Minargs throw NotSupportedException unless a subclass overrides them, and
    /// ReturnType defaults to String. GetNavigator turns an XPath argument into a single navigator.
    /// </summary>
    abstract internal class InfoPathFunctionBase : IXsltContextFunction
    {
        #region IXsltContextFunction Members

        public abstract object Invoke(XsltContext context, object[] parameters, XPathNavigator contextNode);

        public virtual XPathResultType[] ArgTypes
        {
            get { throw new System.NotSupportedException(); }
        }

        public virtual int Maxargs
        {
            get { throw new System.NotSupportedException(); }
        }

        public virtual int Minargs
        {
            get { throw new System.NotSupportedException(); }
        }

        public virtual XPathResultType ReturnType
        {
            get { return XPathResultType.String; }
        }
        #endregion

        /// <summary>
        /// Returns a navigator for an IXPathNavigable, otherwise the first node of a non-empty
        /// iterator, otherwise null.
        /// </summary>
        internal static XPathNavigator GetNavigator(object o)
        {
            IXPathNavigable iXPathNav = o as IXPathNavigable;

            if (iXPathNav != null)
            {
                return iXPathNav.CreateNavigator();
            }
            else
            {
                XPathNodeIterator iter = o as XPathNodeIterator;

                if (iter != null && iter.Count != 0)
                {
                    // Moving a clone leaves the caller's iterator at its original position.
                    XPathNodeIterator cloned = iter.Clone();
                    cloned.MoveNext();

                    return cloned.Current;
                }

                return null;
            }
        }

    }
}
