/*
 * Extension object giving XPath access to InfoPath form data through the XmlFormHostItem passed in
 * at construction. GetDOM returns an iterator over the named secondary data source, or null when
 * the lookup returns null. getDOM returns the main data source.
 */
using Microsoft.Office.InfoPath;
using System.Xml.XPath;

namespace Norrevik.Tools.RulesLibrary.XsltExtensions
{
    class xdXDocument
    {
        internal const string xdXDocumentNs = "http://schemas.microsoft.com/office/infopath/2003/xslt/xDocument";
        private XmlFormHostItem FormHost;

        // Constructor to get the InfoPath data DOM
        internal xdXDocument(XmlFormHostItem formHost)
        {
            FormHost = formHost;
        }

        //Function to get the XPathNodeIterator of the named data source
        public XPathNodeIterator GetDOM(string domName)
        {
            Microsoft.Office.InfoPath.DataSource dataSource = FormHost.DataSources[domName];

            if (dataSource != null)
            {
                // Select(".") wraps the navigator's root position in an iterator holding that
                // single node.
                return dataSource.CreateNavigator().Select(".");
            }

            return null;
        }

        public XPathNodeIterator getDOM()
        {
            return FormHost.MainDataSource.CreateNavigator().Select(".");
        }

    }
}
