using Microsoft.Office.InfoPath;
using System.Xml.XPath;
using System.Xml.Xsl;

namespace Norrevik.Tools.RulesLibrary
{
	/// <summary>  Used as a return value for several utilities involved with loading and transforming xml documents.</summary>
	internal class LoadTransformOptions
	{
		private bool m_isView;

		private bool m_useDocument;

		/*  Returned by calls to LoadView; true indicates that the transform file is a View (in the InfoPath sense of the term) as opposed to a separate file of type htm, xsl, or whatever）.
		*/
		internal bool IsView
		{
			get
			{
				return m_isView;
			}
			set
			{
				m_isView = value;
			}
		}

		/*  Set by calls to LoadView; true indicates that the transform file is stored on the InfoPath form, and is set as the Document (character data object) of the current view. In InfoPath, as of this writing, documents are used only to store HTML documents.
		*/

        internal bool UseDocument
		{
			get
			{
				return m_useDocument;
			}
			set
			{
				m_useDocument = value;
			}
		}

		internal static LoadTransformOptions Default = new LoadTransformOptions() { IsView = false, UseDocument = false };
	}
}
