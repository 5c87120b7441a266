/*
 * Implements a command that sets the inner XML of every node matched by a destination path to a
 * given XML string, optionally unwrapping the string's root element first. The value is prepared
 * once and then written to each matched node inside Commands.TryAction.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;

namespace Norrevik.Tools.RulesLibrary
{
    internal class SetXml : CommandStarter
    {
        protected override IEnumerable<QRulesParameter> RequiredParameters {
            get {
                return new QRulesParameterSet {
			        { PARAM_DESTPATH, "Destination path"},
                    { PARAM_VALUE, "XML value to set"}
                };
            }
        }

        protected override IEnumerable<QRulesParameter> OptionalParameters {
            get {
                return new QRulesParameterSet {
                    {PARAM_DESTDS,"Destination data source"},
                    {PARAM_EXCLUDESOURCEROOT,"(boolean) - When true, excludes the root element of the source node from the inserted XML"}
                };
            }
        }

        protected override ICommandResult Execute() {

            var destDsName = Commands.GetParamValue(PARAM_DESTDS);
            var destPath = Commands.GetParamValue(PARAM_DESTPATH);

            var xmlValue = Commands.GetParamValue(PARAM_VALUE);
            var excludeRoot = Commands.GetBoolParamValue(PARAM_EXCLUDESOURCEROOT);

            var xmlToUse = GetXmlToUse(xmlValue, excludeRoot);

            var destContext = Commands.GetDataSource(destDsName);

            var destNodes = Commands.GetValidNodeSet(destContext, destPath, "Unable to locate the destination node.");

            SetXmlValue(xmlToUse, destNodes);

            return CommandResult.Succeeded;
        }

        private static void SetXmlValue(string xmlToUse, XPathNodeIterator destNodes) {
            Commands.TryAction(() => {
                foreach (XPathNavigator destNode in destNodes) {
                    // Each node's existing content is replaced, not appended to.
                    destNode.InnerXml = xmlToUse;
                }
            },
            "Unable to set the XML to the destination node(s).");
        }

        private string GetXmlToUse(string value, bool excludeRoot) {
            // With excludeRoot, "<a><b/><c/></a>" becomes "<b/><c/>", and the value must then
            // parse as a document; without it, the string is used as given.
            return excludeRoot ? value.ToXmlDocument().DocumentElement.InnerXml : value;
        }
    }
}
