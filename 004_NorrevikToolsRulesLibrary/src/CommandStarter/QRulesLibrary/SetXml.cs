/*
 * Sets the inner XML of every node matched by a destination path to a given XML string. With
 * excludesourceroot set, the string is parsed and only the content inside its root element is
 * used. The destination data source is optional and is resolved through Commands.GetDataSource.
 */
using System.Collections.Generic;
using System.Xml.XPath;
using System.Linq;
using System.Diagnostics.CodeAnalysis;

namespace Norrevik.Tools.RulesLibrary
{
    internal class SetXml : CommandStarter
    {
        [ExcludeFromCodeCoverage]
        protected override IEnumerable<QRulesParameter> RequiredParameters
        {
            get
            {
                return new QRulesParameterSet
                       {
                               {PARAM_DESTPATH, "Destination path"},
                               {PARAM_VALUE, "XML value to set"}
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
                               {PARAM_DESTDS, "Destination data source"},
                               {PARAM_EXCLUDESOURCEROOT, "(boolean) - When true, excludes the root element of the source node from the inserted XML"},
                       };
            }
        }

        protected override ICommandResult Execute()
        {
            var destds = Commands.GetParamValue(PARAM_DESTDS);
            var destxpath = Commands.GetParamValue(PARAM_DESTPATH);
            var value = Commands.GetParamValue(PARAM_VALUE);
            var excludeRoot = Commands.GetBoolParamValue(PARAM_EXCLUDESOURCEROOT);

            var xmlToUse = GetXmlToUse(value, excludeRoot);

            var destDs = Commands.GetDataSource(destds);
            var destNodes = Commands.GetValidNodeSet(destDs, destxpath, "Unable to locate the destination node.");

            SetXmlValue(xmlToUse, destNodes);

            return CommandResult.Succeeded;
        }

        /// <summary>
        /// Replaces each matched node's InnerXml in turn inside TryAction with the given message.
        /// If a node fails, the nodes processed before it keep the new XML.
        /// </summary>
        private static void SetXmlValue(string xmlToUse, XPathNodeIterator destNodes)
        {
            Commands.TryAction(() =>
                               {
                                   foreach (var node in destNodes)
                                       ((XPathNavigator)node).InnerXml = xmlToUse;
                               }, "Unable to set the XML to the destination node(s).");
        }

        /// <summary>
        /// With excludeRoot, "&lt;a&gt;&lt;b&gt;1&lt;/b&gt;&lt;/a&gt;" yields
        /// "&lt;b&gt;1&lt;/b&gt;". Without it the value is returned unparsed, so malformed XML
        /// surfaces only when InnerXml is set.
        /// </summary>
        private string GetXmlToUse(string value, bool excludeRoot)
        {
            if (!excludeRoot)
                return value;
            return value.ToXmlDocument().DocumentElement.InnerXml;

        }
    }
}
