/*
 * Shared constants for the assignment record sent by AssignDocument, plus a helper that derives
 * the Documents folder URL from a submit connection.
 */
using System;
using Microsoft.Office.InfoPath;

namespace Norrevik.Tools.RulesLibrary
{
    internal static class DbxlUtils
    {
        internal const string DBXL_QDFLOW_DOCTYPE = "QdEmailFlow";
        internal const string DBXL_QDFLOW_MY_NAMESPACE = "http://schemas.microsoft.com/office/infopath/2003/myXSD/2006-12-05T15:51:37";
        /// <summary>
        /// The two templates differ only in my:AssignedToEmail, which is present only in the
        /// WITH_EMAIL variant. AssignDocument leaves my:HostDocType empty.
        /// </summary>
        internal const string DBXL_QDFLOW_XML_TEMPLATE = "<?xml version='1.0' encoding='UTF-8'?><?mso-infoPathSolution name='urn:schemas-microsoft-com:office:infopath:EmailFlow:-myXSD-2006-12-05T15-51-37' ?><?mso-application progid='InfoPath.Document'?><my:myFields xmlns:my='http://schemas.microsoft.com/office/infopath/2003/myXSD/2006-12-05T15:51:37'><my:HostDocType /><my:HostDocId /><my:Alias /><my:Name /><my:Comment /><my:Date /><my:Time /><my:Status /><my:AssignedToAlias /><my:AssignedToName /><my:CCAddresses /></my:myFields>";
        internal const string DBXL_QDFLOW_XML_TEMPLATE_WITH_EMAIL = "<?xml version='1.0' encoding='UTF-8'?><?mso-infoPathSolution name='urn:schemas-microsoft-com:office:infopath:EmailFlow:-myXSD-2006-12-05T15-51-37' ?><?mso-application progid='InfoPath.Document'?><my:myFields xmlns:my='http://schemas.microsoft.com/office/infopath/2003/myXSD/2006-12-05T15:51:37'><my:HostDocType /><my:HostDocId /><my:Alias /><my:Name /><my:Comment /><my:Date /><my:Time /><my:Status /><my:AssignedToAlias /><my:AssignedToName /><my:AssignedToEmail /><my:CCAddresses /></my:myFields>";
        /// <summary>
        /// Format string in which {0} is the CC alias and {1} is the CC name.
        /// </summary>
        internal const string DBXL_QDFLOW_CCADDRESS_XML_TEMPLATE = "<my:CCAddress><my:CCAlias>{0}</my:CCAlias><my:CCName>{1}</my:CCName></my:CCAddress>";
 
        internal static string GetDbxlDocumentsPath(string submit, XmlFormHostItem formHost)
        {
            // The connection must be a WebServiceConnection; otherwise the cast throws
            // InvalidCastException.
            string path = ((WebServiceConnection) formHost.DataConnections[submit]).ServiceUrl.ToString();

            // To get URI for folder: replace the last path segment with "/Documents"
            int pos = path.ToLower().LastIndexOf("/");
            path = (pos > 0) ? path.Substring(0, pos) + "/Documents" : null;

            return path;
        }
    }
}
