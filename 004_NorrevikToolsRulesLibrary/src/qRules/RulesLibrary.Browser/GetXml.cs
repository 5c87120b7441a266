/*
 * Returns the XML of one node from a data source, with /xpath defaulting to the root "/". The node
 * is selected first, and TryFunction then builds the result, reporting failures with its own
 * message.
 */
using System.Xml.XPath;

namespace Norrevik.Tools.RulesLibrary
{
	class GetXml : CommandStarter
	{
		const string GETXML_ERROR_FAILED_TO_SELECT_SOURCE = "Failed to select source field.";
		const string GETXML_ERROR_FAILED_TO_DETERMINE_VALUE = "Failed to determine value";

		protected override System.Collections.Generic.IEnumerable<QRulesParameter> OptionalParameters
		{
			get
			{
				return new QRulesParameterSet
				{
					{ PARAM_DSNAME, "Data Source Name" },
					{ PARAM_XPATH, "XPath to field to get" },
					{ "inner", "(boolean, defaults to false) Get Inner XML of Node" },
					{ "outer", "(boolean, defaults to true) Get Outer XML of Node" }
				};
			}
		}

		protected override ICommandResult Execute()
		{
			string dsname = GetParamValue(PARAM_DSNAME, null);
			string xpath = GetParamValue(PARAM_XPATH, "/");

			bool inner = GetBoolParamValue("inner", false);
			bool outer = GetBoolParamValue("outer", false);

			XPathNavigator target = GetValidNode(GetDataSource(dsname), xpath, GETXML_ERROR_FAILED_TO_SELECT_SOURCE);

			return TryFunction(() =>
			{
				if (target == null)
				{
					return CommandResult.Failed.WithError(GETXML_ERROR_FAILED_TO_SELECT_SOURCE);
				}
				else
				{
					// Outer XML is returned unless /inner is true and /outer is false. Only
					// inner=true with outer=false gives InnerXml; every other combination,
					// including both flags true, gives OuterXml.
					string result = (outer || !inner) ? target.OuterXml : target.InnerXml;
					return CommandResult.Succeeded.WithResult(result);
				}
			}, GETXML_ERROR_FAILED_TO_DETERMINE_VALUE);
		}

	}
}
