using System;
using System.Xml.XPath;

namespace Norrevik.Tools.RulesLibrary
{
    /// <summary>
    /// A library of useful actions for working with data on DBXL servers.
    /// </summary>
    static class DbxlUtils
    {
        
        internal const string DBXL_QDFLOW_DOCTYPE = "QdEmailFlow";

        internal const string DBXL_QDFLOW_MY_NAMESPACE = "http://schemas.microsoft.com/office/infopath/2003/myXSD/2006-12-05T15:51:37";

        internal const string DBXL_QDFLOW_XML_TEMPLATE =            
            "<?xml version='1.0' encoding='UTF-8'?>" +
            "<?mso-infoPathSolution name='urn:schemas-microsoft-com:office:infopath:EmailFlow:-myXSD-2006-12-05T15-51-37' ?>" +
            "<?mso-application progid='InfoPath.Document'?>" +
            "<my:myFields xmlns:my='http://schemas.microsoft.com/office/infopath/2003/myXSD/2006-12-05T15:51:37'>" +
            "<my:HostDocType />" +
            "<my:HostDocId />" +
            "<my:Alias />" +
            "<my:Name />" +
            "<my:Comment />" +
            "<my:Date />" +
            "<my:Time />" +
            "<my:Status />" +
            "<my:AssignedToAlias />" +
            "<my:AssignedToName />" +
            "<my:CCAddresses />" +
            "</my:myFields>";

         // Xml template with AssignedToEmail field
        internal const string DBXL_QDFLOW_XML_TEMPLATE_WITH_EMAIL =            
            "<?xml version='1.0' encoding='UTF-8'?>" +
            "<?mso-infoPathSolution name='urn:schemas-microsoft-com:office:infopath:EmailFlow:-myXSD-2006-12-05T15-51-37' ?>" +
            "<?mso-application progid='InfoPath.Document'?>" +
            "<my:myFields xmlns:my='http://schemas.microsoft.com/office/infopath/2003/myXSD/2006-12-05T15:51:37'>" +
            "<my:HostDocType />" +
            "<my:HostDocId />" +
            "<my:Alias />" +
            "<my:Name />" +
            "<my:Comment />" +
            "<my:Date />" +
            "<my:Time />" +
            "<my:Status />" +
            "<my:AssignedToAlias />" +
            "<my:AssignedToName />" +
            "<my:AssignedToEmail />" +
            "<my:CCAddresses />" +
            "</my:myFields>";

        internal const string DBXL_QDFLOW_CCADDRESS_XML_TEMPLATE =
            "<my:CCAddress>" +
            "<my:CCAlias>{0}</my:CCAlias>" +
            "<my:CCName>{1}</my:CCName>" +
            "</my:CCAddress>";

        /// <summary>
        /// Builds the URI to the Documents folder ...
        /// </summary>
        internal static string GetDbxlDocumentsPath(string submit, Microsoft.Office.InfoPath.XmlFormHostItem formHost)
        {
            //
            // This obtains the URL for the Submit portion of the DBXL adapter, which also gives us access to the base work space.
            //
            Microsoft.Office.InfoPath.WebServiceConnection connection = (Microsoft.Office.InfoPath.WebServiceConnection)formHost.DataConnections[submit];

            string url = connection.ServiceUrl.ToString();
            int index = url.ToLower().LastIndexOf("/");
            url = index > 0 ? url.Substring(0, index) + @"/Documents" : null;    // url must not end with "/Submit.asmx" or "/Retrieve.asmx", must end with "/<workspace>/Submit.asmx"
            return url;
        }
    }

}
