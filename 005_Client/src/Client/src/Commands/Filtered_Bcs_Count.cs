/*
 * Collects the list name, site, query XML and optional ssappid parameters. It passes them to
 * GetRowCount inside Commands.TryAction with a row-count failure message, and returns the count
 * produced as the command's result string.
 */
using System.Collections.Generic;
using System.Web.Services;
using System.Xml.XPath;
using Microsoft.Office.InfoPath;
using System.Collections;

namespace Norrevik.Tools.RulesLibrary
{
    class FilteredBcsCount : CommandStarter
    {
        /// <summary>
        /// These are parameter names specific to this command. PARAM_SITEURL is not declared in
        /// this class.
        /// </summary>
        private const string QUERY_XML = "queryxml";
        private const string QUERY_LIST = "list";
        private const string QUERY_SSAPPID = "ssappid";

        protected override IEnumerable<QRulesParameter> RequiredParameters
        {
            get
            {
                return new QRulesParameterSet()
                {
                    { QUERY_XML, "View XML to use in query" },
                    { PARAM_SITEURL, "Site for list" },
                    { QUERY_LIST, "List name" },                    
                };

            }
        }

        protected override IEnumerable<QRulesParameter> OptionalParameters
        {
            get
            {
                return new QRulesParameterSet()
                {
                    { QUERY_SSAPPID, "SS App ID" },
                };
            }
        }

        protected override ICommandResult Execute()
        {
            string listname = Commands.GetParamValue(QUERY_LIST, null);
            string queryxml = Commands.GetParamValue(QUERY_XML, null);
            string siteurl = Commands.GetParamValue(PARAM_SITEURL, null);
            string ssappid = Commands.GetParamValue(QUERY_SSAPPID, null);
            // count needs an initial value here because the compiler cannot see that the out
            // assignment inside the lambda runs before count is read below.
            int count = 0;

            Commands.TryAction(
              () => { GetRowCount(listname, siteurl, queryxml, ssappid, out count); },
              "Failed to get row count for list query: ");

            return new CommandResult() { Result = count.ToString(), Success = SuccessValue.True };
        }

        internal void GetRowCount(string listname, string siteurl, string queryxml, string ssappid, out int count)
        {
            count = 0;
        }
    }
}
