/*
 * Defines the OpenForm command. Run validates the optional parameters and collects them into
 * settings, then throws because opening forms is unavailable for browser forms. PerformOpenForm
 * holds the opening logic. It checks the settings and requires the client, then chooses an
 * XmlForms call by which of path, data, XPath and open mode are set. Success or failure is
 * reported by whether a form came back.
 */
using System;
using System.Xml.XPath;

namespace Norrevik.Tools.RulesLibrary
{
	internal class OpenForm : Commands
	{
		private const string USAGE = @"Usage is:

OpenForm
	[/path=Path or URL to XSN to open.][/data=Path or URL to XML to open. If /path is also provided, /data will be opened with that template.][/dsname=Data source for node indicated by /xpath parameter to provide data for template indicated by path.][/xpath=XPath for node with data to be used with template provided by /path parameter.][/new=true|false - defaults to true. Set to false to open existing XML. If false, must include /data parameter.]";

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
			// No parameter is required; the five optional names, which do not include /mode, are
			// checked against the usage text.
			var param = PrefixParams(new string[0], new[] {Param_Path, Param_Data, Param_DsName, Param_XPath, Param_New});
			Commands.ValidateParameters(param, USAGE);
			var settings = GetSettings();
			// Validation and settings collection run first; every call that gets past them ends
			// with this exception.
			throw new RulesLibraryException("OpenForm is not available for browser forms.");
		}

		private static void PerformOpenForm(OpenFormSettings settings)
		{
			ValidateOpenFormSettings(settings);
			// Outside the client the command fails with the shared client-only message, formatted
			// with the command name.
			if(!OpenedInClient())
			{
				throw new RulesLibraryException(string.Format(ERROR_CLIENT_ONLY_COMMAND, "OpenForm"));
			}

			// Opening existing XML needs a data location, so /new=false without /data stops here.
			if (!settings.New && settings.Data == null)
			{
				throw new RulesLibraryException(MISSING_DATA_FOR_EXISTING);
			}

			// A null mode selects the overloads that take no mode argument.
			var mode = GetOpenMode(settings.Mode);
			Microsoft.Office.InfoPath.XmlForm form = null;
			try
			{
				// With no template path, the data location is opened by itself. Without a mode it
				// is created anew or opened as existing according to /new; with a mode it goes
				// through New together with the parsed mode.
				if (settings.Path == null)
				{
					if (mode == null)
					{
						if(settings.New)
						{
							form = Commands.Application.XmlForms.New(settings.Data);
						}
						else
						{
							form = Commands.Application.XmlForms.Open(settings.Data);
						}
					}
					else
					{
						form = Commands.Application.XmlForms.New(settings.Data, (Microsoft.Office.InfoPath.XmlFormOpenMode)mode);
					}
				}
				else if (settings.Data == null && settings.XPath == null)
				{
					form = Commands.Application.XmlForms.NewFromFormTemplate(settings.Path);
				}
				else if (settings.Data != null)
				{
					if (mode == null)
					{
						form = Commands.Application.XmlForms.NewFromFormTemplate(settings.Path, settings.Data);
					}
					else
					{
						form = Commands.Application.XmlForms.NewFromFormTemplate(settings.Path, settings.Data,
							(Microsoft.Office.InfoPath.XmlFormOpenMode)mode);
					}
				}
				else
				{
					// The remaining case is a template plus an XPath. The node selected in the
					// named data source supplies the data, and a missing node raises the
					// node-not-found message.
					form = Commands.Application.XmlForms.NewFromFormTemplate(settings.Path, GetValidNode(GetDataSource(settings.Dsname), settings.XPath, NODE_NOT_FOUND));
				}

				// A null form is reported as a failed result rather than thrown.
				if(form != null)
				{
					Commands.SetSuccess(SuccessValue.True);
				}
				else
				{
                    Commands.SetSuccess(SuccessValue.False);
				}
			}
			catch (Exception e)
			{
				// Any exception in the try, including one from GetValidNode, is wrapped with the
				// generic open-form message and kept as the inner exception.
				throw new RulesLibraryException(UNABLE_TO_OPEN_FORM, e);
			}
		}

		private static object GetOpenMode(string mode)
		{
			if(mode != null)
			{
				// The parse ignores case, so the casing of the mode name does not matter; an
				// unknown name throws ArgumentException.
				return Enum.Parse(typeof(Microsoft.Office.InfoPath.XmlFormOpenMode), mode, true /*ignorecase*/);
			}
			return null;
		}

		private static OpenFormSettings GetSettings()
		{
			// /new defaults to true when absent; Mode starts as null because no /mode value is
			// read here.
			return new OpenFormSettings
				   	{
				   		Path = Commands.GetParamValue(Param_Path),
				   		Data = Commands.GetParamValue(Param_Data),
				   		Dsname = Commands.GetParamValue(Param_DsName),
				   		XPath = Commands.GetParamValue(Param_XPath),
				   		New = Commands.GetBoolParamValue(Param_New, true),
				   		Mode = null
				   	};
		}

		/// <summary>
		/// Example: /path=a.xsn with /xpath=/x passes every check and reaches the
		/// template-plus-XPath branch. Adding /data=b.xml to that fails with the data conflict, and
		/// /dsname without /xpath fails with the missing-XPath message.
		/// </summary>
		private static void ValidateOpenFormSettings(OpenFormSettings settings)
		{
			if (settings.Path == null && settings.Data == null)
			{
				throw new RulesLibraryException(PATH_OR_DATA + "\r\n\r\n" + USAGE);
			}
			if (settings.Path != null && settings.Mode != null && settings.Data == null)
			{
				throw new RulesLibraryException(MISSING_DATA);
			}
			if (settings.Dsname != null && settings.XPath == null)
			{
				throw new RulesLibraryException(MISSING_XPATH);
			}
			if (settings.Data != null && settings.XPath != null)
			{
				throw new RulesLibraryException(DATA_CONFLICT);
			}
			if (settings.Mode != null)
			{
				try
				{
					// The parse only tests validity and its value is discarded; GetOpenMode parses
					// the mode again.
					var literalMode = Enum.Parse(typeof(Microsoft.Office.InfoPath.XmlFormOpenMode), settings.Mode, true /*ignorecase*/);
				}
				catch
				{
					throw new RulesLibraryException(INVALID_MODE);
				}
			}
		}
	}
}
