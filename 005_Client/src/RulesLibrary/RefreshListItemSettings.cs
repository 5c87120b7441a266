/*
 * Holds the parameters for one SharePoint list item refresh. IsUpdate is true only when Mode
 * equals "update", ignoring case; any other mode only reports.
 */
namespace Norrevik.Tools.RulesLibrary
{
    internal class RefreshListItemSettings
    {
        internal string DsName { get; set; }
        internal string IdXPath { get; set; }
        internal string Mode { get; set; }
        internal string XPathSrc { get; set; }
        internal MappingSource Mappings { get; set; }
       
        //-----------------------------------------------------------------
        
        internal bool IsUpdate => Mode.ToLower().Equals("update");
    }
}
