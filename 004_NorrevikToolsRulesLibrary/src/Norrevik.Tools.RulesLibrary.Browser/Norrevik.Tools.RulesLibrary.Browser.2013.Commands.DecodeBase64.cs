/*
 * Decodes Base64 text read from a node in a form data source into a UTF-8 string and returns that
 * string as the command result. By default it also parses the string as XML and writes it into a
 * destination node. Execute first validates the combination of parameters, then finds the source
 * node and decodes it through TryConvertFromBase64 and TryConvertFromBytes. Only when asxml holds
 * does it find the destination and call InsertDecodedBase64. A failure at each stage surfaces as a
 * RulesLibraryException with a message for that stage.
 */
namespace Norrevik.Tools.RulesLibrary
{
	using System;
	using System.Collections.Generic;
	using System.Xml;
	using System.Xml.XPath;
	using Microsoft.Office.InfoPath;
	using System.Xml.Xsl;

	using System.Resources;

	using System.Text;


	
        internal class DecodeBase64 : CommandStarter
        {
            /// <summary>
            /// UsageText returns this text; it marks sourcepath as the only mandatory switch,
            /// matching Required, and lists the rest as in Optional.
            /// </summary>
            private const string DECODEBASE64_ERROR_USAGE
                = "Usage is:\r\n\r\n" +
                "DecodeBase64\r\n" +
                "\t[/sourceds=Name of the data source where the Base64 data is located]\r\n" +
                "\t/sourcepath=XPath of the location of the Base64 data\r\n" +
                "\t[/destds=Data source where the decoded XML should be deposited (if using asxml=true)]\r\n" +
                "\t[/destpath=XPath of the location where the decoded XML should be deposited (if using asxml=true)]\r\n" +
                "\t[/asxml=(boolean) Convert the decoded string to XML and insert it into one of the form's data sources (true by default)]\r\n" +
                "\t[/excludesourceroot=(boolean) When treating the decoded string as XML, inserts everything except the XML root into the destination location (true by default)]";
            /// <summary>
            /// These static arrays are shared by all instances, and the parameter overrides return
            /// the same arrays instead of building a new set on each call.
            /// </summary>
            private static QRulesParameter[] Required = new QRulesParameter[] { PARAM_SOURCEPATH };
            private static QRulesParameter[] Optional = new QRulesParameter[] { PARAM_SOURCEDS, PARAM_DESTDS, PARAM_DESTPATH, PARAM_ASXML, PARAM_EXCLUDESOURCEROOT };
            protected override string UsageText
            {
                get
                {
                    return DecodeBase64.DECODEBASE64_ERROR_USAGE;
                }
            }

            protected override IEnumerable<QRulesParameter> RequiredParameters
            {
                get
                {
                    return Required;
                }
            }

            protected override IEnumerable<QRulesParameter> OptionalParameters
            {
                get
                {
                    return Optional;
                }
            }

            protected override ICommandResult Execute()
            {
                string sourceDs = Commands.GetParamValue(PARAM_SOURCEDS);
                string sourcePath = Commands.GetParamValue(PARAM_SOURCEPATH);
                string destDs = Commands.GetParamValue(PARAM_DESTDS);
                string destPath = Commands.GetParamValue(PARAM_DESTPATH);
                // asxml and excludesourceroot both default to true when not supplied.
                bool asXml = Commands.GetBoolParamValue(PARAM_ASXML, true);
                // The raw string is kept alongside the boolean so the check below can tell an
                // explicit excludesourceroot from the default.
                string excludeSourceRootStr = Commands.GetParamValue(PARAM_EXCLUDESOURCEROOT);
                bool excludeSourceRoot = Commands.GetBoolParamValue(PARAM_EXCLUDESOURCEROOT, true);
                // With asxml true, whether given or by default, destpath is mandatory. With asxml
                // false, none of destds, destpath or excludesourceroot may appear, since nothing
                // is written.
                if (asXml)
                {
                    if (String.IsNullOrEmpty(destPath))
                    {
                        throw new RulesLibraryException("destpath must be specified if asxml is true or unspecified.");
                    }
                }
                else
                {
                    if (!String.IsNullOrEmpty(destPath) || !String.IsNullOrEmpty(destDs))
                    {
                        throw new RulesLibraryException("destds and destpath must not be specified if asxml is false.");
                    }
                    if (excludeSourceRootStr != null)
                    {
                        throw new RulesLibraryException("excludesourceroot must not be specified if asxml is false.");
                    }
                }
                XPathNavigator sourceDataSource = Commands.GetDataSource(sourceDs);
                XPathNavigator sourceNode = Commands.GetValidNode(sourceDataSource, sourcePath, "Unable to locate base64 data source node.");
                // Decoding happens before the destination is looked up, so an invalid Base64 value
                // is reported even when destpath is also wrong.
                string decodedString = DecodeBase64Data(sourceNode.Value);

                // If we want the source as XML, get the destination
                // node and put the XML in.
                if (asXml)
                {
                    XPathNavigator destDataSource = Commands.GetDataSource(destDs);
                    XPathNavigator destNode = Commands.GetValidNode(destDataSource, destPath, "Unable to locate destination node.");
                    InsertDecodedBase64(decodedString, destNode, excludeSourceRoot);
                }
                // The decoded text is returned in both modes; with asxml it has already been
                // written to the destination.
                return new CommandResult() { Result = decodedString, Success = SuccessValue.True };
            }

            /// <summary>
            /// The text is trimmed before parsing, because leading whitespace ahead of an XML
            /// declaration would make the XML parser fail. Any exception, including a parse error,
            /// is rethrown as a RulesLibraryException carrying the original message.
            /// </summary>
            private static void InsertDecodedBase64(string decodedString, XPathNavigator destNode, bool excludeSourceRoot)
            {
                try
                {
                    XmlNode docNode = decodedString.Trim().ToXmlDocument().DocumentElement;
                    // The document element is serialised by GetXmlString with excludeSourceRoot
                    // passed on, and the result replaces the destination's inner XML.
                    destNode.InnerXml = Commands.GetXmlString(docNode.CreateNavigator(), excludeSourceRoot);
                }
                catch (Exception ex)
                {
                    throw new RulesLibraryException("An error occurred setting the destination XML: " + ex.Message);
                }
            }

            /// <summary>
            /// Decoding runs in two steps, each with its own error message: Base64 text to bytes,
            /// then bytes to text as UTF-8.
            /// </summary>
            private static string DecodeBase64Data(string sourceValue)
            {
                byte[] sourceBytes = TryConvertFromBase64(sourceValue);
                string decodedString = TryConvertFromBytes(sourceBytes);
                return decodedString;
            }

            private static string TryConvertFromBytes(byte[] sourceBytes)
            {
                return Commands.TryFunction<string>(() => UTF8Encoding.UTF8.GetString(sourceBytes), "An error occurred converting the base64 data to text.");
            }

            private static byte[] TryConvertFromBase64(string sourceValue)
            {
                return Commands.TryFunction<byte[]>(() =>
                {
                    byte[] sourceBytes;
                    string bytePart, padPart;
                    int byteLength;
                    // GetBase64Values also yields the data part, the padding part and the byte
                    // length; only the byte array is used here.
                    Commands.GetBase64Values(sourceValue, out bytePart, out padPart, out byteLength, out sourceBytes);
                    return sourceBytes;
                }, "The source value does not appear to be a valid Base64 value.");
            }
        }
}
