/*
 * Implements a command that creates a folder in a SharePoint library, optionally guided by a named
 * definition from a form data source. Execute first merges the definition and the command
 * parameters into one ContentTypeCreationInfo. It then checks that a site url and a library are
 * known, and dispatches on the type. Folders are created through the InfoPath web service
 * connection named by /webservice, which is pointed at the site's Lists.asmx for the duration of
 * the call and restored afterwards. /webservice is required only when Commands.UseBrowserAPIs
 * returns false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
using Microsoft.Office.InfoPath;

namespace Norrevik.Tools.RulesLibrary
{
    internal class CreateSharePointFolder : CommandStarter
    {
        private const string DEFINITION_SOURCE = "definitionsrc";
        private const string DEFINITION_NAME = "definitionname";

        private const string PARAM_WEBSERVICE = "webservice";

        #region Parameters

        static readonly QRulesParameterSet MainParams = new QRulesParameterSet {
            {"name", "The name of the document set to create or path of the new folder to create, relative to the list or library."},
        };
        static readonly QRulesParameterSet OptionalParams = new QRulesParameterSet {
            {"type", "Either Folder or DocumentSet. Default is Folder."},
            {"contenttype", "A custom content type name or ID to use."},
            {"contenttypeisid", "(Boolean) true to indicate that the /contenttype value is a content type ID (false by default)."},
            {"siteurl", "Url of the SharePoint site where the folder or document set should be created. Required if not specified in a definition file."},
            {"library", "Name of the library where the folder or document set should be created.  Required if not specified in a definition file."},
            {"definitionsrc", "Name of the data source where a custom definition is."},
            {"definitionname", "Name of the definition within the definition file."},
        };

        static readonly QRulesParameterSet WebServiceParams = new QRulesParameterSet {
            {"webservice", "The name of a data connection set up to use Lists.asmx's UpdateListItems method. (Required when creating folders from Filler mode.)"},
        };

        protected static readonly QRulesParameterSet EmptyParamSet = new QRulesParameterSet();

        #endregion

        #region CommandStarter Implenentation

        protected override IEnumerable<QRulesParameter> RequiredParameters {
            // When browser APIs are not in use, /webservice joins the required set; otherwise
            // OptionalParameters lists it instead.
            get { return MainParams.Concat(Commands.UseBrowserAPIs() ? EmptyParamSet : WebServiceParams); }
        }

        protected override IEnumerable<QRulesParameter> OptionalParameters {
            get { return OptionalParams.Concat(Commands.UseBrowserAPIs() ? WebServiceParams : EmptyParamSet); }
        }

        protected override ICommandResult Execute() {
            var info = GetCreationInfo();

            ValidateValues(info);

            // Type is always Folder or DocumentSet here. Without a definition it defaults to
            // Folder, and both the definition and the /type parameter go through
            // GetDefinitionType, which throws for any other text.
            if (info.Type == ContentTypeType.Folder)
                CreateFolder(info);
            else if (info.Type == ContentTypeType.DocumentSet)
                CreateDocumentSet(info);

            return CommandResult.Succeeded;
        }

        private void ValidateValues(ContentTypeCreationInfo info)
        {
            ValidateValue(info.SiteUrl, "Site url");
            ValidateValue(info.LibraryName, "Library name");
        }

        private void ValidateValue(string value, string propertyName)
        {
            if (string.IsNullOrEmpty(value))
                throw new RulesLibraryException(string.Format("{0} must be specified either as a parameter or in the document set definition.", propertyName));
        }

        private bool ValidateDefinitionParams(string definitionSource, string definitionName)
        {
            var noDst = string.IsNullOrEmpty(definitionSource);
            var noDn = string.IsNullOrEmpty(definitionName);

            // Giving exactly one of the two is rejected; the return value is true only when both
            // are given.
            if (noDst != noDn)
                throw new RulesLibraryException(string.Format("/{0} and /{1} must both be specified if either is specified.", DEFINITION_SOURCE, DEFINITION_NAME));

            return !noDst;
        }

        private static void ValidatePath(string path)
        {
            // Wrapping the path in slashes also catches a leading or trailing parent segment:
            // "../x" becomes "/../x/" and "a/.." becomes "/a/../", and both are rejected, while
            // "a..b" passes.
            if (("/" + path + "/").Contains("/../"))
                throw new RulesLibraryException("Path cannot contain \"/../\".");

            if (path.StartsWith("/"))
                throw new RulesLibraryException("Path cannot start with \"/\".");
        }

        #endregion 

        protected ContentTypeCreationInfo GetCreationInfo()
        {
            var typeStr = Commands.GetParamValue(PARAM_TYPE);
            var siteUrl = Commands.GetParamValue(PARAM_SITEURL);
            var libraryName = Commands.GetParamValue(PARAM_LIBRARY);
            var folderName = Commands.GetParamValue(PARAM_NAME);
            var contentType = Commands.GetParamValue(PARAM_CONTENT_TYPE);
            var defSrc = Commands.GetParamValue(DEFINITION_SOURCE);
            var defName = Commands.GetParamValue(DEFINITION_NAME);
            var contentTypeIsId = Commands.GetBoolParamValue(PARAM_CONTENT_TYPE_IS_ID);

            var isDef = ValidateDefinitionParams(defSrc, defName);

            ContentTypeCreationInfo info;

            // With a definition, its values form the base, and GetNodeValues is passed as the
            // accessor that resolves Field path attributes.
            if (isDef) {
                var definition = Commands.GetDataSource(defSrc);
                info = ContentTypeCreationInfo.FromDefinition(definition, defName, GetNodeValues);
            } else {
                info = new ContentTypeCreationInfo {
                    Type = ContentTypeType.Folder
                };
            }

            // Name always comes from the parameter, never from the definition.
            info.Name = folderName;

            // Each explicitly specified parameter overrides the definition's value, so a
            // definition supplies defaults that the command line can replace one property at a
            // time.
            if (Commands.IsParamSpecified(PARAM_SITEURL))
                info.SiteUrl = siteUrl;

            if (Commands.IsParamSpecified(PARAM_LIBRARY))
                info.LibraryName = libraryName;

            if (Commands.IsParamSpecified(PARAM_CONTENT_TYPE))
                info.ContentType = contentType;

            if (Commands.IsParamSpecified(PARAM_CONTENT_TYPE_IS_ID))
                info.ContentTypeIsId = contentTypeIsId;

            if (Commands.IsParamSpecified(PARAM_TYPE))
                info.Type = ContentTypeCreationInfo.GetDefinitionType(typeStr);

            return info;
        }

        private void CreateDocumentSet(ContentTypeCreationInfo info)
        {
            // Document sets always end in this exception.
            throw new RulesLibraryException("Creating document sets is not supported in SharePoint 2007 or filler forms.");
        }

        protected void CreateFolder(ContentTypeCreationInfo info)
        {
            // The path is checked before the route is chosen, so both routes reject ".." segments
            // and leading slashes.
            ValidatePath(info.Name);

            if (Commands.UseBrowserAPIs())
                CreateFolderObjectModel(info);
            else {
                var webServiceDc = Commands.GetParamValue(PARAM_WEBSERVICE);
                CreateFolderWebService(info, webServiceDc);
            }
        }

        private static void CreateFolderObjectModel(ContentTypeCreationInfo info)
        {
        }

        private void CreateFolderWebService(ContentTypeCreationInfo info, string webServiceDc)
        {
            var conn = Commands.GetDataConnection(webServiceDc) as WebServiceConnection;
            // The connection's own url is saved so that the finally block can restore it even when
            // folder creation throws, leaving the data connection as the form defined it.
            var origUrl = conn.ServiceUrl;
            try 
            {
                // The endpoint is the site url, after Utilities.EnsureSlash is applied, followed
                // by _vti_bin/Lists.asmx.
                var fullUrl = new Uri(Utilities.EnsureSlash(info.SiteUrl) + "_vti_bin/Lists.asmx");
                conn.ServiceUrl = fullUrl;
                CreateFolderHelper helper = new CreateFolderHelper_WS(info, conn);
                helper.Create();
            } 
            finally 
            {
                conn.ServiceUrl = origUrl;
            }
        }
    }
}
