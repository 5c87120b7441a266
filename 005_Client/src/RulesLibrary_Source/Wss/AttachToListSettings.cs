/*
 * A plain settings holder whose only logic is NameFormat.
 */
namespace Norrevik.Tools.RulesLibrary
{
    class AttachToListSettings
    {
        internal string XPath { get; set; }
        internal string Name { get; set; }
        internal string NameXPath { get; set; }
        internal bool UniqueName { get; set; }
        internal string DsName { get; set; }
        internal string NameFormat {
            // With UniqueName, argument 0 is formatted as a timestamp down to fractions of a
            // second and joined to argument 1 with an underscore. Otherwise only argument 1 is
            // used.
            get { return this.UniqueName ? @"{0:yyyyMMddHHmmssfffff}_{1}" : @"{1}"; }
        }
        internal bool Clear { get; set; }
    }
}
