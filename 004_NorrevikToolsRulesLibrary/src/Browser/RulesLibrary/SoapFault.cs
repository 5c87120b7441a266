using System.Xml;

namespace Norrevik.Tools.RulesLibrary
{
    /// <summary>
    /// The fault a web service answered with: code, text and detail.
    /// </summary>
    internal class SoapFault
    {
        internal string faultcode;
        internal string faultstring;
        internal XmlDocument detailXml;
    }
}
