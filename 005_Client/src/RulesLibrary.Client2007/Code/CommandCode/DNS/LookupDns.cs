using System;
using System.Collections.Generic;
using System.Net;
using System.Xml;
using System.Xml.XPath;

namespace Norrevik.Tools.RulesLibrary
{
#if (COMPILE_CLIENT_CODE || COMPILE_FARM_CODE || COMPILE_BROWSER_CODE)
	internal class LookupDns : CommandStarter
#else
	public class LookupDns
#endif
	{
		#region Constants
		 
		private const string ERROR_MESSAGE = "An error occurred performing the DNS lookup:";
		 
		private static readonly string USAGE_TYPE = string.Format("The type of lookup to perform. Should be one of: {0}, {1}, {2}, {3}. Defaults to {4} if unspecified.", TYPE_GET_HOST_ENTRY, TYPE_GET_HOST_BY_IP, TYPE_GET_HOST_ADDRESSES, TYPE_GET_LOCAL_HOST, TYPE_DEFAULT_TYPE);

		private static readonly string USAGE_VALUE = string.Format("The value (hostname or IP address) to look up. Required for all lookup types except {0}.", TYPE_GET_LOCAL_HOST); 

		private const string TYPE_GET_HOST_ADDRESSES = "GetHostIpAddresses";
		private const string TYPE_GET_HOST_BY_IP = "GetHostByIpAddress";
		private const string TYPE_GET_HOST_ENTRY = "GetHostEntry";
		private const string TYPE_GET_LOCAL_HOST = "GetLocalHostName";
		private const string TYPE_DEFAULT_TYPE = TYPE_GET_HOST_ENTRY;
		#endregion

#if COMPILE_BROWSER_CODE
		protected override IEnumerable<QRulesParameter> OptionalParameters
		{
			get
			{
				return new QRulesParameterSet
				       	{
							{ PARAM_TYPE, USAGE_TYPE },
							{ PARAM_VALUE, USAGE_VALUE }
				       	};
			}
		}
		protected override ICommandResult Execute()
		{
			string type = GetParamValue(PARAM_TYPE, TYPE_DEFAULT_TYPE);
			string value = GetParamValue(PARAM_VALUE, null);
			return TryFunction((() => PerformLookup(type, value)), ERROR_MESSAGE);
		}
#endif
		private CommandResult PerformLookup(string type, string value)
		{
			ValidateInputs(type, value);
			XPathNavigator lookupSection = GetAndClearLookupSection();
			PerformLookup(type, value, lookupSection);
			return new CommandResult  {Success = SuccessValue.True};
		}
		private void ValidateInputs(string type, string value)
		{
			if (string.IsNullOrEmpty(value) && !type.Equals(TYPE_GET_LOCAL_HOST, StringComparison.InvariantCultureIgnoreCase))
			{
				throw new RulesLibraryException("/{0} must be specified if /{1} is {2}{3}{3}{4}", PARAM_VALUE, PARAM_TYPE, type, Environment.NewLine, UsageText);
			}
		}
		private XPathNavigator GetAndClearLookupSection()
		{
			XPathNavigator lookupSection = GetDnsLookupGroup();
			SetNodeValue(lookupSection, "HostName", "");
			DeleteNodes(lookupSection, "(IPAddresses | Aliases)/*");

			return lookupSection;
		}
		private static void PerformLookup(string type, string value, XPathNavigator lookupSection)
		{
			if (type.EqualsIgnoreCase(TYPE_GET_HOST_ADDRESSES))
			{
				IPAddress[] addresses = Dns.GetHostAddresses(value);
				SetAddresses(addresses, lookupSection);
			}
			else if (type.EqualsIgnoreCase(TYPE_GET_HOST_BY_IP) || type.EqualsIgnoreCase(TYPE_GET_HOST_ENTRY))
			{
				PerformEntryLookup(value, Dns.GetHostEntry, lookupSection);
			}
			else if (type.EqualsIgnoreCase(TYPE_GET_LOCAL_HOST))
			{
				string localName = Dns.GetHostName();
				SetHostName(localName, lookupSection);
			}
			else
			{
				throw new RulesLibraryException("Unknown DNS lookup type: {0}. Allowed values are {1}, {2}, {3}, and {4}", type, TYPE_GET_HOST_ENTRY, TYPE_GET_HOST_BY_IP, TYPE_GET_HOST_ADDRESSES, TYPE_GET_LOCAL_HOST);
			}
		}
		private static void PerformEntryLookup(string value, Func<string, IPHostEntry> lookupAction, XPathNavigator lookupSection)
		{
			IPHostEntry entry = lookupAction(value);
			SetHostName(entry.HostName, lookupSection);
			SetAddresses(entry.AddressList, lookupSection);
			SetAliases(entry.Aliases, lookupSection);
		}
		private static void SetAliases(string[] aliases, XPathNavigator lookupSection)
		{
			WriteValueList(aliases, a => a, lookupSection, "Aliases", "Alias");
		}
		private static void SetHostName(string localName, XPathNavigator lookupSection)
		{
			SetNodeValue(lookupSection, "HostName", localName);
		}
		private static void SetAddresses(IPAddress[] addresses, XPathNavigator lookupSection)
		{
			WriteValueList(addresses, a => a.ToString(), lookupSection, "IPAddresses", "IPAddress");
		}
		private static void WriteValueList<T>(IEnumerable<T> items, Func<T, string> selector, XPathNavigator startNode, string pathToGroup, string elementName)
		{
			XPathNavigator listGroup = startNode.SelectSingleNode(pathToGroup);
			using (XmlWriter listWriter = listGroup.AppendChild())
			{
				foreach (T item in items)
				{
					listWriter.WriteElementString(elementName, selector(item));
				}
			}
		}
	}
}
