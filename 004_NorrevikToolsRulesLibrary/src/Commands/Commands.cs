/*
 * Holds the commands that form rules invoke by name. Most read their parameters through
 * ValidateParameters and GetParamValue. Each then works on a form data source, a data connection
 * or SharePoint, and reports back through SetResult, SetSuccess and SetError, or throws
 * RulesLibraryException. Several commands branch on UseBrowserAPIs: one path uses the SharePoint
 * object model, the other uses InfoPath data connections or plain HTTP. The client attachment path
 * shares static state across its helpers. ConfigureWebServiceConnection saves origUri,
 * SetQueryFields captures origListName on first use, and GenerateAttachmentName outputs
 * origAttName, and a finally block puts the connection's URL and list name back after every node
 * is handled. Other commands rewrite processing instructions in the form XML, retarget connection
 * URLs, or append text to an ADO query for a single execution.
 */
namespace Norrevik.Tools.RulesLibrary
{
	using System;
	using System.IO;
    using System.Web;
	using System.Xml;
    using System.Xml.XPath;
	using System.Xml.Xsl;
	using System.Net;
    using System.Text.RegularExpressions;

    using System.Drawing.Imaging;

    using Microsoft.Office.InfoPath;
    using Microsoft.SharePoint;
	using Microsoft.SharePoint.Utilities;

    public abstract partial class Commands
    {

		/// <summary>
		/// Rewrites the version attribute inside the NORREVIK_DBXL_PI_NAME processing instruction
		/// of the named data source. A supplied version replaces the digits, an absent or empty one
		/// removes the attribute text, and the instruction is then recreated in front of the root
		/// element.
		/// </summary>
		public static void ResetDbxlVersion()
		{
			string[] requiredParameters = new string[] { "?version","?dsname"};
			ValidateParameters(requiredParameters, RESETDBXLVERSION_ERROR_USAGE);

			string version = GetParamValue(RELINK_PARAMETER_VERSION, null);
			string dsname = GetParamValue(PARAM_DSNAME, null);


            XPathNavigator dom = GetDataSource(dsname);

			// Find the existing DBXL PI..
			XPathNavigator existingDBXLPI = dom.SelectSingleNode(string.Format("/processing-instruction()[name() = \"{0}\"]",NORREVIK_DBXL_PI_NAME));

			// A missing instruction is a soft failure: an error and SUCCESS_FALSE are recorded and
			// nothing is thrown.
			if(existingDBXLPI == null)
			{
                SetError(RESETDBXLVERSION_ERROR_NO_DBXL_PI);
                SetSuccess(SUCCESS_FALSE);
			}
			else
			{
				// Matches only a double-quoted, all-digit value, in any letter case, e.g.
				// version="12" or VERSION="3". A value such as version="1.2" does not match, so
				// the instruction text is reinserted unchanged.
				string patt = @"version=""[0-9]+""";

				string dbxl = existingDBXLPI.Value;
				
					string replVer = dbxl;

					if(Regex.IsMatch(dbxl, patt,RegexOptions.IgnoreCase))
					{
						if(string.IsNullOrEmpty(version))
						{
							// Removal leaves the neighbouring spaces in place, so a="x"
							// version="3" b="y" becomes a="x"  b="y" with two spaces.
							replVer = Regex.Replace(dbxl,patt,string.Empty,RegexOptions.IgnoreCase);
						}
						else
						{
							// With version 5, version="12" becomes version="5"; the supplied text
							// is placed between the quotes as given.
							replVer = Regex.Replace(dbxl,patt,"version=\"" + version + "\"",RegexOptions.IgnoreCase);
						}

					}

					// The scratch XmlDocument only serves to build the new processing instruction,
					// whose navigator is then inserted into dom.
					XmlDocument xmlDoc = new XmlDocument();
					XmlProcessingInstruction newPI =
					xmlDoc.CreateProcessingInstruction(NORREVIK_DBXL_PI_NAME, replVer);
					
					// Add the new PI into Source at the beginning...
					if (existingDBXLPI != null)
					{
                        // The old instruction is deleted first so the old and the new one do not
                        // both remain in the data source.
                        existingDBXLPI.DeleteSelf();
					}

					dom.SelectSingleNode("/*").InsertBefore(newPI.CreateNavigator());
                    
                SetSuccess(SUCCESS_TRUE);
			}
		}


		/// <summary>
		/// Not used in browser scenario.
		/// </summary>
		private static void OpenUrlInBrowser()
		{
            throw new RulesLibraryException("OpenUrlInBrowser is not available for browser forms.");
		}


		#region ModifySQLQuery

		/// <summary>
		/// Appends a space and the where text to the ADO command, executes it once, and restores
		/// the original command in finally, so only this one query sees the change. For example,
		/// select * from T with where set to where Id = 5 runs select * from T where Id = 5.
		/// </summary>
		public static void ModifySqlQuery()
		{
			string[] requiredParameters = new string[] { PARAM_DSNAME, "where"};
			ValidateParameters(requiredParameters, MODIFYSQLQUERY_ERROR_USAGE);

			string dsname = GetParamValue(PARAM_DSNAME, null);
			string where = GetParamValue( "where", null);

			Microsoft.Office.InfoPath.DataConnection conn = null;

			try
			{
				// Any failure to look up the connection is reported as the same "Data Source not
				// found." message.
				conn = FormHost.DataConnections[dsname];
			}
			catch(Exception)
			{
				throw new RulesLibraryException("Data Source not found.");
			}

            // Only AdoQueryConnection is handled; every other connection type throws
            // MODIFYSQLQUERY_UNSUPPORTED_CONNECTION_TYPE_ERROR.
            if (conn is AdoQueryConnection)
            {
                // handle Universal Data Connection SQL queries
                AdoQueryConnection oAQC = conn as AdoQueryConnection;
                if (null != oAQC)
                {
                    // save the existing query so it can be restored
                    string originalQuery = oAQC.Command;

                    try
                    {
                        // modify the query based on the input parameter
                        string modifiedQuery = originalQuery + " " + where;
                        oAQC.Command = modifiedQuery;

                        // round trip the modified query
                        oAQC.Execute();

                        SetSuccess(SUCCESS_TRUE);
                    }
                    catch (Exception e)
                    {
                        // Execution errors are wrapped with their message, and the finally block
                        // restores the command before the exception leaves the method.
                        throw new RulesLibraryException(string.Format(MODIFYSQLQUERY_ERROR, e.Message));
                    }
                    finally
                    {
                        // restore the original query
                        oAQC.Command = originalQuery;
                    }
                }
            }
            else
            {
                    throw new RulesLibraryException(MODIFYSQLQUERY_UNSUPPORTED_CONNECTION_TYPE_ERROR);
            }
		}
		#endregion

  #region GetDayOfYear

		/// <summary>
		/// Parses date, defaulting to today's short date string, with DateTime.Parse under the
		/// current culture. The result is the 1-based day of the year as text, so it ranges from
		/// "1" to "366".
		/// </summary>
		public static void GetDayOfYear()
		{
			string[] requiredParameters = new string[] { "?date" };
			ValidateParameters(requiredParameters, GETDAYOFYEAR_ERROR_FAILED_TO_GET_DAY);

			string date = GetParamValue("date", DateTime.Today.ToShortDateString());

			try
			{
				DateTime dt = DateTime.Parse(date);

				string dayOfYear = dt.DayOfYear.ToString();

				SetResult(dayOfYear);
				SetSuccess(SUCCESS_TRUE);
			}
			catch (Exception e)
			{
				// Unparseable text surfaces as GETDAYOFYEAR_ERROR_FAILED_TO_GET_DAY together with
				// the parse error's message.
				throw new RulesLibraryException(GETDAYOFYEAR_ERROR_FAILED_TO_GET_DAY, e.Message);
			}
			

		}
		#endregion
		#region AttachToSharePointList

        public static void AttachToSharePointList()
		{
            PerformAttachToSharePointList();
        }


        private static void PerformAttachToSharePointList()
        {
            string[] requiredParameters;

            // The two parameter lists name the same parameters; only the data source entry
            // differs, "?dsname" in the browser list and PARAM_DSNAME in the client list.
            if (UseBrowserAPIs())
            {
                requiredParameters = new string[] { "?dsname", "?url", "?guid", "id", 
                                                    PARAM_XPATH, "?name", "?namexpath", "?uniqueName", "?clear"};
            }
            else
            {
                requiredParameters = new string[] { PARAM_DSNAME, "?url", "?guid", "id",PARAM_XPATH, "?name", 
                                                                        "?namexpath", "?uniqueName", "?clear"};
            }
            ValidateParameters(requiredParameters, ATTACHTOSHAREPOINTLIST_ERROR_USAGE);

            string dsname = GetParamValue(PARAM_DSNAME, null);
            string url = GetParamValue(PARAM_URL, "");
            string guid = GetParamValue("guid", "");
            string id = GetParamValue("id", "");
            string xpath = GetParamValue(PARAM_XPATH, null);

            string name = GetParamValue("name", "");
            string namexpath = GetParamValue("namexpath", null);		

            string unique = GetParamValue("uniqueName", "no");

            bool clear = GetBoolParamValue("clear", true);

			// id must parse as an int on either path. For example "7" gives 7, while "" (the
			// default) or "7a" throws ATTACHTOSHAREPOINTLIST_ERROR_INVALID_ID.
			int attId = 0;
			if(!int.TryParse(id, out attId))
			{
                throw new RulesLibraryException(ATTACHTOSHAREPOINTLIST_ERROR_INVALID_ID);
			}

			// uniqueName equal to "yes" in any case selects ATTACHTOSHAREPOINTLIST_FORMAT; any
			// other value, including the default "no", keeps the default. Both formats are filled
			// later by string.Format with DateTime.Now as {0} and the file name as {1}.
			string nameFormat = ATTACHTOSHAREPOINTLIST_FORMAT_DEFAULT;
            if (string.Equals(unique, "yes", StringComparison.InvariantCultureIgnoreCase))
            {
                nameFormat = ATTACHTOSHAREPOINTLIST_FORMAT;
            }

            // The browser path receives the parsed int, while the client path receives the
            // original id string.
            if (UseBrowserAPIs())
            {
                AttachToSharePointList_Browser(dsname, url, guid, attId, xpath, name, namexpath, nameFormat, clear);
            }
            else
            {
                AttachToSharePointList_Client(dsname, url, guid, id, xpath, name, namexpath, nameFormat, clear);
            }
		}

        /// <summary>
        /// Internal method handles walking the attachment node list.
        /// </summary>
        internal static void AttachToSharePointList_Client(string dsname, string url, 
                                            string guid, string id, string xpath, string name,
                    string namexpath, string nameFormat, bool clear)
        {
            // Get attachment
            XPathNavigator dom = GetDataSource(null);
            // The xpath is evaluated against GetDataSource(null), not against dsname; dsname only
            // names the web service connection used for the upload.
            XPathNodeIterator attachmentNodes = GetValidNodeSet(dom, xpath, ERROR_INVALID_XPATH);

            AttachToSharePointList_Client(dsname, url, guid, id, attachmentNodes, name, namexpath, nameFormat, clear);
        }

        /// <summary>
        /// Internal method handles walking the attachment node list.
        /// </summary>
        internal static void AttachToSharePointList_Client(string dsname, string url,
                                        string guid, string id, XPathNodeIterator attachmentNodes, string name,
                    string namexpath, string nameFormat, bool clear)
        {
            // In case of null or empty nameFormat
            if (string.IsNullOrEmpty(nameFormat)) nameFormat = ATTACHTOSHAREPOINTLIST_FORMAT_DEFAULT;

            // The cast that follows needs a WebServiceConnection; any other connection type raises
            // InvalidCastException.
            VerifyDataConnectionExists(dsname);

            // Grab the requested DataConnection
            WebServiceConnection ws = (WebServiceConnection)FormHost.DataConnections[dsname];

            // Saves the current service URL into origUri before switching it; the finally block
            // below restores the URL from that value.
            ConfigureWebServiceConnection(ws, url);

            // Resetting to null lets SetQueryFields capture the list name from the first node
            // only, so the finally block restores the value as it was before this call.
            origListName = null;
            try
            {
                // Iterate all the attachment nodes
                foreach (XPathNavigator node in attachmentNodes)
                {
                    // A blank node records an error and SUCCESS_FALSE, but the loop goes on and
                    // later nodes call SetSuccess again.
                    if (string.IsNullOrEmpty(node.Value))
                    {
                        SetError(ATTACHTOSHAREPOINTLIST_BLANK_FIELD);
                        SetSuccess(SUCCESS_FALSE);
                        continue;
                    }
                    string b64value = node.Value;
                    string attName, attExtension;
                    int attFilesize;
                    byte[] attFile;
                    // Splits the stored attachment value into its embedded file name, extension,
                    // size and raw bytes.
                    GetBase64Values(b64value, out attName, out attExtension, out attFilesize, out attFile);

                    attName = GenerateAttachmentName(name, namexpath, attName, attExtension,
                                                                    node, nameFormat, out origAttName);

                    // Writes the list id, item id, file name and content into the connection's
                    // query fields before each Execute, so every node is sent as its own call.
                    SetQueryFields(dsname, guid, id, attName, attFile);

                    AddAttachment_Client( ws, node, clear);
                }
            }
            finally
            {
                // Need to reset things
                if (origUri != null)
                {
                    ws.ServiceUrl = origUri;
                }
                if (origListName != null)
                {
                    // Writes the saved list name back into the first element whose local name
                    // starts with listName, the same lookup SetQueryFields used to change it.
                    FormHost.DataSources[ws.Name].CreateNavigator().SelectSingleNode("//*[starts-with(local-name(), 'listName')]").SetValue(origListName);
                }
            }
        }

        /// <summary>
        /// Picks the name by precedence: the node at namexpath, then the fixed name, then the name
        /// embedded in the attachment. originalName receives the unformatted name, which is later
        /// written to the QRulesFileName attribute, and the return value is that name passed
        /// through nameFormat with the current time.
        /// </summary>
        private static string GenerateAttachmentName(string name, string namexpath, string attName, string attExtension,
                                            XPathNavigator attachmentNode, string nameFormat, out string originalName)
        {
            originalName = attName;
            string attachmentName = string.Format(nameFormat, DateTime.Now, SharePointCommon.MakeSharePointFileName(attName));

            if (!string.IsNullOrEmpty(namexpath))
            {
                // namexpath is evaluated with the attachment node as context, so a relative path
                // can address a value beside each repeating attachment.
                XPathNavigator nameNode = GetValidNode(attachmentNode, namexpath, SAVETOSHAREPOINT_ERROR_INVALID_FILENAME_NODE);
                originalName = SharePointCommon.GetValidFileName(nameNode.Value, attExtension);
                attachmentName = string.Format(nameFormat, DateTime.Now, originalName);
            }
            else if (!string.IsNullOrEmpty(name))
            {
                originalName = SharePointCommon.GetValidFileName(name, attExtension);
                attachmentName = string.Format(nameFormat, DateTime.Now, originalName);
            }
            return attachmentName;
        }

        /// <summary>
        /// Executes the web service with no explicit input navigator, so the query fields set by
        /// SetQueryFields are what is sent. The result link is the site part of the service URL
        /// followed by the AddAttachmentResult value.
        /// </summary>
        private static void AddAttachment_Client(WebServiceConnection ws, XPathNavigator node, bool clear)
        {
            XmlDocument resultDoc = new XmlDocument();
            XmlDocument errorDoc = new XmlDocument();
            XPathNavigator resultNavigator = resultDoc.CreateNavigator();
            XPathNavigator errorNavigator = errorDoc.CreateNavigator();

            try
            {
                ws.Execute(null, resultNavigator, errorNavigator);

                // Matching on a local-name prefix ignores the namespace of the response element.
                XPathNavigator resultNode = resultNavigator.SelectSingleNode("//*[starts-with(local-name(), 'AddAttachmentResult')]");
                string siteUrl = ws.ServiceUrl.ToString();
                // A service URL ending in …/site/_vti_bin/lists.asmx is cut to …/site/ before the
                // result path is appended.
                GetSharePointSite(ref siteUrl);
                string link = siteUrl + (resultNode != null ? resultNode.Value : "");
                SetResult(link);

                // Only nodes that carry both QRules attributes are cleared and annotated; other
                // nodes keep their content.
                if (ImageAttributesExist(node))
                {
                    if (clear)
                    {
                        // Moving to the first child and deleting it removes the field's text.
                        // DeleteSelf leaves the navigator on the parent element, so xsi:nil is
                        // added to the field itself.
                        node.MoveToFirstChild();
                        node.DeleteSelf();
                        node.CreateAttribute("xsi", "nil", XSL_NAMESPACE_URI_NIL, SUCCESS_TRUE);
                    }
                    // origAttName is the unformatted name produced by GenerateAttachmentName for
                    // this node.
                    node.SelectSingleNode(QDIMAGE_ATTRIBUTE_XPATH_QRULESFILENAME).SetValue(origAttName);
                    node.SelectSingleNode(QDIMAGE_ATTRIBUTE_XPATH_QRULESLINK).SetValue(link);
                }
                SetSuccess(SUCCESS_TRUE);
            }
            catch
            {
                // If the error document holds an errorstring element, its text becomes the
                // exception message; otherwise the original exception is rethrown unchanged.
                XPathNavigator errorNode = errorNavigator.SelectSingleNode("//*[starts-with(local-name(), 'errorstring')]");
                if (errorNode != null)
                {
                    throw new RulesLibraryException(string.Format(ATTACHTOSHAREPOINTLIST_ERROR_FROM_LIST, errorNode.Value));
                }
                throw;
            }
        }

        private static bool ImageAttributesExist(XPathNavigator node)
        {
            if (node.SelectSingleNode(QDIMAGE_ATTRIBUTE_XPATH_QRULESFILENAME) != null &&
                node.SelectSingleNode(QDIMAGE_ATTRIBUTE_XPATH_QRULESLINK) != null)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Cuts the URL at the first "_vti_bin". Because idx must be above 0, a URL that lacks the
        /// marker, or starts with it, stays as it is.
        /// </summary>
        private static void GetSharePointSite(ref string url)
        {
            int idx = url.IndexOf("_vti_bin");
            if (idx > 0)
            {
                url = url.Substring(0, idx);
            }
        }

        /// <summary>
        /// Each target node is the first element in document order whose local name starts with the
        /// given text, so an element named attachments would also satisfy the attachment lookup.
        /// </summary>
        private static void SetQueryFields(string dsname, string guid, string id, string attName, byte[] file)
        {
            XPathNavigator dom = FormHost.DataSources[dsname].CreateNavigator();
            XPathNavigator listNameNode = dom.SelectSingleNode("//*[starts-with(local-name(), 'listName')]");
            XPathNavigator listItemIdNode = dom.SelectSingleNode("//*[starts-with(local-name(), 'listItemID')]");
            XPathNavigator fileNameNode = dom.SelectSingleNode("//*[starts-with(local-name(), 'fileName')]");
            XPathNavigator attachmentNode = dom.SelectSingleNode("//*[starts-with(local-name(), 'attachment')]");

            if (origListName == null)
            {
                // Captured only while origListName is still null, which
                // AttachToSharePointList_Client resets once per call.
                origListName = listNameNode.Value;
            }
            // An empty guid leaves the list name already in the query as it is.
            if (!string.IsNullOrEmpty(guid))
            {
                listNameNode.SetValue(guid);
            }
            listItemIdNode.SetValue(id);
            fileNameNode.SetValue(attName);
            // The decoded bytes are encoded back to base64 because the web service field carries
            // the file as text.
            attachmentNode.SetValue(Convert.ToBase64String(file));
        }

        /// <summary>
        /// An empty url keeps the current service URL. Otherwise the URL must end with
        /// "_vti_bin/lists.asmx", compared case-sensitively, or
        /// ATTACHTOSHAREPOINTLIST_INCORRECT_URL is thrown. origUri is recorded before either check.
        /// </summary>
        private static void ConfigureWebServiceConnection(WebServiceConnection ws, string url)
        {
            origUri = ws.ServiceUrl;
            if (!string.IsNullOrEmpty(url))
            {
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
        /// Returns true only for non-empty text that the Uri constructor accepts; relative text
        /// such as a/b makes it throw, and false is returned.
        /// </summary>
        private static bool ValidUri(string url)
        {
            if (string.IsNullOrEmpty(url))
                return false;
            else
            {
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
        }

        /// <summary>
        /// Has three outcomes: false for null or empty, true for parseable text, and
        /// ATTACHTOSHAREPOINTLIST_ERROR_INVALID_GUID thrown for other non-empty text.
        /// </summary>
        private static bool ValidGuid(string strGuid)
        {
            if (string.IsNullOrEmpty(strGuid))
            {
                return false;
            }
            else
            {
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
        }

        /// <summary>
        /// Follows the same rules as ValidGuid and also outputs the parsed value, which stays
        /// Guid.Empty when the input is null or empty.
        /// </summary>
        private static bool ValidateGuid(string strGuid, out Guid listGuid)
        {
            listGuid = Guid.Empty;
            if (string.IsNullOrEmpty(strGuid))
            {
                return false;
            }
            else
            {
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
        }
		
		#endregion

		#region ChangeSubmitUrl


		public static void ChangeSubmitUrl()
		{
			string[] requiredParameters = new string[] { PARAM_SUBMIT, "?url" };
			ValidateParameters(requiredParameters, CHANGESUBMITURL_ERROR_USAGE);

			string submit = GetParamValue(PARAM_SUBMIT, null);
			// url defaults to empty, which makes the private overload fall back to the form's own
			// location.
			string url = GetParamValue(PARAM_URL, string.Empty);
            VerifyDataConnectionExists(submit);
			ChangeSubmitUrl(submit, url);
		}

		/// <summary>
		/// The fallback order is the supplied url, then FormUri from the form state, then the
		/// folder parsed from the solution instruction by GetFormUrl. If all three are empty,
		/// SUCCESS_FALSE is set and the command throws.
		/// </summary>
		private static void ChangeSubmitUrl(string submit, string url)
		{
			if(string.IsNullOrEmpty(url)) url = FormUri;
			if(string.IsNullOrEmpty(url)) url = GetFormUrl();
			if (string.IsNullOrEmpty(url))
			{
				SetSuccess(SUCCESS_FALSE);
				throw new RulesLibraryException(CHANGESUBMITURL_ERROR_CREATING_URL);
			}

			// Get the Submit connection
			DataConnection dc = FormHost.DataConnections[submit];
			// This cast requires the connection to be a FileSubmitConnection.
			FileSubmitConnection fsubmit = (FileSubmitConnection)dc;

			// Set the folder URL
			fsubmit.FolderUrl = url;
			
			// Done
			SetResult(url);
			SetSuccess(SUCCESS_TRUE);
		}

		#endregion

		#region GetFormUrl

		/// <summary>
		/// Lowercases the solution instruction and returns the text between the last href=" and the
		/// last /forms/template.xsn". For example, href="…/lib/Forms/template.xsn" yields "…/lib",
		/// so the result is always lowercase.
		/// </summary>
		private static string GetFormUrl()
		{
			string strFormUrl = "";
			XPathNavigator piNode = FormHost.MainDataSource.CreateNavigator().SelectSingleNode("/processing-instruction()[local-name(.) = \"mso-infoPathSolution\"]", FormHost.NamespaceManager);

			if (null != piNode)
			{
				string piValue = piNode.Value;

				//get the location idx
				piValue = piNode.Value.ToLower();
				int intHref = piValue.LastIndexOf("href=\"");
				// Adding 6 skips the six characters of href=" so the substring starts at the URL
				// itself.
				intHref += 6;
				int intEndHref = piValue.LastIndexOf("/forms/template.xsn\"");

				// The result stays empty when the template suffix is absent or does not come after
				// the href.
				if (intEndHref > intHref)
				{
					strFormUrl = piValue.Substring(intHref, intEndHref - intHref);
				}
			}
			return(strFormUrl);
		}

		#endregion

		#region DeleteFromSharePoint

		public static void DeleteFromSharePoint()
		{
			string[] requiredParameters = new string[] { PARAM_URL};
			ValidateParameters(requiredParameters, DELETEFROMSHAREPOINT_ERROR_USAGE);

			string url = GetParamValue(PARAM_URL, null);
			// A blank url throws before either delete path runs.
			if (string.IsNullOrEmpty(url))
			{
                throw new RulesLibraryException(DELETEFROMSHAREPOINT_ERROR_BLANK_URL);
			}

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
        /// Sends an HTTP DELETE with the current user's default credentials. A 200 or 204 response
        /// counts as success; any other status that GetResponse returns throws
        /// DELETEFROMSHAREPOINT_ERROR. The finally block closes the response.
        /// </summary>
        private static void DeleteFromSharePoint_Client(string url)
        {
            HttpWebRequest r =
                (HttpWebRequest)WebRequest.Create(url);

            r.Method = "DELETE";
            r.Credentials = CredentialCache.DefaultCredentials;
            r.AllowWriteStreamBuffering = true;

            HttpWebResponse response = null;

            try
            {
                response = (HttpWebResponse)r.GetResponse();

                if (response.StatusCode == HttpStatusCode.OK ||
                    response.StatusCode == HttpStatusCode.NoContent)
                {
                    SetSuccess(SUCCESS_TRUE);
                }
                else
                {
                    throw new RulesLibraryException(DELETEFROMSHAREPOINT_ERROR);
                }
            }
            finally
            {
                if (response != null)
                {
                    response.Close();
                }
            }
        }

        /// <summary>
        /// Opens the site and web that contain url and deletes the file there. SUCCESS_TRUE is set
        /// even when GetFile returns null.
        /// </summary>
        private static void DeleteFromSharePoint_Browser(string url)
        {
            using (SPSite spSite = new SPSite(url))
            {
                spSite.AllowUnsafeUpdates = true;
                using (SPWeb spWeb = spSite.OpenWeb())
                {
                    spWeb.AllowUnsafeUpdates = true;
                    Microsoft.SharePoint.SPFile spFile = spWeb.GetFile(url);
                    if (spFile != null)
                    {
                        spFile.Delete();
                    }
                    SetSuccess(SUCCESS_TRUE);
                }
            }
        }
		#endregion

		#region GetFileName

		/// <summary>
		/// In the client, returns the active window caption and throws when it is empty. Otherwise
		/// returns the last path segment of the XMLLOCATION input, so …/forms/a.xml gives a.xml,
		/// and a null input throws. Every failure is wrapped in GETFILENAME_ERROR.
		/// </summary>
		private static void GetFileName()
		{
			string fileName = "";

			try
			{
				if (OpenedInClient())
				{
					fileName = Application.ActiveWindow.Caption;
					if (string.IsNullOrEmpty(fileName))
					{
						throw new ArgumentException();
					}
				}
				else
				{
					fileName = GetInputParameter(XMLLOCATION);
					if (fileName == null)
					{
						throw new ArgumentException();
					}
					if (!string.IsNullOrEmpty(fileName))
					{
						if (fileName.Contains("/") )
						{
							int idx = fileName.LastIndexOf("/");
							fileName = fileName.Substring(idx + 1);
						}
					}
				}
				SetResult(fileName);
				SetSuccess(SUCCESS_TRUE);
			}
			catch (Exception e)
			{
				throw new RulesLibraryException(string.Format(GETFILENAME_ERROR, e.Message));
			}
		}

		#endregion

		#region FormUri

		/// <summary>
		/// Reads QRULES_FORM_URI_KEY from the form state; the value is null when the key is missing
		/// or does not hold a string.
		/// </summary>
		public static string FormUri
		{
			get
			{
				return FormHost.FormState[QRULES_FORM_URI_KEY] as string;
			}
        }
		#endregion

		#region RelinkDocument


		/// <summary>
		/// Edits the InfoPath solution instruction by parsing its text as the attributes of a dummy
		/// element. This lets href, the solution version and name be set with
		/// XmlElement.SetAttribute, after which the text is written back.
		/// </summary>
		private static void RelinkDocument()
		{
			string[] requiredParameters = new string[] {"href", "?version","?urn"};
			ValidateParameters(requiredParameters, RELINK_ERROR_USAGE);

			string link = GetParamValue("href", null);
			string version = GetParamValue(RELINK_PARAMETER_VERSION, null);
			string urn = GetParamValue(RELINK_PARAMETER_URN, null);

            XPathNavigator dom = GetDataSource(null);

			// Get the InfoPath PI..
            XPathNavigator newPi = GetPi(dom, INFOPATH_PI_NAME);
			if (newPi == null)
			{
				throw new RulesLibraryException(RELINK_ERROR_PINOTFOUND);
			}

			// For example, name="a" href="b.xsn" becomes <root name="a" href="b.xsn"/>.
			string existingPI = "<root " + newPi.Value + "/>";

			XmlDocument doc = new XmlDocument();
			doc.LoadXml(existingPI);

			XmlNode root = doc.DocumentElement;
            SetAttribute(root, "href", link);

			if (version != null)
			{
				// The version must be four dot-separated digit groups.
				if (!VersionNumberIsValid(version))
				{
					throw new RulesLibraryException(string.Format(RELINK_ERROR_INVALIDVERSION_FORMAT, version));
				}
				SetAttribute(root, INFOPATH_SOLUTIONVER_ATTRIBUTE, version);
			}
			if (urn != null)
			{
				SetAttribute(root, "name", urn);
			}

			// Drops the six characters of "<root " and the two characters of "/>" so that only the
			// attribute list is written back.
			string strPi = doc.OuterXml.Substring(6, doc.OuterXml.Length - 6 - 2);

			// Update the PI value
			newPi.SetValue(strPi);
			SetSuccess(SUCCESS_TRUE);
		}


		private static bool VersionNumberIsValid(string version)
		{
			return Regex.IsMatch(version, "^(?:\\d+\\.){3}\\d+$",
                        RegexOptions.Singleline);
		}


		private static void SetAttribute(System.Xml.XmlNode node, string attributeName, string value)
		{
			(node as System.Xml.XmlElement).SetAttribute(attributeName, value);
		}
		#endregion

		#region changeConnectionUrl

        /// <summary>
        /// Changes the URL of the given datasource
        /// This could be a Submit/Query/WebService datasource
        /// </summary>
        private static void ChangeConnectionUrl()
        {
            string[] requiredParameters = new string[] { PARAM_DSNAME, PARAM_URL, "?listguid" };
            ValidateParameters(requiredParameters, CHANGECONNECTIONURL_USAGE);

            string dsname = GetParamValue(PARAM_DSNAME, null);
            string url = GetParamValue(PARAM_URL, null);
            string listGuid = GetParamValue(PARAM_LIST_GUID, null);

            // Now we need to find what data connection this should change and change the connection
            DataConnection conn = GetDataConnection(dsname);
            // A RulesLibraryException passes through unchanged; any other error, such as a
            // malformed URI, gets the CHANGECONNECTIONURL_ERROR prefix.
            try
            {
                ChangeConnectionUrl(conn, url, listGuid);

                // Set success and return url as result..
                SetResult(url);
                SetSuccess(SuccessValue.True);
            }
            catch (RulesLibraryException)
            {
                throw;

            }
            catch (Exception ex)
            {
                throw new RulesLibraryException(CHANGECONNECTIONURL_ERROR + ex.Message);
            }
        }


        /// <summary>
        /// Dispatches on the connection type in a fixed order. Web service and SharePoint list
        /// connections parse url into a Uri, while file submit and file query connections take the
        /// string as given. A SharePoint list connection also needs listGuid, and any other type
        /// throws.
        /// </summary>
        private static void ChangeConnectionUrl(DataConnection conn, string url, string listGuid)
        {
            WebServiceConnection wsConn = conn as WebServiceConnection;
            if (wsConn != null)
            {
                wsConn.ServiceUrl = new Uri(url);
            }
            else
            {
                FileSubmitConnection fsConn = conn as FileSubmitConnection;
                if (fsConn != null)
                {
                    fsConn.FolderUrl = url;
                }
                else
                {
                    FileQueryConnection qConn = conn as FileQueryConnection;
                    if (qConn != null)
                    {
                        qConn.FileLocation = url;
                    }
                    else
                    {
                        SharePointListRWQueryConnection spQconn = conn as SharePointListRWQueryConnection;
                        if (spQconn != null)
                        {
                            if (string.IsNullOrEmpty(listGuid))
                                throw new RulesLibraryException(CHANGECONNECTIONURL_LISTGUIDNEEDED);

                            spQconn.SiteUrl = new Uri(url);
                            spQconn.ListId = listGuid;
                        }
                        else
                            throw new RulesLibraryException(CHANGECONNECTIONURL_UNKNOWNCONNECTIONTYPE);
                    }
                }
            }
        }
        #endregion

        #region SPFile - Destination URL..

        #region SaveToSharePoint (Browser)

        /// <summary>
        /// Uploads each node's stored file through SaveFileToSharepoint_Browser. Blank nodes are
        /// skipped and not counted, and a failed save throws. Success is SUCCESS_TRUE only when at
        /// least one file was saved.
        /// </summary>
        private static void SaveToSharePoint_Browser(string url, 
                                string domName, string nodeXPath, 
                                string fileName, string fileNameXPath, string overwriteExisting,
                                string copyServiceName, string copyServiceUrl,
                                bool clear, bool preserveName)
        {
            XPathNavigator dom = GetDataSource(domName);

            // The trailing slash makes url a folder prefix for each uploaded file.
            if (!url.EndsWith("/")) { url += "/"; }

            int count = 0;

            XPathNodeIterator nodes = GetValidNodeSet(dom, nodeXPath, ERROR_INVALID_XPATH);
            foreach (XPathNavigator node in nodes)
            {
                // This check runs before the blank-value test, so blank nodes must also carry the
                // required attributes.
                VerifyRequiredAttributesExist(node);

                string b64value = node.Value;
                if (string.IsNullOrEmpty(b64value))
                {
                    continue;
                }

                // A fresh copy for each node, because the call below takes uploadUrl by ref and
                // its rewritten value becomes the QRulesLink.
                string uploadUrl = url;

                if (SaveFileToSharepoint_Browser(ref b64value, ref uploadUrl, node, 
                                    fileName, fileNameXPath,
                                    overwriteExisting, preserveName))
                {
                    if (clear)
                    {
                        // Removes the field's text, as on the client path, and leaves the
                        // navigator on the element.
                        node.MoveToFirstChild();
                        node.DeleteSelf();
                        // Any failure while adding xsi:nil is ignored, so the attributes below are
                        // still written.
                        try
                        {
                            node.CreateAttribute("xsi", "nil", XSL_NAMESPACE_URI_NIL, SUCCESS_TRUE);
                        }
                        catch { }
                    }
                    // Records origFileName and the final upload URL on the node's QRules
                    // attributes.
                    node.SelectSingleNode(QDIMAGE_ATTRIBUTE_XPATH_QRULESFILENAME, FormHost.NamespaceManager)
                        .SetValue(origFileName);
                    node.SelectSingleNode(QDIMAGE_ATTRIBUTE_XPATH_QRULESLINK, FormHost.NamespaceManager)
                        .SetValue(uploadUrl);
                    count++;
                }

                else
                {
                    throw new RulesLibraryException(string.Format("Failed to save to SharePoint. URL = '{0}'.", uploadUrl));
                }
            }

            SetSuccess(count > 0 ? SUCCESS_TRUE : SUCCESS_FALSE);
        }

        #endregion
        #endregion
	}
}
