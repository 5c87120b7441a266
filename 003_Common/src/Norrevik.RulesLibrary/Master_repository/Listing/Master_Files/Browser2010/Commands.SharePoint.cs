/*
 * Uploads base64-encoded file fields from the form as attachments on a SharePoint list item, and
 * saves the form's main data as an XML file in a SharePoint folder, optionally under another
 * user's identity. The attach path runs through four overloads in turn: the first resolves the
 * nodes, server URL and list, the next opens the site and web, the next fetches the item by id,
 * and the last uploads each node. SubmitAsUser reads its parameters and then takes either the
 * browser path or the filler path. Outcomes are reported through the shared SetResult, SetSuccess
 * and SetError calls.
 */
using System;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Security;
using System.Xml.XPath;
using Microsoft.Office.InfoPath;
using Microsoft.SharePoint;


namespace Norrevik.Tools.RulesLibrary
{
    public partial class Commands
    {
        private static void AttachToSharePointList_Browser(string dsname, string url, string listNameOrGuid, int id, 
            string attachmentXpath, string name, string namexpath, string nameFormat, bool clear)
        {
            // Attachment nodes are selected from the data source returned for null, and the
            // validator is given ERROR_INVALID_XPATH for a bad expression.
            XPathNodeIterator nodes = GetValidNodeSet(GetDataSource(null), attachmentXpath, ERROR_INVALID_XPATH);

            string serverUrl = null;
            // When the named connection exists, its service URL becomes the default server.
            if(DataConnectionExists(dsname))
            {
                WebServiceConnection cxn = 
                    (WebServiceConnection)FormHost.DataConnections[dsname];
                serverUrl = cxn.ServiceUrl.ToString();

                if(string.IsNullOrEmpty(listNameOrGuid))
                {
                    // The list is only looked up from the connection when the caller gave no list
                    // name or GUID.
                    GetListGuidFromDataConnection(dsname, ref listNameOrGuid);
                }
            }

            // override the data source if they supplied a URL
            if (ValidUri(url))
            {
                // The URL is chosen in this order: a valid explicit URL, then the connection URL,
                // then the form's SharePoint site URL.
                serverUrl = url;
            }
            else if (string.IsNullOrEmpty(serverUrl))
            {
                serverUrl = FormHost.ServerInfo.SharePointSiteUrl.ToString();
            }




            AttachToSharePointList_Browser(serverUrl, listNameOrGuid, id, nodes, name, namexpath, nameFormat, clear);
        }

        
        private static void GetListGuidFromDataConnection(string dsname, ref string listNameOrGuid)
        {
            // Searches the data source of the same name for the first element, in document order,
            // whose local name starts with "listName". The ref argument is left unchanged when
            // there is no match or the match is empty.
            XPathNavigator dcNav = FormHost.DataSources[dsname].CreateNavigator();
            XPathNavigator listNameNav = dcNav.SelectSingleNode("//*[starts-with(local-name(), 'listName')]");
            if (listNameNav != null && !string.IsNullOrEmpty(listNameNav.Value))
            {
                listNameOrGuid = listNameNav.Value;
            }
        }

        private static void AttachToSharePointList_Browser(string siteUrl, string listNameOrGuid, int id,
            XPathNodeIterator attachmentNodes, string name, string namexpath, string nameFormat, bool clear)
        {
            try
            {

                // With no site URL, the form file's URI is used, and the template URI is used when
                // the file URI is empty.
                if (string.IsNullOrEmpty(siteUrl))
                {
                    string serverTemplateUrl = FormHost.Template.Uri.ToString();
                    string serverFileUrl = FormHost.Uri.ToString();
                    siteUrl = string.IsNullOrEmpty(serverFileUrl) ? serverTemplateUrl : serverFileUrl;
                }

                // Clears the result first. Each uploaded attachment then overwrites it, so
                // afterwards it holds the URL of the last upload.
                SetResult("");

                using (var site = new SPSite(siteUrl))
                {
                    site.AllowUnsafeUpdates = true; // some versions of SP require this

                    using (var web = site.OpenWeb())
                    {
                        web.AllowUnsafeUpdates = true; // some versions of SP require this           
                        
                        var list = SharePointCommon.GetList(web, listNameOrGuid);
                        AttachToSharePointList_Browser(list, id, attachmentNodes, name, namexpath, nameFormat, clear);
                        
                        list.Update();
                    }
                }
            }
            catch (Exception exc)
            {
                // Every failure, including the missing-id exception thrown below, is reported
                // through SetError instead of propagating to the caller.
                SetError(exc, exc.Message);
            }
        }

        internal static void AttachToSharePointList_Browser(SPList list, int id,
            XPathNodeIterator attachmentNodes, string name, string namexpath, string nameFormat, bool clear)
        {
            SPListItem item;
            try
            {
                // A missing id surfaces as ArgumentException and is rethrown as a library
                // exception that carries the id.
                item = list.GetItemById(id);
            }
            catch (ArgumentException) // item does not exist
            {
                throw new RulesLibraryException(string.Format(ATTACHTOSHAREPOINTLIST_ERROR_ID_DOES_NOT_EXIST, id));
            }
            AttachToSharePointList_Browser(item, attachmentNodes, name, namexpath, nameFormat, clear);
        }

        private static void AttachToSharePointList_Browser(SPListItem listItem, XPathNodeIterator attachmentNodes, 
            string name, string namexpath, string nameFormat, bool clear)
        {
            if (String.IsNullOrEmpty(nameFormat))
            {
                nameFormat = ATTACHTOSHAREPOINTLIST_FORMAT_DEFAULT;
            }

            foreach (XPathNavigator xnavBase64 in attachmentNodes)
            {

                // An empty node records an error and a false success flag, then the loop moves to
                // the next node. A later good node sets success back to true, so for nodes [empty,
                // good] the final flag is true.
                if (String.IsNullOrEmpty(xnavBase64.Value))
                {
                    SetError(ATTACHTOSHAREPOINTLIST_BLANK_FIELD);
                    SetSuccess(SUCCESS_FALSE);
                    continue;
                }

                string strBase64 = xnavBase64.Value;   

                string originalFilename;
                string extension;
                int fileSize;
                byte[] bytes;

                // Splits the encoded field into its file name, extension, size and raw bytes.
                GetBase64Values(strBase64, out originalFilename, out extension, out fileSize, out bytes);

                // The rules library no longer supports setting the filename directly.

                string newFilename = originalFilename;

                // The final name is built from name, namexpath and nameFormat, and
                // originalFilename is replaced through the out parameter.
                newFilename = GenerateAttachmentName(name, namexpath, newFilename, extension, xnavBase64, nameFormat, out originalFilename);

                listItem.Attachments.AddNow(newFilename, bytes);

                // The attachment URL is the item's attachment prefix followed by the generated
                // name.
                string url = listItem.Attachments.UrlPrefix + newFilename;

                SetResult(url);

                // The node is only rewritten when it carries the image attributes.
                if (ImageAttributesExist(xnavBase64))
                {
                    if (clear)
                    {
                        // Moves to the text child holding the base64 data and deletes it. After
                        // DeleteSelf the navigator sits on the parent element, which is why the
                        // xsi:nil attribute is created on the element itself.
                        xnavBase64.MoveToFirstChild();
                        xnavBase64.DeleteSelf();
                        xnavBase64.CreateAttribute("xsi", "nil", XSL_NAMESPACE_URI_NIL, SUCCESS_TRUE);
                    }

                    // The stored file name and link let the form show the uploaded file after its
                    // data has been cleared.
                    xnavBase64.SelectSingleNode(QDIMAGE_ATTRIBUTE_XPATH_QRULESFILENAME).SetValue(originalFilename);
                    xnavBase64.SelectSingleNode(QDIMAGE_ATTRIBUTE_XPATH_QRULESLINK).SetValue(url);
                }

                SetSuccess(SUCCESS_TRUE);
            }
        }

        /// <summary>
        /// Opens the site at the connection's service URL and looks the list up by its name.
        /// Returns the list ID as a string, or an empty string if no list was found.
        /// </summary>
        internal string GetGuidForListNameIPFS(WebServiceConnection dataConnection, string listname)
        {
            string guid = string.Empty;

            using (SPSite spSite = new SPSite(dataConnection.ServiceUrl.ToString()))
            {
                using (SPWeb web = spSite.OpenWeb())
                {
                    SPList list = web.Lists[listname];
                    if (list != null)
                    {
                        guid = list.ID.ToString();
                    }
                }
            }

            return guid;
        }

        public static void SubmitAsUser()
        {
            // The leading "?" marks overwrite as an optional parameter.
            string[] allParams = new string[] { PARAM_DSNAME, "username", "?overwrite" };
            ValidateParameters(allParams, SUBMITASUSER_ERROR_USAGE);

            string dsName = GetParamValue(PARAM_DSNAME, null);
            string userName = GetParamValue("username", null);
            bool overwrite = GetBoolParamValue(PARAM_OVERWRITE, false);

            // Impersonation and overwrite are only available when the form runs in the browser.
            if (UseBrowserAPIs())
            {
                SubmitAsUser_Browser(dsName, userName, overwrite);
            }
            else
            {
                if (overwrite)
                {
                    throw new RulesLibraryException(
                        "SubmitAsUser cannot overwrite when submitted from filler. " +
                            "Please try your form in the browser to enable this functionality.");
                }

                // In the filler, the form is submitted through its own connection, and an error
                // text is then added to explain that no user was impersonated.
                StandardSubmit(dsName);
                SetError("Submitted to SharePoint – cannot impersonate user because form was not opened in browser.");
            }

        }

        /// <summary>
        /// Runs the named connection as it is configured. Library exceptions pass through
        /// unchanged, and any other failure is wrapped with the submit message.
        /// </summary>
        private static void StandardSubmit(string dsName)
        {
            var dc = FormHost.DataConnections[dsName];

            if (dc == null)
            {
                throw new RulesLibraryException("Data Source not found.");
            }

            try
            {
                dc.Execute();
                SetSuccess(true);
            }
            catch (RulesLibraryException)
            {
                throw;
            }
            catch (Exception exc)
            {
                throw new RulesLibraryException("Error submitting as user: " + exc.Message);
            }
        }

        private static void SubmitAsUser_Browser(string dsName, string userName, bool overwrite)
        {

            DataConnection dataConnection = FormHost.DataConnections[dsName];
            string folderUrl = null;
            string fileName = null;

            if (dataConnection == null)
            {
                throw new RulesLibraryException("Data Source not found.");
            }


            // Only file-submit connections are handled. Any other type sets a result message and a
            // false success flag without throwing.
            if (dataConnection is FileSubmitConnection)
            {
                FileSubmitConnection fileConnection = (FileSubmitConnection)dataConnection;

                folderUrl = fileConnection.FolderUrl;
                fileName = fileConnection.Filename.Evaluate();

                // Appends ".xml" when it is missing, ignoring case: "Order 12 " becomes "Order
                // 12.xml", while "a.XML" is kept as it is.
                if (!fileName.EndsWith(".xml", StringComparison.InvariantCultureIgnoreCase))
                {
                    fileName = fileName.TrimEnd() + ".xml";
                }
            }
            else
            {
                SetResult("Unsupported data connection type: " + dataConnection.GetType().Name);
                SetSuccess(false);
                return;
            }

            // With no user name, the file is saved under the current identity.
            if (userName != null)
            {
                SPUser user = null;

                using (SPSite site = new SPSite(folderUrl))
                {
                    site.AllowUnsafeUpdates = true;

                    using (SPWeb web = site.OpenWeb())
                    {
                        web.AllowUnsafeUpdates = true;

                        // The IDs are captured here because code elevated with
                        // RunWithElevatedPrivileges only runs with elevated rights through SPSite
                        // objects created inside the delegate.
                        Guid siteId = site.ID;
                        Guid webId = web.ID;

                        ForceValidateFormDigest();

                        // resolve the user with elevated rights
                        SPSecurity.RunWithElevatedPrivileges(delegate()
                        {
                            using (SPSite elevatedSite = new SPSite(siteId))
                            {
                                elevatedSite.AllowUnsafeUpdates = true;
                                using (SPWeb elevatedWeb = elevatedSite.OpenWeb(webId))
                                {
                                    elevatedWeb.AllowUnsafeUpdates = true;
                                    // EnsureUser resolves the login, adding the user to the web if
                                    // needed, and runs here with elevated rights.
                                    user = elevatedWeb.EnsureUser(userName);
                                }
                            }
                        });
                    }
                }

                // submit with the user's credentials
                using (SPSite userSite = new SPSite(folderUrl, user.UserToken))
                {
                    bool success = SubmitAsUser_Browser(userSite, folderUrl, fileName, overwrite);
                    SetSuccess(success);
                }
            }
            else
            {
                using (SPSite site = new SPSite(folderUrl))
                {
                    bool success = SubmitAsUser_Browser(site, folderUrl, fileName, overwrite);
                    SetSuccess(success);
                }
            }
        }

        private static SPFolder GetSPFolder(string url, SPWeb spWeb)
        {
            SPFolder folder = spWeb.GetFolder(new System.Uri(url).PathAndQuery);

            return folder;
        }

        private static bool SubmitAsUser_Browser(SPSite site, string folderUrl, string fileName, bool overwrite)
        {
            site.AllowUnsafeUpdates = true;

            using (SPWeb web = site.OpenWeb())
            {
                web.AllowUnsafeUpdates = true;

                SPFolder folder = GetSPFolder(folderUrl, web);
                byte[] bytes = null;
                // Writes an XML declaration followed by the main data source's outer XML and
                // encodes it as UTF-8. When overwrite is false and the file already exists,
                // Files.Add throws.
                string diffgram = "<?xml version=\"1.0\" encoding=\"utf-8\"?>";
                diffgram = diffgram + FormHost.MainDataSource.CreateNavigator().OuterXml;
                bytes = System.Text.Encoding.UTF8.GetBytes(diffgram);
                SPFile file = folder.Files.Add(fileName, bytes, overwrite);
                file.Update();
            }

            // Returns true whenever it finishes, since failures surface as exceptions.
            return true;
        }
    }
}
