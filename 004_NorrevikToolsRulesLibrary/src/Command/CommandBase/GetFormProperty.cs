/*
 * Returns one form property as a successful command result, chosen by the required key parameter.
 * The key is dispatched through a switch to the current URI, a shared SharePoint URL lookup, or
 * the opened URI. An unrecognized key raises a RulesLibraryException that carries the key.
 */
using System.Collections.Generic;
using System.Xml.XPath;
using Microsoft.Office.InfoPath;

namespace Norrevik.Tools.RulesLibrary
{
	internal class GetFormProperty : CommandStarter
	{
		private const string ERROR_UNKNOWN_KEY1 = "GetFormProperty: The specified key is invalid: {0}";
		protected override IEnumerable<QRulesParameter> RequiredParameters
		{
			get { return new QRulesParameterSet { {PARAM_KEY, "Name of the property to retrieve"} }; }
		}

		protected override ICommandResult Execute()
		{
			var key = Commands.GetParamValue(PARAM_KEY);
			var val = GetValue(key);
		    // A null lookup result becomes an empty string, so Result is never null.
		    return new CommandResult {Success = SuccessValue.True, Result = val ?? string.Empty};
		}

		private string GetValue(string key)
		{
			switch (key)
			{
					/* TYPE-SPECIFIC OPERATIONS */
				case FormProperty.CurrentUri:
					return CurrentUri;
					/* BROWSER-SPECIFIC OPERATIONS */
				case FormProperty.SharePointListUrl:
				case FormProperty.SharePointServerRootUrl:
				case FormProperty.SharePointSiteCollectionUrl:
				case FormProperty.SharePointSiteUrl:
    				// All four SharePoint keys share one lookup, which receives the key to tell
    				// them apart.
    				return GetSharePointUrl(key);

                    /* COMMON OPERATIONS */
                case FormProperty.OpenedUri:
					// When no opened URI is recorded, the current URI stands in for it.
					return Commands.OpenedUri ?? CurrentUri;
				default:
					throw new RulesLibraryException(ERROR_UNKNOWN_KEY1, key);
			}
		}
	}
}
