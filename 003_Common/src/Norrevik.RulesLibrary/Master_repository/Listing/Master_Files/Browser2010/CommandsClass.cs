/*
 * Base part of the Commands class. It holds each instance's context (application, form host and
 * navigator), set by RunCommand before Run is called. It also offers helpers that build parameter
 * lists with optional markers, wrap failures in RulesLibraryException, and map SharePoint URL keys
 * to the form's server information.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Caching;
using System.Xml.XPath;
using Microsoft.Office.InfoPath;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Norrevik.Tools.RulesLibrary
{
    /// <summary>
    /// Base class for the command methods
    /// </summary>
    public abstract partial class Commands
    {
        /// <summary>
        /// These context properties are filled by SetContext and are meant to be read only after
        /// RunCommand has set them.
        /// </summary>
        private Microsoft.Office.InfoPath.Application FormApplication { get; set; }
        private XmlFormHostItem InstanceFormHost { get; set; }
        private XPathNavigator QRulesDom { get; set; }

        internal void SetContext(
            Microsoft.Office.InfoPath.Application application, 
            XmlFormHostItem formHost,
            XPathNavigator commandsNavigator)
        {
            this.FormApplication = application;
            this.InstanceFormHost = formHost;
            this.QRulesDom = domQRules;
        }

        /// <summary>
        /// Optional names get a "?" prefix and are placed after the required ones, with null
        /// treated as empty: required {"dsname"} and optional {"overwrite"} give {"dsname",
        /// "?overwrite"}.
        /// </summary>
        protected static string[] PrefixParams(IEnumerable<string> required, IEnumerable<string> optional)
        {
            IEnumerable<string> optionalNormalized = from i in optional ?? new string[] { }
                                                     select "?" + i;

            return (required ?? new string[] { }).Concat(optionalNormalized).ToArray();
        }

        /// <summary>
        /// The context has to be assigned before Run so the command can use it.
        /// </summary>
        private static void RunCommand(Commands command)
        {
            command.SetContext(Application, FormHost, domQRules);
            command.Run();
        }

        internal string CurrentUri
        {
            get
            {
                return FormHost.Uri;
            }
        }

        /// <summary>
        /// A key that maps to a null URI becomes an exception that names the key.
        /// </summary>
        protected string GetSharePointUrl(string key)
        {
            var uri = GetSharePointUrlObj(key);

            if (uri != null)
            {
                return uri.ToString();
            }

            throw new RulesLibraryException("Unable to retrieve SharePoint URL type: " + key);
        }

        /// <summary>
        /// Library exceptions are rethrown as they are so their messages are not wrapped twice.
        /// Security exceptions get their own message, other failures take the generated message,
        /// and the original exception is kept as the inner exception.
        /// </summary>
        internal static T TryFunction<T>(Func<T> func, Func<Exception, string> messageGenerator)
        {
            try
            {
                return func();
            }
            catch (RulesLibraryException)
            {
                throw;
            }
            catch (System.Security.SecurityException exc)
            {
                throw new RulesLibraryException(GenerateSecurityError(exc), exc);
            }
            catch (Exception exc)
            {
                throw new RulesLibraryException(messageGenerator(exc), exc);
            }
        }

        internal static T TryFunction<T>(Func<T> func, string errorMessage)
        {
            return TryFunction(func, (e) => errorMessage);
        }

        /// <summary>
        /// Wraps the action as a function returning null so it shares the same exception handling.
        /// </summary>
        internal static void TryAction(Action action, string errorMessage)
        {
            TryFunction<object>(() => { action(); return null; }, errorMessage);
        }

        /// <summary>
        /// An unknown key throws. A known key may still return null, which GetSharePointUrl then
        /// reports.
        /// </summary>
        protected static Uri GetSharePointUrlObj(string key)
        {
            var serverInfo = FormHost.ServerInfo;

            switch (key)
            {
                case SharePointListUrl:
                    return serverInfo.SharePointListUrl;

                case SharePointServerRootUrl:
                    return serverInfo.SharePointServerRootUrl;

                case SharePointSiteCollectionUrl:
                    return serverInfo.SharePointSiteCollectionUrl;

                case SharePointSiteUrl:
                    return serverInfo.SharePointSiteUrl;

                default:
                    throw new RulesLibraryException("Invalid SharePoint URL type: " + key);
            }
        }
    }
}
