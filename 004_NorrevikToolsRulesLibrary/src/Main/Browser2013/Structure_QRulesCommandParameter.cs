/*
 * Holds a command parameter's name and value together with XPath and DSName strings. Each property
 * reads or writes its backing field with no validation.
 */
using Microsoft.Office.InfoPath;
using System.Xml.XPath;
using System.Xml.Xsl;

namespace Norrevik.Tools.RulesLibrary
{
	/// <summary>  Represents a parameter for a Rules command, such as /submit:MySubmitConnectionName.</summary>
	internal class QRulesCommandParameter
	{
		private string m_name;

		private string m_value;

		private string m_xpath;

		private string m_dsName;

		internal string Name
		{
			get
			{
				return m_name;
			}
			set
			{
				m_name = value;
			}
		}

		internal string Value
		{
			get
			{
				return m_value;
			}
			set
			{
				m_value = value;
			}
		}

		internal string XPath
		{
			get
			{
				return m_xpath;
			}
			set
			{
				m_xpath = value;
			}
		}

		internal string DSName
		{
			get
			{
				return m_dsName;
			}
			set
			{
				m_dsName = value;
			}
		}
	}
}
