using System.Xml.XPath;
using Microsoft.SharePoint;

namespace Norrevik.Tools.RulesLibrary
{
}
