using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
using System.Security;

namespace Norrevik.Tools.RulesLibrary
{
	/* Description: 
	 * This commands creates document sets or folders, based on parameters passed to it, or definitions located in
	 * external files.
	 */
	class CreateSharePointFolder : CommandStarter
	{
		private static readonly QRulesParameterSet MainParams = new QRulesParameterSet {
			{ "name", "The name of the document set to create or path of the new folder to create, relative to the list or library." },
		};
		private static readonly QRulesParameterSet OptionalParams = new QRulesParameterSet {
			{ "type", "Either Folder or DocumentSet. Default is Folder." },
			{ "contenttype", "A custom content type name or ID to use." },
			{ "contenttypeisid" , "(Boolean) true to indicate that the /contenttype value is a content type ID (false by default)."},
			{ "siteurl", "Url of the SharePoint site where the folder or document set should be created. Required if not specified in a definition file." },
			{ "library", "Name of the library where the folder or document set should be created.  Required if not specified in a definition file." },
			{ "definitionsrc", "Name of the data source where a custom definition is." },
			{ "definitionname", "Name of the definition within the definition file."}
		};
		private static readonly QRulesParameterSet WebServiceParams = new QRulesParameterSet
		{
			{ "webservice", "The name of a data connection set up to use Lists.asmx's UpdateListItems method. (Required when creating folders from Filler mode.)"}
		};
		private const string DEFINITION_SOURCE = "definitionsrc";
		private const string DEFINITION_NAME = "definitionname";
		private const string PARAM_WEBSERVICE = "webservice";

		protected override IEnumerable<QRulesParameter> RequiredParameters
		{
			get { return MainParams.Concat(Commands.UseBrowserAPIs() ? EmptyParamSet : WebServiceParams); }
		}

		protected override IEnumerable<QRulesParameter> OptionalParameters
		{
			get { return OptionalParams.Concat(Commands.UseBrowserAPIs() ? WebServiceParams : EmptyParamSet); }
		}

		protected static readonly QRulesParameterSet EmptyParamSet = new QRulesParameterSet();

		protected override ICommandResult Execute()
		{
			ContentTypeCreationInfo definition = GetCreationInfo();
			ValidateValues(definition);
			if (definition.Type == ContentTypeType.Folder)
			{
				CreateFolder(definition);
			}
			else if (definition.Type == ContentTypeType.DocumentSet)
			{
				CreateDocumentSet(definition);
			}
			return CommandResult.Succeeded;
		}

		/// <summary>
		/// Checks that the list/library name and site url are valid.  If either is not valid,
		/// an exception will be thrown identifying the error.
		/// </summary>		
		private void ValidateValues(ContentTypeCreationInfo info)
		{
			ValidateValue(info.SiteUrl, "Site url");
			ValidateValue(info.LibraryName, "Library name");
		}

		private void ValidateValue(String value, String propertyName)
		{
			if (String.IsNullOrEmpty(value))
				throw new RulesLibraryException(String.Format("{0} must be specified either as a parameter or in the document set definition.", propertyName));
		}
		/// <summary>
		/// Validates that definition parameters are valid.  This includes checking that both are either specified or
		/// both are not specified.
		/// </summary>
		/// <param name="definitionSource"></param>
		/// <param name="definitionName"></param>
		/// <returns>Whether or not definition params are specified.</returns>
		private bool ValidateDefinitionParams(string definitionSource, string definitionName)
		{
			var hasSource = !String.IsNullOrEmpty(definitionSource);
			var hasName = !String.IsNullOrEmpty(definitionName);
			if (hasSource ^ hasName) //have one but not the other: inconsistent state.
				throw new RulesLibraryException(String.Format("/{0} and /{1} must both be specified if either is specified.", DEFINITION_SOURCE, DEFINITION_NAME));
			//otherwise, we either have both source and name specified, or neither.
			return hasSource;
		}

		private static void ValidatePath(string path)
		{
			//Path must not contain relative elements!
			if (("/" + path + "/").Contains("/../"))
				throw new RulesLibraryException(@"Path cannot contain ""/../"".");
			if (path.StartsWith("/"))
				throw new RulesLibraryException(@"Path cannot start with ""/"".");
		}


		/// <summary>
		/// Assembles the final version of the creation info to use by combining any creations
		/// parameters (which take precedence) with the contents of the document set definition.  If
		/// no definition is used, only the creation information specified as parameters will
		/// be included.
		/// </summary>
		/// <returns></returns>
		protected ContentTypeCreationInfo GetCreationInfo()
		{
			var type = Commands.GetParamValue(PARAM_TYPE);
			var siteUrl = Commands.GetParamValue(PARAM_SITEURL);
			var library = Commands.GetParamValue(PARAM_LIBRARY);
			var name = Commands.GetParamValue(PARAM_NAME);
			var contentType = Commands.GetParamValue(PARAM_CONTENT_TYPE);
			var definitionSource = Commands.GetParamValue(DEFINITION_SOURCE);
			var definitionName = Commands.GetParamValue(DEFINITION_NAME);
			var typeIsId = Commands.GetBoolParamValue(PARAM_CONTENT_TYPE_IS_ID);

			var fromDefinition = ValidateDefinitionParams(definitionSource, definitionName);
			// Either way, ensure we have something in the info object, even if we use it.
			var creationInfo = fromDefinition ? ContentTypeCreationInfo.FromDefinition(Commands.GetDataSource(definitionSource), definitionName, GetNodeValues) : new ContentTypeCreationInfo { Type = ContentTypeType.Folder };
			creationInfo.Name = name;
			//Override explicitly specified parameters
			if (Commands.IsParamSpecified(PARAM_SITEURL))
				creationInfo.SiteUrl = siteUrl;
			if (Commands.IsParamSpecified(PARAM_LIBRARY))
				creationInfo.LibraryName = library;
			if (Commands.IsParamSpecified(PARAM_CONTENT_TYPE))
				creationInfo.ContentType = contentType;
			if (Commands.IsParamSpecified(PARAM_CONTENT_TYPE_IS_ID))
				creationInfo.ContentTypeIsId = typeIsId;

			//If the specified a type, favor it over any specified in definitions.
			if (Commands.IsParamSpecified(PARAM_TYPE))
				creationInfo.Type = ContentTypeCreationInfo.GetDefinitionType(type);
			return creationInfo;
		}

		private void CreateDocumentSet(ContentTypeCreationInfo info)
		{
			CreateDocumentSetHelper helper = new CreateDocumentSetHelper(info);
			helper.Create();
		}

		protected void CreateFolder(ContentTypeCreationInfo info)
		{
			ValidatePath(info.Name);
			if (Commands.UseBrowserAPIs())
			{
				CreateFolderObjectModel(info);
				return;
			}
			var webServiceDc = Commands.GetParamValue(PARAM_WEBSERVICE);
			CreateFolderWebService(info, webServiceDc);
		}

		private static void CreateFolderObjectModel(ContentTypeCreationInfo info)
		{
			new CreateFolderHelper_OM(info).Create();
		}

		private void CreateFolderWebService(ContentTypeCreationInfo info, string webServiceDc)
		{
			var connection = Commands.GetDataConnection(webServiceDc) as Microsoft.Office.InfoPath.WebServiceConnection;
			var origUrl = connection.ServiceUrl;
			try
			{
				var newServiceUri = new Uri(Utilities.EnsureSlash(info.SiteUrl) + "_vti_bin/Lists.asmx");
				connection.ServiceUrl = newServiceUri;
				new CreateFolderHelper_WS(info, connection).Create();
			}
			finally
			{
				connection.ServiceUrl = origUrl;
			}
		}

	}

}
