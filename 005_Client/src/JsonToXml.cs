/*
 * Implements a command that replaces the content of a form element with the XML form of a JSON
 * value. Execute locates the destination element, converts the JSON with JsonConvert.ToXml and
 * clears the element's children. It then copies the converted root's type attribute onto the
 * element and moves over the converted root's child nodes, so the destination itself takes the
 * place of the root.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;

namespace Norrevik.Tools.RulesLibrary
{
    internal class JsonToXml : CommandStarter
    {
        private const string PARAM_JSON = "json";

        protected override IEnumerable<QRulesParameter> RequiredParameters {
            get {
                return new QRulesParameterSet {
                    { PARAM_XPATH, "XPath of the location where the converted JSON should be inserted"},
                    { PARAM_JSON, "JSON to convert into XML. Use /json-xpath (and optionally /json-dsname) to get the JSON from a field in the form." },
                };
            }
        }

        protected override IEnumerable<QRulesParameter> OptionalParameters {
            get {
                return new QRulesParameterSet {
                    { PARAM_DSNAME, "Name of the data source where the converted JSON should be inserted" },
                };
            }
        }

        static void SetAttribute(XPathNavigator nav, string name, string value) {
            // The clone keeps the caller's navigator on the element, because MoveToAttribute moves
            // the navigator it is called on.
            nav = nav.Clone();
            if (nav.MoveToAttribute(name, "")) {
                nav.SetValue(value);
            } else {
                nav.CreateAttribute("", name, "", value);
            }
        }

        protected override ICommandResult Execute() {
            var xpath = Commands.GetParamValue(PARAM_XPATH);
            var json = Commands.GetParamValue(PARAM_JSON);
            var dsname = Commands.GetParamValue(PARAM_DSNAME);

            var xml = Commands.GetDataSource(dsname);

            var node = Commands.GetValidNode(xml, xpath, "Could not locate the destination node.");

            if (node.NodeType != XPathNodeType.Element)
                throw new RulesLibraryException("Destination node must be an element.");
               
            var jsonXml = JsonConvert.ToXml(json).CreateNavigator();

            Commands.RemoveChildren(node);

            var type = jsonXml.GetAttribute(PARAM_TYPE);
            SetAttribute(node, PARAM_TYPE, type);

            // All child nodes are taken, so a scalar such as 5 brings over its text node and an
            // object brings over its member elements.
            foreach (XPathNavigator child in jsonXml.SelectChildren(XPathNodeType.All)) {
                node.AppendChild(child);
            }

            return CommandResult.Succeeded;
        }
    }
}
