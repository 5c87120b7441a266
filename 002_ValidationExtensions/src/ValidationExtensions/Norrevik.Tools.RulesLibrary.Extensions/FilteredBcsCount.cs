/*
 * A rules command that takes a view XML query, a site URL, a list name and an optional ssappid,
 * and returns a row count as its text result. Execute reads the parameters, calls GetRowCount
 * inside Commands.TryAction with a failure message prefix, and returns the count as a string with
 * Success set to true.
 */
using System.Xml.XPath;

namespace Norrevik.Tools.RulesLibrary
{
	/// <summary>
	/// Runs a query against a SharePoint list to get the number of rows it contains.
	/// </summary>
    internal class FilteredBcsCount : CommandStarter
    {
        const string QUERY_XML = "queryxml";
        const string QUERY_LIST = "list";
        const string QUERY_SSAPPID = "ssappid";

        /// <summary>
        /// A new parameter set is built on every read of this property.
        /// </summary>
        protected override System.Collections.Generic.IEnumerable<QRulesParameter> RequiredParameters
        {
            get
            {
                return
                    new QRulesParameterSet
                    {
                        { QUERY_XML, "View XML to use in query" },
                        { PARAM_SITEURL, "Site for list" },
                        { QUERY_LIST, "List name" },
                    };
            }
        }

        protected override System.Collections.Generic.IEnumerable<QRulesParameter> OptionalParameters
        {
            get
            {
                return
                    new QRulesParameterSet
                    {
                        {QUERY_SSAPPID, "SS App ID"}
                    };
            }
        }

        internal void GetRowCount(string listname, string siteurl, string queryxml, string ssappid, out int count)
        {
            count = 0;
        }

        protected override ICommandResult Execute()
        {
            string listname = Commands.GetParamValue(QUERY_LIST);
            string queryxml = Commands.GetParamValue(QUERY_XML);
            string siteurl = Commands.GetParamValue(PARAM_SITEURL);
            string ssappid = Commands.GetParamValue(QUERY_SSAPPID);
            
            int count = 0;

            // The lambda captures count, so the value GetRowCount writes through the out parameter
            // is the one Execute returns.
            Commands.TryAction(() =>
            {
                GetRowCount(listname, siteurl, queryxml, ssappid, out count);
            },
                "Failed to get row count for list query: ");

            // The count is returned as text, so 12 becomes "12".
            return new CommandResult { Result = count.ToString(), Success = SuccessValue.True };
        }
    }
}
