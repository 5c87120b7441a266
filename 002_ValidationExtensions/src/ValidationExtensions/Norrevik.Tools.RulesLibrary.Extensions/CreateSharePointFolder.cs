/*
 * A rules command that creates a folder path or a document set in a SharePoint library. Execute
 * resolves a ContentTypeCreationInfo from an optional XML definition plus explicit parameters,
 * checks that a site URL and a library are set, then dispatches on the type. Folders use the
 * object model helper when Commands.UseBrowserAPIs() is true. Otherwise they use the Lists.asmx
 * helper over the data connection named by /webservice. Document sets always use
 * CreateDocumentSetHelper, and failures are thrown as RulesLibraryException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
using Microsoft.Office.InfoPath;
using Microsoft.SharePoint;

namespace Norrevik.Tools.RulesLibrary
{
	/// <summary>
	/// Creates a SharePoint folder
	/// </summary>
    internal class CreateSharePointFolder : CommandStarter
    {
        const string DEFINITION_SOURCE = "definitionsrc";
        const string DEFINITION_NAME = "definitionname";
        const string PARAM_WEBSERVICE = "webservice";

        #region Private and protected members

        private static readonly QRulesParameterSet MainParams = new QRulesParameterSet { {"name", "The name of the document set to create or path of the new folder to create, relative to the list or library."} };

        private static readonly QRulesParameterSet OptionalParams = new QRulesParameterSet {
            { "type", "Either Folder or DocumentSet. Default is Folder." },
            { "contenttype", "A custom content type name or ID to use." },
            { "contenttypeisid", "(Boolean) true to indicate that the /contenttype value is a content type ID (false by default)." },
            { "siteurl", "Url of the SharePoint site where the folder or document set should be created. Required if not specified in a definition file." },
            { "library", "Name of the library where the folder or document set should be created.  Required if not specified in a definition file." },
            { "definitionsrc", "Name of the data source where a custom definition is." },
            { "definitionname", "Name of the definition within the definition file." },
        };

        /// <summary>
        /// Moves between the required and optional lists depending on Commands.UseBrowserAPIs():
        /// required when it is false and optional when it is true.
        /// </summary>
        private static readonly QRulesParameterSet WebServiceParams = new QRulesParameterSet { { "webservice", "The name of a data connection set up to use Lists.asmx's UpdateListItems method. (Required when creating folders from Filler mode.)" } };
        protected static readonly QRulesParameterSet EmptyParamSet = new QRulesParameterSet();

        protected override IEnumerable<QRulesParameter> RequiredParameters
        {
            // When UseBrowserAPIs is false, /webservice joins /name as required.
            get { return MainParams.Concat(Commands.UseBrowserAPIs() ? EmptyParamSet : WebServiceParams); }
        }

        protected override IEnumerable<QRulesParameter> OptionalParameters
        {
            get { return OptionalParams.Concat(Commands.UseBrowserAPIs() ? WebServiceParams : EmptyParamSet); }
        }

        protected override ICommandResult Execute()
        {
            var info = GetCreationInfo();

            ValidateValues(info);

            // Type is always Folder or DocumentSet at this point, because GetCreationInfo either
            // sets Folder or goes through GetDefinitionType, which throws for anything else.
            if (info.Type == ContentTypeType.Folder)
            {
                CreateFolder(info);
            }
            else if (info.Type == ContentTypeType.DocumentSet)
            {
                CreateDocumentSet(info);
            }

            return CommandResult.Succeeded;
        }

        private void ValidateValues(ContentTypeCreationInfo info)
        {
            // Runs after the parameters have overridden the definition, so either source may
            // supply these values.
            ValidateValue(info.SiteUrl, "Site url");
            ValidateValue(info.LibraryName, "Library name");
        }

        private void ValidateValue(string value, string propertyName)
        {
            if (string.IsNullOrEmpty(value))
            {
                throw new RulesLibraryException(string.Format("{0} must be specified either as a parameter or in the document set definition.", propertyName));
            }
        }

        private bool ValidateDefinitionParams(string definitionSource, string definitionName)
        {
            bool haveDsrc = !string.IsNullOrEmpty(definitionSource);
            bool haveName = !string.IsNullOrEmpty(definitionName);
            // Exclusive-or is true when exactly one of the two is given. The method returns
            // whether a definition should be loaded.
            if (haveDsrc ^ haveName)
            {
                throw new RulesLibraryException(string.Format("/{0} and /{1} must both be specified if either is specified.", DEFINITION_SOURCE, DEFINITION_NAME));
            }

            return haveDsrc;
        }

        private static void ValidatePath(string path)
        {
            // Padding both ends catches ".." at the start, end or middle: "../x" becomes "/../x/"
            // and "a/.." becomes "/a/../".
            if (("/" + path + "/").Contains("/../"))
            {
                throw new RulesLibraryException("Path cannot contain \"/../\".");
            }

            // Paths are relative to the library, so a leading slash is refused. Document sets skip
            // both checks, because this only runs for folders.
            if (path.StartsWith("/"))
            {
                throw new RulesLibraryException("Path cannot start with \"/\".");
            }
        }

        /// <summary>
        /// Resolves the command parameters into a <see cref="ContentTypeCreationInfo"/> instance.
        /// </summary>
		protected ContentTypeCreationInfo GetCreationInfo()
		{
			string type = Commands.GetParamValue(PARAM_TYPE);
			string siteUrl = Commands.GetParamValue(PARAM_SITEURL);
			string library = Commands.GetParamValue(PARAM_LIBRARY);
			string name = Commands.GetParamValue(PARAM_NAME);
			string contentType = Commands.GetParamValue(PARAM_CONTENT_TYPE);
			string definitionsrc = Commands.GetParamValue(DEFINITION_SOURCE);
			string definitionname = Commands.GetParamValue(DEFINITION_NAME);
			bool contentTypeIsId = Commands.GetBoolParamValue(PARAM_CONTENT_TYPE_IS_ID, false);

			// Throws before anything is loaded when only one of the two definition parameters is
			// given.
			bool haveDsrc = ValidateDefinitionParams(definitionsrc, definitionname);

			ContentTypeCreationInfo info;
			if (haveDsrc)
			{
				var definition = Commands.GetDataSource(definitionsrc);
				// GetNodeValues is passed as the accessor that resolves path-based field values in
				// the definition.
				info = ContentTypeCreationInfo.FromDefinition(definition, definitionname, GetNodeValues);
			}
			else
			{
				info = new ContentTypeCreationInfo();
				// Without a definition, the command defaults to creating a folder.
				info.Type = ContentTypeType.Folder;
			}

			// Name always comes from the parameter; definitions never supply it.
			info.Name = name;
			// Each parameter overrides the definition only when it is specified; otherwise the
			// definition's value is kept.
			if (Commands.IsParamSpecified(PARAM_SITEURL))
				info.SiteUrl = siteUrl;

			if (Commands.IsParamSpecified(PARAM_LIBRARY))
				info.LibraryName = library;

			if (Commands.IsParamSpecified(PARAM_CONTENT_TYPE))
				info.ContentType = contentType;

			if (Commands.IsParamSpecified(PARAM_CONTENT_TYPE_IS_ID))
				info.ContentTypeIsId = contentTypeIsId;

			if (Commands.IsParamSpecified(PARAM_TYPE))
				info.Type = ContentTypeCreationInfo.GetDefinitionType(type);

			return info;
		}

        private void CreateDocumentSet(ContentTypeCreationInfo info)
        {
            CreateDocumentSetHelper helper = new CreateDocumentSetHelper(info);
            helper.Create();
        }

        /// <summary>
        /// Creates a folder
        /// </summary>
        protected void CreateFolder(ContentTypeCreationInfo info)
        {
            ValidatePath(info.Name);

            if (Commands.UseBrowserAPIs())
            {
                CreateFolderObjectModel(info);
            }
            else
            {
                string webServiceDc = Commands.GetParamValue(PARAM_WEBSERVICE);
                CreateFolderWebService(info, webServiceDc);
            }
        }

        private static void CreateFolderObjectModel(ContentTypeCreationInfo info)
        {
            CreateFolderHelper helper = new CreateFolderHelper_OM(info);
            helper.Create();
        }

        private void CreateFolderWebService(ContentTypeCreationInfo info, string webServiceDc)
        {
            var webService = Commands.GetDataConnection(webServiceDc) as WebServiceConnection;
            if (webService == null)
            {
                throw new RulesLibraryException(string.Format("/{0} must be the name of a web service data connection.", PARAM_WEBSERVICE));
            }

            // ServiceUrl is changed only for this call and restored in finally, so later uses of
            // the connection see its original address even if folder creation throws.
            var oldUrl = webService.ServiceUrl;
            try
            {
                // Targets Lists.asmx under the site, applying EnsureSlash to the site URL before
                // the path is appended.
                var url = new Uri(Utilities.EnsureSlash(info.SiteUrl) + "_vti_bin/Lists.asmx");

                webService.ServiceUrl = url;

                CreateFolderHelper helper = new CreateFolderHelper_WS(info, webService);
                helper.Create();
            }
            finally
            {
                webService.ServiceUrl = oldUrl;
            }
        }

        #endregion
    }
}
