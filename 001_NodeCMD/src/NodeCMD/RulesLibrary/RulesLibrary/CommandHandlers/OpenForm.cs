/*
 * Handles the OpenForm command by checking its parameters against the usage text and reading them
 * into an OpenFormSettings, after which Run always throws because opening forms is unavailable
 * here. PerformOpenForm holds the opening logic: it validates the settings, requires the client,
 * and then picks one XmlForms call from the combination of path, data, xpath, new and mode. Both
 * GetOpenMode and ValidateOpenFormSettings parse the mode case-insensitively into XmlFormOpenMode,
 * and validation runs first, so an unparseable mode is reported as INVALID_MODE.
 */
using System;
using Microsoft.Office.InfoPath;

namespace Norrevik.Tools.RulesLibrary
{
    internal class OpenForm : Commands
    {
        private const string USAGE = "Usage is:\r\n\r\nOpenForm\r\n\t[/path=Path or URL to XSN to open.][/data=Path or URL to XML to open. If /path is also provided, /data will be opened with that template.][/dsname=Data source for node indicated by /xpath parameter to provide data for template indicated by path.][/xpath=XPath for node with data to be used with template provided by /path parameter.][/new=true|false - defaults to true. Set to false to open existing XML. If false, must include /data parameter.]";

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
        private const string INVALID_MODE = "/mode parameter is invalid - see http://msdn.microsoft.com/en-us/library/microsoft.office.infopath.xmlformopenmode(v=office.14).aspx for valid options.";
        private const string NODE_NOT_FOUND = "The field specified by the XPath could not be found";
        private const string UNABLE_TO_OPEN_FORM = "An error occurred opening the form.";
        private const string MISSING_DATA_FOR_EXISTING = "If using /new=false, must include /data";

        internal override void Run()
        {
            // The empty array means no parameter is required; path, data, dsname, xpath and new
            // are all accepted as optional.
            Commands.ValidateParameters(Commands.PrefixParams(new string[] { }, Param_Path, Param_Data, Param_DsName, Param_XPath, Param_New), USAGE);

            GetSettings();

            throw new RulesLibraryException("OpenForm is not available for browser forms.");
        }

        private static void PerformOpenForm(OpenFormSettings settings)
        {
            ValidateOpenFormSettings(settings);

            if (!Commands.OpenedInClient())
            {
                throw new RulesLibraryException(string.Format(ERROR_CLIENT_ONLY_COMMAND, "OpenForm"));
            }

            // Opening an existing document needs its location, so /new=false without /data is
            // rejected before any XmlForms call.
            if (!settings.New && settings.Data == null)
            {
                throw new RulesLibraryException(MISSING_DATA_FOR_EXISTING);
            }

            // A null mode selects the open calls that take no XmlFormOpenMode argument.
            var openMode = GetOpenMode(settings.Mode);

            XmlForm result = null;

            try
            {
                // Without a template path, /data names the document: new=true creates a form from
                // it and new=false opens it. When a mode is given, New is called with that mode
                // regardless of /new.
                if (settings.Path == null)
                {
                    if (openMode == null)
                    {
                        if (settings.New)
                        {
                            result = Commands.Application.XmlForms.New(settings.Data);
                        }
                        else
                        {
                            result = Commands.Application.XmlForms.Open(settings.Data);
                        }
                    }
                    else
                    {
                        result = Commands.Application.XmlForms.New(settings.Data, (XmlFormOpenMode)openMode);
                    }

                }
                else
                {
                    // With a template path, supplying neither data nor xpath opens a blank form.
                    // /data supplies the XML, together with the mode if one is given. Otherwise
                    // the node selected by /xpath in the /dsname source supplies it.
                    if ((settings.Data == null) && (settings.XPath == null))
                    {
                        result = Commands.Application.XmlForms.NewFromFormTemplate(settings.Path);
                    }
                    else
                    {
                        if (settings.Data != null)
                        {
                            if (openMode == null)
                            {
                                result = Commands.Application.XmlForms.NewFromFormTemplate(settings.Path, settings.Data);
                            }
                            else
                            {
                                result = Commands.Application.XmlForms.NewFromFormTemplate(settings.Path, settings.Data, (XmlFormOpenMode)openMode);
                            }
                        }
                        else
                        {
                            // GetValidNode runs inside the try block, so a missing node is also
                            // rethrown as UNABLE_TO_OPEN_FORM, with the original exception as the
                            // inner exception.
                            result = Commands.Application.XmlForms.NewFromFormTemplate(settings.Path, Commands.GetValidNode(Commands.GetDataSource(settings.Dsname), settings.XPath, NODE_NOT_FOUND));
                        }
                    }

                }
                
                // A null form returned from XmlForms counts as a failed command rather than an
                // exception.
                if (result != null)
                {
                    SetSuccess(SuccessValue.True);
                }
                else
                {
                    SetSuccess(SuccessValue.False);
                }
            }
            catch (Exception ex)
            {
                throw new RulesLibraryException(UNABLE_TO_OPEN_FORM, ex);
            }
        }

        /// <summary>
        /// Returns a boxed XmlFormOpenMode matched ignoring case, or null when no mode is set; an
        /// unknown name throws from Enum.Parse.
        /// </summary>
        private static object GetOpenMode(string mode)
        {
            return mode != null
                       ? Enum.Parse(typeof (XmlFormOpenMode), mode, true)
                       : null;
        }

        /// <summary>
        /// Missing string parameters stay null, /new defaults to true, and Mode is always left null
        /// here.
        /// </summary>
        private static OpenFormSettings GetSettings()
        {
            return new OpenFormSettings
                       {
                           Path    = Commands.GetParamValue(Param_Path, null),
                           Data    = Commands.GetParamValue(Param_Data, null),
                           Dsname  = Commands.GetParamValue(Param_DsName, null),
                           XPath   = Commands.GetParamValue(Param_XPath, null),
                           New     = Commands.GetBoolParamValue(Param_New, true),
                           Mode    = null
                       };
        }

        /// <summary>
        /// The checks run in this order, and the first failure throws: path or data is required, a
        /// mode used with a path needs data, dsname needs xpath, data and xpath exclude each other,
        /// and the mode must parse. Because xpath cannot be combined with data and one of path or
        /// data is required, /xpath is usable only together with /path.
        /// </summary>
        private static void ValidateOpenFormSettings(OpenFormSettings settings)
        {
            if ((settings.Path == null) && (settings.Data == null))
            {
                throw new RulesLibraryException(PATH_OR_DATA + "\r\n\r\n" + USAGE);
            }

            if ((settings.Path != null) && (settings.Mode != null) && (settings.Data == null))
            {
                throw new RulesLibraryException(MISSING_DATA);
            }

            if ((settings.Dsname != null) && (settings.XPath == null))
            {
                throw new RulesLibraryException(MISSING_XPATH);
            }

            if ((settings.Data != null) && (settings.XPath != null))
            {
                throw new RulesLibraryException(DATA_CONFLICT);
            }

            if (settings.Mode != null)
            {             
                try
                {
                    // The parsed value is discarded; the call serves only to throw for an unknown
                    // mode name.
                    var mode = Enum.Parse(typeof (XmlFormOpenMode), settings.Mode, true);
                }
                catch
                {
                    throw new RulesLibraryException(INVALID_MODE);
                }
            }
        }

    }
}
