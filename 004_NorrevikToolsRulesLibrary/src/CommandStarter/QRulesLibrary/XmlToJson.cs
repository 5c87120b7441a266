/*
 * Converts an XML node of a data source to a JSON string and returns it as the command's result.
 * Both parameters are optional. With no xpath the whole data source is converted; otherwise the
 * node the xpath locates is converted, and a missing node fails with a message naming the path.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Xml.XPath;


namespace Norrevik.Tools.RulesLibrary
{
    internal class XmlToJson : CommandStarter
    {
        [ExcludeFromCodeCoverage]
        protected override IEnumerable<QRulesParameter> OptionalParameters
        {
            get
            {
                return new QRulesParameterSet
                       {
                               {PARAM_XPATH, "XPath to the node to convert to JSON"},
                               {PARAM_DSNAME, "Name of the data source with the node to convert to JSON"},
                       };
            }
        }

        protected override ICommandResult Execute()
        {
            var xpath = Commands.GetParamValue(PARAM_XPATH);
            var dsname = Commands.GetParamValue(PARAM_DSNAME);

            var dataSource = Commands.GetDataSource(dsname);
            // An empty xpath converts the data source's own navigator instead of going through
            // GetValidNode.
            var destinationNode = string.IsNullOrEmpty(xpath)
                                          ? dataSource
                                          : Commands.GetValidNode(dataSource, xpath, "Could not locate a node at " + xpath);

            var json = JsonConvert.FromXml(destinationNode);

            return CommandResult.Succeeded.WithResult(json);
        }
    }
}
