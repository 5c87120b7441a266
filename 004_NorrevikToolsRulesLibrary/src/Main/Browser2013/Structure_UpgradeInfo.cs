using Microsoft.Office.InfoPath;
using System.Xml.XPath;
using System.Xml.Xsl;

namespace Norrevik.Tools.RulesLibrary
{
	/// <summary>  Used as a return value by the utility that determines the upgrade ﬁle needed by otherwise compatible Rules files.</summary>
	internal class UpgradeInfo
	{
		private string m_upgradeFile;

		internal string UpgradeFile
		{
			get
			{
				return m_upgradeFile;
			}
			set
			{
				m_upgradeFile = value;
			}
		}
	}
}
