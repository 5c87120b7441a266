/*
 * Key made of a transform name, a view flag and a UseDocument flag, compared field by field.
 */
using System;
using System.Collections.Generic;

namespace Norrevik.Tools.RulesLibrary
{
    class TransformProperties : IEquatable<TransformProperties>
    {
        internal readonly String Name;
        internal readonly Boolean IsView;
        internal Boolean UseDocument { get; private set; }
        
        /// <summary>
        /// useDocument defaults to false, and only the constructor sets it.
        /// </summary>
        internal TransformProperties(String name, Boolean isView, Boolean useDocument = false)
        {
            this.Name = name;
            this.IsView = isView;
            this.UseDocument = useDocument;
        }

        public bool Equals(TransformProperties other)
        {
            return (this.Name == other.Name && this.IsView == other.IsView && this.UseDocument == other.UseDocument);
        }


        /// <summary>
        /// Each read returns a new comparer. Hash-based collections need it, because the class does
        /// not override object.GetHashCode, so only this comparer hashes consistently with Equals.
        /// </summary>
        internal static IEqualityComparer<TransformProperties> Comparer
        {
            get
            {
                return new TransformPropertiesComparer();
            }
        }

        private class TransformPropertiesComparer : IEqualityComparer<TransformProperties>
        {
            public bool Equals(TransformProperties x, TransformProperties y)
            {
                return (x.Equals(y));
            }

            public int GetHashCode(TransformProperties obj)
            {
                // Summing the three hashes keeps equal instances on equal hashes.
                return (obj.Name.GetHashCode() + obj.IsView.GetHashCode() + obj.UseDocument.GetHashCode());
            }
        }
    }
}
