/*
 * Holds only the formatting namespace URI and defines no functions.
 */
namespace Norrevik.Tools.RulesLibrary.XsltExtensions
{
    internal class xdFormattingFunctions
    {
        internal const string xdFormattingNamespace = "http://schemas.microsoft.com/office/infopath/2003/xslt/formatting";

    }
}
