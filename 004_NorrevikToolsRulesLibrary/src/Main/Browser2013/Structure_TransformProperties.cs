using System;
using System.Collections.Generic;
using Microsoft.Office.InfoPath;
using System.Xml.XPath;
using System.Xml.Xsl;

namespace Norrevik.Tools.RulesLibrary
{
	/// <summary>  Used as an immutable record, describing a transform since a name tells you whether it's a View or a separate xsl (or htm) file. </summary>
	internal class TransformProperties : IEquatable<TransformProperties>
	{
		private class TransformPropertiesComparer : IEqualityComparer<TransformProperties>
		{
			/* Compares two TransformProperties by name, IsView and UseDocument. */
			public bool Equals(Norrevik.Tools.RulesLibrary.TransformProperties x, Norrevik.Tools.RulesLibrary.TransformProperties y)
			{
				return x.Equals(y);
			}

			public int GetHashCode(Norrevik.Tools.RulesLibrary.TransformProperties obj)
			{
				return obj.Name.GetHashCode() + obj.IsView.GetHashCode() + obj.UseDocument.GetHashCode();
			}
		}

		internal readonly bool IsView;

		private bool m_useDocument;

		internal readonly string Name;

		/*  Set by constructor.
		*/
		internal bool UseDocument
		{
			get
			{
				return m_useDocument;
			}
			private set
			{
				m_useDocument = value;
			}
		}

		internal static System.Collections.Generic.IEqualityComparer<Norrevik.Tools.RulesLibrary.TransformProperties> Comparer
		{
			get
			{
				return new Norrevik.Tools.RulesLibrary.TransformProperties.TransformPropertiesComparer();
			}
		}

		/* Constructor */
		internal TransformProperties(string name, bool isView, bool useDocument = false)
		{
			Name = name;
			IsView = isView;
			UseDocument = useDocument;
		}

		/*  IEquatable Interface:
		 */
		public bool Equals(Norrevik.Tools.RulesLibrary.TransformProperties other)
		{
			return Name == other.Name && IsView == other.IsView && UseDocument == other.UseDocument;
		}
	}
}
