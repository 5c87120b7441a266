/*
 * Converts a JSON string into XML and writes it into an element of a form data source. Execute
 * locates the destination, which must be an element, and converts the JSON with JsonConvert.ToXml.
 * It then clears the destination's children, copies the converted root's type attribute onto it
 * and appends each child of the converted root.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Xml.XPath;


namespace Norrevik.Tools.RulesLibrary
{
    internal class JsonToXml : CommandStarter
    {
        private const string PARAM_JSON = "json";

        [ExcludeFromCodeCoverage]
        protected override IEnumerable<QRulesParameter> RequiredParameters
        {
            get
            {
                return new QRulesParameterSet
                       {
                               {PARAM_XPATH, "XPath of the location where the converted JSON should be inserted"},
                               {PARAM_JSON, "JSON to convert into XML. Use /json-xpath (and optionally /json-dsname) to get the JSON from a field in the form."},
                       };
            }
        }

        [ExcludeFromCodeCoverage]
        protected override IEnumerable<QRulesParameter> OptionalParameters
        {
            get
            {
                return new QRulesParameterSet
                       {
                               {PARAM_DSNAME, "Name of the data source where the converted JSON should be inserted"},
                       };
            }
        }

        /// <summary>
        /// Works on a clone so the caller's navigator stays on the element. An existing attribute
        /// in no namespace is overwritten; otherwise a new one is created.
        /// </summary>
        private static void SetAttribute(XPathNavigator nav, string name, string value)
        {            
            nav = nav.Clone();
            if(nav.MoveToAttribute(name, string.Empty))
                nav.SetValue(value);
            else
                nav.CreateAttribute(string.Empty, name, string.Empty, value);
        }

        protected override ICommandResult Execute()
        {
            var xpath = Commands.GetParamValue(PARAM_XPATH);
            var json = Commands.GetParamValue(PARAM_JSON);            
            var dsname = Commands.GetParamValue(PARAM_DSNAME);

            var dataSource = Commands.GetDataSource(dsname);
            var destinationNode = Commands.GetValidNode(dataSource, xpath, "Could not locate the destination node.");

            // Attributes, text and other non-element nodes cannot receive children or attributes,
            // so they are rejected up front.
            if (destinationNode.NodeType != XPathNodeType.Element)
            {
                throw new RulesLibraryException("Destination node must be an element.");
            }

            var newXml = JsonConvert.ToXml(json, null);
            var newXmlNav = newXml.CreateNavigator();
            // Existing children are removed first, so the converted content replaces the old
            // content rather than adding to it.
            Commands.RemoveChildren(destinationNode);

            // The converted root's type attribute is carried over, because only the root's
            // children are moved across below.
            var typeValue = newXmlNav.GetAttribute(PARAM_TYPE);
            SetAttribute(destinationNode, PARAM_TYPE, typeValue);

            // SelectChildren with All takes every kind of child node, text included, not just
            // elements.
            foreach (var child in newXmlNav.SelectChildren(XPathNodeType.All).OfType<XPathNavigator>())
            {
                destinationNode.AppendChild(child);
            }

            return CommandResult.Succeeded;
        }
    }
}
