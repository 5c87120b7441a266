/*
 * Options for loading an XSL transform: IsView turns on the view pre-transform and UseDocument
 * enables document(); Default turns both off.
 */
using System.Xml.Xsl;

namespace Norrevik.Tools.RulesLibrary
{
    internal class LoadTransformOptions
    {
        internal bool IsView { get; set; }
        internal bool UseDocument { get; set; }
        
        internal static LoadTransformOptions Default = new LoadTransformOptions
        {
            IsView = false,
            UseDocument = false
        };
    }
}
