/*
 * Opens an InfoPath form from a template path, from an XML data location, or from a template plus
 * a node taken from a data source, and records whether a form object came back. Run checks the raw
 * parameters against the usage text, builds an OpenFormSettings from them, and hands it to
 * PerformOpenForm. That method checks that the parameters fit together, refuses to run outside the
 * client, and picks the XmlForms call that matches. Errors raised while opening are wrapped in a
 * single "unable to open" exception that keeps the original as its inner exception.
 */
using System;
using Microsoft.Office.InfoPath;
using Norrevik.Helpers.Xml;
using Norrevik.Tools.RulesLibrary.Plugins;

namespace Norrevik.Tools.RulesLibrary
{
    internal class OpenForm : Commands
    {
        /// <summary>
        /// Usage text passed to ValidateParameters and appended to the error raised when neither
        /// /path nor /data is given.
        /// </summary>
        private const string USAGE =
            "Usage is:\r\n" +
            "\r\n" +
            "OpenForm\r\n" +
	        "\t[/path=Path or URL to XSN to open.]" +
	        "[/data=Path or URL to XML to open. If /path is also provided, " +
            "/data will be opened with that template.]" +
	        "[/dsname=Data source for node indicated by /xpath parameter "+
            "to provide data for template indicated by path.]" +
	        "[/xpath=XPath for node with data to be used with template provided by /path parameter.]" +
	        "[/new=true|false - defaults to true. Set to false to open existing XML. If false, must include /data parameter.]";

        private const string Param_Path = "path";
        private const string Param_Data = "data";
        private const string Param_DsName = "dsname";
        private const string Param_XPath = "xpath";
        private const string Param_Mode = "mode";
        private const string Param_New = "new";

        private const string PATH_OR_DATA = "Either /path or /data must be specified.";
        private const string MISSING_DATA = "/data must be included if using /path and /mode.";
        private const string MISSING_XPATH = "If using /dsname, must include /xpath parameter.";
        private const string DATA_CONFLICT = "Only include /data or /xpath (with optional /dsname) - cannot include both.";
        private const string INVALID_MODE = "/mode parameter is invalid - see " + 
            "http://msdn.microsoft.com/en-us/library/microsoft.office.infopath.xmlformopenmode(v=office.14).aspx for valid options.";
        private const string NODE_NOT_FOUND = "The field specified by the XPath could not be found";
        private const string UNABLE_TO_OPEN_FORM = "An error occurred opening the form.";
        private const string MISSING_DATA_FOR_EXISTING = "If using /new=false, must include /data";
        
        internal override void Run()
        {
            // The first array is empty and the second lists path, data, dsname, xpath and new; the
            // result is checked by ValidateParameters together with the usage text.
            var parms = PrefixParams(new string[0], new[] { Param_Path, Param_Data, Param_DsName, Param_XPath, Param_New });
            ValidateParameters(parms, USAGE);
            var settings = GetSettings();
            PerformOpenForm(settings);
        }

        private static void PerformOpenForm(OpenFormSettings settings)
        {
            // The parameter combination is checked before the client check, so a bad combination
            // is reported even outside the client.
            ValidateOpenFormSettings(settings);

            if (OpenedInClient() == false)
            {
                throw new RulesLibraryException(string.Format(ERROR_CLIENT_ONLY_COMMAND, "OpenForm"));
            }

            // With /new=false the form must be opened from existing XML, so /data is required.
            if (settings.New == false && settings.Data == null)
            {
                throw new RulesLibraryException(MISSING_DATA_FOR_EXISTING);
            }

            var mode = GetOpenMode(settings.Mode);
            XmlForm form = null;

            // Only failures inside this block are wrapped as UNABLE_TO_OPEN_FORM; the errors
            // thrown above reach the caller unwrapped.
            try
            {
                if (settings.Path == null)
                {
                    // Open with /data only: New if /new=true, Open if /new=false
                    if (mode == null)
                    {
                        // Example: /data=x.xml with /new=true creates a new form from that XML,
                        // while /new=false opens x.xml as an existing form.
                        form = settings.New
                                ? Application.XmlForms.New(settings.Data)
                                : Application.XmlForms.Open(settings.Data);
                    }
                    else
                    {
                        // When a mode is given, the form is created with New whatever /new says.
                        form = Application.XmlForms.New(settings.Data, (XmlFormOpenMode)mode);
                    }
                }
                else
                {
                    if (settings.Data == null && settings.XPath == null)
                    {
                        // A template path on its own creates a blank form from that template.
                        form = Application.XmlForms.NewFromFormTemplate(settings.Path);
                    }
                    else if (settings.Data != null)
                    {
                        // Need to open using /path and /data no matter what /new is
                        form = (mode == null)
                                ? Application.XmlForms.NewFromFormTemplate(settings.Path, settings.Data)
                                : Application.XmlForms.NewFromFormTemplate(settings.Path, settings.Data, (XmlFormOpenMode)mode);
                    }
                    else
                    {
                        // Need to open using /path and /xpath (with optional /dsname) no matter what /new is
                        form = Application.XmlForms.NewFromFormTemplate(settings.Path, 
                            GetValidNode(GetDataSource(settings.Dsname), settings.XPath, NODE_NOT_FOUND));
                    }
                }

                // A null form from XmlForms is reported as SuccessValue.False rather than as an
                // exception.
                if (form != null)
                {
                    SetSuccess(SuccessValue.True);
                }
                else
                {
                    SetSuccess(SuccessValue.False);
                }
            }
            catch (Exception e)
            {
                throw new RulesLibraryException(UNABLE_TO_OPEN_FORM, e);
            }
        }

        private static object GetOpenMode(string mode)
        {
            // Parsing ignores case, and the result is boxed so that null can mean "no mode" and
            // select the overloads that take none.
            return mode == null ? null : Enum.Parse(typeof (XmlFormOpenMode), mode, true);
        }

        private static OpenFormSettings GetSettings()
        {
            // /new defaults to true, so leaving it out creates a new form.
            return new OpenFormSettings
                       {
                           Path = GetParamValue(Param_Path, null),
                           Data = GetParamValue(Param_Data, null),
                           Dsname = GetParamValue(Param_DsName, null),
                           XPath = GetParamValue(Param_XPath, null),
                           New = GetBoolParamValue(Param_New, true),
                           Mode = null
                       };
        }

        private static void ValidateOpenFormSettings(OpenFormSettings settings)
        {
            // At least one source is required; the error includes the full usage text.
            if (settings.Path == null && settings.Data == null)
            {
                throw new RulesLibraryException(PATH_OR_DATA + "\r\n" + "\r\n" + USAGE);
            }

            if (settings.Path != null && settings.Mode != null && settings.Data == null)
            {
                // Missing data when using /path and /mode combination - don't think there is any way to open a form with
                // just a path and a mode, seems to need at least one XML doc.
                throw new RulesLibraryException(MISSING_DATA);
            }

            if (settings.Dsname != null && settings.XPath == null)
            {
                // Using a data source requires an xpath to find the needed node
                throw new RulesLibraryException(MISSING_XPATH);
            }

            if (settings.Data != null && settings.XPath != null)
            {
                // Not sure which to use if trying to use both data and xpath
                throw new RulesLibraryException(DATA_CONFLICT);
            }

            if (settings.Mode != null)
            {
                try
                {
                    // The parsed value is not kept: the parse only checks the mode, and any value
                    // Enum.Parse rejects, with case ignored, becomes INVALID_MODE.
                    var mode = (XmlFormOpenMode) Enum.Parse(typeof (XmlFormOpenMode), settings.Mode, true);
                }
                catch
                {
                    throw new RulesLibraryException(INVALID_MODE);
                }
            }
        }

        
    }
}
