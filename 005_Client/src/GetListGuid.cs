/*
 * Looks up a SharePoint list's ID by its title. Execute reads the data connection name and the
 * list name. GetGuidForListName then runs the connection and searches its data source for a List
 * element whose Title attribute equals the name. That element's ID attribute becomes the command
 * result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;

namespace Norrevik.Tools.RulesLibrary {
    /// <summary>
    /// Implements the GetListGuid command.
    /// </summary>
    internal class GetListGuid : CommandStarter {

        protected String PARAM_LIST_NAME = "listname";

        protected override IEnumerable<QRulesParameter> RequiredParameters {
            get {
                return new QRulesParameterSet {
                    { PARAM_DSNAME, DsNameDesc },
                    { PARAM_LIST_NAME, ListNameDesc }
                };
            }
        }

        protected String DsNameDesc = "The data connection to the GetListCollection method of the Lists web service.";
        protected String ListNameDesc = "The name of the list to return the GUID for";

        protected override ICommandResult Execute() {
            String dsname = Commands.GetParamValue(PARAM_DSNAME);
            Commands.VerifyDataConnectionExists(dsname);
            String listname = Commands.GetParamValue(PARAM_LIST_NAME);
            String guid = "";

            Commands.TryAction(() => {
                GetGuidForListName(dsname, listname, out guid);
            }, "Failed to get GUID for list: ");
            return new CommandResult { Result = guid, Success = SuccessValue.True };
        }

        internal void GetGuidForListName(String dsname, String listname, out String guid) {
            Microsoft.Office.InfoPath.WebServiceConnection wsCon = (Microsoft.Office.InfoPath.WebServiceConnection)Commands.FormHost.DataConnections[dsname];

            String soapNodeId = String.Empty;
            wsCon.Execute();
            // local-name() matches the List element in whatever namespace the response uses, and
            // the title goes through ToXPathLiteral so that quotes in it cannot break the
            // expression.
            XPathNavigator listNode = Commands.GetValidNode(Commands.GetDataSource(dsname), String.Format("//*[local-name() = 'List'][@Title={0}]", ToXPathLiteral(listname)), "Failed to find List node from GetListCollection data connection.");
            soapNodeId = Commands.GetValidNode(listNode, "@ID", "Failed to get GUID from List node.").Value;
            guid = soapNodeId;
        }

        private static String ToXPathLiteral(String value) {
            value = value ?? String.Empty;
            // Tasks becomes 'Tasks', O'Brien becomes "O'Brien", and a'b"c becomes concat('a', "'",
            // 'b"c'), because XPath 1.0 literals have no escape for their own quote character.
            if (!value.Contains("'"))
                return "'" + value + "'";
            if (!value.Contains("\""))
                return "\"" + value + "\"";
            return "concat('" + value.Replace("'", "', \"'\", '") + "')";
        }

    }
}
