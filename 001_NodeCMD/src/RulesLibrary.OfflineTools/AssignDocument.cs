/*
 * Builds an assignment record for a DBXL document and submits it through a named submit data
 * connection. Execute reads the command parameters and hands them to DoAssignDocument, which the
 * shorter overload and other commands also call directly. DoAssignDocument first resolves who is
 * making the change through GetUserIdentity. It then fills an XML template with the host document
 * id, the modifier, the date and time, the status and the assignee, and appends one CC entry per
 * alias. Finally it submits the record and turns the returned string into a CommandResult.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Norrevik.Tools.RulesLibrary
{
    class AssignDocument : CommandStarter
    {
        /// <summary>
        /// Raised by DoAssignDocument when ccEmail has a non-empty first entry and a different
        /// number of entries than cc has aliases.
        /// </summary>
        private const string ASSIGNDOCUMENT_CCEMAIL_ERROR =
            "If providing a value for the /ccEmail parameter, you must include the same number of emails as aliases in the /cc parameter";

        /// <summary>
        /// None of these three has a default: Execute passes null as the fallback for each one.
        /// </summary>
        protected override IEnumerable<QRulesParameter> RequiredParameters
        {
            get
            {
                return new QRulesParameterSet
                           {
                               {PARAM_SUBMIT, "DBXL Submit Adapter Name"},
                               {"docid", "Host DocID"},
                               {"alias", "Assigned To Alias"}
                           };
            }
        }
        /// <summary>
        /// Each of these falls back in Execute: name to the alias, comment, status, cc and ccEmail
        /// to empty, and email and myinfo to null.
        /// </summary>
        protected override IEnumerable<QRulesParameter> OptionalParameters
        {
            get
            {
                return new QRulesParameterSet
                           {
                               {"comment", "Comment"},
                               {"status", "Status"},
                               {PARAM_NAME, "Assigned To Name"},
                               {"email", "Assigned To Email"},
                               {"cc", "Semi-colon delimited list of CC Aliases"},
                               {"ccEmail", "Semi-colon delimited list of CC Emails -- must be in the same order as the CC Aliases"},
                               {"myinfo", "Name of a data source set up to access DBXL's GetMyInfo service. Used in automatically determining the ModifiedBy alias and name."},
                           };
            }
        }

        protected override ICommandResult Execute()
        {
            string submit = Commands.GetParamValue(PARAM_SUBMIT, null);
            Commands.VerifySecondaryDataSourceExists(submit);

            string assignedToDocId = Commands.GetParamValue("docid", null);

            string comment = Commands.GetParamValue("comment", String.Empty);
            string status = Commands.GetParamValue("status", String.Empty);

            string assignedToAlias = Commands.GetParamValue("alias", null);
            // When /name is omitted, the alias doubles as the display name.
            string assignedToName = Commands.GetParamValue(PARAM_NAME, assignedToAlias);
            string assignedToEmail = Commands.GetParamValue("email", null);

            string cc = Commands.GetParamValue("cc", String.Empty);
            string ccEmail = Commands.GetParamValue("ccEmail", String.Empty);
            string userInfo = Commands.GetParamValue("myinfo", null);
            Commands.VerifySecondaryDataSourceExists(userInfo);

            return DoAssignDocument(submit, assignedToDocId, comment, status, assignedToAlias, assignedToName, assignedToEmail, cc, ccEmail, userInfo);
        }

        /// <summary>
        /// Convenience overload with no assignee email and no CC emails. SaveToDbxl calls it with
        /// an empty cc and a null myInfo, so the modifier comes from the application user.
        /// </summary>
        internal static CommandResult DoAssignDocument(string submit, string docid, string comment, string status, string assignedToAlias, string assignedToName, string cc, string myInfo)
        {
            return DoAssignDocument(submit, docid, comment, status, assignedToAlias, assignedToName, String.Empty, cc, String.Empty, myInfo);
        }
        
        /// <summary>
        /// Returns Failed when the submit produces an empty string, and OK otherwise.
        /// </summary>
        internal static CommandResult DoAssignDocument(string submit, string docid, string comment, string status, string assignedToAlias, string assignedToName, string assignedToEmail, string cc, string ccEmail, string myInfo)
        {
            string modifiedByAlias, modifiedByName;
            GetUserIdentity(myInfo, out modifiedByAlias, out modifiedByName);

            // The sortable "s" pattern is fixed-width, yyyy-MM-ddTHH:mm:ss. Characters 0 to 9 are
            // the date and 11 to 18 are the time after the T.
            string date = DateTime.Now.ToString("s").Substring(0, 10); // s = YYYY-MM-DDThh:mm:ss
            string time = DateTime.Now.ToString("s").Substring(11, 8);

            const string NS = DbxlUtils.DBXL_QDFLOW_MY_NAMESPACE;
            // The template is chosen before any field is set. my:AssignedToEmail exists only in
            // the email template and is written below only under the same non-empty test.
            var xmlTemplate = string.IsNullOrEmpty(assignedToEmail) ? DbxlUtils.DBXL_QDFLOW_XML_TEMPLATE : DbxlUtils.DBXL_QDFLOW_XML_TEMPLATE_WITH_EMAIL;
            var doc = new XmlDocument();
            doc.LoadXml(xmlTemplate);

            // Without this binding the XPath selections below cannot resolve the my: prefix.
            XmlNamespaceManager nsm = new XmlNamespaceManager(doc.NameTable);
            nsm.AddNamespace("my", NS);

            // All fields are set relative to the my:myFields root element.
            var node = doc.SelectSingleNode("/my:myFields", nsm).CreateNavigator();
            Commands.SetNodeValue(node, "my:HostDocId", nsm, docid);
            Commands.SetNodeValue(node, "my:Alias", nsm, modifiedByAlias);
            Commands.SetNodeValue(node, "my:Name", nsm, modifiedByName);
            Commands.SetNodeValue(node, "my:Comment", nsm, comment);
            Commands.SetNodeValue(node, "my:Date", nsm, date);
            Commands.SetNodeValue(node, "my:Time", nsm, time);
            Commands.SetNodeValue(node, "my:Status", nsm, status);
            Commands.SetNodeValue(node, "my:AssignedToAlias", nsm, assignedToAlias);
            Commands.SetNodeValue(node, "my:AssignedToName", nsm, assignedToName);

            if (!String.IsNullOrEmpty(assignedToEmail))
                Commands.SetNodeValue(node, "my:AssignedToEmail", nsm, assignedToEmail);

            if (!String.IsNullOrEmpty(cc))
            {
                // Aliases and emails are split on ';' and paired by position.
                String[] ccArray = cc.Split(';');
                String[] ccEmails = ccEmail.Split(';');
                // Example: cc "a;b" with ccEmail "x" gives 2 aliases and 1 non-empty email, so
                // this throws. With ccEmail empty, Split yields one empty string, the check
                // passes, and no CCEmail elements are written.
                if (ccEmails.Length != 0 && ccArray.Length != ccEmails.Length && !String.IsNullOrEmpty(ccEmails[0]))
                    throw new RulesLibraryException(ASSIGNDOCUMENT_CCEMAIL_ERROR);

                // The writer appends children inside my:CCAddresses. They are committed to the
                // document when the using block disposes the writer.
                using (var writer = (node.SelectSingleNode("my:CCAddresses", nsm)).AppendChild())
                {
                    int j = 0;
                    foreach (string s in ccArray)
                    {
                        writer.WriteStartElement("my", "CCAddress", NS);
                        writer.WriteElementString("my", "CCAlias", NS, s);
                        // CCName receives the alias as well, because no separate name is taken for
                        // CC recipients.
                        writer.WriteElementString("my", "CCName", NS, s);
                        // The index guard keeps a shorter or blank email list from throwing. An
                        // alias with no matching email simply gets no CCEmail element.
                        if (j < ccEmails.Length && !String.IsNullOrEmpty(ccEmails[j]))
                            writer.WriteElementString("my", "CCEmail", NS, ccEmails[j]);

                        writer.WriteEndElement();
                        j++;
                    }
                }
            }

            // Generate
            var submitConnection = Commands.FormHost.DataConnections[submit];
            // The submit data source's navigator and its connection together form the target the
            // record is sent through.
            var submitTarget = new SubmitDocument(Commands.FormHost.DataSources[submit].CreateNavigator(), submitConnection);
            
            String submissionResult, submitClosed;
            // Submitted under the QdEmailFlow document type, with the modifier as author and the
            // assignment comment as the submit comment.
            Utilities.SubmitDocument(DbxlUtils.DBXL_QDFLOW_DOCTYPE, "Document Assignment", modifiedByAlias, comment,
                                     submitTarget, doc.CreateNavigator(),
                                     out submissionResult, out submitClosed);
            Commands.SetResult(submissionResult);

            // An empty result string counts as failure; any other value counts as success.
            SuccessValue success = (submissionResult.Equals("")) ? SuccessValue.Failed : SuccessValue.OK;
            return new CommandResult { Result = submissionResult, Success = success };
        }

        /// <summary>
        /// Resolves the modifier's alias and display name. It falls back to the application user
        /// name when no lookup source is named or when the lookup yields no alias.
        /// </summary>
        private static void GetUserIdentity(string userInfo, out string modifiedByAlias, out string modifiedByName)
        {
            if (userInfo == null)
            {
                // May not yet be working within a browser-hosted context
                modifiedByAlias = Commands.Application.User.UserName;
                modifiedByName = modifiedByAlias;
            }
            else
            {
                var dataConnection = Commands.FormHost.DataConnections[userInfo];
                var method = new GetUserInfo(Commands.FormHost.DataSources[userInfo].CreateNavigator(), dataConnection);
                method.PerformQuery();

                // The alias is taken from sAMAccountName only when the query succeeded. An empty
                // alias sends control to the fallback branch.
                if ((method.QuerySucceeded) && !String.IsNullOrEmpty(modifiedByAlias = method["sAMAccountName"]))
                {
                    // The display name comes from cn, and defaults to the alias when cn is blank.
                    modifiedByName = method["cn"];
                    if (String.IsNullOrEmpty(modifiedByName))
                        modifiedByName = modifiedByAlias;
                }
                else
                {
                    modifiedByAlias = Commands.Application.User.UserName;
                    modifiedByName = modifiedByAlias;
                }
            }
        }
    }
}
