using System;
using System.ComponentModel;
using System.Diagnostics;
using System.AddIn.Contract.Collections;
using Microsoft.Office.InfoPath;

namespace Norrevik.Tools.RulesLibrary
{
    [Microsoft.VisualStudio.Tools.Applications.Contract.EntryPointAttribute(0)]
    [System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.InheritanceDemand, Name = "FullTrust")]
    public sealed partial class FormCode : XmlFormHostItem
    {
        internal Microsoft.Office.InfoPath.Application Application;
        internal Microsoft.Office.InfoPath.EventManager EventManager;

        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerNonUserCode]
        public FormCode(IRemoteArgumentArrayContract initArgs)
            : base(initArgs)
        {
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerNonUserCode]
        protected override string PrimaryCookie
        {
            get { return "XmlForm"; }
        }

        public event EventHandler Startup;

        public event EventHandler Shutdown;

        [DebuggerNonUserCode]
        [EditorBrowsable(EditorBrowsableState.Never)]
        protected override void OnStartup()
        {
            base.OnStartup();
            Application = (Microsoft.Office.InfoPath.Application)GetHostObject("Microsoft.Office.InfoPath.Application", "Application");
            EventManager = (Microsoft.Office.InfoPath.EventManager)GetHostObject("Microsoft.Office.InfoPath.EventManager", "EventManager");
        }

        [DebuggerNonUserCode]
        [EditorBrowsable(EditorBrowsableState.Never)]
        protected override void FinishInitialization()
        {
            base.FinishInitialization();
            InternalStartup();
            if (Startup != null)
            {
                Startup(this, EventArgs.Empty);
            }
        }

        [DebuggerNonUserCode]
        [EditorBrowsable(EditorBrowsableState.Never)]
        protected override void OnShutdown()
        {
            if (Shutdown != null)
            {
                Shutdown(this, EventArgs.Empty);
            }
            base.OnShutdown();
        }
    }
}
