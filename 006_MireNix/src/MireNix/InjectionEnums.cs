/*
 * Enumerates six kinds of injection operation and three outcomes: cancelled, success or failed.
 */
using System.Windows.Forms;
using Norrevik.Tools.RulesLibrary;

namespace MireNix
{
    enum InjectionType
    {
        New,
        Cancel,
        Reinject,
        Upgrade,
        Downgrade,
        Uninject
    }
    enum InjectionResult
    {
        Cancelled,
        Success,
        Failed
    }
}
