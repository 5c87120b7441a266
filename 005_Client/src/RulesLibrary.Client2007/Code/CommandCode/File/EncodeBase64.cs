using System;
using System.Collections.Generic;
using System.Text;
#if (COMPILE_BROWSER_CODE || COMPILE_CLIENT_CODE || COMPILE_FARM_CODE)
using Form = System.Windows.Forms.Control;
#endif
namespace Norrevik.Tools.RulesLibrary
{
#if (COMPILE_CLIENT_CODE || COMPILE_FARM_CODE || COMPILE_BROWSER_CODE)
	internal class EncodeBase64 : CommandStarter
#else
	public class EncodeBase64
#endif
	{
		#region Constants
		private const string Error_Unicode_Encode = "An error occurred encoding the data to unicode.";
		private const string Error_Base64_Encode = "An error occurred converting the data to Base64.";
		#endregion Constants

		#region Browser specific
#if COMPILE_BROWSER_CODE

		protected override IEnumerable<QRulesParameter> OptionalParameters
		{
			get
			{
				return new QRulesParameter[]
					{
						PARAM_ASXML, PARAM_DSNAME, PARAM_PATH, PARAM_FILENAME, PARAM_EXCLUDESOURCEROOT
					};
			}
		}

		protected override string UsageText
		{
			get
			{
				return @"Usage is:

EncodeBase64
	[/dsname=Name of the data source with data to convert into Base64 (default is main data source)]
	[/path=Path of the data to convert into Base64 (default is the root node)]
	[/asxml=(Boolean) true to convert the raw XML value to Base64, false to convert the text value (true by default)]
	[/filename=Filename to use for the converted data (default is file.xml or file.txt)]
	[/excludesourceroot(Boolean) true to exclude the outer node of the source data from the converted value (false by default)]";
			}
		}

		protected override ICommandResult Execute()
		{
			#region Get variables

			bool asXml = GetBoolParamValue(PARAM_ASXML, true);
			bool excludeSourceRoot = GetBoolParamValue(PARAM_EXCLUDESOURCEROOT, false);
			string dataSourceName = GetParamValue(PARAM_DSNAME, null);
			string sourcePath = GetParamValue(PARAM_PATH, "/");
			string fileName = GetParamValue(PARAM_FILENAME, "file." + (asXml ? "xml" : "txt"));

			#endregion

			System.Xml.XPath.XPathNavigator sourceNode = GetDataSource(dataSourceName);
			System.Xml.XPath.XPathNavigator toConvert = GetValidNode(sourceNode, sourcePath, ERROR_FAILED_TO_SELECT_SOURCE);

			string valueToEncode = asXml ? GetXmlString(toConvert, excludeSourceRoot) : toConvert.Value;
			string base64 = EncodeAttachment(fileName, valueToEncode);

			return new CommandResult
			       	{
						Result = base64,
						Success = SuccessValue.True
			       	};

		}
#endif
		#endregion Browser specific

		internal static string EncodeAttachment(string fileName, string toEncode)
		{
			byte[] unicodeBytes = TryFunction(() => Encoding.UTF8.GetBytes(toEncode), Error_Unicode_Encode);
			string base64Attachment = TryFunction(() => Base64.GetBase64Attachment(unicodeBytes, fileName), Error_Base64_Encode);
			return base64Attachment;
		}
	}
}
