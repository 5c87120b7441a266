using System.Xml.Xsl;
using System.Xml.XPath;

namespace Norrevik.Tools.RulesLibrary
{
    /// <summary>
    /// Used when loading an XSLT transform to specify optional processing
    /// </summary>
    class LoadTransformOptions
    {
        /// <summary>
        /// Indicates that pre- and post-processing for a view transform should be performed
        /// </summary>
        internal bool IsView { get; set; }

        /// <summary>
        /// Indicates that the XSLT function document() is enabled
        /// </summary>
        internal bool UseDocument { get; set; }

        internal static LoadTransformOptions Default = new LoadTransformOptions
        {
            IsView = false,
            UseDocument = false
        };
    }
}
