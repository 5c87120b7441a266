// Stand-in for the VSTA and System.AddIn contract types that InfoPath's generated FormCode names
// (Mono has no System.AddIn.Contract); not Microsoft's code.
using System;

namespace Microsoft.VisualStudio.Tools.Applications.Contract
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class EntryPointAttribute : Attribute
    {
        public EntryPointAttribute(int index) { }
    }
}

namespace System.AddIn.Contract.Collections
{
    /// <summary>The start-up arguments the host hands to the form code; here a <see cref="Microsoft.Office.InfoPath.FormContext"/>.</summary>
    public interface IRemoteArgumentArrayContract
    {
    }
}
