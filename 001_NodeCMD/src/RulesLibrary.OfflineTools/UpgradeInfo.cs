/*
 * Holds a single settable UpgradeFile string and has no behavior of its own.
 */
namespace Norrevik.Tools.RulesLibrary
{
    class UpgradeInfo
    {
        internal string UpgradeFile { get; set; }
    }
}
