/*
 * Holds the settings for refreshing a list item: data source, ID XPath, source XPath, mode and
 * field mappings.
 */
using System;

namespace Norrevik.Tools.RulesLibrary
{
    /// <summary>
    /// Settings for the refresh list item.
    /// </summary>
    internal class RefreshListItemSettings
    {
        internal string DsName { get; set; }
        internal string IdXPath { get; set; }
        internal string Mode { get;  set; }
        internal string XPathSrc { get;  set; }
        internal MappingSource Mappings { get; set; }

        /// <summary>
        /// True when Mode is "update" in any letter case. Mode must be set before this is read, or
        /// ToLower throws.
        /// </summary>
        internal bool IsUpdate
        {
            get { return Mode.ToLower().Equals("update"); }
        }
    }
}
