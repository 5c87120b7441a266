/*
 * Extension object for the User namespace; getUserName returns whatever Commands.GetUserNameValue
 * gives.
 */
using System.Security.Principal;
using Microsoft.SharePoint;
using Microsoft.Office.InfoPath;
using System.Xml.XPath;

namespace Norrevik.Tools.RulesLibrary.XsltExtensions
{
    internal class xdUser
    {
        internal const string xdUserNamespace = "http://schemas.microsoft.com/office/infopath/2006/xslt/User";

        public string getUserName()
        {
            return Commands.GetUserNameValue();
        }

    }
}
