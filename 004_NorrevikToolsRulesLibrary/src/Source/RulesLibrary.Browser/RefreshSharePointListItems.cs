/*
 * Refreshes form data from SharePoint list items according to a mapping file. Run checks the
 * parameters and builds a RefreshListItemSettings from them. It then loads and validates the
 * mappings, picks a refresher for the current environment, and runs it once per top-level mapping
 * with the default data source as context. Success depends on whether the refresher collected
 * errors, and its report text is always the result.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;

namespace Norrevik.Tools.RulesLibrary
{
	class RefreshSharePointListItems : Commands
	{

		#region Error Messages

		const string REFRESHSHAREPOINTLISTITEMS_ERROR_USAGE = @"Usage is: " + EOL + EOL +
			"RefreshSharePointListItems " + EOL +
			"\t/dsname=Data source name (owssvr XML connection) " +
			"[/xpathsrc]=If data source is a SharePoint List connection, the xpath to the repeating row with the data for refresh. Not available for InfoPath 2007. Data source will not be queried by command if this parameter is included. Must be used with the /mappingName parameter." +
			"[/id]=Path to Id field for SharePoint List Id (pre-4.2 mapping - can be indicated in mapping file for 4.2 and later.) " +
			"[/mapping]=Mapping Data Connection Name - default is mapping " +
			"[/mappingName]=Name of mapping to submit if not submitting all mappings in a mapping file " +
			"[/mode]=Report|Update(default is Report)";

		const string REFRESHSHAREPOINTLISTITEMS_MUST_INCLUDE_MAPPINGNAME = "Must include /mappingName if using /xpathsrc.";

		#endregion

		internal override void Run()
		{
			string[] validParams;
			// In the browser case the accepted names omit /xpathsrc and give dsname the '?' prefix
			// that the other optional names carry.
			validParams = UseBrowserAPIs() ? new string[] { "?dsname", "?id", "?mapping", "?mappingName", "?mode"} : new string[] { PARAM_DSNAME, "?xpathsrc", "?id", "?mapping", "?mappingName", "?mode"};
			Commands.ValidateParameters(validParams, REFRESHSHAREPOINTLISTITEMS_ERROR_USAGE);

			string mappingDsName = Commands.GetParamValue("mapping", "mapping");
			string mappingName = Commands.GetParamValue("mappingName", string.Empty);
			var settings = new RefreshListItemSettings
			{
				DsName = GetParamValue(PARAM_DSNAME, null),
				IdXPath = GetParamValue("id", string.Empty),
				Mode = GetParamValue(PARAM_MODE, "Report"),
				XPathSrc = GetParamValue("xpathsrc", string.Empty)
			};

			// Rows selected by /xpathsrc must be tied to one named mapping, so /mappingName is
			// required with it.
			if (!string.IsNullOrEmpty(settings.XPathSrc) && string.IsNullOrEmpty(mappingName))
			{
				throw new RulesLibraryException(REFRESHSHAREPOINTLISTITEMS_MUST_INCLUDE_MAPPINGNAME);
			}

			VerifyDataConnectionExists(settings.DsName);
			settings.Mappings = SubmitToSharePointList.GetMappings(mappingDsName, mappingName);
			SubmitToSharePointList.ValidateMappingName(mappingName, settings.Mappings);
			SharePointListItemRefresher spLisfRefresh = GetRefresher();

			// Every top-level mapping gets the same single context node from GetDataSource().
			var contextNodes = new XPathNavigator[] { GetDataSource() };
			foreach (Mapping mapping in settings.Mappings.TopLevelMappings)
			{
				spLisfRefresh.RefreshSharePointListItems(settings, mapping, contextNodes);
			}

			// Errors from all mappings build up in RefreshErrors; any error makes success false
			// and joins the messages with " | ".
			if (spLisfRefresh.RefreshErrors.Count == 0)
			{
				SetSuccess(SuccessValue.True);
			}
			else
			{
				SetSuccess(SuccessValue.False);
				SetError(string.Join(" | ", spLisfRefresh.RefreshErrors.ToArray()));
			}
			SetResult(spLisfRefresh.ListRefreshReport.ToString());
		}

		/// <summary>
		/// The object-model refresher is used when UseBrowserAPIs is true, and the web-service one
		/// otherwise.
		/// </summary>
		private SharePointListItemRefresher GetRefresher()
		{
			if (UseBrowserAPIs())
			{
				return new SharePointRefresherOM();
			}
			else
			{
				return new SharePointRefresherWebService();
			}
		}
	}
}
