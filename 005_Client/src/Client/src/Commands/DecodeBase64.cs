/*
 * Reads Base64 text from a node in a form data source, decodes it to a UTF-8 string and returns
 * that string. When asxml is true, which is the default, the decoded text is also parsed as XML
 * and written into a destination node, either whole or without its root element. Parameter
 * combinations are checked before any data source is read, so an invalid call fails without
 * touching nodes. Decoding runs in two wrapped steps, Base64 to bytes and then bytes to text, and
 * each step has its own error message.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Services;
using System.Data;
using System.Xml.XPath;
using System.Text;
using Microsoft.Office.InfoPath;

namespace Norrevik.Tools.RulesLibrary
{
    class DecodeBase64 : CommandStarter
    {
        private const string DECODEBASE64_ERROR_USAGE = @"Usage is:

DecodeBase64
	[/sourceds=Name of the data source where the Base64 data is located]
	/sourcepath=XPath of the location of the Base64 data
	[/destds=Data source where the decoded XML should be deposited (if using asxml=true)]
	[/destpath=XPath of the location where the decoded XML should be deposited (if using asxml=true)]
	[/asxml=(boolean) Convert the decoded string to XML and insert it into one of the form's data sources (true by default)]
	[/excludesourceroot=(boolean) When treating the decoded string as XML, inserts everything except the XML root into the destination location (true by default)]";

        protected override string UsageText
        {
            get { return DECODEBASE64_ERROR_USAGE; }
        }

        static QRulesParameter[] Required = new QRulesParameter[]
            {
                PARAM_SOURCEPATH
            };
        protected override IEnumerable<QRulesParameter> RequiredParameters
        {
            get { return Required; }
        }

        static QRulesParameter[] Optional = new QRulesParameter[]
            {
                PARAM_SOURCEDS, 
                PARAM_DESTDS, 
                PARAM_DESTPATH, 
                PARAM_ASXML,
                PARAM_EXCLUDESOURCEROOT,
            };
        protected override IEnumerable<QRulesParameter> OptionalParameters
        {
            get { return Optional; }
        }

        protected override ICommandResult Execute()
        {
            string sourceds = Commands.GetParamValue(PARAM_SOURCEDS, null);
            string sourcepath = Commands.GetParamValue(PARAM_SOURCEPATH, null);
            string destds = Commands.GetParamValue(PARAM_DESTDS, null);
            string destpath = Commands.GetParamValue(PARAM_DESTPATH, null);
            bool asxml = Commands.GetBoolParamValue(PARAM_ASXML, true);
            // The raw value is read only to tell whether excludesourceroot was given at all. The
            // boolean read below falls back to true, so it cannot show that the parameter is
            // absent.
            string str = Commands.GetParamValue(PARAM_EXCLUDESOURCEROOT, null);
            bool excludeSourceRoot = Commands.GetBoolParamValue(PARAM_EXCLUDESOURCEROOT, true);

            if (asxml)
            {
                // destpath is mandatory for XML insertion, while destds may stay empty.
                if (string.IsNullOrEmpty(destpath))
                    throw new RulesLibraryException("destpath must be specified if asxml is true or unspecified.");
            }
            else
            {
                if (!string.IsNullOrEmpty(destpath) || !string.IsNullOrEmpty(destds))
                    throw new RulesLibraryException("destds and destpath must not be specified if asxml is false.");
                // With asxml false nothing is inserted, so any destination or root option is
                // rejected rather than silently ignored.
                if (!(str == null))
                {
                    throw new RulesLibraryException("excludesourceroot must not be specified if asxml is false.");
                }
            }

            XPathNavigator source = Commands.GetDataSource(sourceds);
            XPathNavigator sourceNode = Commands.GetValidNode(source, sourcepath, "Unable to locate base64 data source node.");
            string decodedString = DecodeBase64Data(sourceNode.Value);

            if (asxml)
            {
                XPathNavigator destNode = Commands.GetValidNode(Commands.GetDataSource(destds), destpath, "Unable to locate destination node.");
                InsertDecodedBase64(decodedString, destNode, excludeSourceRoot);
            }

            // The decoded string is returned in both modes, even after it has been inserted as
            // XML.
            return new CommandResult() { Result = decodedString, Success = SuccessValue.True };
        }

        private static void InsertDecodedBase64(string decodedString, XPathNavigator destNode, bool excludeSourceRoot)
        {
            try
            {
                // Trimming removes leading whitespace, which an XML parser rejects before an XML
                // declaration. Setting InnerXml replaces every existing child of the destination
                // node.
                destNode.InnerXml = Commands.GetXmlString(decodedString.Trim().ToXmlDocument().DocumentElement.CreateNavigator(), excludeSourceRoot);
            }
            catch (Exception ex)
            {
                throw new RulesLibraryException("An error occurred setting the destination XML: " + ex.Message);
            }
        }

        private static string DecodeBase64Data(string sourceValue)
        {
            byte[] sourceBytes = TryConvertFromBase64(sourceValue);
            string sourceString = TryConvertFromBytes(sourceBytes);
            return sourceString;
        }

        private static string TryConvertFromBytes(byte[] sourceBytes)
        {
            // The decoded bytes are read as UTF-8. Invalid UTF-8 sequences become replacement
            // characters instead of throwing.
            return Commands.TryFunction<string>(
                () => System.Text.Encoding.UTF8.GetString(sourceBytes),
                "An error occurred converting the base64 data to text.");
        }

        private static byte[] TryConvertFromBase64(string sourceValue)
        {
            // GetBase64Values also reports an image type, a header and an index. These are
            // discarded here, and only the decoded bytes are used.
            return Commands.TryFunction<byte[]>(
                () => { byte[] sourceBytes; string imageType, base64header; int base64Index; Commands.GetBase64Values(sourceValue, out imageType, out base64header, out base64Index, out sourceBytes); return sourceBytes; },
                "The source value does not appear to be a valid Base64 value.");
        }
    }
}
