/*
 * Adds extension methods that reach public instance members of any object by name at run time, so
 * callers can call methods and read or write properties without a compile-time type. Each public
 * method picks the matching binding flags and passes them to one shared private helper.
 */
using System;
using System.Reflection;

namespace Norrevik.Utility.Extensions
{
    static class ReflectionHelper
    {
        #region Private Methods

        /// <summary>
        /// Looks the member up on the object's runtime type with the default binder; a null target
        /// fails at GetType, and an unknown member name throws.
        /// </summary>
        private static Object InvokeMember(this Object target, string name, BindingFlags flags, params Object[] parameters)
        {
            return target.GetType().InvokeMember(name, flags, null, target, parameters);
        }

        #endregion

        #region Public Methods

        public static Object CallPublicMethod(this Object target, string name, params Object[] parameters)
        {
            return InvokeMember(target, name, BindingFlags.InvokeMethod | BindingFlags.Instance | BindingFlags.Public, parameters);
        }
        public static void SetPublicProperty(this Object target, string propertyName, Object value)
        {
            InvokeMember(target, propertyName, BindingFlags.SetProperty | BindingFlags.Instance | BindingFlags.Public, value);
        }
        public static Object GetPublicProperty(this Object target, string propertyName)
        {
            return InvokeMember(target, propertyName, BindingFlags.GetProperty | BindingFlags.Instance | BindingFlags.Public);
        }

        #endregion
    }
}
