/*
 * Extension object for the environment namespace that reports whether the form runs in a browser
 * or on a mobile device; both flags are fixed at construction.
 */
using System.Xml.XPath;

namespace Norrevik.Tools.RulesLibrary.XsltExtensions
{
    internal class xdEnvironment
    {
        internal const string xdEnvironmentNs = "http://schemas.microsoft.com/office/infopath/2006/xslt/environment";

        private bool m_isMobile;
        private bool m_isBrowser;

        /// <summary>
        /// Arguments come in the order isBrowser then isMobile, the reverse of the field order.
        /// </summary>
        internal xdEnvironment(bool isBrowser, bool isMobile)
        {
            m_isBrowser = isBrowser;
            m_isMobile = isMobile;
        }

        public bool IsBrowser()
        {
            return m_isBrowser;
        }

        public bool IsMobile()
        {
            return m_isMobile;
        }


    }
}
