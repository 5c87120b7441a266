/*
 * Runs form rule commands against InfoPath data connections and SharePoint, reporting outcomes
 * through SetResult, SetSuccess and SetError or by throwing RulesLibraryException. Most public
 * commands read their parameters through ValidateParameters and GetParamValue. Several then branch
 * on UseBrowserAPIs into a _Browser path, which works through the SharePoint server object model,
 * or a _Client path, which works through data connections or HTTP. The client attachment path
 * keeps state in static fields: ConfigureWebServiceConnection records origUri, SetQueryFields
 * records origListName, and GenerateAttachmentName fills origAttName.
 * AttachToSharePointList_Client's finally block relies on these fields to restore the connection,
 * so the helpers must run in that order. Other commands rewrite processing instructions,
 * connection URLs or SQL commands, or copy taxonomy web-service results into a destination data
 * source.
 */
namespace Norrevik.Tools.RulesLibrary
{
    using System;
    using System.IO;
    using System.Net;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Text.RegularExpressions;
    using System.Xml;
    using System.Xml.XPath;

    using Microsoft.Office.DocumentManagement.DocumentSets;
    using Microsoft.Office.InfoPath;
    using Microsoft.SharePoint;

    public abstract partial class Commands
    {
        /// <summary>
        /// Runs the source query, then replaces the children of the destination's GetTermsByLabel
        /// node with the parsed taxonomy result wrapped in a Container element.
        /// </summary>
        public static void GetTermsByLabel()
        {
            string[] expectedParameters = { "?dsnamesrc", "?dsnamedest", "?timeout" };
            ValidateParameters(expectedParameters, GETTERMSBYLABEL_ERROR_USAGE);

            string dsnamesrc = GetParamValue("dsnamesrc", null);
            string dsnamedest = GetParamValue("dsnamedest", null);
            string sTimeout = GetParamValue("timeout", null);

            // The defaults are applied after reading, so both a missing value and an empty value
            // fall back to the built-in data source names.
            if (string.IsNullOrEmpty(dsnamesrc)) dsnamesrc = "GetTermsByLabel";
            if (string.IsNullOrEmpty(dsnamedest)) dsnamedest = "NorrevikRules_TermSets";
            
            int iTimeout;
            // TryParse fails on null, empty, non-numeric or out-of-range text, so "abc" and
            // "99999999999" both end up as a 30 timeout.
            if (!int.TryParse(sTimeout, out iTimeout))
            {
                iTimeout = 30;
            }

            // Here the query runs before DisableAutoUpdate, whereas GetTermSets_Client runs its
            // query inside the delegate.
            QueryData(dsnamesrc, null, iTimeout);
            XPathNavigator domSource = GetDataSource(dsnamesrc);
            XPathNavigator domDest = GetDataSource(dsnamedest);
            DisableAutoUpdate(() =>
            {
                // Prefixes are looked up from the form's namespace manager, so the XPath strings
                // use whatever prefix the template bound to each taxonomy namespace.
                string sharepointPrefix = FormHost.NamespaceManager.LookupPrefix(SHAREPOINT_TAXONOMY_NAMESPACE);
                string qrulesPrefix = FormHost.NamespaceManager.LookupPrefix(QRULES_TAXONOMY_NAMESPACE);

                string strXPath = string.Format("/dfs:myFields/dfs:dataFields/{0}:GetTermsByLabelResponse/{0}:GetTermsByLabelResult", sharepointPrefix);
                XPathNavigator navSourceResult = domSource.SelectSingleNode(strXPath, FormHost.NamespaceManager);
                
                // The result node's value is serialized XML held as text. It is parsed once so
                // that its document element can be re-serialized inside a wrapper.
                XmlDocument documentSource = new XmlDocument();
                documentSource.LoadXml(navSourceResult.Value);
                // For a result element R, the document becomes root > Container > R, with root and
                // Container in the taxonomy namespace, so the root XPath below can select it by
                // prefix.
                documentSource.LoadXml(String.Format("<root xmlns=\"{0}\"><Container>", SHAREPOINT_TAXONOMY_NAMESPACE) + documentSource.DocumentElement.OuterXml + "</Container></root>");

                strXPath = string.Format("/{0}:root", sharepointPrefix);
                XmlNode sourceNode = documentSource.SelectSingleNode(strXPath, FormHost.NamespaceManager);

                strXPath = string.Format("/{0}:NorrevikRulesTermSets/{0}:GetTermsByLabel", qrulesPrefix);
                XPathNavigator destNode = domDest.SelectSingleNode(strXPath, FormHost.NamespaceManager);

                // Replacing InnerXml removes whatever the destination node held before, so
                // repeated calls do not accumulate results.
                destNode.InnerXml = sourceNode.InnerXml;
            });
            SetSuccess(SUCCESS_TRUE);
        }

        /// <summary>
        /// Reads parameters with their defaults supplied directly to GetParamValue, then hands off
        /// to the browser or client implementation.
        /// </summary>
        public static void GetTermSets()
        {
            string[] expectedParameters = { "?dsnamesrc", "?dsnamedest", "?timeout" };
            ValidateParameters(expectedParameters, GETTERMSETS_ERROR_USAGE);

            string dsnamesrc = GetParamValue("dsnamesrc", "GetTermSets");
            string dsnamedest = GetParamValue("dsnamedest", "NorrevikRules_TermSets");
            string sTimeout = GetParamValue("timeout", null);

            int iTimeout;
            if (!int.TryParse(sTimeout, out iTimeout))
            {
                iTimeout = 30;
            }

            if (UseBrowserAPIs())
            {
                GetTermSets_Browser(dsnamesrc, dsnamedest, iTimeout);
                return;
            }

            GetTermSets_Client(dsnamesrc, dsnamedest, iTimeout);
        }

        /// <summary>
        /// Both the query and the copy run inside DisableAutoUpdate, so the destination is written
        /// in the same delegate as the query.
        /// </summary>
        private static void GetTermSets_Client(string dsnamesrc, string dsnamedest, int iTimeout)
        {
            DisableAutoUpdate(() =>
            {
                QueryData(dsnamesrc, null, iTimeout);
                SetTaxonomyResult(dsnamesrc, dsnamedest);
            });
        }

        /// <summary>
        /// Copies the GetTermSetsResult payload into the destination's GetTermSets node. Unlike
        /// GetTermsByLabel, there is no Container element, so the destination receives the result's
        /// own document element.
        /// </summary>
        private static void SetTaxonomyResult(string dsnamesrc, string dsnamedest)
        {
            string sharepointPrefix = FormHost.NamespaceManager.LookupPrefix(SHAREPOINT_TAXONOMY_NAMESPACE);
            XPathNavigator domSource = GetDataSource(dsnamesrc);
            string qrulesPrefix = FormHost.NamespaceManager.LookupPrefix(QRULES_TAXONOMY_NAMESPACE);
            string strXPath = "/dfs:myFields/dfs:dataFields/" + sharepointPrefix + ":GetTermSetsResponse/" + sharepointPrefix + ":GetTermSetsResult";

            XPathNavigator domDest = GetDataSource(dsnamedest);

            XPathNavigator navSourceResult = domSource.SelectSingleNode(strXPath, FormHost.NamespaceManager);
            // If the result is missing or empty, the method records the no-results error and a
            // false success, then returns before any destination node is touched.
            if (navSourceResult == null || string.IsNullOrEmpty(navSourceResult.Value))
            {
                SetError(GETTERMSETS_ERROR_NORESULTS);
                SetSuccess(SUCCESS_FALSE);
                return;
            }

            XmlDocument documentSource = new XmlDocument();
            documentSource.LoadXml(navSourceResult.Value);
            // Wraps the result so that it becomes the single child of a taxonomy-namespaced root.
            // Root's InnerXml is then exactly the result element.
            documentSource.LoadXml(String.Format("<root xmlns=\"{0}\">", SHAREPOINT_TAXONOMY_NAMESPACE) + documentSource.DocumentElement.OuterXml + "</root>");

            strXPath = string.Format("/{0}:root", sharepointPrefix);
            XmlNode sourceNode = documentSource.SelectSingleNode(strXPath, FormHost.NamespaceManager);

            strXPath = string.Format("/{0}:NorrevikRulesTermSets/{0}:GetTermSets", qrulesPrefix);
            XPathNavigator destNode = domDest.SelectSingleNode(strXPath, FormHost.NamespaceManager);

            destNode.InnerXml = sourceNode.InnerXml;

            SetSuccess(SUCCESS_TRUE);
        }

        /// <summary>
        /// Returns false when the Guid constructor throws on null or malformed text, and also when
        /// the text parses to Guid.Empty.
        /// </summary>
        private static bool IsValidAndNotEmptyGuid(string guidString)
        {
            try
            {
                Guid val = new Guid(guidString);
                return !(val.Equals(Guid.Empty));
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool HasEmptyTermSetIds(string termSetIds)
        {
            return HasEmptyIds(termSetIds, "/termSetIds/termSetId");
        }

        private static bool HasEmptySspIds(string sspIds)
        {
            return HasEmptyIds(sspIds, "/sspIds/sspId");
        }

        /// <summary>
        /// Returns true when ids is null or empty, when it fails to parse as XML, or when any node
        /// matched by xpath is not a non-empty GUID. For example, a single termSetId node holding
        /// "abc" gives true. XML with no matching nodes gives false.
        /// </summary>
        private static bool HasEmptyIds(string ids, string xpath)
        {
            try
            {
                if (string.IsNullOrEmpty(ids)) return true;

                XmlDocument xml = new XmlDocument();
                xml.LoadXml(ids);

                XmlNodeList nodes = xml.SelectNodes(xpath);
                foreach (XmlNode node in nodes)
                {
                    if (!IsValidAndNotEmptyGuid(node.InnerText))
                    {
                        return true;
                    }
                }
                return false;
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// Rewrites the version pseudo-attribute inside the named data source's DBXL processing
        /// instruction, or removes it when no version is given.
        /// </summary>
        public static void ResetDbxlVersion()
        {
            string[] expectedParameters = { "?version", "?dsname" };
            ValidateParameters(expectedParameters, RESETDBXLVERSION_ERROR_USAGE);

            string version = GetParamValue(RELINK_PARAMETER_VERSION, null);
            string dsName = GetParamValue(PARAM_DSNAME, null);

            XPathNavigator domSource = GetDataSource(dsName);

            // The processing instruction is selected at document level, among the nodes outside
            // the root element.
            XPathNavigator navPi = domSource.SelectSingleNode(
                String.Format("/processing-instruction()[name() = \"{0}\"]", NORREVIK_DBXL_PI_NAME)
            );
            if (navPi == null)
            {
                SetError(RESETDBXLVERSION_ERROR_NO_DBXL_PI);
                SetSuccess(SUCCESS_FALSE);
                return;
            }

            // The pattern matches a quoted run of digits. A value with version="3" becomes
            // version="5" when version is "5". When version is empty, the match is deleted and the
            // text around it stays. If there is no match, the value is kept and no version is
            // added.
            string regex = "version=\"[0-9]+\"";
            string strOldVal = navPi.Value;
            string strNewVal = strOldVal;

            if (Regex.IsMatch(strOldVal, regex, RegexOptions.IgnoreCase))
            {
                if (String.IsNullOrEmpty(version))
                {
                    strNewVal = Regex.Replace(strOldVal, regex, String.Empty);
                }
                else
                {
                    strNewVal = Regex.Replace(strOldVal, regex, "version=\"" + version + "\"");
                }
            }

            // The instruction is built in a scratch document only to obtain a navigator for
            // insertion. The old instruction is deleted and the new one is inserted directly
            // before the root element.
            XmlDocument domBuilder = new XmlDocument();
            XmlProcessingInstruction xmlPi = domBuilder.CreateProcessingInstruction(NORREVIK_DBXL_PI_NAME, strNewVal);
            if (navPi != null) navPi.DeleteSelf();

            domSource.SelectSingleNode("/*").InsertBefore(xmlPi.CreateNavigator());

            SetSuccess(SUCCESS_TRUE);
        }

        /// <summary>
        /// Always throws, whatever the form state.
        /// </summary>
        private static void OpenUrlInBrowser()
        {
            throw new RulesLibraryException("OpenUrlInBrowser is not available for browser forms.");
        }

        /// <summary>
        /// Appends the where text to an ADO connection's command with a single space between them,
        /// runs it with the given timeout, and always puts the original command back. For example,
        /// a command "SELECT * FROM T" with where "WHERE Id = 3" runs as "SELECT * FROM T WHERE Id
        /// = 3".
        /// </summary>
        public static void ModifySqlQuery()
        {
            string[] expectedParameters = { PARAM_DSNAME, "where", "?timeout" };
            ValidateParameters(expectedParameters, MODIFYSQLQUERY_ERROR_USAGE);

            string dsName = GetParamValue(PARAM_DSNAME, null);
            string where = GetParamValue("where", null);
            // Convert.ToInt32 throws on non-numeric text, unlike the TryParse fallbacks used by
            // the term-set commands.
            int timeout = Convert.ToInt32(GetParamValue("timeout", "30"));

            DataConnection data = null;
            try
            {
                // Any failure from the connection indexer is reported as a missing data source.
                data = FormHost.DataConnections[dsName];
            }
            catch (Exception)
            {
                throw new RulesLibraryException("Data Source not found.");
            }

            if (data is AdoQueryConnection)
            {
                AdoQueryConnection queryData = data as AdoQueryConnection;
                if (queryData != null)
                {
                    string cachedQuery = queryData.Command;

                    try
                    {
                        string modifiedQuery = cachedQuery + " " + where;
                        queryData.Command = modifiedQuery;
                        queryData.Timeout = timeout;
                        data.Execute();
                        SetSuccess(SUCCESS_TRUE);
                    }
                    catch (Exception ex)
                    {
                        // Wraps any error from setting or executing the command in the formatted
                        // ModifySqlQuery message.
                        throw new RulesLibraryException(String.Format(MODIFYSQLQUERY_ERROR, ex.Message));
                    }
                    finally
                    {
                        // Restoring the cached command means the next call appends to the original
                        // text. Without this, a second call would carry two where clauses.
                        queryData.Command = cachedQuery;
                    }
                }
            }
            else
            {
                throw new RulesLibraryException(MODIFYSQLQUERY_UNSUPPORTED_CONNECTION_TYPE_ERROR);
            }
        }

        /// <summary>
        /// Parses the date text, or today's short date string by default, and returns its day of
        /// the year as a string. The first day of a year gives "1", and the last day of a leap year
        /// gives "366".
        /// </summary>
        public static void GetDayOfYear()
        {
            string[] expectedParameters = { "?date" };
            ValidateParameters(expectedParameters, GETDAYOFYEAR_ERROR_FAILED_TO_GET_DAY);

            var date = GetParamValue("date", DateTime.Today.ToShortDateString());

            try
            {
                // DateTime.Parse uses the current culture, so the same text can be read
                // differently under different regional settings.
                DateTime itemDate = DateTime.Parse(date);
                string dayOfYear = itemDate.DayOfYear.ToString();
                SetResult(dayOfYear);
                SetSuccess(SUCCESS_TRUE);
            }
            catch (Exception ex)
            {
                throw new RulesLibraryException(GETDAYOFYEAR_ERROR_FAILED_TO_GET_DAY, ex.Message);
            }
        }

        public static void AttachToSharePointList()
        {
            PerformAttachToSharePointList();
        }

        private static void PerformAttachToSharePointList()
        {
            // The browser list marks dsname with "?", while the client list uses PARAM_DSNAME. The
            // remaining entries are the same in both lists.
            string[] expectedParameters = null;
            if (UseBrowserAPIs())
            {
                expectedParameters = new string[] { "?dsname", "?url", "?guid", "id", PARAM_XPATH, "?name", "?namexpath", "?uniqueName", "?clear" };
            }
            else
            {
                expectedParameters = new string[] { PARAM_DSNAME, "?url", "?guid", "id", PARAM_XPATH, "?name", "?namexpath", "?uniqueName", "?clear" };
            }
            
            ValidateParameters(expectedParameters, ATTACHTOSHAREPOINTLIST_ERROR_USAGE);

            string dsname = GetParamValue(PARAM_DSNAME, null);
            string url = GetParamValue(PARAM_URL, "");
            string sguid = GetParamValue("guid", "");
            string sid = GetParamValue("id", "");
            string xpath = GetParamValue(PARAM_XPATH, null);
            string name = GetParamValue("name", "");
            string namexpath = GetParamValue("namexpath", null);
            string uniqueName = GetParamValue("uniqueName", "no");
            bool clear = GetBoolParamValue("clear", true);

            int id;
            // The id must parse as an int: "12" passes and "12a" throws. The browser path receives
            // the parsed int, while the client path receives the original string.
            if (!int.TryParse(sid, out id)) 			//make sure it's an int
            {
                throw new RulesLibraryException(ATTACHTOSHAREPOINTLIST_ERROR_INVALID_ID);
            }

            string sNameFormat = ATTACHTOSHAREPOINTLIST_FORMAT_DEFAULT;
            // Only "yes", in any letter case, selects the unique-name format. Any other value
            // keeps the default format.
            if (string.Equals(uniqueName, "yes", StringComparison.InvariantCultureIgnoreCase))
                sNameFormat = ATTACHTOSHAREPOINTLIST_FORMAT;

            if (UseBrowserAPIs())
            {
                AttachToSharePointList_Browser(dsname, url, sguid, id, xpath, name, namexpath, sNameFormat, clear);
                return;
            }
            else
            {
                AttachToSharePointList_Client(dsname, url, sguid, sid, xpath, name, namexpath, sNameFormat, clear);
            }
        }

        internal static void AttachToSharePointList_Client(string dsname, string url, string guid,
            string id, string xpath, string name, string namexpath, string nameFormat, bool clear)
        {
            // Resolves the attachment XPath against the data source that GetDataSource returns for
            // null, then delegates to the overload that takes a node set.
            XPathNodeIterator nodeIterator = GetValidNodeSet(GetDataSource(null), xpath, ERROR_INVALID_XPATH);
            AttachToSharePointList_Client(dsname, url, guid, id, nodeIterator, name, namexpath, nameFormat, clear);
        }

        /// <summary>
        /// For each attachment node, decodes the base64 value, builds the file name, fills the
        /// connection's query fields and calls the web service. The finally block restores the
        /// service URL and the list name even if an iteration throws.
        /// </summary>
        internal static void AttachToSharePointList_Client(string dsname, string url, string guid,
            string id, XPathNodeIterator attachmentNodes, string name, string namexpath, string nameFormat, bool clear)
        {
            if (string.IsNullOrEmpty(nameFormat))
            {
                nameFormat = ATTACHTOSHAREPOINTLIST_FORMAT_DEFAULT;
            }

            VerifyDataConnectionExists(dsname);
            // The cast throws if the named connection is not a WebServiceConnection.
            WebServiceConnection ws = (WebServiceConnection)FormHost.DataConnections[dsname];
            // This call has to come before the loop because it records origUri, which the finally
            // block uses to restore the service URL.
            ConfigureWebServiceConnection(ws, url);

            // Only the first origListName is kept. After the first SetQueryFields call, the
            // listName field may already hold the caller's guid, so later readings would not be
            // the template's value.
            string firstListName = null;
            try
            {
            foreach (XPathNavigator node in attachmentNodes)
            {
                // A blank node sets a failure but does not stop the loop. A later node that
                // attaches successfully overwrites that outcome with success.
                if (string.IsNullOrEmpty(node.Value))
                {
                    SetError(ATTACHTOSHAREPOINTLIST_BLANK_FIELD);
                    SetSuccess(SUCCESS_FALSE);
                    continue;
                }

                string base64Value = node.Value;
                string attName, attExtension;
                int attLength;
                byte[] fileBytes;

                GetBase64Values(base64Value, out attName, out attExtension, out attLength, out fileBytes);
                // origAttName receives the friendly name without the format applied.
                // AddAttachment_Client later writes it into the node's filename attribute.
                attName = GenerateAttachmentName(name, namexpath, attName, attExtension, node, nameFormat, out origAttName);
                SetQueryFields(dsname, guid, id, attName, fileBytes);
                if (firstListName == null) firstListName = origListName;

                AddAttachment_Client(ws, node, clear);
            }
            }
            finally
            {
            if (origUri != null)
            {
                ws.ServiceUrl = origUri;
            }

            if (firstListName != null)
            {
                // Puts the list name that was read before the first overwrite back into the
                // connection's listName field, so the guid passed for this call does not stay in
                // the connection.
                FormHost.DataSources[ws.Name].CreateNavigator().SelectSingleNode("//*[starts-with(local-name(), 'listName')]").SetValue(firstListName);
            }
            }
        }

        /// <summary>
        /// Formats the stored file name with DateTime.Now as argument {0} and the base name as {1}.
        /// The base name comes from the node found by namexpath if one is given, otherwise from
        /// name, otherwise from the decoded attachment name made SharePoint-safe. The unformatted
        /// base name is returned through originalName.
        /// </summary>
        private static string GenerateAttachmentName(string name, string namexpath, string attName, string attExtension, XPathNavigator attachmentNode, string nameFormat, out string originalName)
        {
            originalName = attName;
            string attachmentFilename = String.Format(nameFormat, DateTime.Now, SharePointCommon.MakeSharePointFileName(attName));
            if (!string.IsNullOrEmpty(namexpath))
            {
                // namexpath is evaluated relative to the attachment node, so each attachment can
                // take its name from its own sibling or child data.
                XPathNavigator filenameNavigator = GetValidNode(attachmentNode, namexpath, SAVETOSHAREPOINT_ERROR_INVALID_FILENAME_NODE);
                originalName = SharePointCommon.GetValidFileName(filenameNavigator.Value, attExtension);
                attachmentFilename = String.Format(nameFormat, DateTime.Now, originalName);
            }
            else if (!string.IsNullOrEmpty(name))
            {
                originalName = SharePointCommon.GetValidFileName(name, attExtension);
                attachmentFilename = String.Format(nameFormat, DateTime.Now, originalName);
            }
            return attachmentFilename;
        }

        /// <summary>
        /// Calls the Lists web service, publishes the attachment URL as the result and, on
        /// image-style nodes, records the name and link in qRules attributes.
        /// </summary>
        private static void AddAttachment_Client(WebServiceConnection ws, XPathNavigator node, bool clear)
        {
            XmlDocument resultDocument = new XmlDocument();
            XmlDocument errorDocument = new XmlDocument();

            XPathNavigator resultNavigator = resultDocument.CreateNavigator();
            XPathNavigator errorNavigator = errorDocument.CreateNavigator();

            try
            {
                // This API ignores the command specified in the connection
                ws.Execute(null, resultNavigator, errorNavigator);

                // The AddAttachmentResult element is found by local-name prefix, so its namespace
                // prefix does not matter. A missing element contributes an empty string to the
                // URL.
                XPathNavigator resultNode = resultNavigator.SelectSingleNode("//*[starts-with(local-name(), 'AddAttachmentResult')]");

                string sResultUrl = ws.ServiceUrl.ToString();
                // The service URL is cut just before "_vti_bin". A URL ending in
                // "/_vti_bin/lists.asmx" keeps everything up to and including the slash that
                // precedes it, and the result value is appended after that.
                GetSharePointSite(ref sResultUrl);
                sResultUrl += (resultNode != null ? resultNode.Value : "");
                SetResult(sResultUrl);

                if (ImageAttributesExist(node))
                {
                    if (clear)
                    {
                        // MoveToFirstChild puts the navigator on the content child, and DeleteSelf
                        // removes that child and leaves the navigator on the parent element. The
                        // nil attribute is then added to the emptied element.
                        node.MoveToFirstChild();
                        node.DeleteSelf();
                        node.CreateAttribute("xsi", "nil", XSL_NAMESPACE_URI_NIL, SUCCESS_TRUE);
                    }
                    node.SelectSingleNode(QDIMAGE_ATTRIBUTE_XPATH_QRULESFILENAME).SetValue(origAttName);
                    node.SelectSingleNode(QDIMAGE_ATTRIBUTE_XPATH_QRULESLINK).SetValue(sResultUrl);
                }

                SetSuccess(SUCCESS_TRUE);
            }
            catch
            {
                // If the service returned an errorstring element, it is reported inside the list
                // error message. Otherwise the original exception is rethrown unchanged.
                XPathNavigator errorNode = errorNavigator.SelectSingleNode("//*[starts-with(local-name(), 'errorstring')]");

                if (errorNode != null)
                {
                    throw new RulesLibraryException(String.Format(ATTACHTOSHAREPOINTLIST_ERROR_FROM_LIST, errorNode.Value));
                }
                else
                    throw;
            }
        }

        private static bool ImageAttributesExist(XPathNavigator node)
        {
            if (node.SelectSingleNode(QDIMAGE_ATTRIBUTE_XPATH_QRULESFILENAME) != null
                && node.SelectSingleNode(QDIMAGE_ATTRIBUTE_XPATH_QRULESLINK) != null)
                return true;
            return false;
        }

        /// <summary>
        /// Only an index above zero truncates, so a URL without "_vti_bin" is left as it is.
        /// </summary>
        private static void GetSharePointSite(ref string url)
        {
            int vtiIndex = url.IndexOf(@"_vti_bin");
            if (vtiIndex > 0)
            {
                url = url.Substring(0, vtiIndex);
            }
        }

        /// <summary>
        /// Finds the listName, listItemID, fileName and attachment query fields by local-name
        /// prefix anywhere in the connection's data source, and fills them for one AddAttachment
        /// call.
        /// </summary>
        private static void SetQueryFields(string dsname, string guid, string id, string attName, byte[] file)
        {
            XPathNavigator navigator = FormHost.DataSources[dsname].CreateNavigator();
            XPathNavigator navListName = navigator.SelectSingleNode("//*[starts-with(local-name(), 'listName')]");
            XPathNavigator navListItemID = navigator.SelectSingleNode("//*[starts-with(local-name(), 'listItemID')]");
            XPathNavigator navFileName = navigator.SelectSingleNode("//*[starts-with(local-name(), 'fileName')]");
            XPathNavigator navDocument = navigator.SelectSingleNode("//*[starts-with(local-name(), 'attachment')]");

            // Records the list name before the guid can overwrite it, so the caller can restore
            // the connection afterwards.
            origListName = navListName.Value;
            //Only set the guid if it is not empty (not set), otherwise retain setting from XSN 
            if (!string.IsNullOrEmpty(guid))
            {
                navListName.SetValue(guid);
            }
            navListItemID.SetValue(id);
            navFileName.SetValue(attName);
            // The decoded file bytes are re-encoded here, so the service receives plain file
            // content rather than the node's original base64 value.
            navDocument.SetValue(Convert.ToBase64String(file));
        }

        /// <summary>
        /// Records the current URL before any change so that it can be restored even when url is
        /// empty. A non-empty url is accepted only if it ends with "_vti_bin/lists.asmx", and this
        /// comparison is case-sensitive.
        /// </summary>
        private static void ConfigureWebServiceConnection(WebServiceConnection ws, string url)
        {
            origUri = ws.ServiceUrl;
            if (!string.IsNullOrEmpty(url))
            {
                if (url.EndsWith(@"_vti_bin/lists.asmx"))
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
        /// Returns false for empty text or text the Uri constructor rejects, such as a relative
        /// path.
        /// </summary>
        private static bool ValidUri(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return false;
            }

            try
            {
                Uri newUri = new Uri(url);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns false for empty input, but throws the invalid-guid error for malformed input
        /// instead of returning false.
        /// </summary>
        private static bool ValidGuid(string strGuid)
        {
            if (string.IsNullOrEmpty(strGuid))
            {
                return false;
            }

            try
            {
                Guid newGuid = new Guid(strGuid);
                return true;
            }
            catch
            {
                throw new RulesLibraryException(ATTACHTOSHAREPOINTLIST_ERROR_INVALID_GUID);
            }
        }

        /// <summary>
        /// Works like ValidGuid but also returns the parsed value. listGuid is left as Guid.Empty
        /// when the input is empty.
        /// </summary>
        private static bool ValidateGuid( string strGuid, out Guid listGuid)
        {
            listGuid = Guid.Empty;
            if (string.IsNullOrEmpty(strGuid))
            {
                return false;
            }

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

        public static String FormUri
        {
            get
            {
                // The as cast yields null when the stored value is not a string.
                return FormHost.FormState[QRULES_FORM_URI_KEY] as string;
            }
        }

        public static void ChangeSubmitUrl()
        {
            string[] expectedParameters = { PARAM_SUBMIT, "?url" };
            ValidateParameters(expectedParameters, CHANGESUBMITURL_ERROR_USAGE);

            string submit = GetParamValue(PARAM_SUBMIT, null);
            string url = GetParamValue(PARAM_URL, string.Empty);

            VerifyDataConnectionExists(submit);

            ChangeSubmitUrl(submit, url);
        }

        /// <summary>
        /// The target folder is chosen in order: the explicit url, then FormUri, then the folder
        /// parsed from the solution instruction. If all three are empty, the method sets a false
        /// success and throws.
        /// </summary>
        private static void ChangeSubmitUrl(string submit, string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                url = FormUri;
            }

            if (string.IsNullOrEmpty(url))
            {
                url = GetFormUrl();
            }

            if (string.IsNullOrEmpty(url))
            {
                SetSuccess(SUCCESS_FALSE);
                throw new RulesLibraryException(CHANGESUBMITURL_ERROR_CREATING_URL);
            }

            // The cast throws if the submit connection is not a FileSubmitConnection.
            FileSubmitConnection fsub = (FileSubmitConnection)FormHost.DataConnections[submit];
            fsub.FolderUrl = url;

            SetResult(url);
            SetSuccess(SUCCESS_TRUE);
        }

        /// <summary>
        /// Extracts the form library folder from the mso-infoPathSolution instruction by taking the
        /// text between the last href=" and the last /forms/template.xsn". For example,
        /// href="x/lib/Forms/template.xsn" gives "x/lib". The result is lower-cased, because the
        /// search runs on the lower-cased value.
        /// </summary>
        private static string GetFormUrl()
        {
            string result = "";
            XPathNavigator node = FormHost.MainDataSource.CreateNavigator().SelectSingleNode(
                "/processing-instruction()[local-name(.) = \"mso-infoPathSolution\"]",
                FormHost.NamespaceManager);
            if (node != null)
            {
                string value = node.Value;
                value = node.Value.ToLower();
                int i = value.LastIndexOf("href=\"");
                i += 6;
                int j = value.LastIndexOf("/forms/template.xsn\"");
                // The substring is taken only when the template marker comes after the href start.
                // Otherwise the method returns an empty string.
                if (j > i)
                {
                    result = value.Substring(i, j - i);
                }
            }

            return result;
        }

        public static void DeleteFromSharePoint()
        {
            string[] expectedParameters = { PARAM_URL };
            ValidateParameters(expectedParameters, DELETEFROMSHAREPOINT_ERROR_USAGE);
            string url = GetParamValue(PARAM_URL, null);
            if (string.IsNullOrEmpty(url))
            {
                throw new RulesLibraryException(DELETEFROMSHAREPOINT_ERROR_BLANK_URL);
            }

            if (UseBrowserAPIs())
            {
                DeleteFromSharePoint_Browser(url);
                return;
            }

            DeleteFromSharePoint_Client(url);
        }

        /// <summary>
        /// Sends an HTTP DELETE with the current user's default credentials. HttpWebRequest throws
        /// a WebException for error status codes, so the else branch is reached only for other
        /// non-error codes, such as 202.
        /// </summary>
        private static void DeleteFromSharePoint_Client(string url)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "DELETE";
            request.Credentials = System.Net.CredentialCache.DefaultCredentials;
            request.AllowWriteStreamBuffering = true;

            HttpWebResponse response = null;
            response = (HttpWebResponse)request.GetResponse();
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

        private static void DeleteFromSharePoint_Browser(string url)
        {
            // The site and web are opened from the file URL itself, and both are disposed by the
            // using blocks after the delete.
            using (SPSite site = new SPSite(url))
            {
                site.AllowUnsafeUpdates = true;
                using (SPWeb web = site.OpenWeb())
                {
                    web.AllowUnsafeUpdates = true;

                    SPFile file = web.GetFile(url);
                    if (file != null)
                    {
                        file.Delete();
                    }

                    SetSuccess(SUCCESS_TRUE);
                }
            }
        }

        /// <summary>
        /// In the client, returns the active window caption. Otherwise it reads the XMLLOCATION
        /// input and keeps the text after the last "/", so a location ending in "/forms/x.xml"
        /// gives "x.xml". An empty caption or a null location is reported as GETFILENAME_ERROR.
        /// </summary>
        private static void GetFileName()
        {
            string filename = "";
            try
            {
                if (OpenedInClient())
                {
                    filename = Application.ActiveWindow.Caption;
                    if (string.IsNullOrEmpty(filename))
                        throw new ArgumentException();
                }
                else
                {
                    filename = GetInputParameter(XMLLOCATION);
                    if (filename == null)
                        throw new ArgumentException();

                    if (!string.IsNullOrEmpty(filename) && filename.Contains("/"))
                    {
                        int index = filename.LastIndexOf("/");
                        filename = filename.Substring(index + 1);
                    }
                }
                SetResult(filename);
                SetSuccess(SUCCESS_TRUE);
            }
            catch (Exception ex)
            {
                throw new RulesLibraryException(String.Format(GETFILENAME_ERROR, ex.Message));
            }
        }

        /// <summary>
        /// Points the document at another template by rewriting the href, and optionally the
        /// solution version and the name, inside the InfoPath processing instruction.
        /// </summary>
        private static void RelinkDocument()
        {
            string[] expectedParameters = { "href", "?version", "?urn" };
            ValidateParameters(expectedParameters, RELINK_ERROR_USAGE);

            string href = GetParamValue("href", null);
            string version = GetParamValue(RELINK_PARAMETER_VERSION, null);
            string urn = GetParamValue(RELINK_PARAMETER_URN, null);

            XPathNavigator domSource = GetDataSource(null);
            XPathNavigator navPI = GetPi(domSource, INFOPATH_PI_NAME);

            if (navPI == null)
                throw new RulesLibraryException(RELINK_ERROR_PINOTFOUND);


            // get existing href piece
            string strPi = "<root " + navPI.Value + "/>";

            XmlDocument xmlDom = new XmlDocument();
            xmlDom.LoadXml(strPi);
            XmlNode rootNode = xmlDom.DocumentElement;

            //Set href
            SetAttribute(rootNode, "href", href);

            //Set version
            if (version != null)
            {
                if (!VersionNumberIsValid(version))
                {
                    throw new RulesLibraryException(string.Format(RELINK_ERROR_INVALIDVERSION_FORMAT, version));
                }
                SetAttribute(rootNode, INFOPATH_SOLUTIONVER_ATTRIBUTE, version);
            }

            //Set urn
            if (urn != null)
            {
                SetAttribute(rootNode, "name", urn);
            }

            // Strips the 6-character "<root " prefix and the 2-character "/>" suffix. The writer
            // emits " />", so the remaining attribute text keeps a trailing space.
            string strPi2 = xmlDom.OuterXml.Substring(6, xmlDom.OuterXml.Length - 6 - 2);

            // do the relink
            navPI.SetValue(strPi2);

            SetSuccess(SUCCESS_TRUE);
        }

        private static bool VersionNumberIsValid(string version)
        {
            // The pattern allows only digits and dots, in the form of three digit groups each
            // followed by a dot, then a final digit group.
            return Regex.IsMatch(version, @"^(?:\d+\.){3}\d+$", RegexOptions.Singleline);
        }

        private static void SetAttribute(XmlNode node, string attributeName, string value)
        {
            ((XmlElement)node).SetAttribute(attributeName, value);
        }

        private static void ChangeConnectionUrl()
        {
            string[] expectedParameters = { PARAM_DSNAME, PARAM_URL, "?listguid" };
            ValidateParameters(expectedParameters, CHANGECONNECTIONURL_USAGE);

            string dsName = GetParamValue(PARAM_DSNAME, null);
            string newUrl = GetParamValue(PARAM_URL, null);
            string listGuid = GetParamValue(PARAM_LIST_GUID, null);

            // Resolves the connection, then applies the new URL according to the connection type.
            DataConnection conn = GetDataConnection(dsName);

            try
            {
                ChangeConnectionUrl(conn, newUrl, listGuid);
                SetResult(newUrl);
                SetSuccess(SuccessValue.True);
            }
            catch (RulesLibraryException)
            {
                // throw again without wrapping so we don't get the usage message.
                throw;
            }
            catch (Exception ex)
            {
                // Other failures, such as a UriFormatException from a relative URL on a
                // web-service connection, are reported with the CHANGECONNECTIONURL_ERROR prefix.
                throw new RulesLibraryException(CHANGECONNECTIONURL_ERROR + ex.Message);
            }
        }

        /// <summary>
        /// The connection types are tested in order and the first match wins. For list connections,
        /// listGuid is checked before SiteUrl changes, so a missing guid leaves the connection
        /// untouched.
        /// </summary>
        private static void ChangeConnectionUrl(DataConnection conn, string url, string listGuid)
        {
            WebServiceConnection wsConn = conn as WebServiceConnection;
            if (wsConn != null)
            {
                wsConn.ServiceUrl = new Uri(url);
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

            SharePointListRWQueryConnection listConn = conn as SharePointListRWQueryConnection;
            if (listConn != null)
            {
                if (string.IsNullOrEmpty(listGuid))
                {
                    throw new RulesLibraryException(CHANGECONNECTIONURL_LISTGUIDNEEDED);
                }

                listConn.SiteUrl = new Uri(url);
                listConn.ListId = listGuid;
                return;
            }

            throw new RulesLibraryException(CHANGECONNECTIONURL_UNKNOWNCONNECTIONTYPE);
        }

        /// <summary>
        /// Saves each non-empty attachment node to the folder URL, optionally clears it, and
        /// records the name and link attributes. The first failed save throws, and files already
        /// saved stay in place. Success is true only if at least one file was saved.
        /// </summary>
        private static void SaveToSharePoint_Browser(string url, string domName, string nodeXPath, string fileName,
            string fileNameXPath, string overwriteExisting, string copyServiceName, string copyServiceUrl, bool clear, bool preserveName)
        {
            XPathNavigator domSource = GetDataSource(domName);
            
            // The trailing slash lets a file name be appended directly, so a folder ending "/Docs"
            // yields "/Docs/<name>".
            if (!url.EndsWith("/"))
            {
                url += "/";
            }

            XPathNodeIterator nodeIterator = GetValidNodeSet(domSource, nodeXPath, ERROR_INVALID_XPATH);
            int resultsCount = 0;
            foreach (XPathNavigator navSaveToFileSource in nodeIterator)
            {
                VerifyRequiredAttributesExist(navSaveToFileSource);
                string fileValue = navSaveToFileSource.Value;

                if (!string.IsNullOrEmpty(fileValue))
                {
                    // resultUrl is reset for each node, because SaveFileToSharepoint_Browser
                    // replaces it through ref with the full file URL.
                    string resultUrl = url;
                    if (SaveFileToSharepoint_Browser(ref fileValue, ref resultUrl, navSaveToFileSource, fileName, fileNameXPath, overwriteExisting, preserveName))
                    {
                        if (clear)
                        {
                            // remove the xml element after saving to SharePoint if clear = "yes".
                            navSaveToFileSource.MoveToFirstChild();
                            navSaveToFileSource.DeleteSelf();
                            try
                            {
                                navSaveToFileSource.CreateAttribute("xsi", "nil", XSL_NAMESPACE_URI_NIL, SUCCESS_TRUE);
                            }
                            catch
                            {
                                //ignore; perhaps nil is defined for a non-image type node.
                            }
                        }
                        // The filename attribute takes the shared origFileName value, and the link
                        // attribute takes the full file URL returned in resultUrl.
                        navSaveToFileSource.SelectSingleNode(QDIMAGE_ATTRIBUTE_XPATH_QRULESFILENAME, FormHost.NamespaceManager).SetValue(origFileName);
                        navSaveToFileSource.SelectSingleNode(QDIMAGE_ATTRIBUTE_XPATH_QRULESLINK, FormHost.NamespaceManager).SetValue(resultUrl);
                        resultsCount++;
                    }
                    else
                    {
                        throw new RulesLibraryException(string.Format("Failed to save to SharePoint. URL = '{0}'.", resultUrl));
                    }
                }
            }
            SetSuccess(resultsCount > 0 ? SUCCESS_TRUE : SUCCESS_FALSE);
        }

        /// <summary>
        /// Decodes the base64 payload, names the file, and sets fileUrl to folder plus name through
        /// ref. It then writes the bytes with SaveBinary and Update. It returns false, with a
        /// message in the result, when the file exists under the overwrite rule or when the URL
        /// names a folder.
        /// </summary>
        public static bool SaveFileToSharepoint_Browser(ref string base64Value, ref string fileUrl, XPathNavigator fileNode,
            string requestedFileName, string fileNameXPath, string overwriteExisting, bool preserveName)
        {
            string fileExtension;
            string originalFileName;
            int fileLength = 0;
            string origFileUrl = fileUrl;
            byte[] file;

            GetBase64Values(base64Value, out originalFileName, out fileExtension, out fileLength, out file);
            originalFileName = GenerateFileName(requestedFileName, fileNameXPath, originalFileName, fileExtension, fileNode, preserveName);
            fileUrl = origFileUrl + originalFileName;

            //Need to check for INFERIOR overwriteExisting parameter as well as requestedFile name:
            //Without a requestedFileName, the infopath form attempts the save, and may fail if the existing file
            //is checked out (and overwrite = no).
            //Also, it will overwrite if the file is not checked out.   In this case, if you set overwrite = no,
            // you will still overwrite the file if it's not checked out and you did not give a requested filename.
            //This workaround is required in order to effectively jam the infopath parameter
            // into a parameter that exists in the .NET library.
            bool performOverwriteCheckThroughBrowser = (!string.IsNullOrEmpty(requestedFileName) || !string.IsNullOrEmpty(fileNameXPath))
                && overwriteExisting.Equals("no", StringComparison.InvariantCultureIgnoreCase);

            using (SPSite site = new SPSite(fileUrl))
            {
                site.AllowUnsafeUpdates = true;
                using (SPWeb web = site.OpenWeb())
                {
                    web.AllowUnsafeUpdates = true;  //Resets AllowUnsafeUpdates to false after SPWeb has performed the action that caused it to switch to true

                    object spFileOrFolder = null;
                    try
                    {
                        spFileOrFolder = web.GetFile(fileUrl);
                    }
                    catch (FileNotFoundException)
                    {
                        spFileOrFolder = web.GetFile(fileUrl); //SPFile is returned regardless of input (when no exists, get file will be retrieved even if the saveResults returns false -- intentional behavior)
                    }
                    
                    // Any object other than an SPFile is treated as a folder and reported through
                    // SAVETOSHAREPOINT_IPFS_FILE_IS_FOLDER.
                    if (spFileOrFolder is SPFile)
                    {
                        SPFile spFile = spFileOrFolder as SPFile;
                        if (performOverwriteCheckThroughBrowser) //Overwite = no and given a filename
                        {
                            if (spFile.Exists)
                            {
                                //if the file exists and isn't being overwritten, don't save;
                                SetResult("File already exists and overwrite is set to no.");
                                return false;
                            }
                        }
                        spFile.SaveBinary(file);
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
        /// Returns true only when the URL resolves to an SPFile. A folder or any other object gives
        /// false.
        /// </summary>
        private static bool CheckForExisting_Browser(SPWeb web, string url)
        {
            object spFile = web.GetFileOrFolderObject(url);
            if (spFile is SPFile)
            {
                return true;
            }
            return false;
        }
    }
}
