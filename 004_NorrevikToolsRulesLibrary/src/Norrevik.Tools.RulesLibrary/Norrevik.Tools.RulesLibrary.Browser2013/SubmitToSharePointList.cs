/*
 * Submits form data to SharePoint lists according to a mapping document. Execute reads the
 * parameters into SubmitToListSettings, checks that the submit connection exists, refuses to
 * continue if the form has validation errors, then loads and validates the mappings.
 * PerformSubmitToList picks an object-model or web-service submitter and submits the main data
 * source once for each top-level mapping. All submitter errors are joined into a single failure
 * result. The internal static helpers build the mapping XPath, escape mapping names as XPath
 * literals, and resolve and check list ID paths.
 */
using Norrevik.Tools.RulesLibrary.HelperCode;

namespace Norrevik.Tools.RulesLibrary
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.XPath;

    using Norrevik.Tools.RulesLibrary.SharePoint;

    /// <summary>
    /// Submit data to a SharePoint List
    /// </summary>
    /// <see cref="Commands"/>
    internal class SubmitToSharePointList : CommandStarter
    {
        /// <summary>
        /// These parameters are optional in both modes.
        /// </summary>
        private static QRulesParameterSet SharedOptional = new QRulesParameterSet
                                  {
                                      { "mapping", "Mapping Data Connection Name - default is mapping" },
                                      { "mappingName", "Name of mapping to submit if not submitting all mappings in a mapping file" },
                                      { "id", "Path to Id field for SharePoint List Id (required if adding attachments, pre-4.2 mapping - can be indicated in mapping file for 4.2 and later.)" },
                                      { "dsname", "Data Source For AddAttachment Method (SharePoint Lists Web Service)" },
                                      { "xpath", "XPath to attachment field  (pre-4.2 mapping - can be indicated in mapping file for v4.2 and later)" },
                                      { "name", "Name for file (extension will be added by qRules)" },
                                      { "namexpath", "Relative XPath for name field" },
                                      { "uniqueName", "Prepend date and time information to the file name to provide a unique name (yes | no)" },
                                      { "clear", "(yes | no)- indicates whether to clear the attachment field on successful upload. Default is yes." },
                                      { "ssappid", "Secure store application id to use if user is logged in anonymously" },
                                      { "rootFolder", "For submitting list items to a folder." },
                                  };

        /// <summary>
        /// "submit" is required only when browser APIs are not in use; with browser APIs it moves
        /// into the optional list.
        /// </summary>
        private static QRulesParameterSet RequiredInFiller = new QRulesParameterSet 
                                  {
                                      { "submit", "Sharepoint List Service Submit Connection Name" },
                                  };

        protected override IEnumerable<QRulesParameter> RequiredParameters
        {
            get
            {
                return Commands.UseBrowserAPIs() ? new QRulesParameterSet() : RequiredInFiller;
            }
        }

        protected override IEnumerable<QRulesParameter> OptionalParameters
        {
            get
            {
                return Commands.UseBrowserAPIs() 
                           ? SharedOptional.Concat(RequiredInFiller) 
                           : SharedOptional;
            } 
        }

        internal const string ERROR_FAILED_TO_SUBMIT = "Failed to submit to SharePoint. URL = '{0}'. Exception: {1}. Full error node text: {2}";
        private const string ERROR_FROM_LIST = "An error occurred submitting one or more item(s): ";

        private const string CANNOT_SUBMIT = "The form has validation errors and the submit data connection cannot execute.";
        internal const string UNABLE_TO_SET_LASTMODIFIED_ATT = "Failed to set qRulesLastModified attribute.";
        private const string FAILED_TO_GET_BATCH = "Cannot get Batch node from mapping.";
        internal const string FAILED_TO_GENERATE_BATCH = "Failed to generate new Batch from mapping.";

        private const string INVALID_ID = "Invalid list item id: {0}";
        internal const string INVALID_LIST_ID_XPATH = "Failed to select node for SharePoint List Id: {0}";
        protected const string FAILED_TO_GET_NODE = "Failed to get node for {0}";
        protected const string FAILED_TO_GET_MAPPING = "Failed to get mapping. {0}";
        protected const string FAILED_TO_GET_MAPPING_FOR_NAME = "Can't find mapping node for mapping name {0}.";

        internal const string ATTACHMENT_WITHOUT_ID = "Adding attachments requires specifying the ID either in the mapping or the command. ";

        protected override ICommandResult Execute()
        {
            var mappingDSName = GetParamValue("mapping", "mapping");
            var mappingName = GetParamValue("mappingName", string.Empty);
            var appId = GetParamValue("ssappid", string.Empty);

            // Unset parameters fall back to defaults: clear is true, uniqueName is false, submit
            // and namexpath are null, and the others are empty strings.
            SubmitToListSettings settings = new SubmitToListSettings
            {
                SubmitDsName = GetParamValue(PARAM_SUBMIT, null),
                IDXPath = GetParamValue("id", string.Empty),
                AttachSettings = new AttachToListSettings()
                {
                    XPath = GetParamValue(PARAM_XPATH, string.Empty),
                    Name = GetParamValue(PARAM_NAME, string.Empty),
                    NameXPath = GetParamValue("namexpath", null),
                    Clear = GetBoolParamValue("clear", true),
                    UniqueName = GetBoolParamValue("uniqueName", false),
                    DsName = GetParamValue(PARAM_DSNAME, string.Empty)
                },
                Folder = GetParamValue("rootFolder", string.Empty)
            };

            VerifyDataConnectionExists(settings.SubmitDsName);

            // Any form validation error stops the submit before the mappings are read.
            if (FormHost.Errors.Count > 0)
            {
                throw new RulesLibraryException(CANNOT_SUBMIT);
            }

            // GetMappings throws when no Mappings element matches, so the checks below always see
            // at least one mapping node.
            settings.Mappings = GetMappings(mappingDSName, mappingName);
            settings.UserName = GetUserName();

            ValidateMappingName(mappingName, settings.Mappings);

            // The delegate is invoked at once, so the submit completes inside Execute.
            System.Func<ICommandResult> performSubmit = () => PerformSubmitToList(settings);
            return performSubmit();
        }

        /// <summary>
        /// Throws when a name was given and any mapping in the source, not only the named one, has
        /// a non-empty Parent.
        /// </summary>
        internal static void ValidateMappingName(string mappingName, MappingSource mappingSource)
        {
            if (!string.IsNullOrEmpty(mappingName)
                && mappingSource.AllMappings.Any(m => !string.IsNullOrEmpty(m.Parent)))
            {
                var error = string.Format("Mapping name {0} was explicitly specified, but it has a parent mapping. Only top-level mappings can be explicitly specified as a parameter value.", mappingName);
                throw new RulesLibraryException(error);
            }
        }

        internal static MappingSource GetMappings(string mappingDsName, string mappingName)
        {
            var nodes = GetMappingNodes(mappingDsName, mappingName);
            return MappingSource.FromNodes(nodes);
        }

        private SharePointListSubmitter GetSubmitter()
        {
            // Browser APIs use the object-model submitter; otherwise the web-service submitter is
            // used.
            return Commands.UseBrowserAPIs() 
                       ? (SharePointListSubmitter) new SharePointListSubmitterOM() 
                       : new SharePointListSubmitterWebService();
        }

        private ICommandResult PerformSubmitToList(SubmitToListSettings settings)
        {
            SharePointListSubmitter submitter = GetSubmitter();

            // Every top-level mapping is submitted with the whole main data source as its single
            // node, and errors from all mappings collect in the one submitter.
            foreach (var mapping in settings.Mappings.TopLevelMappings)
            {
                SubmitWithMapping(submitter, settings, mapping, GetDataSource());
            }

            if (submitter.SubmitErrors.Count == 0)
            {
                return CommandResult.Succeeded;
            }
            // Two errors "a" and "b" produce the message "a | b".
            var errors = string.Join(" | ", submitter.SubmitErrors.ToArray());
            return CommandResult.Failed.WithError(errors);
        }

        private void SubmitWithMapping(SharePointListSubmitter submitter, SubmitToListSettings settings, Mapping mapping, XPathNavigator node)
        {
            submitter.PerformSubmit(
                mapping,
                settings,
                new [] { new NodeWithId { Node = node }});
        }

        /// <summary>
        /// As shown, this yields null in either mode, and the value goes into settings.UserName.
        /// </summary>
        private static string GetUserName()
        {
            return Commands.UseBrowserAPIs() ? GetUserNameInner() : null;
        }

        private static string GetUserNameInner()
        {
            return null;
        }

        internal static XPathNodeIterator GetMappingNodes(string mapping, string mappingName)
        {
            string nodeXPath = GetMappingNodeXPath(mappingName);

            var nodes = GetDataSource(mapping).Select(nodeXPath);
            // With no mapping name, the message is FAILED_TO_GET_MAPPING with an empty detail;
            // with a name, the detail names the mapping.
            if (nodes.Count == 0)
            {
                string mappingNameMessage = string.IsNullOrEmpty(mappingName)
                                                ? ""
                                                : string.Format(FAILED_TO_GET_MAPPING_FOR_NAME, mappingName);
                throw new RulesLibraryException(string.Format(FAILED_TO_GET_MAPPING, mappingNameMessage));
            }

            return nodes;
        }

        private static string GetMappingNodeXPath(string mappingName)
        {
            // Matching on local-name finds Mappings elements in any namespace; a given name also
            // filters on the mappingName attribute.
            string nodeXPath = string.IsNullOrEmpty(mappingName)
                                   ? "//*[local-name() = 'Mappings']"
                                   : "//*[local-name() = 'Mappings'][@mappingName = " + ToXPathLiteral(mappingName) + "]";
            return nodeXPath;
        }

        /// <summary>
        /// abc becomes 'abc'; it's becomes "it's"; a string with both quote kinds, such as a'b"c,
        /// becomes concat('a', "'", 'b"c').
        /// </summary>
        private static string ToXPathLiteral(string value)
        {
            if (!value.Contains("'"))
            {
                return "'" + value + "'";
            }

            if (!value.Contains("\""))
            {
                return "\"" + value + "\"";
            }

            return "concat('" + value.Replace("'", "', \"'\", '") + "')";
        }

        /// <summary>
        /// An id given on the command takes precedence over the mapping's ListIdPath.
        /// </summary>
        internal static string GetIdPath(Mapping mapping, string idXPath)
        {
            return string.IsNullOrEmpty(idXPath) ? mapping.ListIdPath : idXPath;
        }

        /// <summary>
        /// Throws only when idPath is non-empty and no node has a match; a single matching node is
        /// enough to pass.
        /// </summary>
        internal static void CheckIdNode(string idPath, IEnumerable<ToMapNode> nodes)
        {
            if (!string.IsNullOrEmpty(idPath) && !nodes.Any(n => null != GetNode(n.Node, idPath)))
            {
                var error = string.Format(INVALID_LIST_ID_XPATH, idPath);
                throw new RulesLibraryException(error);
            }

        }
    }
}
