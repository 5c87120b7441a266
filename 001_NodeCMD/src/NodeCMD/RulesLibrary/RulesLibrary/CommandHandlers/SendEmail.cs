/*
 * Sends an e-mail for the form through a named EmailSubmitConnection, letting command parameters
 * replace the connection's recipients, subject and introduction. Execute runs ExecuteEmailSubmit
 * through Commands.TryAction; ExecuteEmailSubmit reads every parameter into an EmailSettings and
 * dispatches on the method parameter. The outlook method always throws, so the connection method
 * is the only one that sends. Only non-empty parameter values replace what the connection already
 * holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.InfoPath;
using Exception = System.Exception;

namespace Norrevik.Tools.RulesLibrary
{
    internal class SendEmail : CommandStarter
    {
        private const string PARAM_TO = "to";
        private const string PARAM_CC = "cc";
        private const string PARAM_BCC = "bcc";
        private const string PARAM_SUBJECT = "subject";
        private const string PARAM_BODY = "body";
        private const string PARAM_INTRODUCTION = "intro";
        private const string PARAM_METHOD = "method";
        private const string PARAM_ATTACHMENTS = "attachments";
        private const string PARAM_VIEWS = "views";
        private const string EmailToDesc = "To address if not using address set in data connection.";
        private const string EmailCcDesc = "CC address if not using address set in data connection.";
        private const string EmailBccDesc = "Bcc address if not using address set in data connection.";
        private const string EmailSubjectDesc = "Subject if not using subject set in data connection.";
        private const string EmailIntroductionDesc = "Introduction if not using introduction set in data connection.";
        private const string EmailBodyDesc = "Body text for email.";
        private const string SubmitConnectionDesc = "Name of email submit data connection.";
        private const string ViewsDesc =
            "List of views to render and include in the body of the email, separated by ampersands (&). Only applicable when sending via Outlook.";
        private const string MethodDesc =
            "Mechanism to use in sending the e-mail. Possible values are (connection, outlook); default is 'connection'";
        private const string AttachmentsDesc =
            "XPath to base64 attachments to attach to the e-mail. Only applicable when sending via Outlook.";

        private const string ERROR_RENDERING = "An error occurred while rendering the form's view(s).";

        private const string METHOD_CONNECTION = "connection";
        private const string METHOD_OUTLOOK = "outlook";

        protected override IEnumerable<QRulesParameter> OptionalParameters
        {
            get
            {
                return new QRulesParameterSet
                    {
                        {PARAM_TO, EmailToDesc},
                        {PARAM_CC, EmailCcDesc},
                        {PARAM_BCC, EmailBccDesc},
                        {PARAM_SUBJECT, EmailSubjectDesc},
                        {PARAM_BODY, EmailBodyDesc},
                        {PARAM_VIEWS, ViewsDesc},
                        {PARAM_INTRODUCTION, EmailIntroductionDesc},
                        {PARAM_SUBMIT, SubmitConnectionDesc},
                        {PARAM_METHOD,MethodDesc},
                        {PARAM_ATTACHMENTS,AttachmentsDesc }
                    };
            }
        }

        protected override ICommandResult Execute()
        {
            // Failures inside the send are handed to TryAction together with this message; the
            // result below reports success once TryAction returns.
            Commands.TryAction(ExecuteEmailSubmit, "Send Email failed: ");

            return new CommandResult
            {
                Success = SuccessValue.True
            };
        }

        internal void ExecuteEmailSubmit()
        {
            // The views parameter defaults to an empty string, which splits into an empty list;
            // empty entries are dropped, so A&&B gives A and B. The method defaults to connection.
            var settings = new EmailSettings
            {
                ConnectionName = Commands.GetParamValue(PARAM_SUBMIT, null),
                To = Commands.GetParamValue(PARAM_TO, null),
                Cc = Commands.GetParamValue(PARAM_CC, null),
                Bcc = Commands.GetParamValue(PARAM_BCC, null),
                Subject = Commands.GetParamValue(PARAM_SUBJECT, null),
                Body = Commands.GetParamValue(PARAM_BODY, null),
                Introduction = Commands.GetParamValue(PARAM_INTRODUCTION, null),
                Method = Commands.GetParamValue(PARAM_METHOD, METHOD_CONNECTION),
                AttachmentsPath = Commands.GetParamValue(PARAM_ATTACHMENTS, null),
                Views = Commands.GetParamValue(PARAM_VIEWS, string.Empty).Split(RenderForm.VIEW_SEPARATOR, StringSplitOptions.RemoveEmptyEntries)
            };

            // The method is lowercased first, so Outlook and CONNECTION are both accepted; an
            // unknown method throws with its value as given.
            switch (settings.Method.ToLowerInvariant())
            {
                case METHOD_CONNECTION:
                    SendWithConnection(settings);
                    break;
                case METHOD_OUTLOOK:
                    SendWithOutlook(settings);
                    break;
                default:
                    throw new RulesLibraryException("Unknown e-mail method: {0}", new [] { settings.Method });
            }
        }

        /// <summary>
        /// Requires the PARAM_SUBMIT connection name; a null or empty name throws before any
        /// connection lookup.
        /// </summary>
        private void SendWithConnection(EmailSettings settings)
        {
            if (string.IsNullOrEmpty(settings.ConnectionName))
            {
                throw new RulesLibraryException("{0} parameter is required when using the {1} method.",new []{PARAM_SUBMIT, METHOD_CONNECTION});
            }

            // The cast throws InvalidCastException if the named connection is not an e-mail submit
            // connection.
            var emailSubmit = (EmailSubmitConnection)Commands.GetDataConnection(settings.ConnectionName);

            // Overrides are applied to the connection before Execute, so the sent message uses
            // them.
            OverrideValues(emailSubmit, settings);

            emailSubmit.Execute();
        }

        /// <summary>
        /// Writes only To, CC, Bcc, Subject and Introduction, and changes each one only when its
        /// setting is non-empty, so omitted parameters keep the connection's configured values. For
        /// example, with only the subject given, the recipients stay as configured and just the
        /// subject changes.
        /// </summary>
        private static void OverrideValues(EmailSubmitConnection emailSubmit, EmailSettings settings)
        {
            var overrides = new Dictionary<XPathTypedValue, string>
            {
                {emailSubmit.To, settings.To},
                {emailSubmit.CC, settings.Cc},
                {emailSubmit.Bcc, settings.Bcc},
                {emailSubmit.Subject, settings.Subject},
            };

            foreach (var o in overrides.Where(kv => !string.IsNullOrEmpty(kv.Value)))
            {
                o.Key.SetStringValue(o.Value);
            }

            if (!string.IsNullOrEmpty(settings.Introduction))
            {
                emailSubmit.Introduction = settings.Introduction;
            }
        }

        /// <summary>
        /// Always throws, reporting that the outlook method is supported only in filler forms.
        /// </summary>
        private void SendWithOutlook(EmailSettings settings)
        {
            throw new RulesLibraryException("{0} e-mail method is only supported in InfoPath filler forms.",
                                            new[] { METHOD_OUTLOOK });

        }
    }

    /// <summary>
    /// Plain holder for the values ExecuteEmailSubmit reads from the command parameters; Views
    /// holds the already split list of view names.
    /// </summary>
    internal class EmailSettings
    {
        internal string ConnectionName { get; set; }
        internal string To { get; set; }
        internal string Cc { get; set; }
        internal string Bcc { get; set; }
        internal string Subject { get; set; }
        internal string Body { get; set; }
        internal string Introduction { get; set; }
        internal string Method { get; set; }
        internal string AttachmentsPath { get; set; }
        internal IEnumerable<string> Views { get; set; }
    }
}
