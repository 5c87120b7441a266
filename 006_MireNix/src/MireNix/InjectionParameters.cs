/*
 * Holds two settable strings, SolutionPath and DllName, as one parameter object.
 */
using System;

namespace MireNix
{
    class InjectionParameters
    {
        #region Properties
        internal String SolutionPath { get; set; }
        internal String DllName { get; set; }
        #endregion
    }
}
