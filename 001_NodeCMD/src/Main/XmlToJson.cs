/*
 * Converts XML to JSON and returns the text as the command's result. The source is the node at an
 * XPath, or the whole data source when no XPath is given.
 */
using System.Collections.Generic;
using System.Xml.XPath;

namespace Norrevik.Tools.RulesLibrary
{
	class XmlToJson : CommandStarter
	{
		protected override IEnumerable<QRulesParameter> OptionalParameters
		{
			get
			{
				return new QRulesParameterSet
				{
					{ PARAM_XPATH, "XPath to the node to convert to JSON" },
					{ PARAM_DSNAME, "Name of the data source with the node to convert to JSON" }
				};
			}
		}

		protected override ICommandResult Execute()
		{
			var xpath = Commands.GetParamValue(PARAM_XPATH);
			var destds = Commands.GetDataSource(Commands.GetParamValue(PARAM_DSNAME));
			// An XPath that matches no node fails with a message that names the path.
			var json = JsonConvert.FromXml(string.IsNullOrEmpty(xpath) ? destds : Commands.GetValidNode(destds, xpath, "Could not locate a node at " + xpath));
			return CommandResult.Succeeded.WithResult(json);
		}
	}
}
