#pragma warning disable 1591

namespace Norrevik.Tools.RulesLibrary.Browser2013
{
	
	
	/// <summary>
	/// Build constants
	/// </summary>
	internal class QRulesBuildConstants
	{
		
		/// <summary>
		/// Assembly Build Version
		/// </summary>
		internal const string Version = "8.01";
	}
}
#pragma warning restore 1591
