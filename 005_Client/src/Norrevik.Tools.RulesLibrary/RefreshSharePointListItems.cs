/*
 * Refreshes SharePoint list items from a mapping file. `Run` checks the parameters against a list
 * that depends on `Commands.UseBrowserAPIs`, then requires `/mappingName` whenever `/xpathsrc` is
 * used. It then checks that the data connection exists, loads and validates the mappings, and
 * calls the refresher once per top-level mapping against `GetDataSource()`. Errors the refresher
 * collects across all mappings set success to false and are joined into the error text. The
 * refresher's report becomes the result in every case.
 */
using System.Linq;
using System.Xml.XPath;

namespace Norrevik.Tools.RulesLibrary
{
    internal class RefreshSharePointListItems : Commands
    {
        private const string REFRESHSHAREPOINTLISTITEMS_ERROR_USAGE = @"Usage is: 

RefreshSharePointListItems 
	/dsname=Data source name (owssvr XML connection) [/xpathsrc]=If data source is a SharePoint List connection, the xpath to the repeating row with the data for refresh. Not available for InfoPath 2007. Data source will not be queried by command if this parameter is included. Must be used with the /mappingName parameter.[/id]=Path to Id field for SharePoint List Id (pre-4.2 mapping - can be indicated in mapping file for 4.2 and later.) [/mapping]=Mapping Data Connection Name - default is mapping [/mappingName]=Name of mapping to submit if not submitting all mappings in a mapping file [/mode]=Report|Update(default is Report)";
        private const string REFRESHSHAREPOINTLISTITEMS_MUST_INCLUDE_MAPPINGNAME = "Must include /mappingName if using /xpathsrc.";

        internal override void Run()
        {
            string[] allowedParameters;
            if (Commands.UseBrowserAPIs())
            {
                allowedParameters = new[] { "?dsname", "?xpathsrc", "?id", "?mapping", "?mappingName", "?mode" };
            }
            else
            {
                // Here `dsname` is listed without the "?" prefix that every other entry carries.
                // The usage text brackets only those other entries.
                allowedParameters = new[] { PARAM_DSNAME, "?xpathsrc", "?id", "?mapping", "?mappingName", "?mode" };
            }

            ValidateParameters(allowedParameters, REFRESHSHAREPOINTLISTITEMS_ERROR_USAGE);

            var mappingName = GetParamValue("mappingName", string.Empty);
            // Names the data connection that holds the mapping file. It falls back to one named
            // "mapping", and an empty `/mappingName` is passed on as the empty string.
            var mappinguri = GetParamValue("mapping", "mapping");

            var settings = new RefreshListItemSettings()
            {
                DsName = GetParamValue(PARAM_DSNAME, null),
                IdXPath = GetParamValue("id", string.Empty),
                Mode = GetParamValue(PARAM_MODE, "Report"),
                XPathSrc = GetParamValue("xpathsrc", string.Empty)
            };

            if (!string.IsNullOrEmpty(settings.XPathSrc) && string.IsNullOrEmpty(mappingName))
            {
                throw new RulesLibraryException(REFRESHSHAREPOINTLISTITEMS_MUST_INCLUDE_MAPPINGNAME);
            }

            VerifyDataConnectionExists(settings.DsName);

            settings.Mappings = SubmitToSharePointList.GetMappings(mappinguri, mappingName);

            // Runs after the mappings are loaded, because the name is checked against the loaded
            // set.
            SubmitToSharePointList.ValidateMappingName(mappingName, settings.Mappings);

            SharePointListItemRefresher refresher = GetRefresher();

            // Every mapping is refreshed against this same single navigator, which `GetDataSource`
            // returns when called with no name. `settings.DsName` reaches the refresher only
            // through `settings`.
            XPathNavigator[] navigators = new XPathNavigator[] { GetDataSource() };
            foreach (var mapping in settings.Mappings.TopLevelMappings)
            {
                refresher.RefreshSharePointListItems(settings, mapping, navigators);
            }

            if (refresher.RefreshErrors.Count == 0)
            {
                SetSuccess(SuccessValue.True);
            }
            else
            {
                SetSuccess(SuccessValue.False);
                SetError(string.Join(" | ", refresher.RefreshErrors.ToArray()));
            }

            // Set after success and error, so a partial failure still reports what was refreshed.
            SetResult(refresher.ListRefreshReport.ToString());
        }

        private SharePointListItemRefresher GetRefresher()
        {
            return new SharePointRefresherWebService();
        }
    }
}
