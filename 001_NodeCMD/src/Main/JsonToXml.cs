using System.Collections.Generic;
using System.Xml.XPath;

namespace Norrevik.Tools.RulesLibrary
{
	internal class JsonToXml : CommandStarter
	{
		private static void SetAttribute(XPathNavigator nav, string name, string value)
		{
			// clone to preserve the navigator location
			nav = nav.Clone();
			//Try to move to the specified attribute
			if (nav.MoveToAttribute(name, ""))
			{
				//It exists, so set the value
				nav.SetValue(value);
				return;
			}
			//and if it doesn't exist, create it and set the value.
			nav.CreateAttribute("", name, "", value);
		}

		protected override ICommandResult Execute()
		{
			var xpath = Commands.GetParamValue(PARAM_XPATH);
			var json = Commands.GetParamValue(PARAM_JSON);
			var destNode = Commands.GetValidNode(Commands.GetDataSource(Commands.GetParamValue(PARAM_DSNAME)), xpath, "Could not locate the destination node.");
			if (destNode.NodeType != XPathNodeType.Element)
				throw new RulesLibraryException("Destination node must be an element.");
			var newData = JsonConvert.ToXml(json);
			var newDataNav = newData.CreateNavigator();
			Commands.RemoveChildren(destNode);
			//Set the attribute on the destination node.
			var type = newDataNav.GetAttribute(PARAM_TYPE);
			SetAttribute(destNode, PARAM_TYPE, type);
			//add all the children (attributes too.)
			foreach (XPathNavigator child in newDataNav.SelectChildren(XPathNodeType.All))
				destNode.AppendChild(child);
			return CommandResult.Succeeded;
		}

		protected override IEnumerable<QRulesParameter> RequiredParameters
		{
			get
			{
				return new QRulesParameterSet {
		{PARAM_XPATH, "XPath of the location where the converted JSON should be inserted"},
		{PARAM_JSON, "JSON to convert into XML. Use /json-xpath (and optionally /json-dsname) to get the JSON from a field in the form."}
		};
			}

		}

		protected override IEnumerable<QRulesParameter> OptionalParameters
		{
			get
			{
				return new QRulesParameterSet {
		{PARAM_DSNAME, "Name of the data source where the converted JSON should be inserted"}
		};
			}

		}

		private const string PARAM_JSON = "json";
	}

}
