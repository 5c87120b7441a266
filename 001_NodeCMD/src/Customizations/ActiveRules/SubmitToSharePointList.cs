/*
 * Runs the submit-to-SharePoint-list command. It reads the mapping, ID, attachment and folder
 * options, checks that the submit connection exists and that the form has no validation errors,
 * then loads mapping nodes from the mapping data source. Each top-level mapping is submitted
 * against the main data source by one submitter, chosen by whether browser APIs are in use: the
 * object-model one or the web-service one. Errors collected across all mappings are joined into a
 * single failure message. Several constants are internal so the submitters can share the same
 * messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
using Norrevik.Tools.RulesLibrary.SharePoint;

namespace Norrevik.Tools.RulesLibrary
{
	internal class SubmitToSharePointList : CommandStarter
	{
		internal const string ERROR_FAILED_TO_SUBMIT = "Failed to submit to SharePoint. URL = '{0}'. Exception: {1}. Full error node text: {2}";
		const string ERROR_FROM_LIST = "An error occurred submitting one or more item(s): ";
		const string CANNOT_SUBMIT = "The form has validation errors and the submit data connection cannot execute.";
		internal const string UNABLE_TO_SET_LASTMODIFIED_ATT = "Failed to set qRulesLastModified attribute.";
		const string FAILED_TO_GET_BATCH = "Cannot get Batch node from mapping.";
		internal const string FAILED_TO_GENERATE_BATCH = "Failed to generate new Batch from mapping.";
		private const string INVALID_ID = "Invalid list item id: {0}";
		internal const string INVALID_LIST_ID_XPATH = "Failed to select node for SharePoint List Id: {0}";
		protected const string FAILED_TO_GET_NODE = "Failed to get node for {0}";
		protected const string FAILED_TO_GET_MAPPING = "Failed to get mapping. {0}";
		protected const string FAILED_TO_GET_MAPPING_FOR_NAME = "Can't find mapping node for mapping name {0}.";
		internal const string ATTACHMENT_WITHOUT_ID = "Adding attachments requires specifying the ID either in the mapping or the command. ";
		/// <summary>
		/// These options are optional in every mode. The "submit" parameter joins them as optional
		/// when browser APIs are used and is required otherwise.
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
				{ "rootFolder", "For submitting list items to a folder." }
			};

		private static QRulesParameterSet RequiredInFiller = new QRulesParameterSet
			{ { "submit", "Sharepoint List Service Submit Connection Name" } };

		protected override IEnumerable<QRulesParameter> RequiredParameters
		{
			get { return Commands.UseBrowserAPIs() ? new QRulesParameterSet() : RequiredInFiller; }
		}

		protected override IEnumerable<QRulesParameter> OptionalParameters
		{
			get { return Commands.UseBrowserAPIs() ? SharedOptional.Concat(RequiredInFiller) : SharedOptional; }
		}

		protected override ICommandResult Execute()
		{
			// The mapping connection defaults to "mapping". An empty mappingName selects every
			// Mappings element.
			var mappingDs = Commands.GetParamValue("mapping", "mapping");
			var mappingName = Commands.GetParamValue("mappingName", string.Empty);
			var ssAppId = Commands.GetParamValue("ssappid", string.Empty);

			var settings = new SubmitToListSettings
			               	{
			               		SubmitDsName = Commands.GetParamValue(PARAM_SUBMIT),
			               		IDXPath = Commands.GetParamValue("id", string.Empty),
			               		AttachSettings = new AttachToListSettings
			               		                 	{
			               								XPath = Commands.GetParamValue(PARAM_XPATH, string.Empty),
			               								Name = Commands.GetParamValue(PARAM_NAME, string.Empty),
			               								NameXPath = Commands.GetParamValue("namexpath"),
			               								Clear = Commands.GetBoolParamValue("clear", true),
			               								UniqueName = Commands.GetBoolParamValue("uniqueName", false),
			               								DsName = Commands.GetParamValue(PARAM_DSNAME, string.Empty),
			               							},
			               		Folder = Commands.GetParamValue("rootFolder", string.Empty)
			               	};

			// The connection is verified before the validation check, so a bad connection name is
			// reported even on a form that has errors.
			Commands.VerifyDataConnectionExists(settings.SubmitDsName);

			// Any validation error on the form stops the submit with an exception rather than a
			// failed result.
			if (Commands.FormHost.Errors.Count > 0)
			{
				throw new RulesLibraryException(CANNOT_SUBMIT);
			}

			settings.Mappings = GetMappings(mappingDs, mappingName);

			settings.UserName = GetUserName();
			ValidateMappingName(mappingName, settings.Mappings);

			return new Func<ICommandResult>(() => PerformSubmitToList(settings)).Invoke();
		}

		/// <summary>
		/// When a name is given, every mapping loaded under that name is checked, so a named
		/// Mappings element that contains any child mapping is rejected.
		/// </summary>
		internal static void ValidateMappingName(string mappingName, MappingSource mappingSource)
		{
			// If mappingName was explicitly specified by parameter, it can't have any parent mappings because they could not be submitted
			if (!string.IsNullOrEmpty(mappingName) && mappingSource.AllMappings.Any(m => !string.IsNullOrEmpty(m.Parent)))
				throw new RulesLibraryException(string.Format("Mapping name {0} was explicitly specified, but it has a parent mapping. Only top-level mappings can be explicitly specified as a parameter value.", mappingName));
		}

		internal static MappingSource GetMappings(string mappingDsName, string mappingName)
		{
			return MappingSource.FromNodes(GetMappingNodes(mappingDsName, mappingName));
		}

		private SharePointListSubmitter GetSubmitter()
		{
			if (Commands.UseBrowserAPIs())
			{
				return new SharePointListSubmitterOM();
			}
			else
			{
				return new SharePointListSubmitterWebService();
			}
		}

		/// <summary>
		/// One submitter is reused for all mappings so its SubmitErrors accumulate. The command
		/// succeeds only if none were recorded; two errors, for example, become "first | second".
		/// </summary>
		private ICommandResult PerformSubmitToList(SubmitToListSettings settings)
		{
			var submitter = GetSubmitter();

			foreach (var mapping in settings.Mappings.TopLevelMappings)
			{
				// Every mapping receives the whole main data source as its single context node,
				// with no ID set on it.
				SubmitWithMapping(submitter, settings, mapping, Commands.GetDataSource());
			}

			if (submitter.SubmitErrors.Count == 0)
			{
				return CommandResult.Succeeded;
			}

			var errorMsg = string.Join(" | ", submitter.SubmitErrors.ToArray());
			return CommandResult.Failed.WithError(errorMsg);
		}

		private void SubmitWithMapping(SharePointListSubmitter submitter, SubmitToListSettings settings, Mapping mapping, XPathNavigator node)
		{
			submitter.PerformSubmit(mapping, settings, new[] { new NodeWithId { Node = node } });
		}

		private static string GetUserName()
		{
			if (!Commands.UseBrowserAPIs()) return null;
			
			return GetUserNameInner();
		}

		private static string GetUserNameInner()
		{
			return null;
		}

		/// <summary>
		/// Selects Mappings elements by local name regardless of namespace. If none match, it
		/// throws, and the message names the mapping only when one was requested.
		/// </summary>
		internal static XPathNodeIterator GetMappingNodes(string mapping, string mappingName)
		{
			var mappingXPath = GetMappingNodeXPath(mappingName);
			var mappingNodes = Commands.GetDataSource(mapping).Select(mappingXPath);
			if (mappingNodes.Count == 0)
			{
				var mappingNameErrorMessage = string.IsNullOrEmpty(mappingName) ? "" : string.Format(FAILED_TO_GET_MAPPING_FOR_NAME, mappingName);
				throw new RulesLibraryException(string.Format(FAILED_TO_GET_MAPPING, mappingNameErrorMessage));
			}
			return mappingNodes;
		}

		private static string GetMappingNodeXPath(string mappingName)
		{
			var mappingXPath = "";
			if (string.IsNullOrEmpty(mappingName))
			{
				mappingXPath = "//*[local-name() = 'Mappings']";
			}
			else
			{
				mappingXPath = "//*[local-name() = 'Mappings'][@mappingName = '" + mappingName + "']";
			}
			return mappingXPath;
		}

		/// <summary>
		/// An id parameter given on the command takes precedence over the mapping's ListIdPath.
		/// </summary>
		internal static string GetIdPath(Mapping mapping, string idXPath)
		{
			if (!string.IsNullOrEmpty(idXPath))
			{
				return idXPath;
			}
			return mapping.ListIdPath;
		}

		/// <summary>
		/// With no ID path there is nothing to check. Otherwise at least one node must resolve the
		/// path, or the submit is rejected with the path in the message.
		/// </summary>
		internal static void CheckIdNode(string idPath, IEnumerable<ToMapNode> nodes)
		{
			if (string.IsNullOrEmpty(idPath))
				return;

			if (!nodes.Any(n => Commands.GetNode(n.Node, idPath) != null))
			{
				throw new RulesLibraryException(string.Format(INVALID_LIST_ID_XPATH, idPath));
			}
		}
	}

}
