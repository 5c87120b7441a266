/*
 * A rules command that returns the GUID of a SharePoint list, found by its title, as its text
 * result. It uses the data connection named by the dsname parameter. In browser mode a separate
 * method does the lookup; otherwise the connection is executed and the List element with a
 * matching Title supplies its ID attribute.
 */
using System;

namespace Norrevik.Tools.RulesLibrary
{
	/// <summary>
	/// Gets the GUID for a given list in a given site
	/// </summary>
	internal class GetListGuid : CommandStarter
    {
        protected string PARAM_LIST_NAME = "listname";
        protected string DsNameDesc = "The data connection to the GetListCollection method of the Lists web service.";
        protected string ListNameDesc = "The name of the list to return the GUID for";

        protected override System.Collections.Generic.IEnumerable<QRulesParameter> RequiredParameters
        {
            get
            {
                return
                    new QRulesParameterSet
                    {
                        {PARAM_DSNAME, DsNameDesc},
                        {PARAM_LIST_NAME, ListNameDesc}
                    };
            }
        }

		protected override ICommandResult Execute()
		{
			string dsname = Commands.GetParamValue(PARAM_DSNAME);
			// Checks the connection before any lookup, so a wrong name fails early.
			Commands.VerifyDataConnectionExists(dsname);
			string listname = Commands.GetParamValue(PARAM_LIST_NAME);

			string guid = "";

			Commands.TryAction(() =>
				{
					GetGuidForListName(dsname, listname, out guid);
				},
				"Failed to get GUID for list: ");

			return new CommandResult { Result = guid, Success = SuccessValue.True };
		}

        internal void GetGuidForListName(string dsname, string listname, out string guid)
        {
			var connections = Commands.FormHost.DataConnections;
            // The connection must be a WebServiceConnection; any other kind fails this cast.
            var webService = (WebServiceConnection)connections[dsname];

			string result = string.Empty;
			
			if (Commands.UseBrowserAPIs())
			{
				result = GetGuidForListNameIPFS(webService, listname);
			}
			else
			{
				// Runs the connection so its data source holds current results before it is
				// queried.
				webService.Execute();

				// local-name() matches the List element in any namespace, and the title goes
				// through ToXPathLiteral so quotes in it cannot break the query.
				var listNode = Commands.GetValidNode(Commands.GetDataSource(dsname), String.Format("//*[local-name() = 'List'][@Title={0}]", ToXPathLiteral(listname)), "Failed to find List node from GetListCollection data connection.");

				result = Commands.GetValidNode(listNode, "@ID", "Failed to get GUID from List node.").Value;
			}

			guid = result;
        }

        private static string ToXPathLiteral(string value)
        {
            if (value == null) return "''";
            // Single quotes are used unless the value contains one; for example, it's is wrapped
            // as "it's".
            if (!value.Contains("'")) return "'" + value + "'";
            if (!value.Contains("\"")) return "\"" + value + "\"";
            // XPath 1.0 strings have no escape syntax, so a value containing both quote kinds is
            // split at each single quote: a'b"c becomes concat('a', "'", 'b"c').
            return "concat('" + value.Replace("'", "', \"'\", '") + "')";
        }
    }
}
