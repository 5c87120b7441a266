/*
 * Holds the settings a list-item refresh reads; IsUpdate is true only for mode "update", in any
 * letter case.
 */
using System;
using System.Xml.XPath;
using Norrevik.Tools.RulesLibrary.SharePoint;

namespace Norrevik.Tools.RulesLibrary
{
    class RefreshListItemSettings
    {
        internal string DsName { get; set; }
        internal string IdXPath { get; set; }
        internal string Mode { get; set; }
        internal string XPathSrc { get; set; }
        internal MappingSource Mappings { get; set; }

        internal bool IsUpdate
        {
            // A null Mode makes this throw.
            get { return Mode.ToLower().Equals("update"); }
        }
    }
}
