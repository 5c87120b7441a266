/*
 * Implements a command that creates either a folder path or a document set in a SharePoint
 * library. GetCreationInfo merges an optional named definition with the command parameters, with
 * explicit parameters taking precedence. Execute then checks that a site URL and a library name
 * are present and dispatches on the resolved type. Document sets go through
 * CreateDocumentSetHelper. Folders go through CreateFolderHelper_OM when Commands.UseBrowserAPIs()
 * is true; otherwise they go through a web service helper on a data connection whose service URL
 * is temporarily pointed at the site's Lists.asmx.
 */
using System;
using System.Collections.Generic;
using System.Xml.XPath;
using System.Linq;
using Microsoft.Office.InfoPath;

namespace Norrevik.Tools.RulesLibrary
{
    internal class CreateSharePointFolder : CommandStarter
    {
        /// <summary>
        /// Names of the parameters for the definition data source and the definition within it;
        /// both must be given together or not at all.
        /// </summary>
        private const string DEFINITION_SOURCE = "definitionsrc";
        private const string DEFINITION_NAME = "definitionname";

        /// <summary>
        /// Names the data connection used to create folders when browser APIs are not in use.
        /// </summary>
        private const string PARAM_WEBSERVICE = "webservice";

        /// <summary>
        /// The parameter that is always required: the document set name or the slash-separated
        /// folder path.
        /// </summary>
        private static readonly QRulesParameterSet MainParams = new QRulesParameterSet
                                                                {
                                                                        {
                                                                                "name",
                                                                                "The name of the document set to create or path of the new folder to create, relative to the list or library."
                                                                                },
                                                                };

        /// <summary>
        /// These settings may come from a definition instead; siteurl and library become mandatory
        /// only through ValidateValues, after the definition has been merged.
        /// </summary>
        private static readonly QRulesParameterSet OptionalParams = new QRulesParameterSet
                                                                    {
                                                                            {
                                                                                    "type",
                                                                                    "Either Folder or DocumentSet. Default is Folder."
                                                                                    },
                                                                            {
                                                                                    "contenttype",
                                                                                    "A custom content type name or ID to use."
                                                                            },
                                                                            {
                                                                                    "contenttypeisid",
                                                                                    "(Boolean) true to indicate that the /contenttype value is a content type ID (false by default)."
                                                                                    },
                                                                            {
                                                                                    "siteurl",
                                                                                    "Url of the SharePoint site where the folder or document set should be created. Required if not specified in a definition file."
                                                                                    },
                                                                            {
                                                                                    "library",
                                                                                    "Name of the library where the folder or document set should be created.  Required if not specified in a definition file."
                                                                                    },
                                                                            {
                                                                                    "definitionsrc",
                                                                                    "Name of the data source where a custom definition is."
                                                                            },
                                                                            {
                                                                                    "definitionname",
                                                                                    "Name of the definition within the definition file."
                                                                            },
                                                                    };

        /// <summary>
        /// Moves between the required and optional lists depending on Commands.UseBrowserAPIs().
        /// </summary>
        private static readonly QRulesParameterSet WebServiceParams = new QRulesParameterSet
                                                                      {
                                                                              {
                                                                                      "webservice",
                                                                                      "The name of a data connection set up to use Lists.asmx's UpdateListItems method. (Required when creating folders from Filler mode.)"
                                                                                      },
                                                                      };

        /// <summary>
        /// Concatenated in place of WebServiceParams so that each parameter property stays a single
        /// expression.
        /// </summary>
        protected static readonly QRulesParameterSet EmptyParamSet = new QRulesParameterSet();

        /// <summary>
        /// Without browser APIs the webservice connection is required, because CreateFolder then
        /// creates folders only through that connection.
        /// </summary>
        protected override IEnumerable<QRulesParameter> RequiredParameters
        {
            get
            {
                return MainParams.Concat(
                        Commands.UseBrowserAPIs() ? EmptyParamSet : WebServiceParams);
            }
        }

        /// <summary>
        /// Mirrors RequiredParameters: webservice is optional only when browser APIs are in use, so
        /// it never appears in both lists.
        /// </summary>
        protected override IEnumerable<QRulesParameter> OptionalParameters
        {
            get
            {
                return OptionalParams.Concat(Commands.UseBrowserAPIs()
                                                     ? WebServiceParams
                                                     : EmptyParamSet);                
            }
        }

        /// <summary>
        /// Validation runs after merging, so a site URL or library missing from both the definition
        /// and the parameters fails here, before any SharePoint call.
        /// </summary>
        protected override ICommandResult Execute()
        {
            var info = GetCreationInfo();

            ValidateValues(info);

            // Type is always Folder or DocumentSet at this point. GetCreationInfo either sets
            // Folder or goes through GetDefinitionType, which throws on any other value.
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

        /// <summary>
        /// Only the site URL and library are checked here; folder paths are checked later by
        /// ValidatePath.
        /// </summary>
        private void ValidateValues(ContentTypeCreationInfo info)
        {
            ValidateValue(info.SiteUrl, "Site url");
            ValidateValue(info.LibraryName, "Library name");
        }

        private void ValidateValue(string value, string propertyName)
        {
            if (string.IsNullOrEmpty(value))
            {
                throw new RulesLibraryException(string.Format(
                        "{0} must be specified either as a parameter or in the document set definition."
                        , propertyName));
            }
        }

        /// <summary>
        /// Returns true only when both definition parameters are present. The exclusive-or rejects
        /// a lone value: definitionsrc given with an empty definitionname throws. Both empty
        /// returns false, and the caller then builds the info without a definition.
        /// </summary>
        private bool ValidateDefinitionParams(string definitionSource, string definitionName)
        {
            var hasDefinitionSource = !string.IsNullOrEmpty(definitionSource);
            var hasDefinitionName = !string.IsNullOrEmpty(definitionName);

            if (hasDefinitionSource ^ hasDefinitionName)
            {
                throw new RulesLibraryException(
                        string.Format(
                                "/{0} and /{1} must both be specified if either is specified.",
                                DEFINITION_SOURCE, DEFINITION_NAME));
            }

            return hasDefinitionSource;
        }

        /// <summary>
        /// Wrapping the path in slashes lets one Contains test catch ".." as a whole segment
        /// anywhere. "../x" becomes "/../x/" and "a/.." becomes "/a/../", and both are rejected.
        /// "a..b" passes because ".." is not a full segment there.
        /// </summary>
        private static void ValidatePath(string path)
        {
            if (("/" + path + "/").Contains("/../"))
            {
                throw new RulesLibraryException("Path cannot contain \"/../\".");
            }

            if (path.StartsWith("/"))
            {
                throw new RulesLibraryException("Path cannot start with \"/\".");
            }
        }

        /// <summary>
        /// Reads all values up front. A named definition supplies defaults, and each parameter
        /// overrides it only when IsParamSpecified reports that it was given. So a library from the
        /// definition survives when /library is omitted. Name always comes from the parameter.
        /// </summary>
        protected ContentTypeCreationInfo GetCreationInfo()
        {
            var typeParam = Commands.GetParamValue(PARAM_TYPE);
            var siteUrlParam = Commands.GetParamValue(PARAM_SITEURL);
            var libraryParam = Commands.GetParamValue(PARAM_LIBRARY);
            var nameParam = Commands.GetParamValue(PARAM_NAME);
            var contentTypeParam = Commands.GetParamValue(PARAM_CONTENT_TYPE);
            var definitionSource = Commands.GetParamValue(DEFINITION_SOURCE);
            var definitionName = Commands.GetParamValue(DEFINITION_NAME);

            // Read now but applied only if the parameter was explicitly given, so a definition's
            // typeIsId is not reset to false.
            var contentTypeIsId = Commands.GetBoolParamValue(PARAM_CONTENT_TYPE_IS_ID);

            var hasDefinitions = ValidateDefinitionParams(definitionSource, definitionName);

            ContentTypeCreationInfo info;
            if (hasDefinitions)
            {
                var definitions = Commands.GetDataSource(definitionSource);
                // GetNodeValues is the accessor used to resolve Field elements that carry a path
                // instead of a literal value.
                info = ContentTypeCreationInfo.FromDefinition(definitions, definitionName, GetNodeValues);
            }
            else
            {
                // Without a definition the type defaults to Folder, which leaves /type as the only
                // way to request a document set.
                info = new ContentTypeCreationInfo();
                info.Type = ContentTypeType.Folder;
            }

            info.Name = nameParam;

            if (Commands.IsParamSpecified(PARAM_SITEURL))
            {
                info.SiteUrl = siteUrlParam;
            }
            if (Commands.IsParamSpecified(PARAM_LIBRARY))
            {
                info.LibraryName = libraryParam;
            }
            if (Commands.IsParamSpecified(PARAM_CONTENT_TYPE))
            {
                info.ContentType = contentTypeParam;
            }
            if (Commands.IsParamSpecified(PARAM_CONTENT_TYPE_IS_ID))
            {
                info.ContentTypeIsId = contentTypeIsId;
            }

            // Applied last so that an explicit /type overrides the definition's type; an
            // unrecognized value throws from GetDefinitionType.
            if (Commands.IsParamSpecified(PARAM_TYPE))
            {
                info.Type = ContentTypeCreationInfo.GetDefinitionType(typeParam);
            }

            return info;
        }

        #region CSOM Stuff

        /// <summary>
        /// Document sets bypass ValidatePath and always use the object model helper, regardless of
        /// UseBrowserAPIs.
        /// </summary>
        private void CreateDocumentSet(ContentTypeCreationInfo info)
        {
            var dsCreator = new CreateDocumentSetHelper(info);

            dsCreator.Create();
        }

        #endregion

        /// <summary>
        /// The path check runs before either creation route, so both routes share the same path
        /// rules.
        /// </summary>
        protected void CreateFolder(ContentTypeCreationInfo info)
        {
            ValidatePath(info.Name);

            if (Commands.UseBrowserAPIs())
                CreateFolderObjectModel(info);
            else
            {
                var webServiceDc = Commands.GetParamValue(PARAM_WEBSERVICE);
                
                CreateFolderWebService(info, webServiceDc);
            }
        }

        private static void CreateFolderObjectModel(ContentTypeCreationInfo info)
        {
            var dsTypeCreator = new CreateFolderHelper_OM(info);

            dsTypeCreator.Create();
        }

        /// <summary>
        /// The connection must be a WebServiceConnection. Its service URL is replaced with the
        /// site's Lists.asmx address while the helper runs and is restored in finally. This way the
        /// connection points back at its original endpoint even if creation throws.
        /// </summary>
        private void CreateFolderWebService(ContentTypeCreationInfo info, string webServiceDc)
        {
            var dc = Commands.GetDataConnection(webServiceDc);

            var webServiceConnection = dc as WebServiceConnection;
            if (webServiceConnection == null)
            {
                throw new RulesLibraryException(string.Format(
                        "The data connection \"{0}\" specified for /{1} is not a web service connection.",
                        webServiceDc, PARAM_WEBSERVICE));
            }

            var originalUri = webServiceConnection.ServiceUrl;

            try
            {
                var uri = new Uri(Utilities.EnsureSlash(info.SiteUrl) + "_vti_bin/Lists.asmx");
                webServiceConnection.ServiceUrl = uri;

                var wsDsTypeCreator = new CreateFolderHelper_WS(info, webServiceConnection);
                wsDsTypeCreator.Create();
            }
            finally
            {
                webServiceConnection.ServiceUrl = originalUri;
            }
        }
    }
}
