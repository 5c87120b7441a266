namespace Norrevik.Tools.RulesLibrary
{
    /// <summary>
    /// Where GetTermsByLabel writes the terms it found in the NorrevikRules_TermSets data source.
    /// </summary>
    internal static class TaxonomyPickerControlInfo
    {
        internal static string XML_TAXTERMPROCESSING_FULL_XPATH = "/q:NorrevikRulesTermSets/q:GetTermsByLabel";
        internal static string XML_SOURCE_RESULT_LOCATION = "/q:NorrevikRulesTermSets/q:GetTermsByLabel";
    }
}
