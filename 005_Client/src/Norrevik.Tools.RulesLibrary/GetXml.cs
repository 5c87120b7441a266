/*
 * Returns the XML markup of one node selected by `/xpath` in the chosen data source. The default
 * XPath "/" selects the document root, so the whole source is returned. Outer XML is returned
 * unless `/inner` is true and `/outer` is not. The markup is read inside `Commands.TryFunction`,
 * together with `GETXML_ERROR_FAILED_TO_DETERMINE_VALUE`.
 */
using System.Xml.XPath;

namespace Norrevik.Tools.RulesLibrary
{
    internal class GetXml : CommandStarter
    {
        private const string GETXML_ERROR_FAILED_TO_SELECT_SOURCE = "Failed to select source field.";
        private const string GETXML_ERROR_FAILED_TO_DETERMINE_VALUE = "Failed to determine value";

        protected override System.Collections.Generic.IEnumerable<QRulesParameter> OptionalParameters
        {
            get
            {
                return new QRulesParameterSet()
                {
                    { PARAM_DSNAME, "Data Source Name" },
                    { PARAM_XPATH, "XPath to field to get" },
                    { "inner", "(boolean, defaults to false) Get Inner XML of Node" },
                    { "outer", "(boolean, defaults to true) Get Outer XML of Node" },
                };
            }
        }

        protected override ICommandResult Execute()
        {
            var dsname = Commands.GetParamValue(PARAM_DSNAME, null);
            var xpath = Commands.GetParamValue(PARAM_XPATH, "/");
            bool inner = Commands.GetBoolParamValue("inner", false);
            bool outer = Commands.GetBoolParamValue("outer", false);

            XPathNavigator target = Commands.GetValidNode(Commands.GetDataSource(dsname), xpath, GETXML_ERROR_FAILED_TO_SELECT_SOURCE);

            return Commands.TryFunction(() =>
            {
                if (target == null)
                {
                    return CommandResult.Failed.WithError(GETXML_ERROR_FAILED_TO_SELECT_SOURCE);
                }
                
                // `/outer` takes precedence when both flags are true. Inner XML is used only for
                // inner=true with outer left false, and inner=false gives outer XML whatever
                // `/outer` says.
                bool useOuterValue = outer || !inner;
                string value = useOuterValue ? target.OuterXml : target.InnerXml;
                return CommandResult.Succeeded.WithResult(value);
            }, GETXML_ERROR_FAILED_TO_DETERMINE_VALUE);
        }
    }
}
