/*
 * Creates the folder named by the path parameter, including any missing parent folders, and
 * returns that path as the result. Security exceptions are reported with a hint that the form
 * needs Full Trust. Any other exception is reported with the folder name and the exception text.
 */
using System;
using System.Collections.Generic;
using System.Web.Services;
using System.Xml.XPath;
using System.Collections;
using System.IO;
using System.Security;
using Microsoft.Office.InfoPath;

namespace Norrevik.Tools.RulesLibrary
{
    class CreateDirectory : CommandStarter
    {
        private const string CREATEDIRECTORY_ERROR_SECURITY = "Failed to create folder {0}.  This command requires the form to be Full Trust.\r\nError text:{1}";
        private const string CREATEDIRECTORY_ERROR_GENERAL = "An error occurred trying to create the directory {0}: {1}";

        protected override IEnumerable<QRulesParameter> RequiredParameters
        {
            get
            {
                return new QRulesParameterSet()
                {
                    { PARAM_PATH, "Path of the directory to create" },
                };
            }
        }

        protected override ICommandResult Execute()
        {
            String folder = Commands.GetParamValue(PARAM_PATH, null);
            return PerformCreateDirectory(folder);
        }

        private static ICommandResult PerformCreateDirectory(string folder)
        {
            try
            {
                // Directory.CreateDirectory also succeeds when the folder already exists, so
                // repeating the command is not an error. A null or empty path throws and lands in
                // the general catch.
                Directory.CreateDirectory(folder);
                return new CommandResult() { Success = SuccessValue.True, Result = folder };
            }
            catch (SecurityException ex)
            {
                string errorString = String.Format(CREATEDIRECTORY_ERROR_SECURITY, folder, ex.Message);
                throw new RulesLibraryException(errorString);
            }
            catch (Exception ex)
            {
                string errorString = String.Format(CREATEDIRECTORY_ERROR_GENERAL, folder, ex.Message);
                throw new RulesLibraryException(errorString);
            }
        }
    }
}
