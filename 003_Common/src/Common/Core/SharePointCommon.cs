/*
 * Helpers for the SharePoint server object model and for bookkeeping in form XML.
 * UpdateFormItemList rebuilds a SharePointItems record of list item ids and last-modified stamps
 * under a mapping node. The Perform* methods layer a callback from list to web to site, and each
 * opens and disposes what it creates. All of them end in PerformSiteFunctionWithToken, which picks
 * the user token the site is opened with. The rest read Secure Store credentials, resolve a list
 * by name or GUID, access fields by id or static name, and turn arbitrary text into file names
 * SharePoint accepts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.XPath;
using Microsoft.BusinessData.Infrastructure.SecureStore;
using Microsoft.Office.SecureStoreService.Server;
using Microsoft.SharePoint;

namespace Norrevik.Tools.RulesLibrary
{
    class SharePointCommon
    {
        /// <summary>
        /// Matches any attribute whose local name starts with qRulesLastModified, whatever its
        /// namespace or suffix.
        /// </summary>
        internal const string SHAREPOINTLISTITEM_ATTRIBUTE_XPATH_QRULESLASTMODIFIED = "@*[starts-with(local-name(), 'qRulesLastModified')]";

        /// <summary>
        /// The {0} placeholder receives the list name or GUID the caller passed.
        /// </summary>
        internal const string ERROR_LIST_DOES_NOT_EXIST = "List specified does not exist: {0}";

        /// <summary>
        /// nodes are the form nodes to scan, and pathToIds is an XPath relative to each of them
        /// that selects id elements. The record is rebuilt on every call: existing entries are
        /// removed, then one entry is written per distinct id.
        /// </summary>
        internal static void UpdateFormItemList(IEnumerable<XPathNavigator> nodes,
            XmlNamespaceManager namespaceManager, string pathToIds, Mapping mapping)
        {
            // Keeps only non-empty ids that carry a qRulesLastModified attribute. With pathToIds
            // "Item/Id", the filter is Item/Id[. != '' and @*[starts-with(...)]].
            var itemsXpath = String.Format("{0}[. != '' and {1}]", pathToIds,
                SHAREPOINTLISTITEM_ATTRIBUTE_XPATH_QRULESLASTMODIFIED);
            var items =
                nodes.SelectMany(n => n.Select(itemsXpath, namespaceManager).OfType<XPathNavigator>());

            var shpItemsGroup = GetShpItemsGroup(mapping);

            var shpItems = shpItemsGroup.Select("SharePointItem");
            // Existing entries are passed to Commands.DeleteNodes only when there are some.
            if (shpItems.Count > 0)
                Commands.DeleteNodes(shpItems);

            // The group was emptied above, so the update branch only fires for repeated ids. For
            // ids 5, 7, 5 the record ends with two entries, and id 5 keeps the stamp of the third
            // node.
            foreach (var item in items)
            {
                UpdateOrAddShpItem(namespaceManager, shpItemsGroup, item);
            }
        }

        private static void UpdateOrAddShpItem(XmlNamespaceManager namespaceManager,
            XPathNavigator shpItemsGroup, XPathNavigator item)
        {
            var id = item.Value;
            // The node was selected for having this attribute, so the lookup finds one; when
            // several match, the first is used.
            var lastModified = item.SelectSingleNode(SHAREPOINTLISTITEM_ATTRIBUTE_XPATH_QRULESLASTMODIFIED,
                namespaceManager).Value;

            var shpItem = shpItemsGroup.SelectSingleNode("SharePointItem[Id='" + id + "']");
            if (shpItem == null)
                AppendSharePointItem(shpItemsGroup, id, lastModified);
            else
            {
                shpItem.SelectSingleNode("LastModified", namespaceManager).SetValue(lastModified);
            }
        }

        private static XPathNavigator GetShpItemsGroup(Mapping mapping)
        {
            var group = mapping.BaseNode;
            // AppendChild with a string returns nothing, so the new element has to be selected
            // again.
            var shpItemsGroup = group.SelectSingleNode("SharePointItems");
            if (shpItemsGroup == null)
            {
                group.AppendChild("<SharePointItems />");
                shpItemsGroup = group.SelectSingleNode("SharePointItems");
            }
            return shpItemsGroup;
        }

        private static void AppendSharePointItem(XPathNavigator shpItemsGroup, string id, string lastModified)
        {
            // The writer must be disposed for the appended element to be committed to the
            // document.
            using (var itemWriter = shpItemsGroup.AppendChild())
            {
                itemWriter.WriteStartElement("SharePointItem");
                itemWriter.WriteElementString("Id", id);
                itemWriter.WriteElementString("LastModified", lastModified);
                itemWriter.WriteEndElement();
            }
        }

        /// <summary>
        /// Reads a GUID from a string, returning true and the Guid if it succeeds and false if it fails
        /// </summary>
        /// <param name="sGuid">String form of a guid</param>
        /// <param name="guid">GUID version of the string, or Guid.Empty if it does not convert</param>
        internal static bool TryParseGuid(string sGuid, out Guid guid)
        {
            // Any exception from the Guid constructor, including the one for null input, gives
            // false.
            try
            {
                guid = new Guid(sGuid);
                return true;
            }
            catch
            {
                guid = Guid.Empty;
                return false;
            }
        }

        /// <summary>
        /// Uses the same key choice as GetFieldValue, so a value written here is read back from the
        /// same place.
        /// </summary>
        internal static void SetFieldValue(SPListItem listItem, SPField field, object oValue)
        {
            if (field.Id == Guid.Empty)
            {
                // if the field does not have a Guid specified, assume it is one of the fake fields such as year
                listItem[field.StaticName] = oValue;
            }
            else
            {
                listItem[field.Id] = oValue;
            }
        }

        internal static object GetFieldValue(SPListItem listItem, SPField field)
        {
            if (field.Id == Guid.Empty)
            {
                // if the field does not have a Guid specified, assume it is one of the fake fields such as year
                return listItem[field.StaticName];
            }
            return listItem[field.Id];
        }

        /// <summary>
        /// Gets the SPList based only on the list guid or name (and not needing the content type
        /// </summary>
        ///<param name="web">The current web</param>
        /// <param name="listNameOrGuid">The list name or guid</param>
        internal static SPList GetList(SPWeb web, string listNameOrGuid)
        {
            Guid listId;
            SPList list;
            // A name that parses as a GUID is always looked up by id, so a list whose title is
            // GUID-shaped cannot be reached by title here.
            if (TryParseGuid(listNameOrGuid, out listId))
            {
                // The list name is a guid, so get the list
                list = web.Lists[listId];
            }
            else
            {
                list = web.Lists[listNameOrGuid];
            }
            return list;
        }

        internal static void PerformListAction(string siteUrl, string userName, string listNameOrGuid, System.Action<SPList> listAction)
        {
            // Wraps the action with ToDummyFunction to reuse the generic path, and discards the
            // result.
            PerformListFunction<Object>(siteUrl, userName, listNameOrGuid, listAction.ToDummyFunction());
        }

        internal static T PerformListFunction<T>(string siteUrl, string userName, string listNameOrGuid, Func<SPList, T> listFunction)
        {
            return PerformWebFunction(siteUrl, userName, web =>
            {
                var list = GetList(web, listNameOrGuid);
                // A missing list becomes a RulesLibraryException naming the requested list.
                if (list == null)
                    throw new RulesLibraryException(String.Format(ERROR_LIST_DOES_NOT_EXIST, listNameOrGuid));
                return listFunction(list);
            });
        }

        internal static T PerformWebFunction<T>(string siteUrl, string userName, Func<SPWeb, T> webFunction)
        {
            return PerformSiteFunction(siteUrl, userName, site =>
            {
                // AllowUnsafeUpdates on both site and web lets the callback change data without
                // the usual form digest validation. The web is disposed when the callback returns,
                // so the result should not keep it or objects obtained from it.
                site.AllowUnsafeUpdates = true;
                using (var web = site.OpenWeb())
                {
                    web.AllowUnsafeUpdates = true;
                    return webFunction(web);
                }
            });
        }

        internal static void PerformSiteAction(string url, string username, System.Action<SPSite> siteAct)
        {
            PerformSiteFunction<object>(url, username, siteAct.ToDummyFunction());
        }

        // This method will either submit as the user specified (which will require elevated privileges to create the
        // user token), or use the current context as the user's context (which is less elevated).
        // It would be had to create a user token without elevated privileges, since the submitWithCredentialsAs user will
        // generally not be the same as the user executing the code
        internal static T PerformSiteFunction<T>(string url, string userName, Func<SPSite, T> siteFunc)
        {
            return PerformSiteFunctionWithToken(url, userName, siteFunc);
        }

        // Use elevated privileges just to impersonate the user.  A submission will be done using the current user's context
        // (hopefully elevation level is not required for the action)
        private static T PerformSiteFunctionWithToken<T>(string url, string userName, Func<SPSite, T> siteFunc)
        {
            SPUserToken token = null;
            // Only null selects the current user; an empty string goes to the EnsureUser branch.
            if (userName == null)
            {
                // Run the code in the context of the current user
                if (SPContext.Current.Web.CurrentUser == null)
                {
                    throw new ArgumentException("Anonymous user cannot submit to SharePoint list");
                }
                else
                {
                    token = SPContext.Current.Web.CurrentUser.UserToken;
                }
            }
            else
            {
                SPUserToken systemToken = null;

                // The system account token is used only to find or add the named user. The
                // callback itself runs with that user's token, not as system.
                systemToken = SPUserToken.SystemAccount;

                using (var sckSite = new SPSite(url, systemToken))
                {
                    sckSite.AllowUnsafeUpdates = true;
                    var web = sckSite.RootWeb;
                    web.AllowUnsafeUpdates = true;
                    // EnsureUser adds the user to the root web when the user is not yet there,
                    // which is why this site is opened as the system account.
                    var user = web.EnsureUser(userName);
                    if (user == null)
                        throw new ArgumentException(String.Format("User '{0}' not found", userName));
                    token = user.UserToken;
                }
            }
            // A new site object is opened with the chosen token and disposed when siteFunc
            // returns.
            using (var sck = new SPSite(url, token))
            {
                return siteFunc(sck);
            }
        }

        /// <summary>
        /// Returns the stored user name with any domain prefix kept, so DOMAIN\name comes back
        /// whole, because splitDomain is false.
        /// </summary>
        internal static String GetUserNameForImpersonation(string appID)
        {
            string username, password, domain;
            GetUserNameForImpersonation(appID, out username, out password, out domain, false);
            return username;
        }

        /// <summary>
        /// Reads the credential set stored under the Secure Store target application appID while
        /// running as the system account. Secure Store errors come back as ArgumentException with a
        /// message naming appID.
        /// </summary>
        internal static void GetUserNameForImpersonation(String appID, out string username, out string password, out string domain, bool splitDomain = true)
        {
            password = null;
            username = "";
            domain = "";
            // Out parameters cannot be used inside the anonymous method, so the delegate fills
            // these locals, and they are copied out after it returns.
            String tmpUserName = null;
            String tmpPassword = null;

            // The site id is read from the current context before elevation. Inside the delegate a
            // fresh SPSite is opened so it really runs with elevated rights rather than the
            // caller's.
            var siteId = SPContext.Current.Site.ID;
            SPSecurity.RunWithElevatedPrivileges(delegate
                {
                    using (var site = new SPSite(siteId, SPUserToken.SystemAccount))
                    {
                        var secureStoreProvider = SecureStoreProviderFactory.Create();
                        if (secureStoreProvider == null)
                        {
                            throw new ArgumentException("Error creating secure store provider");
                        }

                        var secureStoreContext = secureStoreProvider as ISecureStoreServiceContext;
                        // The provider must be bound to this site's service context before
                        // GetCredentials can resolve the target application.
                        secureStoreContext.Context = SPServiceContext.GetContext(site);

                        try
                        {
                            using (SecureStoreCredentialCollection credential = secureStoreProvider.GetCredentials(appID))
                            {
                                SecureString uName = null, pass = null;
                                // Fields are sorted by credential type; when several fields share
                                // a type, the last one wins.
                                foreach (var targetApplication in credential)
                                {
                                    switch (targetApplication.CredentialType)
                                    {
                                        case SecureStoreCredentialType.WindowsUserName:
                                        case SecureStoreCredentialType.UserName:
                                            uName = targetApplication.Credential;
                                            break;
                                        case SecureStoreCredentialType.WindowsPassword:
                                        case SecureStoreCredentialType.Password:
                                            pass = targetApplication.Credential;
                                            break;
                                    }
                                }
                                tmpUserName = uName.ToClrString();
                                tmpPassword = pass.ToClrString();
                            }
                        }
                        catch (SecureStoreCredentialsNotFoundException)
                        {
                            throw new ArgumentException(
                                String.Format("Credentials for Target application '{0}' not found.", appID));
                        }
                        catch (SecureStoreServiceTargetApplicationNotFoundException)
                        {
                            throw new ArgumentException(
                                String.Format("Target application '{0}' not found.", appID));
                        }
                        catch (SecureStoreTargetApplicationNotFoundException)
                        {
                            throw new ArgumentException(
                                String.Format("Target application '{0}' not found.", appID));
                        }
                        catch (SecureStoreException exception)
                        {
                            throw new ArgumentException(
                                String.Format("Error occurred.  {0}", exception.Message));
                        }
                        catch (Exception)
                        {
                            throw;
                        }
                    }
                });

            password = tmpPassword;
            username = tmpUserName;
            // Only the first backslash splits, so DOMAIN\name gives domain DOMAIN and username
            // name. Without a backslash, or with splitDomain false, domain stays empty.
            if (username.Contains(@"\"))
            {
                if (splitDomain)
                {
                    var idx = username.IndexOf(@"\");
                    domain = username.Substring(0, idx);
                    username = username.Substring(idx + 1);
                }
            }
        }

        // this code no longer called - see PerformSiteFunction
        private static T PerformSiteFunctionOrdinary<T>(string url, string userName, Func<SPSite, T> siteFunc)
        {
            // Opens the site with the caller's own identity and rejects any non-empty user name.
            if (!String.IsNullOrEmpty(userName))
                throw new ArgumentException("SSAPPID option only supported with Admin deploy");

            using (var site = new SPSite(url))
            {
                return siteFunc(site);
            }
        }

        internal static XmlNamespaceManager GetSoapManager()
        {
            var manager = new XmlNamespaceManager(new NameTable());
            // Binds the prefix s to the SharePoint SOAP namespace for XPath over SOAP responses.
            manager.AddNamespace("s", @"http://schemas.microsoft.com/sharepoint/soap/");
            return manager;
        }

        /// <summary>
        /// Filled once by GetInvalidCharStrings with one-character strings so that String.Replace
        /// can use them in MakeSharePointFileName.
        /// </summary>
        private readonly static string[] InvalidFileNameCharStrings = GetInvalidCharStrings();

        private static string[] GetInvalidCharStrings()
        {
            var invalidFileNameChars = Path.GetInvalidFileNameChars();
            var invalidFileNames = new string[invalidFileNameChars.Length];
            for (int i = 0; i < invalidFileNameChars.Length; i++)
            {
                invalidFileNames[i] = invalidFileNameChars[i].ToString();
            }
            return invalidFileNames;
        }

        internal static string GetValidFileName(string fileName, string fileExtension)
        {
            // ChangeExtension replaces any existing extension: "report.txt" with "xml" becomes
            // "report.xml" before cleanup.
            var tmpFileName = Path.ChangeExtension(fileName, fileExtension);
            return MakeSharePointFileName(tmpFileName);
        }

        internal static string MakeSharePointFileName(string fileName)
        {
            // Replaces each listed character, a leading or trailing dot, and a leading or trailing
            // whitespace run with an underscore, then collapses dot runs to one dot. Example:
            // "a..b." becomes "a..b_" and then "a.b_".
            fileName = Regex.Replace(fileName, "[#%&*:;@<>?\\\\/{|}~\\[\\]\\t]|^\\.|\\.$|^\\s+|\\s+$", "_");
            fileName = Regex.Replace(fileName, @"\.{2,}", ".");
            // Also replaces every character the runtime reports as invalid in file names.
            fileName = InvalidFileNameCharStrings.Aggregate(fileName, (current, invalidChar) => current.Replace(invalidChar, "_"));

            // Above 128 characters the base name is cut so that base plus extension comes to 127.
            // With ".xml" the base keeps 123 characters, and with no extension it keeps 127. The
            // result is cleaned again because the cut can leave a trailing dot or space.
            if (fileName.Length > 128)
            {
                var nameNoExt = Path.GetFileNameWithoutExtension(fileName);
                var ext = Path.GetExtension(fileName);
                var newNameNoExt = nameNoExt.Substring(0, 128 - ext.Length - 1);
                var newFileName = String.IsNullOrEmpty(ext) ? newNameNoExt : Path.ChangeExtension(newNameNoExt, ext);
                return MakeSharePointFileName(newFileName);
            }
            return fileName;
        }
    }
}
