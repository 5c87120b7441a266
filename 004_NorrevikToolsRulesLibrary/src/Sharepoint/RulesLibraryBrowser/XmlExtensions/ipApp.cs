/*
 * Extension object for the ipApp XPath namespace, and GetMajorVersion always returns the constant
 * 12.
 */
namespace Norrevik.Tools.RulesLibrary.XsltExtensions
{
    internal class ipApp
    {
        internal const string ipAppNamespace = "http://schemas.microsoft.com/office/infopath/2006/XPathExtension/ipApp";

        public int GetMajorVersion()
        {
            return 12;
        }
    }
}
