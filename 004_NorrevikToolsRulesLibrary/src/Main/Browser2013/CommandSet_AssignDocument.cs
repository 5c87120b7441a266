/*
 * Builds and submits a document-assignment record, returning the ID that the submit step hands
 * back. Execute reads the command parameters, checks that the submit and myinfo data sources
 * exist, and passes everything to DoAssignDocument. DoAssignDocument works out who is making the
 * change through GetUserIdentity, fills an XML template with the assignment fields and any CC
 * entries, and submits it through the connection named by the submit parameter. The shorter
 * DoAssignDocument overload passes empty strings for the assigned-to email and the CC emails, so
 * no email nodes are written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.XPath;
using Microsoft.Office.InfoPath;

namespace Norrevik.Tools.RulesLibrary
{

	/// <summary>  Rules Command /action:AssignDocument</summary>
	internal class AssignDocument : CommandStarter
	{
		/// <summary>
		/// Thrown when the CC alias list and the CC email list have different lengths, so that each
		/// alias still lines up with the email at the same position.
		/// </summary>
		private const string ASSIGNDOCUMENT_CCEMAIL_ERROR = "If providing a value for the /ccEmail parameter, you must include the same number of emails as aliases in the /cc parameter";

		/// <summary>  Used by the reference interface to obtain user-friendly parameter information.</summary>
		protected override System.Collections.Generic.IEnumerable<Norrevik.Tools.RulesLibrary.QRulesParameter> RequiredParameters
		{
			get
			{
				// The parameters are added in order, and the set is enumerated in that same order.
				QRulesParameterSet parameters = new QRulesParameterSet();
				parameters.Add(PARAM_SUBMIT, "DBXL Submit Adapter Name");
				parameters.Add("docid", "Host DocID");
				parameters.Add("alias", "Assigned To Alias");
				return parameters;
			}
		}

		/// <summary>  Used by the reference interface to obtain user-friendly parameter information.</summary>
		protected override System.Collections.Generic.IEnumerable<Norrevik.Tools.RulesLibrary.QRulesParameter> OptionalParameters
		{
			get
			{
				QRulesParameterSet parameters = new QRulesParameterSet();
				parameters.Add("comment", "Comment");
				parameters.Add("status", "Status");
				parameters.Add(PARAM_NAME, "Assigned To Name");
				parameters.Add("email", "Assigned To Email");
				parameters.Add("cc", "Semi-colon delimited list of CC Aliases");
				parameters.Add("ccEmail", "Semi-colon delimited list of CC Emails -- must be in the same order as the CC Aliases");
				parameters.Add("myinfo", "Name of a data source set up to access DBXL's GetMyInfo service. Used in automatically determining the ModifiedBy alias and name.");
				return parameters;
			}
		}

		/// <summary>  Executes the Command.</summary>
		protected override ICommandResult Execute()
		{
			//
			// Extract and validate all of the supplied parameter values.
			//
			string submit = Commands.GetParamValue(PARAM_SUBMIT);
			Commands.VerifySecondaryDataSourceExists(submit);

			string docid = Commands.GetParamValue("docid");

			string comment = Commands.GetParamValue("comment", string.Empty);
			string status = Commands.GetParamValue("status", string.Empty);

			string assignedToAlias = Commands.GetParamValue("alias");
			// When no name is given, the assigned-to alias is used as the name.
			string assignedToName = Commands.GetParamValue(PARAM_NAME, assignedToAlias);
			string assignedToEmail = Commands.GetParamValue("email");

			string cc = Commands.GetParamValue("cc", string.Empty);
			string ccEmail = Commands.GetParamValue("ccEmail", string.Empty);

			string myinfo = Commands.GetParamValue("myinfo");
			Commands.VerifySecondaryDataSourceExists(myinfo);

			// Every value read above is passed straight through, and all of the XML building and
			// submitting happens in DoAssignDocument.
			return DoAssignDocument(submit, docid, comment, status, assignedToAlias, assignedToName, assignedToEmail, cc, ccEmail, myinfo);
		}

		internal static Norrevik.Tools.RulesLibrary.CommandResult DoAssignDocument(string submit, string docid, string comment, string status, string assignedToAlias, string assignedToName, string cc, string myInfo)
		{
			// Passes empty strings in the assignedToEmail and ccEmail positions, so the template
			// without email is chosen and the CC entries get no CCEmail nodes.
			return DoAssignDocument(submit, docid, comment, status, assignedToAlias, assignedToName, string.Empty, cc, string.Empty, myInfo);
		}

		/// <summary>  Executes the Command.</summary>
		internal static Norrevik.Tools.RulesLibrary.CommandResult DoAssignDocument(string submit, string docid, string comment, string status, string assignedToAlias, string assignedToName, string assignedToEmail, string cc, string ccEmail, string myInfo)
		{
			string modifiedByAlias;
			string modifiedByName;
			// The resulting alias and name fill the my:Alias and my:Name nodes, and the alias is
			// also passed to the submit call as the modifier.
			GetUserIdentity(myInfo, out modifiedByAlias, out modifiedByName);

			// The "s" format is yyyy-MM-ddTHH:mm:ss, so the first 10 characters are the date and
			// the 8 characters starting at index 11 (just after the 'T') are the time.
			string now = System.DateTime.Now.ToString("s");
			string date = now.Substring(0, 10);
			string time = now.Substring(11, 8);

			//
			// Create an empty XML Document with the correct fields and structure:
			//
			System.Xml.XmlDocument xmldoc = new System.Xml.XmlDocument();
			// The template with an email node is loaded only when an assigned-to email is
			// supplied, and the check at the AssignedToEmail step below matches this choice.
			string XML = string.IsNullOrEmpty(assignedToEmail) ?
                Norrevik.Tools.RulesLibrary.DbxlUtils.DBXL_QDFLOW_XML_TEMPLATE :
                Norrevik.Tools.RulesLibrary.DbxlUtils.DBXL_QDFLOW_XML_TEMPLATE_WITH_EMAIL;
			xmldoc.LoadXml(XML);

			//
			// A namespace manager is needed in order to select the DOM node corresponding to the instance data.
			//
			System.Xml.XmlNamespaceManager namespaceManager = new System.Xml.XmlNamespaceManager(xmldoc.NameTable);
			namespaceManager.AddNamespace("my", Norrevik.Tools.RulesLibrary.DbxlUtils.DBXL_QDFLOW_MY_NAMESPACE);
            // The navigator is positioned on the my:myFields root, so each SetNodeValue call below
            // resolves its "my:" path relative to that node.
            XPathNavigator value = xmldoc.SelectSingleNode(@"/my:myFields", namespaceManager).CreateNavigator();

			Commands.SetNodeValue(value, "my:HostDocId", namespaceManager, docid);
			Commands.SetNodeValue(value, "my:Alias", namespaceManager, modifiedByAlias);
			Commands.SetNodeValue(value, "my:Name", namespaceManager, modifiedByName);
			Commands.SetNodeValue(value, "my:Comment", namespaceManager, comment);
			Commands.SetNodeValue(value, "my:Date", namespaceManager, date);
			Commands.SetNodeValue(value, "my:Time", namespaceManager, time);
			Commands.SetNodeValue(value, "my:Status", namespaceManager, status);
			Commands.SetNodeValue(value, "my:AssignedToAlias", namespaceManager, assignedToAlias);
			Commands.SetNodeValue(value, "my:AssignedToName", namespaceManager, assignedToName);
			if (!string.IsNullOrEmpty(assignedToEmail))
			{
				// This is written only when the email template was loaded above.
				Commands.SetNodeValue(value, "my:AssignedToEmail", namespaceManager, assignedToEmail);
			}

			//
			// Document recipient addressing - parse recipient string:
			//
			if (!string.IsNullOrEmpty(cc))
			{
				string[] ccAliases = cc.Split(';');
				string[] ccEmails = ccEmail.Split(';');
				// An empty ccEmail splits into a single empty string, so the check is skipped and
				// the CCs get no emails; with cc "a;b" and ccEmail "x", the lengths are 2 and 1,
				// so it throws.
				if (ccEmails.Length > 0 && ccAliases.Length != ccEmails.Length && !string.IsNullOrEmpty(ccEmails[0]))
				{
					throw new Norrevik.Tools.RulesLibrary.RulesLibraryException(ASSIGNDOCUMENT_CCEMAIL_ERROR);
				}

				//
				// Add recipient nodes:
				//
				using (System.Xml.XmlWriter writer = value.SelectSingleNode(@"/my:myFields/my:CCAddresses", namespaceManager).AppendChild())
				{
					// The writer appends children under my:CCAddresses and commits them when it is
					// disposed. The loop variable holds an alias, which fills both CCAlias and
					// CCName, and i picks the email at the same position.
					int i = 0;
					foreach (string email in ccAliases)
					{
						writer.WriteStartElement("my", "CCAddress", Norrevik.Tools.RulesLibrary.DbxlUtils.DBXL_QDFLOW_MY_NAMESPACE);
						writer.WriteElementString("my", "CCAlias", Norrevik.Tools.RulesLibrary.DbxlUtils.DBXL_QDFLOW_MY_NAMESPACE, email);
						writer.WriteElementString("my", "CCName", Norrevik.Tools.RulesLibrary.DbxlUtils.DBXL_QDFLOW_MY_NAMESPACE, email);
						// The bounds check covers the case where the email list is shorter, which
						// happens when ccEmail was empty and the length check was skipped.
						if (i < ccEmails.Length && !string.IsNullOrEmpty(ccEmails[i]))
						{
							writer.WriteElementString("my", "CCEmail", Norrevik.Tools.RulesLibrary.DbxlUtils.DBXL_QDFLOW_MY_NAMESPACE, ccEmails[i]);
						}
						writer.WriteEndElement();
						i++;
					}
				}
			}
			// The data connection and the data source are both looked up by the same submit name.
			Microsoft.Office.InfoPath.DataConnection connection = Commands.FormHost.DataConnections[submit];
			Microsoft.Office.InfoPath.DataSource dataSource = Commands.FormHost.DataSources[submit];
			Norrevik.SubmitDocument submiter = new Norrevik.SubmitDocument(dataSource.CreateNavigator(), connection);
			string emailWarehouseID, folderWarehousePath;
			// The warehouse ID returned through the out parameter becomes the command's result.
			Utilities.SubmitDocument("QdEmailFlow", "Document Assignment", modifiedByAlias, comment, submiter, xmldoc.CreateNavigator(), out emailWarehouseID, out folderWarehousePath);

			//
			// Send the data back.
            Commands.SetResult(emailWarehouseID);
            
			// An empty warehouse ID is reported as a failure, and any other value as success.
			return new CommandResult()
			{
                Result = emailWarehouseID,
                Success = emailWarehouseID.Equals("") ? SuccessValue.False : SuccessValue.True
			};
		}

		/// <summary>
		/// Without a myinfo source, the application user name serves as both alias and name.
		/// Otherwise the GetMyInfo query supplies sAMAccountName as the alias and cn as the name,
		/// with the name falling back to the alias. If the query fails or returns no alias, the
		/// application user name is used instead.
		/// </summary>
		private static void GetUserIdentity(string userInfo, out string modifiedByAlias, out string modifiedByName)
		{
			if (userInfo == null)
			{
				modifiedByAlias = Commands.Application.User.UserName;
				modifiedByName = modifiedByAlias;
			}
			else
			{
				Microsoft.Office.InfoPath.DataConnection connection = Commands.FormHost.DataConnections[userInfo];
				Microsoft.Office.InfoPath.DataSource dataSource = Commands.FormHost.DataSources[userInfo];
				Norrevik.GetUserInfo getter = new Norrevik.GetUserInfo(dataSource.CreateNavigator(), connection);
				getter.PerformQuery();
                // The alias is assigned inside the condition. If the query succeeded but the alias
                // came back empty, the else branch overwrites it.
                if (getter.QuerySucceeded && !string.IsNullOrEmpty(modifiedByAlias = getter["sAMAccountName"]))
				{
					modifiedByName = getter["cn"];
					if (string.IsNullOrEmpty(modifiedByName))
					{
						modifiedByName = modifiedByAlias;
					}
				}
				else
				{
					//
					// No identity could be obtained from the GetMyInfo service
					//
					modifiedByAlias = Commands.Application.User.UserName;
					modifiedByName = modifiedByAlias;
				}
			}
		}
	}
}
