/*
 * Saves either the form itself or a named data source's XML to a file path. `Execute` validates
 * how `/path`, `/dsname` and `/preservelocation` combine. `SaveToPathInternal` then routes an
 * empty `dsname` to `FormHost` saving and a named one to a direct file write. `CheckOverwrite`
 * runs before either write, so an existing file is refused unless `/overwrite` is true. A
 * `SecurityException` becomes a full-trust message naming the path, and every other error is
 * wrapped in the general message.
 */
using System;
using System.IO;
using System.Security;

namespace Norrevik.Tools.RulesLibrary
{
    internal class SaveToPath : CommandStarter
    {
        private const string PARAM_PRESERVELOCATION = "preservelocation";
        private const string SAVETOPATH_ERROR_NOOVERWRITE = "The file {0} already exists and the overwrite option was not specified.";
        private const string SAVETOPATH_ERROR_SECURITYISSUE = "Failed to save to file {0}.  This command requires the form to be Full Trust.";
        private const string SAVETOPATH_GENERAL_ERROR = "An error occurred saving the file: {0}";

        protected override System.Collections.Generic.IEnumerable<QRulesParameter> OptionalParameters
        {
            get
            {
                return new QRulesParameterSet()
                {
                    { PARAM_PATH, "Path to save to" },
                    { PARAM_DSNAME, "Data Source Name" },
                    { PARAM_OVERWRITE, "Overwrite existing file if it exists.  Default is false." },
                    { PARAM_PRESERVELOCATION, "Maintain the document's current file location if it has already been saved (takes precedence over /path and only applicable when saving the main data source)." },
                };
            }
        }

        protected override ICommandResult Execute()
        {
            var path = Commands.GetParamValue(PARAM_PATH, null);
            var dsName = Commands.GetParamValue(PARAM_DSNAME, null);
            var preserveLocation = Commands.GetBoolParamValue(PARAM_PRESERVELOCATION, false);
            var overwrite = Commands.GetBoolParamValue(PARAM_OVERWRITE, false);

            if (preserveLocation && !string.IsNullOrEmpty(dsName))
            {
                throw new RulesLibraryException(string.Format("/{0} can only be true when saving the main data source.", PARAM_PRESERVELOCATION));
            }

            // An empty path is let through only when `preservelocation` is true. A form that has
            // never been saved is still caught later, in `SaveMainDataSource`.
            if (!preserveLocation && string.IsNullOrEmpty(path))
            {
                throw new RulesLibraryException(string.Format("/{0} must be specified when /{1} is false or unspecified.", PARAM_PATH, PARAM_PRESERVELOCATION));
            }

            string result = SaveToPathInternal(path, dsName, overwrite, preserveLocation);
            return CommandResult.Succeeded.WithResult(result);
        }

        private static string SaveToPathInternal(string path, string dsname, bool overwrite, bool preserveLocation)
        {
            try
            {
                if (string.IsNullOrEmpty(dsname))
                {
                    return SaveMainDataSource(path, preserveLocation, overwrite);
                }

                SaveSecondarySource(path, dsname, overwrite);
                // Returns the path that was written, matching what the main-source branch returns.
                return path;
            }
            catch (SecurityException)
            {
                var message = string.Format(SAVETOPATH_ERROR_SECURITYISSUE, path);
                throw new RulesLibraryException(message);
            }
            catch (Exception ex2)
            {
                var message = string.Format(SAVETOPATH_GENERAL_ERROR, ex2.Message);
                throw new RulesLibraryException(message);
            }

        }

        private static void CheckOverwrite(bool overwrite, string path)
        {
            if (!overwrite && File.Exists(path))
            {
                var message = string.Format(SAVETOPATH_ERROR_NOOVERWRITE, path);
                throw new RulesLibraryException(message);
            }
        }

        private static void SaveSecondarySource(string path, string dsname, bool overwrite)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new Exception(string.Format("/{0} must be specified when saving a secondary data source.", PARAM_PATH));
            }
            CheckOverwrite(overwrite, path);

            var ds = Commands.GetDataSource(dsname);
            // `FileMode.Create` truncates an existing file, which is why `CheckOverwrite` must run
            // first. `FileShare.None` keeps other readers out until the writer is disposed.
            using (var stream = new StreamWriter(File.Open(path, FileMode.Create, FileAccess.Write, FileShare.None)))
            {
                stream.Write(ds.OuterXml);
            }
        }

        private static string SaveMainDataSource(string path, bool preserveLocation, bool overwrite)
        {
            // Keeping the location only works for a form that has been saved before. A new form
            // falls through and needs `/path`. When the location is kept, the overwrite check is
            // applied to the form's current location.
            if (preserveLocation && !FormHost.New)
            {
                CheckOverwrite(overwrite, FormHost.Uri);
                FormHost.Save();
                return FormHost.Uri;
            }

            if (string.IsNullOrEmpty(path))
            {
                throw new Exception(string.Format("/{0} must be specified when saving a new form.", PARAM_PATH));
            }
            CheckOverwrite(overwrite, path);
            FormHost.SaveAs(path);
            return path;
        }
    }
}
