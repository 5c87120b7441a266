/*
 * Converts part of a data source into a base64 attachment string and returns it as the command
 * result. Execute reads the options, selects one node from the named or default data source, and
 * takes either its XML markup or its text value. It passes that text with a file name to
 * EncodeAttachment, which encodes it as UTF-8 and hands the bytes to Base64.GetBase64Attachment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.XPath;

namespace Norrevik.Tools.RulesLibrary
{
    // ReSharper disable once UseNameofExpression
    // ReSharper disable once UnusedMember.Global
    class EncodeBase64 : CommandStarter
    {
        // ReSharper disable once InconsistentNaming
        private const string Error_Unicode_Encode = "An error occurred encoding the data to unicode.";
        // ReSharper disable once InconsistentNaming
        private const string Error_Base64_Encode = "An error occurred converting the data to Base64.";

        /// <summary>
        /// All five parameters are optional, and their defaults are applied in Execute.
        /// </summary>
        protected override IEnumerable<QRulesParameter> OptionalParameters
        {
            get
            {
                return new QRulesParameter[] { PARAM_ASXML, PARAM_DSNAME, PARAM_PATH, PARAM_FILENAME, PARAM_EXCLUDESOURCEROOT };
            }
        }

        protected override string UsageText
        {
            get
            {
                return "Usage is:\r\n\r\nEncodeBase64\r\n" +
                    "\t[/dsname=Name of the data source with data to convert into Base64 (default is main data source)]\r\n" +
                    "\t[/path=Path of the data to convert into Base64 (default is the root node)]\r\n" +
                    "\t[/asxml=(Boolean) true to convert the raw XML value to Base64, false to convert the text value (true by default)]\r\n" +
                    "\t[/filename=Filename to use for the converted data (default is file.xml or file.txt)]\r\n" +
                    "\t[/excludesourceroot(Boolean) true to exclude the outer node of the source data from the converted value (false by default)]";
            }
        }

        protected override ICommandResult Execute()
        {
            // Get parameters
            var asXml = GetBoolParamValue(PARAM_ASXML, true);
            var excludeSourceRoot = GetBoolParamValue(PARAM_EXCLUDESOURCEROOT, false);
            var dataSourceName = GetParamValue(PARAM_DSNAME, null);
            var path = GetParamValue(PARAM_PATH, "/");
            // The default file name follows /asxml: file.xml when encoding markup, file.txt when
            // encoding text.
            var fileName = GetParamValue(PARAM_FILENAME, "file." + (asXml ? "xml" : "txt"));

            // Select the data
            var dataSource = GetDataSource(dataSourceName);
            // The path defaults to the root "/", and GetValidNode is given the message to use when
            // the path selects nothing.
            var sourceNode = GetValidNode(dataSource, path, ERROR_FAILED_TO_SELECT_SOURCE);

            // /excludesourceroot only matters in XML mode; text mode uses the node's Value and
            // ignores it.
            var dataToEncode = asXml ? Commands.GetXmlString(sourceNode, excludeSourceRoot) : sourceNode.Value;
            string result = EncodeAttachment(fileName, dataToEncode);
            return new CommandResult { Result = result, Success = SuccessValue.True };
        }

        internal static string EncodeAttachment(string fileName, string toEncode)
        {
            // Each step runs through TryFunction with its own message, so a failure while getting
            // the bytes and a failure while building the base64 attachment are reported
            // differently.
            var bytes = TryFunction(() => Encoding.UTF8.GetBytes(toEncode), Error_Unicode_Encode);
            var result = TryFunction(() => Base64.GetBase64Attachment(bytes, fileName), Error_Base64_Encode);
            return result;
        }
    }
}
