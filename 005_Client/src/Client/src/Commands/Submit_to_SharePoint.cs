/*
 * Submits a form data source through a named file submit data connection, optionally to a
 * different folder for this one call. The connection must be a FileSubmitConnection. When a url is
 * given, the connection's FolderUrl is swapped in for the call and put back afterwards.
 */
using System.Collections.Generic;
using System.Web.Services;
using System.Xml.XPath;
using Microsoft.Office.InfoPath;
using System.Collections;

namespace Norrevik.Tools.RulesLibrary
{
    class SubmitToSharePoint : CommandStarter
    {
        private const string SUBMITTOSHAREPOINT_ERROR_FAILED_TO_SAVE = "Failed to save to SharePoint. URL = '{0}'.";
        private const string SUBMITTOSHAREPOINT_ERROR_FAILED_CHECK = "Failed while checking for existing file: {0}";
        private const string SUBMITTOSHAREPOINT_INCORRECT_DATACONNECTION_TYPE = "Invalid connection type for dssubmit";

        protected override IEnumerable<QRulesParameter> OptionalParameters
        {
            get
            {
                return new QRulesParameterSet()
                {
                    { PARAM_DSNAME, "Data Source Name" },
                    { PARAM_OVERWRITE, "Allow overwriting the target file" },
                    { PARAM_URL, "Folder location to save" },
                };
            }
        }

        protected override IEnumerable<QRulesParameter> RequiredParameters
        {
            get
            {
                return new QRulesParameterSet()
                {
                    { "dssubmit", "Submit Data Connection Name" },
                };
            }
        }

        protected override ICommandResult Execute()
        {
            string source = Commands.GetParamValue(PARAM_DSNAME, null);
            bool overwrite = Commands.GetBoolParamValue(PARAM_OVERWRITE, false);
            string dssubmit = Commands.GetParamValue("dssubmit", null);
            string url = Commands.GetParamValue(PARAM_URL, null);

            PerformSubmit(source, dssubmit, overwrite, url);

            // Success is returned only if PerformSubmit completes without throwing.
            return CommandResult.Succeeded;
        }

        private void PerformSubmit(string domName, string dsnamesubmit, bool overwriteExisting, string url)
        {
            FileSubmitConnection conn;
            XPathNavigator source = Commands.GetDataSource(domName);
            // The as cast yields null for any other connection type, so a wrong type is reported
            // as an invalid connection rather than as a cast exception.
            conn = Commands.GetDataConnection(dsnamesubmit) as FileSubmitConnection;

            if (conn == null)
                throw new RulesLibraryException(SUBMITTOSHAREPOINT_INCORRECT_DATACONNECTION_TYPE);

            string originalFolderUrl = null;
            try
            {
                // The original folder is remembered only when overriding, so an empty url leaves
                // the connection's folder untouched.
                if (!string.IsNullOrEmpty(url))
                {
                    originalFolderUrl = conn.FolderUrl;
                    conn.FolderUrl = url;
                }
                conn.Execute(source);
            }
            finally
            {
                // This runs even when Execute throws, so a failed submit does not leave the
                // connection pointing at the override folder.
                if (originalFolderUrl != null)
                    conn.FolderUrl = originalFolderUrl;
            }
        }
    }
}
