using Microsoft.Office.InfoPath;
using System.Xml.XPath;
using System.Xml.Xsl;

namespace Norrevik.Tools.RulesLibrary
{
	/// <summary>  Represents a parameter for a Rules command, such as /submit:MySubmitConnectionName.</summary>
	public class QRulesParameter
	{
		private string m_name;

		private string m_description;

		/* Constructor */
		internal QRulesParameter(string name, string description = "")
		{
			Name = name;
			Description = description;
		}

		internal string Name
		{
			get
			{
				return m_name;
			}
			private set
			{
				m_name = value;
			}
		}

		internal string Description
		{
			get
			{
				return m_description;
			}
			set
			{
				m_description = value;
			}
		}

		/// <summary>  This allows a string to be cast as an instance of this object.</summary>
		public static implicit operator Norrevik.Tools.RulesLibrary.QRulesParameter(string name)
		{
			return new Norrevik.Tools.RulesLibrary.QRulesParameter(name);
		}

		/* This is needed for including these in .NET Lists -- so it can find the value for "Contains" */
		public static implicit operator string(Norrevik.Tools.RulesLibrary.QRulesParameter param)
		{
			return param.Name;
		}
	}
}
