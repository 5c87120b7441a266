/*
 * Implements a set of form-automation commands that run against an InfoPath form host (its data
 * sources, data connections, views and processing instructions) and, for some commands, against
 * SharePoint. A typical command first calls ValidateParameters with its list of parameter names,
 * where a leading "?" marks an optional one. It then reads values through GetParamValue, does its
 * work, and reports back through SetResult and SetSuccess, throwing RulesLibraryException on
 * failure. Several commands branch on UseBrowserAPIs: the browser path uses the SharePoint server
 * object model, and the client path uses HTTP or the InfoPath client objects. Some shared static
 * fields (origUri, origFileName, isUpdate, the refresh settings) are set here and read elsewhere
 * in the class.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Principal;
using System.Web;
using System.Xml;
using System.Xml.XPath;
using Microsoft.Office.InfoPath;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Norrevik.Tools.RulesLibrary
{
    internal partial class Commands
    {
        /// <summary>
        /// Points a web service connection at a SharePoint Lists service URL. The current
        /// ServiceUrl is saved in the shared origUri first, so it is recorded even when the method
        /// then throws or leaves the connection unchanged. A null or empty url leaves the
        /// connection as it is. Otherwise the URL is checked for accessibility before its suffix is
        /// checked, so an unreachable URL fails in VerifyUrlIsAccessible even when it has the wrong
        /// ending.
        /// </summary>
        private static void ConfigureWebServiceConnection(WebServiceConnection ws, string url)
        {
            origUri = ws.ServiceUrl;
            if (!string.IsNullOrEmpty(url))
            {
                VerifyUrlIsAccessible(url);
                if (url.EndsWith("_vti_bin/lists.asmx"))
                {
                    ws.ServiceUrl = new Uri(url);
                }
                else
                {
                    throw new RulesLibraryException(ATTACHTOSHAREPOINTLIST_INCORRECT_URL);
                }
            }
        }

        /// <summary>
        /// Returns false for null or empty input and for anything the Uri constructor rejects,
        /// including relative strings such as "lists.asmx", because only absolute URIs parse here.
        /// </summary>
        private static bool ValidUri(string url)
        {
            if (String.IsNullOrEmpty(url)) return false;
            try
            {
                new Uri(url);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The result depends on the input: null or empty returns false, a parseable GUID returns
        /// true, and any other text throws the invalid-GUID error rather than returning false.
        /// </summary>
        private static bool ValidGuid(string strGuid)
        {
            if (String.IsNullOrEmpty(strGuid)) return false;

            try
            {
                new Guid(strGuid);
                return true;
            }
            catch
            {
                throw new RulesLibraryException(ATTACHTOSHAREPOINTLIST_ERROR_INVALID_GUID);
            }
        }

        /// <summary>
        /// Behaves like ValidGuid but also returns the parsed value; listGuid stays Guid.Empty when
        /// the input is null or empty.
        /// </summary>
        private static bool ValidateGuid(string strGuid, out Guid listGuid)
        {
            listGuid = Guid.Empty;
            if (String.IsNullOrEmpty(strGuid)) return false;

            try
            {
                listGuid = new Guid(strGuid);
                return true;
            }
            catch
            {
                throw new RulesLibraryException(ATTACHTOSHAREPOINTLIST_ERROR_INVALID_GUID);
            }
        }

        /// <summary>
        /// The "submit" connection name is required and the URL is optional; an empty URL lets the
        /// private overload derive one. The connection is checked to exist before any URL work
        /// starts.
        /// </summary>
        public static void ChangeSubmitUrl()
        {
            string[] ps = {"submit", "?url"};
            ValidateParameters(ps, CHANGESUBMITURL_ERROR_USAGE);

            String submit = GetParamValue("submit");
            String url = GetParamValue(PARAM_URL, string.Empty);

            VerifyDataConnectionExists(submit);

            ChangeSubmitUrl(submit, url);
        }

        /// <summary>
        /// Picks the first non-empty value in this order: the given url, then FormUri, then the
        /// folder parsed from the form's processing instruction by GetFormUrl. If none is found,
        /// success is set to false before the error is thrown.
        /// </summary>
        private static void ChangeSubmitUrl(string submit, string url)
        {
            if (string.IsNullOrEmpty(url))
                url = FormUri;

            // If not running from web, use client API to retrieve URL	
            if (string.IsNullOrEmpty(url))
                url = GetFormUrl();

            if (string.IsNullOrEmpty(url))
            {
                SetSuccess(SUCCESS_FALSE);
                throw new RulesLibraryException(CHANGESUBMITURL_ERROR_CREATING_URL);
            }

            VerifyUrlIsAccessible(url);
            // The cast requires the named connection to be a FileSubmitConnection; any other
            // connection type fails here with an InvalidCastException.
            FileSubmitConnection fsc = (FileSubmitConnection)FormHost.DataConnections[submit];
            fsc.FolderUrl = url;
            SetResult(url);
            SetSuccess(SUCCESS_TRUE);
        }

        private static string GetFormUrl()
        {
            string formUrl = "";
            XPathNavigator nav = FormHost.MainDataSource.CreateNavigator().SelectSingleNode("/processing-instruction()[local-name(.) = \"mso-infoPathSolution\"]", FormHost.NamespaceManager);
            if (nav != null)
            {
                string pi = nav.Value;
                pi = nav.Value.ToLower();
                int startindex = pi.LastIndexOf("href=\"");
                // Six is the length of href=" so startindex lands on the first character of the
                // URL.
                startindex += 6;
                int endindex = pi.LastIndexOf("/forms/template.xsn\"");
                // When the template suffix is missing or comes before the href, the empty string
                // is returned and the caller falls through to its error.
                if (endindex > startindex)
                {
                    formUrl = pi.Substring(startindex, (endindex - startindex));
                }
            }

            return formUrl;
        }

        /// <summary>
        /// The decode flag defaults to false, and a value bool.TryParse cannot read also counts as
        /// false. The type parameter selects the codec. An unrecognised type matches no case, so
        /// the result is the empty string and the command still reports success.
        /// </summary>
        public static void Encode()
        {
            string[] ps = {"text", "?decode", "?type"};
            ValidateParameters(ps, ENCODE_ERROR_USAGE);

            String text = GetParamValue("text");
            bool decode;
            bool.TryParse(GetParamValue("decode", SUCCESS_FALSE), out decode);
            string type = GetParamValue("type", PARAM_URL);
            try
            {
                string result = "";
                if (decode)
                    switch (type)
                    {
                        case PARAM_URL:
                            result = HttpUtility.UrlDecode(text);
                            break;
                        case "html":
                            result = HttpUtility.HtmlDecode(text);
                            break;
                        case "uri":
                            result = HttpUtility.UrlDecode(text);
                            break;
                    }
                else
                {
                    switch (type)
                    {
                        case PARAM_URL:
                            // Uses path encoding, which escapes spaces as %20 and leaves the query
                            // separators alone, instead of the full form-encoding of UrlEncode.
                            result = HttpUtility.UrlPathEncode(text);
                            break;
                        case "html":
                            result = HttpUtility.HtmlEncode(text);
                            break;
                        case "uri":
                            // The "uri" type only round-trips the text through Uri, which
                            // normalises it; input that is not an absolute URI throws and is
                            // reported through the encode error.
                            result = new Uri(text).ToString();
                            break;
                    }
                }
                SetResult("");
                SetResult(result);
                SetSuccess(SUCCESS_TRUE);
            }
            catch (Exception ex)
            {
                // The message format depends on the direction, so failures report whether encoding
                // or decoding failed, with the underlying exception message embedded.
                throw new RulesLibraryException(decode ? String.Format(ENCODE_ERROR_DECODE, ex.Message) : String.Format(ENCODE_ERROR, ex.Message));
            }
        }

        /// <summary>
        /// The default value is stored as the result before any validation, so a blank xpath or a
        /// failed selection still leaves the default as the result. The default also stays when the
        /// node exists but is empty.
        /// </summary>
        public static void GetValue()
        {
            string[] ps = {"?dsname", "?xpath", "?default"};
            ValidateParameters(ps, GETVALUE_ERROR_USAGE);

            String dsName = GetParamValue(PARAM_DSNAME);
            String value = GetParamValue("xpath");
            String defaultValue = GetParamValue("default", "");

            SetResult(defaultValue);

            if (String.IsNullOrEmpty(value))
                throw new RulesLibraryException(GETVALUE_ERROR_BLANK_XPATH);

            var node = GetValidNode(GetDataSource(dsName), value, GETVALUE_ERROR_FAILED_TO_SELECT_NODE);
            if (!String.IsNullOrEmpty(node.Value))
                SetResult(node.Value);
            SetSuccess(SUCCESS_TRUE);
        }

        /// <summary>
        /// The url parameter is mandatory and must be non-empty. The work is then sent to the
        /// server object model or to an HTTP DELETE, depending on where the form runs.
        /// </summary>
        public static void DeleteFromSharePoint()
        {
            string[] ps = { PARAM_URL };
            ValidateParameters(ps, DELETEFROMSHAREPOINT_ERROR_USAGE);

            var url = GetParamValue(PARAM_URL);

            if (String.IsNullOrEmpty(url))
                throw new RulesLibraryException(DELETEFROMSHAREPOINT_ERROR_BLANK_URL);

            if (UseBrowserAPIs())
            {
                DeleteFromSharePoint_Browser(url);
            }
            else
            {
                DeleteFromSharePoint_Client(url);
            }                        
        }

        /// <summary>
        /// Sends an HTTP DELETE with the current Windows credentials. GetResponse throws a
        /// WebException for error statuses. A returned status other than 200 or 204, such as a 202,
        /// is turned into the delete error.
        /// </summary>
        private static void DeleteFromSharePoint_Client(string url)
        {
            VerifyUrlIsAccessible(url);
            var http = (HttpWebRequest)WebRequest.Create(url);
            http.Method = "DELETE";
            http.Credentials = CredentialCache.DefaultCredentials;
            http.AllowWriteStreamBuffering = true;
            HttpWebResponse response = null;
            response = (HttpWebResponse)http.GetResponse();
            HttpStatusCode status = response.StatusCode;
            response.Close();
            if (status == HttpStatusCode.OK || status == HttpStatusCode.NoContent)
            {
                SetSuccess(SUCCESS_TRUE);
            }
            else
            {
                throw new RulesLibraryException(DELETEFROMSHAREPOINT_ERROR);
            }
        }

        /// <summary>
        /// Opens the site and web that contain the URL, with unsafe updates enabled so the change
        /// is allowed from this request. It reports success whether or not GetFile returned a file
        /// object.
        /// </summary>
        private static void DeleteFromSharePoint_Browser(string url)
        {
            VerifyUrlIsAccessible(url);

            using(SPSite site = new SPSite(url))
            {
                site.AllowUnsafeUpdates = true;

                using (SPWeb web = site.OpenWeb())
                {
                    web.AllowUnsafeUpdates = true;

                    SPFile file = web.GetFile(url);

                    if (file != null)
                        file.Delete();

                    SetSuccess(SUCCESS_TRUE);
                }
            }
        }

        private static void GetFileName()
        {
            string fileName = "";
            try
            {
                if (OpenedInClient())
                {
                    fileName = Application.ActiveWindow.Caption;
                    if (string.IsNullOrEmpty(fileName))
                        throw new ArgumentException();
                }
                else
                {
                    if (!InputParameters.TryGetValue(XMLLOCATION, out fileName) &&
                        !InputParameters.TryGetValue(XMLLOCATION.ToLowerInvariant(), out fileName))
                    {
                        throw new ArgumentException();
                    }
                    if (!string.IsNullOrEmpty(fileName) && fileName.Contains("/"))
                    {
                        int lastDirSep = fileName.LastIndexOf("/");
                        fileName = fileName.Substring(lastDirSep + 1);
                    }
                }
                SetResult(fileName);
                SetSuccess(SUCCESS_TRUE);
            }
            catch (Exception ex)
            {
                throw new RulesLibraryException(string.Format(GETFILENAME_ERROR, ex.Message));
            }
        }

        // Change the location of the document that was linked from the Library or Gallery, and optionally its version and solution ID.
        private static void RelinkDocument()
        {
            // href is required; version and urn are optional, and GetParamValue returns null for
            // them when absent, which the later null checks rely on.
            string[] ps = {"href", "?version", "?urn"};
            ValidateParameters(ps, RELINK_ERROR_USAGE);

            string newLink = GetParamValue("href");
            string newVersion = GetParamValue(RELINK_PARAMETER_VERSION);
            string newUrn = GetParamValue(RELINK_PARAMETER_URN);

            // We need two things: 1. A reference to the infopath pi node, and 2. An xml doc made from the pi's attributes
            // First, get the infopath pi node
            XPathNavigator dsNav = GetDataSource(null);
            // Editing this navigator changes the form's own processing instruction, not a copy.
            XPathNavigator piNav = GetPi(dsNav, INFOPATH_PI_NAME);

            if (piNav == null)
            {
                throw new RulesLibraryException(RELINK_ERROR_PINOTFOUND);
            }

            // Now, take the pi's attributes and build a doc out of them, so we can manipulate it easier.
            // Essentially, transform the pi node's attribute axis into an XmlDocument node.
            string nodeXml = "<root " + piNav.Value + "/>";
            var doc = new XmlDocument();
            doc.LoadXml(nodeXml);
            XmlNode piNode = doc.DocumentElement;

            // Set or update the attributes as needed

            // Set the HREF attribute to the new one.
            SetAttribute(piNode, "href", newLink);

            // Optionally, set the solution version attribute if given
            if (newVersion != null)
            {
                // The version is validated only when supplied; a bad version aborts before the PI
                // is changed, so no attribute is written.
                if (!VersionNumberIsValid(newVersion))
                {
                    throw new RulesLibraryException(string.Format(RELINK_ERROR_INVALIDVERSION_FORMAT, newVersion));
                }
                SetAttribute(piNode, INFOPATH_SOLUTIONVER_ATTRIBUTE, newVersion);
            }

            // Optionally, set the solution ID attribute if given.
            if (newUrn != null)
            {
                SetAttribute(piNode, INFOPATH_URN_ATTRIBUTE, newUrn);
            }

            // Serialize the XML back out to a string
            string newXmlContent = doc.OuterXml;
            // Cuts the 6 characters of "<root " from the front and the 2 characters of "/>" from
            // the end. For an OuterXml 30 characters long, this takes 22 characters starting at
            // index 6, leaving only the attribute text.
            string newPiContents = newXmlContent.Substring(6, newXmlContent.Length - 6 - 2);

            // Update the PI with the modified info.
            // It's important to do this on the PI, not just a copy of the PI, because the attributes must remain for the PI notation.
            piNav.SetValue(newPiContents);

            SetSuccess(SUCCESS_TRUE);
        }

        private static bool VersionNumberIsValid(string version)
        {
            return System.Text.RegularExpressions.Regex.IsMatch(version, @"^(?:\d+\.){3}\d+$", System.Text.RegularExpressions.RegexOptions.Singleline);
        }

        /// <summary>
        /// The node must be an element; the cast throws for any other node type. SetAttribute adds
        /// the attribute or replaces its value.
        /// </summary>
        private static void SetAttribute(XmlNode node, string attributeName, string value)
        {
            ((XmlElement)node).SetAttribute(attributeName, value);
        }

        /// <summary>
        /// Every call throws, so this command is never usable from here.
        /// </summary>
        internal static void SaveToPath()
        {
            throw new RulesLibraryException("SaveToPath is not available for Browser forms");
        }

        /// <summary>
        /// Both the connection name and the URL are required. The URL is checked for accessibility
        /// before the connection is looked up. RulesLibraryException passes through unchanged, and
        /// any other failure, such as a malformed URI, is wrapped with the change-URL error prefix.
        /// </summary>
        private static void ChangeConnectionUrl()
        {
            string[] ps = { PARAM_DSNAME, PARAM_URL };
            ValidateParameters(ps, CHANGECONNECTIONURL_USAGE);

            String dataConnectionName = GetParamValue(PARAM_DSNAME);
            String url = GetParamValue(PARAM_URL);

            VerifyUrlIsAccessible(url);

            DataConnection dataConnection = GetDataConnection(dataConnectionName);

            try
            {
                ChangeConnectionUrl(dataConnection, url);
                SetResult(url);
                SetSuccess(Commands.SuccessValue.SuccessTrue);
            }
            catch (RulesLibraryException)
            {
                throw;
            }
            catch (Exception exception) 
            {
                throw new RulesLibraryException(CHANGECONNECTIONURL_ERROR + exception.Message);
            }
        }

        /// <summary>
        /// Sets the one location property that matches the connection's type: ServiceUrl, FolderUrl
        /// or FileLocation. Connection types outside these three are rejected with the unknown-type
        /// error.
        /// </summary>
        private static void ChangeConnectionUrl(DataConnection conn, string url)
        {
            WebServiceConnection ws = conn as WebServiceConnection;
            if (ws != null)
            {
                ws.ServiceUrl = new Uri(url);
                return;
            }

            FileSubmitConnection submitConn = conn as FileSubmitConnection;
            if (submitConn != null)
            {
                submitConn.FolderUrl = url;
                return;
            }

            FileQueryConnection queryConn = conn as FileQueryConnection;
            if (queryConn != null)
            {
                queryConn.FileLocation = url;
                return;
            }

            throw new RulesLibraryException(CHANGECONNECTIONURL_UNKNOWNCONNECTIONTYPE);
        }

        /// <summary>
        /// Saves the embedded base64 content of every node matched by nodeXPath to the SharePoint
        /// folder at url. Each saved node is then turned into a link: its content is removed, it is
        /// marked xsi:nil, and its file name and link attributes are filled in. Nodes with an empty
        /// value are skipped. The first failed save throws, so nodes saved before it stay
        /// converted.
        /// </summary>
        private static void SaveToSharePoint_Browser(string url, string domName, string nodeXPath, string fileName, string overwriteExisting, string copyServiceName, string copyServiceUrl)
        {
            VerifyUrlIsAccessible(url);

            XPathNavigator root = GetDataSource(domName);

            // Appends a trailing slash so that the folder URL and the file name join into a valid
            // path in SaveFileToSharepoint_Browser.
            if (!url.EndsWith("/"))
            {
                url = url + "/";
            }
            XPathNodeIterator nodes = GetValidNodeSet(root, nodeXPath, ERROR_INVALID_XPATH);
            int count = 0;

            foreach (XPathNavigator node in nodes)
            {
                // Each node must carry the file-name and link attributes written below; the check
                // happens before any save.
                VerifyRequiredAttributesExist(node);
                string originalValue = node.Value;
                if (originalValue == string.Empty) continue;
                // A fresh copy per node is needed because the save replaces fileUrl with the full
                // file URL.
                string fileUrl = url;
                if (SaveFileToSharepoint_Browser(ref originalValue, ref fileUrl, fileName, overwriteExisting))
                {
                    // Remove the embedded content
                    node.MoveToFirstChild();
                    // DeleteSelf removes the text child holding the base64 data and leaves the
                    // navigator on the parent, so the attribute calls below act on the original
                    // node.
                    node.DeleteSelf();

                    try
                    {
                        // Any failure while adding xsi:nil is ignored, so the link attributes are
                        // still written.
                        node.CreateAttribute("xsi", "nil", XSL_NAMESPACE_URI_NIL, SUCCESS_TRUE);
                    }
                    catch
                    {
                    }

                    // origFileName is the shared field set by SaveFileToSharepoint_Browser during
                    // this node's save, so the stored name excludes the timestamp prefix.
                    node.SelectSingleNode(QDIMAGE_ATTRIBUTE_XPATH_QRULESFILENAME, FormHost.NamespaceManager).SetValue(origFileName);
                    node.SelectSingleNode(QDIMAGE_ATTRIBUTE_XPATH_QRULESLINK, FormHost.NamespaceManager).SetValue(fileUrl);
                    count++;
                }
                else
                {
                    throw new RulesLibraryException(string.Format("Failed to save to SharePoint. URL = '{0}'.", fileUrl));
                }
            }

            // Success is false only when every matched node was empty, that is, nothing was saved.
            if (count > 0)
            {
                SetSuccess(SUCCESS_TRUE);
            }
            else
            {
                SetSuccess(SUCCESS_FALSE);
            }
        }

        /// <summary>
        /// Decodes the attachment string into its name, format, size and bytes, builds the target
        /// file name, and writes the bytes through the server object model. On success fileUrl
        /// holds the full URL of the saved file. On a refused save the method returns false and
        /// leaves a reason in the result.
        /// </summary>
        public static bool SaveFileToSharepoint_Browser(ref string base64Value, ref string fileUrl, string requestedFileName, string overwriteExisting)
        {            
            string overrideFileName;
            string fileFormat;
            int fileSize;
            string origUrlFileName = fileUrl;
            byte[] fileData;
            GetBase64Values(base64Value, out overrideFileName, out fileFormat, out fileSize, out fileData);

            // Without a requested name, the attachment's own name gets a 19-digit timestamp prefix
            // from the format string, for example "<timestamp>_photo.jpg". The shared origFileName
            // keeps "photo.jpg".
            if (string.IsNullOrEmpty(requestedFileName))
            {
                origFileName = overrideFileName;
                overrideFileName = DateTime.Now.ToString("yyyyMMddHHmmssfffff") + "_" + overrideFileName;
            }
            else
            {
                // A requested name takes the attachment's format as its extension: "report" with
                // format "pdf" becomes "report.pdf", and the shared name is the same.
                overrideFileName = Path.ChangeExtension(requestedFileName, fileFormat);
                origFileName = overrideFileName;
            }

            fileUrl = origUrlFileName + overrideFileName;
            // This flag is true only when a name was requested and overwriteExisting is "no", in
            // any letter case. Timestamped names never set it, so they are never checked for an
            // existing file.
            bool overwrite = !string.IsNullOrEmpty(requestedFileName) && overwriteExisting.Equals("no", StringComparison.InvariantCultureIgnoreCase);

            using (SPSite site = new SPSite(fileUrl))
            {
                site.AllowUnsafeUpdates = true;
                using (SPWeb web = site.OpenWeb())
                {
                    web.AllowUnsafeUpdates = true;                    

                    object fileObj = null;                    

                    try
                    {
                        fileObj = web.GetFile(fileUrl);
                    }
                    catch (FileNotFoundException)
                    {
                        //http://support.microsoft.com/kb/894203
                        //Work around, as apparently an exception is generated on SharePoint 2003
                        fileObj = web.GetFile(fileUrl);
                    }   
                    // Only a file object is written; any other result returns false with the
                    // folder message.
                    if (fileObj is SPFile)
                    {
                        SPFile spFile = fileObj as SPFile;

                        // An existing file with the flag set is left untouched and false is
                        // returned, with the reason stored as the result.
                        if(overwrite && spFile.Exists)
                        {
                            SetResult("File already exists and overwrite is set to no.");
                            return false;
                        }

                        spFile.SaveBinary(fileData);
                        spFile.Update();
                    }
                    else
                    {
                        SetResult(SAVETOSHAREPOINT_IPFS_FILE_IS_FOLDER);
                        return false;
                    }
                }
            }
            return true;     
        }

        /// <summary>
        /// Returns true only when the URL resolves to a file; a folder gives false.
        /// </summary>
        private static bool CheckForExisting_Browser(SPWeb web, string url)
        {
            object fileObj = web.GetFileOrFolderObject(url);
            if(fileObj is SPFile)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Overwrites the file at url with fileData under unsafe updates. It returns true whenever
        /// no exception is thrown, and errors from SharePoint propagate to the caller.
        /// </summary>
        private static bool SaveWithObjectModel(string url, byte[] fileData, bool overwrite)
        {
            Uri uri = new Uri(url);
            string[] segments = uri.Segments;

            string filename = segments[segments.Length - 2];

            using (SPSite site = new SPSite(url))
            {
                site.AllowUnsafeUpdates = true;
                using (SPWeb web = site.OpenWeb())
                {
                    web.AllowUnsafeUpdates = true;

                    SPFile spFile = web.GetFile(url);
                    spFile.SaveBinary(fileData);
                    spFile.Update();
                }
            }

            return true;
        }

        /// <summary>
        /// The environment check runs before parameter validation, so an unsupported host is
        /// reported even when the parameters are wrong.
        /// </summary>
        public static void SetFocus()
        {
            VerifyEnvironment("SetFocus");
            string[] ps = { "?dsname", "xpath" };
            ValidateParameters(ps, SETFOCUS_ERROR_USAGE);

            string dataSourceName = GetParamValue(PARAM_DSNAME);
            string fieldXpath = GetParamValue("xpath");

            // The xpath must select a node; a failed selection throws with the literal message
            // given here before the view is touched.
            XPathNavigator navigator = GetValidNode(GetDataSource(dataSourceName), fieldXpath,
                                                    "Failed to select target field.");
            try
            {
                // selects the entire node
                FormHost.CurrentView.SelectText(navigator);
            } catch
            {
                throw new RulesLibraryException(SETFOCUS_ERROR_FAILED_TO_SET_FOCUS);
            }
        }

        /// <summary>
        /// Adds the given amounts to the date held in the selected node and returns the new date as
        /// the result; the node itself is not modified. At least one amount must be supplied.
        /// Amounts are applied in a fixed order: seconds, minutes, hours, days, weekdays, weeks,
        /// months, years. The order matters because AddMonths clamps the day: in a non-leap year,
        /// Jan 30 plus 1 day then 1 month gives Mar 1, while adding the month first would give Feb
        /// 28.
        /// </summary>
        public static void DateAdd() 
        {
            string[] ps = { "?dsname", "xpath", "?seconds", "?minutes", "?hours", "?days", "?weekdays", "?weeks", "?months", "?years" };
            ValidateParameters(ps, DATEADD_ERROR_USAGE);

            String ds = GetParamValue(PARAM_DSNAME);
            String xpath = GetParamValue("xpath");
            String seconds = GetParamValue("seconds");
            String minutes = GetParamValue("minutes");
            String hours = GetParamValue("hours");
            String days = GetParamValue("days");
            String weekdays = GetParamValue("weekdays");
            String weeks = GetParamValue("weeks");
            String months = GetParamValue("months");
            String years = GetParamValue("years");

            XPathNavigator dataSource = GetDataSource(ds);
            XPathNavigator node = GetValidNode(dataSource, xpath, DATEADD_ERROR_FAILED_TO_SELECT_FIELD);

            if (seconds == null && minutes == null && hours == null && days == null && weekdays == null && weeks == null && months == null && years == null) throw new RulesLibraryException(DATEADD_ERROR_NOTHING_TO_DO);

            DateTime date;
            
            // An unparseable value leaves date at DateTime.MinValue, which the next line reports
            // as an invalid date. A node that really holds the minimum date is rejected the same
            // way.
            DateTime.TryParse(node.Value, out date);
            if (date == DateTime.MinValue) throw new RulesLibraryException(DATEADD_ERROR_INVALID_DATE);

            if (seconds != null)
            {
                int value;
                // Int32.MinValue marks a parse failure, so a literal "-2147483648" is also
                // rejected as invalid.
                if (!int.TryParse(seconds, out value)) value = Int32.MinValue;
                if (value == Int32.MinValue) throw new RulesLibraryException(DATEADD_ERROR_INVALID_SECONDS);
                date = date.AddSeconds(value);
            }

            if (minutes != null)
            {
                int value;
                if (!int.TryParse(minutes, out value)) value = Int32.MinValue;
                if (value == Int32.MinValue) throw new RulesLibraryException(DATEADD_ERROR_INVALID_MINUTES);
                date = date.AddMinutes(value);
            }

            if (hours != null)
            {
                int value;
                if (!int.TryParse(hours, out value)) value = Int32.MinValue;
                if (value == Int32.MinValue) throw new RulesLibraryException(DATEADD_ERROR_INVALID_HOURS);
                date = date.AddHours(value);
            }

            if (days != null)
            {
                int value;
                if (!int.TryParse(days, out value)) value = Int32.MinValue;
                if (value == Int32.MinValue) throw new RulesLibraryException("The value specified for Days is not a valid whole number value.");
                date = date.AddDays(value);
            }

            if (weekdays != null)
            {
                int value;
                int.TryParse(weekdays, out value);
                if (value == Int32.MinValue) throw new RulesLibraryException("The value specified for Days is not a valid whole number value.");
                date = AddWeekDays(date, value);
            }

            if (weeks != null)
            {
                int value;
                if (!int.TryParse(weeks, out value)) value = Int32.MinValue;
                if (value == Int32.MinValue) throw new RulesLibraryException(DATEADD_ERROR_INVALID_WEEKS);
                // A week is converted to 7 calendar days, so "2" adds 14 days.
                date = date.AddDays(value*7);
            }

            if (months != null)
            {
                int value;
                if (!int.TryParse(months, out value)) value = Int32.MinValue;
                if (value == Int32.MinValue) throw new RulesLibraryException(DATEADD_ERROR_INVALID_MONTHS);
                date = date.AddMonths(value);
            }

            if (years != null)
            {
                int value;
                if (!int.TryParse(years, out value)) value = Int32.MinValue;
                if (value == Int32.MinValue) throw new RulesLibraryException(DATEADD_ERROR_INVALID_YEARS);
                date = date.AddYears(value);
            }

            // Keeps the input's shape. A value with a time part comes back in sortable
            // yyyy-MM-ddTHH:mm:ss form. A date-only value is cut to its first 10 characters,
            // yyyy-MM-dd.
            if (node.Value.Contains("T")) {
                SetResult(date.ToString("s"));
            } else {
                SetResult(date.ToString("s").Substring(0,10));
            }
            SetSuccess(SUCCESS_TRUE);
        }
        
        /// <summary>
        /// Steps one calendar day at a time in the direction of the sign and counts down only on
        /// days IsWeekendDay does not flag. If Saturday and Sunday are flagged, Friday plus 1 lands
        /// on Monday and Monday minus 1 lands on Friday. Zero returns the date unchanged.
        /// </summary>
        private static DateTime AddWeekDays(DateTime date, int weekDays)
        {
            int sign = weekDays < 0 ? -1 : 1;
            DateTime result = date;
            
            while (weekDays != 0) 
            { 
                result = result.AddDays(sign);

                if (!IsWeekendDay(result))
                    weekDays -= sign;
            }

            return result;
        }

        /// <summary>
        /// Returns the node's outer XML by default. The inner XML is returned only when inner is
        /// true and outer is not, so setting both still yields the outer XML.
        /// </summary>
        public static void GetXml()
        {
            string[] ps = { "?dsname", "xpath", "?inner", "?outer" };
            ValidateParameters(ps, GETXML_ERROR_USAGE);

            String dsName = GetParamValue(PARAM_DSNAME);
            String xpath = GetParamValue("xpath");
            bool innerXml = GetBoolParamValue("inner", false);
            bool outerXml = GetBoolParamValue("outer", false);

            var node = GetValidNode(GetDataSource(dsName), xpath, GETXML_ERROR_FAILED_TO_SELECT_SOURCE);
            try
            {
                string value;
                if (node == null)
                {
                    SetResult("");
                }
                else
                {
                    if (outerXml || !innerXml)
                        value = node.OuterXml;
                    else
                        value = node.InnerXml;
                    SetResult(value);
                }
                SetSuccess(SUCCESS_TRUE);
            }
            catch
            {
                throw new RulesLibraryException(GETXML_ERROR_FAILED_TO_SET_VALUE);
            }
        }

        /// <summary>
        /// Parameters are validated before the environment check, unlike SetFocus. The dialog flag
        /// defaults to false, which prints without showing the print dialog.
        /// </summary>
        public static void Print()
        {
            string[] ps = { "?dialog" };
            ValidateParameters(ps, PRINT_ERROR_USAGE);

            VerifyEnvironment("Print");

            bool dialog = GetBoolParamValue("dialog", false);

            try
            {
                FormHost.Print(dialog);
            }
            catch 
            {
                throw new RulesLibraryException(PRINT_ERROR_FAILED_TO_PRINT);
            }

            SetSuccess(SUCCESS_TRUE);

        }

        /// <summary>
        /// The timeout defaults to 30 and goes through Convert.ToInt32 before the query starts. The
        /// url parameter is optional and is normalised to null by the private overload when blank.
        /// </summary>
        public static void QueryData()
        {
            string[] ps = { PARAM_DSNAME, "?timeout", "?url" };
            ValidateParameters(ps, QUERYDATA_ERROR_USAGE);

            string dataSourceName = GetParamValue(PARAM_DSNAME);
            string connUrl = GetParamValue(PARAM_URL);
            var timeout = System.Convert.ToInt32(GetParamValue("timeout", "30"));

            QueryData(dataSourceName, connUrl, timeout);
        }

        /// <summary>
        /// Builds the fault reported for a failed web request. The starting faultstring is the
        /// exception message plus any inner message. A soap:Fault found in the error node then
        /// replaces that string, sets faultcode, and copies its detail children into a new
        /// &lt;detail/&gt; document.
        /// </summary>
        private static SoapFault GetSoapFault(WebException wex, XPathNavigator error)
        {
            SoapFault fault = new SoapFault();
            fault.faultstring = wex.Message;
            if (wex.InnerException != null)
            {
                fault.faultstring = fault.faultstring + " \r\n" + wex.InnerException.Message;
            }

            XmlNamespaceManager nsmgr = new XmlNamespaceManager(error.NameTable);
            nsmgr.AddNamespace("soap", "http://schemas.xmlsoap.org/soap/envelope/");

            XPathNavigator ndFaultCode = error.SelectSingleNode("./soap:Fault/faultcode", nsmgr);
            XPathNavigator ndFaultString = error.SelectSingleNode("./soap:Fault/faultstring", nsmgr);
            XPathNavigator ndDetail = error.SelectSingleNode("./soap:Fault/detail", nsmgr);
            if (ndFaultCode != null)
            {
                fault.faultcode = ndFaultCode.Value;
            }
            if (ndFaultString != null)
            {
                fault.faultstring = ndFaultString.Value;
            }
            if (ndDetail != null)
            {
                XmlDocument detailDoc = new XmlDocument();
                detailDoc.LoadXml("<detail/>");
                detailDoc.DocumentElement.InnerXml = ndDetail.InnerXml;
                fault.detailXml = detailDoc;
            }
            return fault;
        }

        /// <summary>
        /// Runs the named data connection with the given timeout and optional URL override.
        /// Handling is chosen by connection type: web service and ADO connections take the timeout,
        /// and file connections take the URL. A WebException is reported through the SOAP fault
        /// text. Any other unexpected exception gets its type name and inner message added to the
        /// message.
        /// </summary>
        private static void QueryData(string dsName, string url, int timeout)
        {
            try
            {
                // A whitespace-only URL counts as absent, so the connection keeps its configured
                // location.
                if (url != null && url.Trim().Length == 0)
                {
                    url = null;
                }

                DataSource ds = FormHost.DataSources[dsName];
                DataConnection conn = FormHost.DataConnections[dsName];

                if (conn == null)
                {
                    throw new RulesLibraryException("Data Source not found.");
                }


                if (conn is WebServiceConnection)
                {
                    WebServiceConnection ws = ((WebServiceConnection)conn);
                    ws.Timeout = timeout;

                    if (url != null)
                    {
                        ws.ServiceUrl = new Uri(url);
                    }
                    //Note: This will fail any request not using Document/Literal message type for web services.
                    //Some WS that don't use the right message type will break. This can be overridden with the try/catch
                    try
                    {
                        // Web service faults are written into the QRULES error node, and a
                        // WebException is later reported by reading that same node in
                        // GetSoapFault.
                        ws.Execute(null, null,
                                   domQRules.SelectSingleNode(QRULES_QUERYDATA_ERROR_XPATH));
                    }
                    catch (InvalidOperationException)
                    {
                        //"WebServiceConnection class can only be used to work with SOAP requests encoded as Document / Literal SOAP messages"
                        //Ignore this particular error, the connection works, we just can't 
                        //return the response because the web service uses the wrong message type for InfoPath
                    }


                }
                else if (conn is AdoQueryConnection)
                {
                    AdoQueryConnection ws = ((AdoQueryConnection)conn);
                    ws.Timeout = timeout;
                    conn.Execute();
                }
                else if (conn is AdoSubmitConnection)
                {
                    AdoSubmitConnection ws = ((AdoSubmitConnection)conn);
                    ws.Timeout = timeout;
                    conn.Execute();
                }
                else if (conn is FileSubmitConnection)
                {
                    FileSubmitConnection fc = ((FileSubmitConnection)conn);
                    if (url != null)
                    {
                        fc.FolderUrl = url;
                    }
                    conn.Execute();
                }
                else if (conn is FileQueryConnection)
                {
                    FileQueryConnection fc = ((FileQueryConnection)conn);
                    if (url != null)
                    {
                        fc.FileLocation = url;
                    }

                    conn.Execute();
                }
                else
                {
                    throw new RulesLibraryException(QUERYDATA_UNSUPPORTED_CONNECTION_TYPE_ERROR);
                }

                SetSuccess(SUCCESS_TRUE);
            }
            catch (WebException wex)
            {
                SoapFault fault = GetSoapFault(wex, domQRules.SelectSingleNode(QRULES_QUERYDATA_ERROR_XPATH));
                throw new RulesLibraryException(fault.faultstring);
            }
            catch (RulesLibraryException)
            {
                throw;
            }
            catch (Exception ex)
            {
                var message = ex.GetType().Name + ": " + ex.Message;
                if (ex.InnerException != null)
                {
                    message = message + " \r\n\t" + ex.InnerException.Message;
                }
                throw new RulesLibraryException(message);
            }
        }

        public static void RefreshSharePointListItems()
        {
            // The main data source name is required only for the client path; the browser path
            // never uses it. The mode defaults to "Report".
            string[] ps = UseBrowserAPIs() ? new string[4] { "?dsname", "id", "mapping", "?mode" } : new string[4] { PARAM_DSNAME, "id", "mapping", "?mode" };
            ValidateParameters(ps, REFRESHSHAREPOINTLISTITEMS_ERROR_USAGE);

            string dsname = GetParamValue(PARAM_DSNAME);
            string id = GetParamValue("id");
            string mappingDs = GetParamValue("mapping");
            string mode = GetParamValue(PARAM_MODE, "Report");

            if (!UseBrowserAPIs())
                VerifyDataConnectionExists(dsname);

            VerifyDataConnectionExists(mappingDs);

            if(UseBrowserAPIs())
            {
                RefreshSharePointListItems_Browser(id, mappingDs, mode);
            }
            else
            {
                RefreshSharePointListItems_Client(dsname, id, mappingDs, mode);
            }
        }

        /// <summary>
        /// Refreshes form items from a SharePoint list using the settings in the mapping data
        /// source. Auto-update is disabled for the whole run and re-enabled in finally, even when a
        /// step throws. Every failure, including an invalid id path, is rewrapped in the refresh
        /// error format.
        /// </summary>
        private static void RefreshSharePointListItems_Client(string dsname, string id, string mappingDs, string mode)
        {
            try
            {
                DisableAutoUpdate();
                // The shared isUpdate flag is true only for the mode "update" in any letter case;
                // every other mode, including the default "Report", counts as report-only.
                isUpdate = mode.ToLower().Equals("update");

                // Get items from source & mapping
                XmlDocument domMapping = new XmlDocument();
                XPathNavigator navMapping = FormHost.DataSources[mappingDs].CreateNavigator();
                domMapping.LoadXml(navMapping.OuterXml);

                // A missing or unparseable IsRepeating value leaves the shared flag false, so the
                // id is treated as a standalone field.
                Boolean.TryParse(GetValueFromMapping(domMapping, "my:myFields/my:Mappings/my:IsRepeating"), out isRepeatingRefresh);
                repeatingGroupPathRefresh = GetValueFromMapping(domMapping, "my:myFields/my:Mappings/my:RepeatingGroup");
                // For a repeating mapping, the id is resolved relative to the group. For example,
                // group "my:Items/my:Item" and id "my:ID" give "my:Items/my:Item/my:ID".
                string idPath = isRepeatingRefresh
                                    ? repeatingGroupPathRefresh + "/" + id
                                    : id;
                // The id path must select a node in the main form before any list data is fetched.
                if (FormHost.CreateNavigator().SelectSingleNode(idPath, FormHost.NamespaceManager) == null)
                {
                    throw new RulesLibraryException(String.Format(
                        REFRESHSHAREPOINTLISTITEMS_ERROR_INVALID_ID_XPATH, id));
                }

                // Get items from form
                UpdateFormItemList_Client(idPath, domMapping, navMapping);

                // Get & set results
                XmlDocument domData = new XmlDocument();
                // The list data is reloaded into a new document so ProcessChanges_Client works on
                // a separate copy.
                domData.LoadXml(GenerateSharePointListData_Client(dsname, domMapping).OuterXml);

                if (domData != null)
                {
                    ProcessChanges_Client(id, domMapping, domData);

                    SetSuccess(SUCCESS_TRUE);
                }
                else
                {
                    SetResult(String.Format(REFRESHSHAREPOINTLISTITEMS_ERROR_FAILED_TO_REFRESH,
                                            REFRESHSHAREPOINTLISTITEMS_NOTHING_TO_REFRESH));
                    SetSuccess(SUCCESS_FALSE);
                }
            }
            catch (Exception ex)
            {
                throw new RulesLibraryException(String.Format(
                    REFRESHSHAREPOINTLISTITEMS_ERROR_FAILED_TO_REFRESH, ex.Message));
            }
            finally
            {
                EnableAutoUpdate();
            }
        }
    }
}
