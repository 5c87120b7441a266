/*
 * Plain property bag holding one command parameter's Name, Value, XPath and DSName.
 */
namespace Norrevik.Tools.RulesLibrary
{
    internal class QRulesCommandParameter
    {
        internal string Name { get; set; }
        internal string Value { get; set; } 
        internal string XPath { get; set; }
        internal string DSName { get; set; }
    }
}
