/*
 * Implements rule commands on the partial Commands class that work against the form host
 * (FormHost) and the SharePoint server object model. They attach base64-encoded file fields to
 * SharePoint list items and decode base64 into text or XML inside a data source. They also run SQL
 * through an ADO query connection, fill taxonomy GetTermSets query fields, populate a user-profile
 * data source, and build a term path. Public commands read parameters through ValidateParameters
 * and GetParamValue, report through SetResult, SetSuccess and SetError, and raise user-facing
 * errors as RulesLibraryException. Several commands branch on UseBrowserAPIs between querying a
 * data connection and opening SPSite/SPWeb directly, and CreateDirectory, DeleteFile and
 * ListDirectory only throw.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using Microsoft.Office.InfoPath;
using Microsoft.SharePoint;

namespace Norrevik.Tools.RulesLibrary
{
    /// <summary>
    /// RulesLibrary's Command methods.
    /// </summary>
    /// <permission cref="System.Security.PermissionSet">Performs some operations that require Full Trust</permission>
    partial class Commands
    {
        /// <summary>
        /// Entry overload: picks the site URL and list GUID, selects the attachment nodes from the
        /// data source returned by GetDataSource(null), then hands off to the overload that opens
        /// the site. Site URL precedence is a valid url argument, then the named connection's
        /// ServiceUrl, then the host's SharePointSiteUrl. For example, with url empty and
        /// connection "Lists" present, siteUrl becomes that connection's full ServiceUrl text.
        /// </summary>
        private static void AttachToSharePointList_Browser(string dsname, string url, Guid guid, int id, string attachmentXpath, string name, string nameFormat)
        {
            // Node selection happens first, and the helper gets ERROR_INVALID_XPATH as its message
            // for a bad expression.
            XPathNodeIterator attachmentNodes = GetValidNodeSet(GetDataSource(null), attachmentXpath, ERROR_INVALID_XPATH);
            string siteUrl = null;

            if (DataConnectionExists(dsname))
            {
                // The cast assumes the named connection is a WebServiceConnection; any other
                // connection type raises InvalidCastException here.
                WebServiceConnection dsWebService = (WebServiceConnection)FormHost.DataConnections[dsname];
                // 2010 may not need to trim off "_vti_bin/lists.asmx"
                siteUrl = dsWebService.ServiceUrl.ToString();
                
                // Only an empty GUID triggers the lookup, so an explicit guid argument always wins
                // over the data source value.
                if (guid == Guid.Empty)
                {
                    // Note that this depends on a certain data source setup.
                    GetListGuidFromDataConnection(dsname, ref guid);
                }
            }

            // A url argument that passes ValidUri replaces anything taken from the data
            // connection.
            if (ValidUri(url))
            {
                siteUrl = url;
            }
            else if (string.IsNullOrEmpty(siteUrl))
            {
                // Reached only when no valid url was given and no connection supplied a
                // ServiceUrl.
                siteUrl = FormHost.ServerInfo.SharePointSiteUrl.ToString();
            }

            // If siteUrl is still empty here, the next overload falls back to the form or template
            // URI.
            AttachToSharePointList_Browser(siteUrl, guid, id, attachmentNodes, name, nameFormat);
        }

        /// <summary>
        /// Reads the list GUID from the first element in the named data source whose local name
        /// starts with "listName". The ref argument is left untouched when that value fails
        /// ValidGuid, so the caller keeps Guid.Empty.
        /// </summary>
        private static void GetListGuidFromDataConnection(string dsname, ref Guid listGuid)
        {
            XPathNavigator root = FormHost.DataSources[dsname].CreateNavigator();
            // Matching on local-name() finds the element whatever namespace prefix the data source
            // uses; "//" takes the first match in document order.
            XPathNavigator node = root.SelectSingleNode("//*[starts-with(local-name(), 'listName')]");
            if (ValidGuid(node.Value))
            {
                listGuid = new Guid(node.Value);
            }
        }

        /// <summary>
        /// Opens the site and web, resolves the list by GUID, adds the attachments, then saves the
        /// list. Every exception, including the RulesLibraryExceptions raised below, is caught at
        /// the end and reported through SetError instead of propagating to the rule.
        /// </summary>
        private static void AttachToSharePointList_Browser(string siteUrl, Guid listGuid, int id, XPathNodeIterator attachmentNodes, string name, string nameFormat)
        {
            try
            {
                // With no site URL, the form's own Uri is used when non-empty, otherwise the
                // template's Uri.
                if (string.IsNullOrEmpty(siteUrl))
                {
                    string templateUri = FormHost.Template.Uri.ToString();
                    string uri = FormHost.Uri.ToString();

                    siteUrl = string.IsNullOrEmpty(uri) ? templateUri : uri;
                }

                // Use SPWeb
                using (SPSite web = new SPSite(siteUrl))
                {
                    // AllowUnsafeUpdates is set on both the site and the opened web so the object
                    // model accepts the attachment and list updates without the usual request
                    // validation.
                    web.AllowUnsafeUpdates = true;

                    using (SPWeb site = web.OpenWeb())
                    {
                        site.AllowUnsafeUpdates = true;

                        // Lookup is by GUID only; a null result becomes a RulesLibraryException
                        // that names the GUID.
                        SPList list = site.Lists[listGuid];
                        if (list == null)
                        {
                            throw new RulesLibraryException(String.Format(ATTACHTOSHAREPOINTLIST_ERROR_LIST_DOES_NOT_EXIST, listGuid));
                        }
                        
                        // Attachments are added before list.Update(), so the update runs after all
                        // item changes in this call.
                        AttachToSharePointList_Browser(list, id, attachmentNodes, name, nameFormat);
                        list.Update();
                    }
                }

                SetResult("");
            }
            catch (Exception e)
            {
                SetError(e, e.Message);
            }
        }

        /// <summary>
        /// Resolves the item by numeric id. An ArgumentException from the lookup is turned into a
        /// RulesLibraryException that names the id.
        /// </summary>
        private static void AttachToSharePointList_Browser(SPList list, int id, XPathNodeIterator attachmentNodes, string name, string nameFormat)
        {
            try
            {
                {
                    SPListItem item = list.Items.GetItemById(id);
                    AttachToSharePointList_Browser(item, attachmentNodes, name, nameFormat);
                }
            }
            catch (ArgumentException)
            {
                throw new RulesLibraryException(String.Format(ATTACHTOSHAREPOINTLIST_ERROR_ID_DOES_NOT_EXIST, id));
            }
        }
        
        /// <summary>
        /// Adds one attachment per node in the iterator. Each node's base64 value is split by
        /// GetBase64Values into a file name, an extension and bytes, then a final name is formatted
        /// and AddNow writes it. The attachment URL is stored as the result, and image attribute
        /// nodes are updated when present. A blank node records an error and a false success but
        /// does not stop the loop.
        /// </summary>
        private static void AttachToSharePointList_Browser(SPListItem listItem, XPathNodeIterator attachmentNodes, string name, string nameFormat)
        {
            // An empty nameFormat falls back to ATTACHTOSHAREPOINTLIST_FORMAT_DEFAULT, so
            // String.Format below always has a pattern.
            if (string.IsNullOrEmpty(nameFormat))
            {
                nameFormat = ATTACHTOSHAREPOINTLIST_FORMAT_DEFAULT;
            }

            // Handle multiple files, if necessary
            foreach (XPathNavigator node in attachmentNodes)
            {
                // Empty node: the error and SUCCESS_FALSE are recorded, but a later non-empty node
                // sets SUCCESS_TRUE again.
                if (string.IsNullOrEmpty(node.Value))
                {
                    SetError(ATTACHTOSHAREPOINTLIST_BLANK_FIELD);
                    SetSuccess(SUCCESS_FALSE);
                }
                else
                {
                    string file = node.Value;
                    string ext;
                    string fname;
                    int size;
                    byte[] dataBytes;

                    // size is filled by GetBase64Values but not used by this method.
                    GetBase64Values(file, out fname, out ext, out size, out dataBytes);
                    string filename = fname;

                    // A name argument replaces only the base name; the extension decoded from the
                    // data is kept, so name "Report" with ext "pdf" gives "Report.pdf".
                    if (!String.IsNullOrEmpty(name))
                    {
                        filename = name + "." + ext;
                    }

                    // {0} is DateTime.Now and {1} is the file name, so a format of "{0:HHmm}-{1}"
                    // at 14:05 turns "Report.pdf" into "1405-Report.pdf". A format without {1}
                    // drops the file name entirely, and literal braces must be doubled.
                    filename = String.Format(nameFormat, DateTime.Now, filename);

                    // AddNow commits the attachment to the item immediately, without a separate
                    // item update.
                    listItem.Attachments.AddNow(filename, dataBytes);
                    // The link is the item's attachment URL prefix plus the formatted name,
                    // exactly as passed to AddNow.
                    string url = listItem.Attachments.UrlPrefix + filename;
                    // Each processed node replaces the result with its own attachment URL.
                    SetResult(url);

                    // Check for $QDimageAttributes$.
                    if (ImageAttributesExist(node))
                    {
                        // Clear any existing child nodes.
                        node.MoveToFirstChild();
                        // MoveToFirstChild positions the navigator on the child and DeleteSelf
                        // removes it, leaving the navigator on the parent element again. That is
                        // why the attribute and selections below apply to the attachment element
                        // itself.
                        node.DeleteSelf();

                        // Give the element a xsi:nil="true" attribute.
                        node.CreateAttribute("xsi", "nil", XSL_NAMESPACE_URI_NIL, SUCCESS_TRUE);

                        // Set the NorrevikRules attributes.
                        node.SelectSingleNode(QDIMAGE_ATTRIBUTE_XPATH_QRULESFILENAME).SetValue(fname);
                        // The file-name attribute receives fname as decoded from the data, not the
                        // formatted attachment name; only the link carries the final name.
                        node.SelectSingleNode(QDIMAGE_ATTRIBUTE_XPATH_QRULESLINK).SetValue(url);
                    }

                    SetSuccess(SUCCESS_TRUE);
                }
            }
        }

        /// <summary>
        /// Always throws; the command has no implementation on this path.
        /// </summary>
        private static void CreateDirectory()
        {
            throw new RulesLibraryException("CreateDirectory is not available for browser forms.");
        }

        /// <summary>
        /// Decodes Base64 data specified by the user and creates an XML node in the data source.
        /// </summary>
        /// <permission cref="System.Security.PermissionSet">Performs some operations that require Full Trust</permission>
        private static void DecodeBase64()
        {
            // Validate the parameters.
            string[] paramNames = new string[] { "?sourceds", PARAM_SOURCEPATH, "?destds", "?destpath", "?asxml", "?excludesourceroot" };
            // The list mixes "?"-prefixed names with PARAM_SOURCEPATH; ValidateParameters checks
            // the supplied parameters against it and reports DECODEBASE64_ERROR_USAGE.
            ValidateParameters(paramNames, DECODEBASE64_ERROR_USAGE);

            // Gets the parameter values
            string srcDsName = GetParamValue(PARAM_SOURCEDS);
            string srcPath = GetParamValue(PARAM_SOURCEPATH);
            string destDsName = GetParamValue(PARAM_DESTDS);
            string destPath = GetParamValue(PARAM_DESTPATH);

            // Make destinationpath required by default.
            // Since this can have nasty consequences when not specified.
            bool defaultAsXml = true;
            // asxml defaults to true when absent, so destpath is effectively required unless
            // asxml=false is passed.
            bool asXml = GetBoolParamValue("asxml", defaultAsXml);
            // The raw string is kept separately so the code can tell whether excludesourceroot was
            // supplied at all, not just its parsed value.
            string excludeSourceRootString = GetParamValue("excludesourceroot");
            bool defaultExcludeSourceRoot = true;
            // excludesourceroot also defaults to true, meaning only the decoded root's children
            // are inserted.
            bool excludeSourceRoot = GetBoolParamValue("excludesourceroot", defaultExcludeSourceRoot);

            // Parameter rules: with asxml true, destpath must be given; with asxml false, destds,
            // destpath and excludesourceroot must all be absent. For example, asxml=false together
            // with destpath raises the second error.
            if (asXml)
            {
                if (string.IsNullOrEmpty(destPath))
                {
                    throw new RulesLibraryException("destpath must be specified if asxml is true or unspecified.");
                }
            }
            else
            {
                // Must not specify destds, destpath, or excludesourceroot if as xml is set to false.
                if (!string.IsNullOrEmpty(destPath) || !string.IsNullOrEmpty(destDsName))
                {
                    throw new RulesLibraryException("destds and destpath must not be specified if asxml is false.");
                }
                if (excludeSourceRootString != null)
                {
                    throw new RulesLibraryException("excludesourceroot must not be specified if asxml is false.");
                }
            }

            // Gets the nodes for the specified data sources.
            XPathNavigator srcNav = GetDataSource(srcDsName);
            // Gets the base64-encoded node that is specified by the source data source and xpath.
            XPathNavigator encodedNode = GetValidNode(srcNav, srcPath, "Unable to locate base64 data source node.");
            // Gets the decoded string. Must do before editing the destination in case invalid base64.
            string decodedString = DecodeBase64Data(encodedNode.Value);

            // Only XML mode touches a destination; with asxml false the decoded text is returned
            // only through SetResult.
            if (asXml)
            {
                // Gets the destination node that is specified by the destination data source and xpath.
                XPathNavigator destNav = GetDataSource(destDsName);
                XPathNavigator destNode = GetValidNode(destNav, destPath, "Unable to locate destination node.");
                // Inserts the fragment.
                InsertDecodedBase64(decodedString, destNode, excludeSourceRoot);
            }

            // Sets the status to success
            SetSuccess(SuccessValue.SuccessTrue);
            // Sets the value to the result
            SetResult(decodedString);
        }

        /// <summary>
        /// Parses the decoded text as XML and replaces the destination's content with either the
        /// root's children or the whole root. For "&lt;a&gt;&lt;b&gt;1&lt;/b&gt;&lt;/a&gt;",
        /// excludeSourceRoot true writes "&lt;b&gt;1&lt;/b&gt;" and false writes
        /// "&lt;a&gt;&lt;b&gt;1&lt;/b&gt;&lt;/a&gt;". Any failure, including text that is not XML,
        /// is rethrown as a RulesLibraryException carrying the original message.
        /// </summary>
        private static void InsertDecodedBase64(string decodedString, XPathNavigator destNode, bool excludeSourceRoot)
        {
            try
            {
                // Do not load the XPs as XML if the string is not valid XML.
                decodedString = decodedString.Trim();
                // Trimming first matters because LoadXml rejects whitespace placed before an XML
                // declaration.
                XmlDocument tNode = new XmlDocument();
                tNode.LoadXml(decodedString);

                if (excludeSourceRoot)
                {
                    destNode.InnerXml = tNode.DocumentElement.InnerXml;
                }
                else
                {
                    destNode.InnerXml = tNode.DocumentElement.OuterXml;
                }
            }
            catch (Exception ex)
            {
                throw new RulesLibraryException("An error occurred setting the destination XML: " + ex.Message);
            }
        }

        /// <summary>
        /// Two stages, base64 to bytes and bytes to UTF-8 text, each wrapping its own failure in a
        /// RulesLibraryException with a distinct message.
        /// </summary>
        private static string DecodeBase64Data(string sourceValue)
        {
            // Get bytes from base64
            byte[] sourceBytes = TryConvertFromBase64(sourceValue);

            // Get UTF-8 encoded string from bytes
            string decodedString = TryConvertFromBytes(sourceBytes);

            return decodedString;
        }

        /// <summary>
        /// With the default UTF8Encoding constructor, invalid byte sequences are replaced with
        /// U+FFFD rather than raising, so malformed UTF-8 still yields a string.
        /// </summary>
        private static string TryConvertFromBytes(byte[] sourceBytes)
        {
            // We are assuming UTF-8 encoding of the decoded base64 source value.
            // This is reasonable, seeing as InfoPath uses UTF-8 in most cases.
            try
            {
                return new UTF8Encoding().GetString(sourceBytes);
            }
            catch (Exception ex)
            {
                throw new RulesLibraryException("An error occurred converting the base64 data to text: " + ex.Message);
            }
        }

        /// <summary>
        /// Reuses GetBase64Values only for its byte output; the file name, extension and size it
        /// also returns are discarded. Any exception becomes one fixed message, and the original
        /// detail is dropped.
        /// </summary>
        private static byte[] TryConvertFromBase64(string sourceValue)
        {
            byte[] sourceBytes;
            try
            {
                string fname;
                string ext;
                int size;
                GetBase64Values(sourceValue, out fname, out ext, out size, out sourceBytes);
            }
            catch (Exception)
            {
                throw new RulesLibraryException("The source value does not appear to be a valid Base64 value.");
            }
            return sourceBytes;
        }

        /// <summary>
        /// Always throws; the command has no implementation on this path.
        /// </summary>
        private static void DeleteFile()
        {
            throw new RulesLibraryException("DeleteFile is not available for browser forms.");
        }

        /// <summary>
        /// Runs arbitrary SQL through an existing ADO query connection by swapping its Command,
        /// executing, and restoring the original command in finally. The restore runs whether
        /// Execute succeeds or fails. Unknown connection names and non-ADO connections raise
        /// RulesLibraryExceptions.
        /// </summary>
        public static void ExecuteSqlQuery()
        {
            // Sql connection
            string[] paramNames = new string[] { PARAM_DSNAME, "sql" };
            ValidateParameters(paramNames, EXECUTESQLQUERY_ERROR_USAGE);

            // Get parameters.
            string dsName = GetParamValue(PARAM_DSNAME);
            string sql = GetParamValue("sql");

            DataConnection conn = null;

            try
            {
                // A failure of the indexer lookup is reported as "Data Source not found."; a null
                // result fails the type test below and gets the unsupported-type error.
                conn = FormHost.DataConnections[dsName];
            }
            catch (Exception)
            {
                throw new RulesLibraryException("Data Source not found.");
            }

            // Data connection must not be null.
            if (conn is AdoQueryConnection)
            {
                AdoQueryConnection lconn = (AdoQueryConnection)conn;

                if (lconn != null)
                {
                    // Store the original command, so it can be restored later.
                    string origSql = lconn.Command;
                    try
                    {
                        // Set the new command to be executed.
                        lconn.Command = sql;
                        // Attempt to execute that command.
                        lconn.Execute();
                        // Otherwise, it was successful.
                        SetSuccess(SUCCESS_TRUE);
                    }
                    catch (Exception ex)
                    {
                        // Oops.
                        throw new RulesLibraryException(String.Format(EXECUTESQLQUERY_ERROR, ex.Message));
                    }
                    finally
                    {
                        // Restoring here keeps the connection's configured query intact for later
                        // normal queries, even after a failed Execute.
                        lconn.Command = origSql;
                    }
                }
            }
            else
            {
                // Data connection is not of type adoqueryconnection.
                throw new RulesLibraryException(EXECUTESQLQUERY_UNSUPPORTED_CONNECTION_TYPE_ERROR);
            }
        }

        /// <summary>
        /// Fills the GetTermSets query fields with term set ids. The browser path reads the list's
        /// fields through SPWeb and ignores dsnamesrc and timeout. The other path queries the
        /// GetList data source and parses its schema.
        /// </summary>
        public static void GetTermSetIds()
        {
            // Validate the parameters
            string[] paramNames = new string[] { "?list", "?dsnamesrc", "?dsnamedest", "?timeout" };
            ValidateParameters(paramNames, GETTERMSETIDS_ERROR_USAGE);

            // Get the parameters
            string list = GetParamValue("list", "");
            string dsNameSrc = GetParamValue("dsnamesrc", "GetList");
            string dsNameDest = GetParamValue("dsnamedest", "GetTermSets");
            // Don't pass the timeout parameter, but do update the member.
            string timeoutParam = GetParamValue("timeout");
            int iTimeout;
            // int.TryParse fails on a missing (null) or non-numeric value, so "abc" or no
            // parameter gives 30, while "45" gives 45.
            if (!int.TryParse(timeoutParam, out iTimeout))
            {
                iTimeout = 30;
            }

            // If it's browser,
            if (UseBrowserAPIs())
            {
                // Only dsNameDest and the list name are used on this path.
                UpdateTaxonomyIds_Browser(dsNameDest, list);
            }
            else
            {
                GetTermSetIds_Client(dsNameSrc, dsNameDest, list, iTimeout);
            }
        }

        /// <summary>
        /// GetTermSetIds_Browser replacement.
        /// </summary>
        /// <param name="dsNameDest"></param>
        /// <param name="listName"></param>
        private static void UpdateTaxonomyIds_Browser(string dsNameDest, string listName)
        {
            // Get the destination ds
            XPathNavigator domGetTermSets = GetDataSource(dsNameDest);

            // Filter based on namespace that is registered at run time.
            string prefix = FormHost.NamespaceManager.LookupPrefix(SHAREPOINT_TAXONOMY_NAMESPACE);
            // The prefix is whatever FormHost's namespace manager has registered for the taxonomy
            // namespace, so with prefix "ns3" the first path becomes
            // "/dfs:myFields/dfs:queryFields/ns3:GetTermSets/ns3:sharedServiceIds".
            string xpath = String.Format("/dfs:myFields/dfs:queryFields/{0}:GetTermSets/{0}:sharedServiceIds", prefix);
            string xpath2 = String.Format("/dfs:myFields/dfs:queryFields/{0}:GetTermSets/{0}:termSetIds", prefix);

            // Test to see if they're actually empty.
            string sspIds;
            // A missing node yields null, which is what HasEmptySspIds and HasEmptyTermSetIds
            // receive.
            XPathNavigator node = domGetTermSets.SelectSingleNode(xpath, FormHost.NamespaceManager);
                        
            if (node != null) { sspIds = node.Value; }
            else { sspIds = null; }

            string termSetIds;
            XPathNavigator node2 = domGetTermSets.SelectSingleNode(xpath2, FormHost.NamespaceManager);
            
            if (node2 != null) { termSetIds = node2.Value; }
            else { termSetIds = null; }

            // SharePoint is consulted only when either field counts as empty, so already-filled
            // query fields are left as they are.
            if (HasEmptyTermSetIds(termSetIds) || HasEmptySspIds(sspIds))
            {
                string url = null;
                url = FormHost.ServerInfo.SharePointSiteUrl.ToString();


                // The site URL always comes from the host's server info here, not from any data
                // connection.
                List<TermSetInfo> results = GetMetadataIDs(url, listName);

                SetTermSetParams(domGetTermSets, results);
            }
        }

        /// <summary>
        /// Client path: writes the list name into the GetList query, runs it, and collects term set
        /// info from every TaxonomyFieldType field in the response. The result goes into the
        /// destination data source. An empty list name becomes "Shared Documents". When the source
        /// data source is null, nothing is queried and no success value is set.
        /// </summary>
        private static void GetTermSetIds_Client(string dsnamesrc, string dsnamedest, string list, int timeout)
        {
            if (string.IsNullOrEmpty(list))
            {
                list = "Shared Documents";
            }

            // Get the source ds

            XPathNavigator domGetList = GetDataSource(dsnamesrc);

            if (domGetList != null)
            {
                // The namespace manager is built on the source navigator's name table and reused
                // for every field parsed below.
                XmlNamespaceManager nsmgr = new XmlNamespaceManager(domGetList.NameTable);
                nsmgr.AddNamespace("ns2", SHAREPOINT_SOAP_NAMESPACE);
                nsmgr.AddNamespace("dfs", DFS_NAMESPACE);

                string xpath = "/dfs:myFields/dfs:queryFields/ns2:GetList/ns2:listName";
                // Set the listName
                XPathNavigator node = domGetList.SelectSingleNode(xpath, nsmgr);

                // If the listName query node is absent, the query runs with whatever the data
                // source already holds.
                if (node != null)
                {
                    node.SetValue(list);
                }

                // Query the data
                QueryData(dsnamesrc, null, timeout);

                // Get schemaXml and convert back to thingies

                List<TermSetInfo> infos = new List<TermSetInfo>();

                //  translate into State
                xpath = "/dfs:myFields/dfs:dataFields/ns2:GetListResponse/ns2:GetListResult/ns2:List/ns2:Fields/ns2:Field[@Type='TaxonomyFieldType']";
                // Selected after QueryData, so the response part of the data source holds the
                // fresh GetList result.
                XPathNodeIterator rootNodes = domGetList.Select(xpath, nsmgr);

                string properties_xpath;
                TermSetInfo info;
                foreach (XPathNavigator rootNode in rootNodes)
                {
                    // {0} is filled per property, for example "TermSetId" gives
                    // "//ns2:Property/ns2:Value[../ns2:Name = 'TermSetId']".
                    properties_xpath = "//ns2:Property/ns2:Value[../ns2:Name = '{0}']";
                    GetTermSetInfoFromSchemaXml(nsmgr, rootNode.OuterXml, properties_xpath, out info);

                    // List.Contains skips entries equal to one already collected, by whatever
                    // equality TermSetInfo defines.
                    if (!infos.Contains(info)) { infos.Add(info); }
                }

                // Do stuff with it.
                {
                    XPathNavigator domGetTermSets = GetDataSource(dsnamedest);

                    // Entries are written in collection order, which keeps the id lists aligned
                    // position by position.
                    SetTermSetParams(domGetTermSets, infos);
                    SetSuccess(SUCCESS_TRUE);
                }
            }
        }

        /// <summary>
        /// Loads one field's schema XML and reads its TermSetId, AnchorId and SspId property
        /// values; any property not found stays null in the resulting TermSetInfo. A null nsmgr is
        /// replaced by an empty manager, which suits the unprefixed filter used for
        /// SPField.SchemaXml.
        /// </summary>
        private static void GetTermSetInfoFromSchemaXml(XmlNamespaceManager nsmgr, string xml, string xpathFilter, out TermSetInfo info)
        {
            string sspId = null;
            string termSetId = null;
            string anchorId = null;

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);

            if (nsmgr == null) { nsmgr = new XmlNamespaceManager(doc.NameTable); }

            // Filter node.
            XmlNode node = doc.SelectSingleNode(string.Format(xpathFilter, "TermSetId"), nsmgr);
            if (node != null) { termSetId = node.InnerText; }

            XmlNode node2 = doc.SelectSingleNode(string.Format(xpathFilter, "AnchorId"), nsmgr);
            if (node2 != null) { anchorId = node2.InnerText; }

            XmlNode node3 = doc.SelectSingleNode(string.Format(xpathFilter, "SspId"), nsmgr);
            if (node3 != null) { sspId = node3.InnerText; }

            info = new TermSetInfo(sspId, termSetId, anchorId);
        }

        /// <summary>
        /// Builds four parallel list strings with one entry per TermSetInfo and writes them as the
        /// text of the GetTermSets query fields. Each element is written only if it exists. For two
        /// infos the ssp list is
        /// "&lt;sspIds&gt;&lt;sspId&gt;A&lt;/sspId&gt;&lt;sspId&gt;B&lt;/sspId&gt;&lt;/sspIds&gt;",
        /// and every entry gets the same fixed dateTime and version "0". With no infos each string
        /// is just its empty wrapper, such as "&lt;sspIds&gt;&lt;/sspIds&gt;".
        /// </summary>
        private static void SetTermSetParams(XPathNavigator domGetTermSets, List<TermSetInfo> infos)
        {
            // Filter based on namespace that is registered at run time.
            string prefix = FormHost.NamespaceManager.LookupPrefix(SHAREPOINT_TAXONOMY_NAMESPACE);
            string xpathsspids = String.Format("/dfs:myFields/dfs:queryFields/{0}:GetTermSets/{0}:sharedServiceIds", prefix);
            string xpathtermsetids = String.Format("/dfs:myFields/dfs:queryFields/{0}:GetTermSets/{0}:termSetIds", prefix);
            string xpathclientversion = String.Format("/dfs:myFields/dfs:queryFields/{0}:GetTermSets/{0}:clientVersions", prefix);
            string xpathclienttimestamps = String.Format("/dfs:myFields/dfs:queryFields/{0}:GetTermSets/{0}:clientTimeStamps", prefix);
            string xpathlcid = String.Format("/dfs:myFields/dfs:queryFields/{0}:GetTermSets/{0}:lcid", prefix);

            // Set the values.
            StringBuilder sspIds = new StringBuilder();
            StringBuilder termSetIds = new StringBuilder();
            StringBuilder dateTimes = new StringBuilder();
            StringBuilder versions = new StringBuilder();

            // The strings are built by concatenation, and SetValue below stores them as element
            // text, not as child elements.
            sspIds.Append("<sspIds>");
            termSetIds.Append("<termSetIds>");
            dateTimes.Append("<dateTimes>");
            versions.Append("<versions>");

            for (int i = 0; i < infos.Count; i++)
            {
                sspIds.AppendFormat("<sspId>{0}</sspId>", infos[i].SspId);
                termSetIds.AppendFormat("<termSetId>{0}</termSetId>", infos[i].TermSetId);
                dateTimes.AppendFormat("<dateTime>1900-01-01T00:00:00</dateTime>");
                versions.AppendFormat("<version>0</version>");
            }

            sspIds.Append("</sspIds>");
            termSetIds.Append("</termSetIds>");
            dateTimes.Append("</dateTimes>");
            versions.Append("</versions>");

            // Also, lcid = 1033.
            XPathNavigator lcid =
                domGetTermSets.SelectSingleNode(xpathlcid, FormHost.NamespaceManager);
            // "1033" is written only when lcid exists and is empty; a value already present is
            // kept.
            if (lcid != null)
            {
                if (String.IsNullOrEmpty(lcid.Value))
                {
                    lcid.SetValue("1033");
                }
            }

            // Set the value of that node to the value of our string.
            XPathNavigator sspadd = domGetTermSets.SelectSingleNode(xpathsspids, FormHost.NamespaceManager);
            // Each target node is optional; a missing one is simply skipped.
            if (sspadd != null) { sspadd.SetValue(sspIds.ToString()); }

            XPathNavigator sspdel = domGetTermSets.SelectSingleNode(xpathtermsetids, FormHost.NamespaceManager);
            if (sspdel != null) { sspdel.SetValue(termSetIds.ToString()); }

            XPathNavigator cversions = domGetTermSets.SelectSingleNode(xpathclientversion, FormHost.NamespaceManager);
            if (cversions != null) { cversions.SetValue(versions.ToString()); }

            XPathNavigator ctimestamps = domGetTermSets.SelectSingleNode(xpathclienttimestamps, FormHost.NamespaceManager);
            if (ctimestamps != null) { ctimestamps.SetValue(dateTimes.ToString()); }
        }

        /// <summary>
        /// Used as GetTermSetIds_Browser replacement.
        /// </summary>
        public static void GetTermSets_Browser(string dsnamesrc, string dsnamedest, int iTimeout)
        {
            // Query the data
            QueryData(dsnamesrc, null, iTimeout);

            //  translate into State
            DisableAutoUpdate();
            // Order matters: the query runs first, auto update is disabled, and only then are
            // results copied from dsnamesrc into dsnamedest.
            SetTaxonomyResult(dsnamesrc, dsnamedest);
        }

        /// <summary>
        /// Collects term set info from Managed Metadata fields of lists in the web at siteUrl. An
        /// empty listName scans every list. Otherwise the name is tried as a GUID first and used as
        /// a list title only if that parse fails. For example, "Documents" makes the Guid
        /// constructor throw, the exception is swallowed, listGuid stays empty, and the title
        /// lookup runs.
        /// </summary>
        private static List<TermSetInfo> GetMetadataIDs(string siteUrl, string listName)
        {
            List<TermSetInfo> infos = new List<TermSetInfo>();

            // Use SPWeb
            using (SPSite site = new SPSite(siteUrl))
            {
                using (SPWeb web = site.OpenWeb())
                {
                    if (string.IsNullOrEmpty(listName))
                    {
                        foreach (SPList list in web.Lists)
                        {
                            GetTermSetsForList(list, infos);
                        }
                    }
                    else
                    {
                        Guid listGuid = Guid.Empty;

                        try
                        {
                            listGuid = new Guid(listName);
                        }
                        catch (Exception) { }


                        // A string that parses to the all-zero GUID also falls through to the
                        // title lookup.
                        if (listGuid != Guid.Empty)
                        {
                            var list = web.Lists[listGuid];
                            if (list != null)
                            {
                                GetTermSetsForList(web.Lists[listGuid], infos);
                            }
                        }
                        else
                        {
                            GetTermSetsForList(web.Lists[listName], infos);
                        }
                    }
                }
            }

            return infos;
        }

        /// <summary>
        /// Only fields whose TypeDisplayName equals "Managed Metadata" are read, and duplicates are
        /// skipped through List.Contains.
        /// </summary>
        private static void GetTermSetsForList(SPList list, List<TermSetInfo> infos)
        {
            TermSetInfo info;
            foreach (SPField item in list.Fields)
            {
                if (item.TypeDisplayName == "Managed Metadata")
                {
                    GetTermSetInfo(item, out info);
                    if (!infos.Contains(info)) { infos.Add(info); }
                }
            }
        }

        /// <summary>
        /// The filter has no prefixes because the schema XML is parsed with a namespace manager
        /// that has no mappings.
        /// </summary>
        private static void GetTermSetInfo(SPField field, out TermSetInfo info)
        {
            string filter = "//Property/Value[../Name = '{0}']";
            GetTermSetInfoFromSchemaXml(null, field.SchemaXml, filter, out info);
        }

        /// <summary>
        /// Facilitates querying the user profile by name. This assumes that the current user
        /// has access to user profile properties for the specified user.
        /// </summary>
        public static void GetUserProfileByName()
        {
            // Validate the parameters.
            string[] paramNames = new string[] { "?dsname", "?user" };
            // Both parameters are optional; dsname defaults to "GetUserProfileByName" and user to
            // "".
            ValidateParameters(paramNames, GETUSERPROFILE_ERROR_USAGE);

            // Gets the parameter values
            string sDataSource = GetParamValue(PARAM_DSNAME, "GetUserProfileByName");
            string userName = GetParamValue("user", "");

            // The connection must exist before either path runs.
            VerifyDataConnectionExists(sDataSource);

            if (UseBrowserAPIs())
            {
                GetUserProfile_Browser(sDataSource, userName);
            }
            else
            {
                // Client path: writes the account name into the query and executes the connection.
                // RulesLibraryExceptions are rethrown unchanged; any other exception is reported
                // through SetError with SUCCESS_FALSE.
                try
                {
                    if (!string.IsNullOrEmpty(sDataSource))
                    {
                        SetUserProfileName(sDataSource, userName);
                    }

                    DataConnection conn = FormHost.DataConnections[sDataSource];
                    if (conn == null)
                    {
                        throw new RulesLibraryException("Data Source not found.");
                    }

                    // Refreshes the data that is provided to us
                    conn.Execute();
                    SetSuccess(SUCCESS_TRUE);
                }
                catch (RulesLibraryException) { throw; }
                catch (Exception e)
                {
                    SetError(e, e.Message);
                    SetSuccess(SUCCESS_FALSE);
                }
            }
        }

        /// <summary>
        /// Writes the user name into the AccountName query field of the named data source, throwing
        /// if the data source or that field is missing. An empty user writes an empty string.
        /// </summary>
        private static void SetUserProfileName(string dsname, string user)
        {
            DataSource ds = FormHost.DataSources[dsname];
            if (ds == null)
            {
                throw new RulesLibraryException("Data Source not found.");
            }

            XPathNavigator node = ds.CreateNavigator();
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(node.NameTable);
            nsmgr.AddNamespace("dfs", DFS_NAMESPACE);
            nsmgr.AddNamespace("tns", "http://microsoft.com/webservices/SharePointPortalServer/UserProfileService");

            string xpath = "/dfs:myFields/dfs:queryFields/tns:GetUserProfileByName/tns:AccountName";
            XPathNavigator nav = node.SelectSingleNode(xpath, nsmgr);

            if (nav == null)
            {
                throw new RulesLibraryException(GETUSERPROFILE_ERROR_DSERROR);
            }

            nav.SetValue(user);
        }

        private static void GetUserProfile_Browser(string dsname, string username)
        {
            // Get the source ds.
            SetUserProfileName(dsname, username);

            DataSource ds = null;
            XPathNavigator node = null;

            if (!string.IsNullOrEmpty(dsname))
            {
                ds = FormHost.DataSources[dsname];
            }
            if (ds == null)
            {
                throw new RulesLibraryException("Data Source not found.");
            }

            node = ds.CreateNavigator();
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(node.NameTable);
            nsmgr.AddNamespace("dfs", DFS_NAMESPACE);
            nsmgr.AddNamespace("tns", "http://microsoft.com/webservices/SharePointPortalServer/UserProfileService");

            // Delete any existing nodes.

            string xpath = "/dfs:myFields/dfs:dataFields/tns:GetUserProfileByNameResponse/tns:GetUserProfileByNameResult/*";
            // Existing result elements are deleted first so repeated calls replace the profile
            // instead of appending to it.
            DeleteNodes(node.Select(xpath, nsmgr));

            // Use SPWeb
            string url = null;

            url = FormHost.ServerInfo.SharePointSiteUrl.ToString();

            using (SPSite site = new SPSite(url))
            {
                using (SPWeb web = site.OpenWeb())
                {
                    SPUser u = web.CurrentUser;
                    //Second check here to avoid the same user sign-in name case issues.
                    if (!string.IsNullOrEmpty(username) && (u == null || !String.Equals(u.LoginName, username, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        // EnsureUser resolves the login name and adds it to the web's users when
                        // needed.
                        u = web.EnsureUser(username);
                    }
                    // A user that cannot be resolved is reported through SetResult and
                    // SUCCESS_FALSE instead of an exception.
                    if (u == null)
                    {
                        SetResult(String.Format(GETUSERPROFILE_ERROR_USERNOTFOUND0, username));
                        SetSuccess(SUCCESS_FALSE);
                        return;
                    }

                    UpdateValues(null, u, node, nsmgr);

                    SetSuccess(SUCCESS_TRUE);
                }
            }

        }

        /// <summary>
        /// Appends PropertyData elements under GetUserProfileByNameResult. With a list item, one
        /// element is added per field, named by the field title. With a null item (the only use
        /// here), seven fixed user properties are added in a fixed order. PreferredName takes its
        /// value from the user's Name property.
        /// </summary>
        private static void UpdateValues(SPListItem item, SPUser user, XPathNavigator root, XmlNamespaceManager nsmgr)
        {
            root = root.SelectSingleNode("/dfs:myFields/dfs:dataFields/tns:GetUserProfileByNameResponse/tns:GetUserProfileByNameResult", nsmgr);

            if (item != null)
            {
                // Get list item properties.
                foreach (SPField field in item.Fields)
                {
                    string field_str = GetFieldXml(field.Title, item[field.Title]);
                    root.AppendChild(field_str);
                }
            }
            else
            {
                // Get user properties.
                root.AppendChild(
                    GetFieldXml("Email", GetUserProperty(user, "Email"))
                );

                root.AppendChild(
                    GetFieldXml("LoginName", GetUserProperty(user, "LoginName"))
                );

                root.AppendChild(
                    GetFieldXml("PreferredName", GetUserProperty(user, "Name"))
                );

                root.AppendChild(
                    GetFieldXml("Notes", GetUserProperty(user, "Notes"))
                );

                root.AppendChild(
                    GetFieldXml("IsSiteAdmin", GetUserProperty(user, "IsSiteAdmin"))
                );

                root.AppendChild(
                    GetFieldXml("IsDomainGroup", GetUserProperty(user, "IsDomainGroup"))
                );

                root.AppendChild(
                    GetFieldXml("IsSiteAuditor", GetUserProperty(user, "IsSiteAuditor"))
                );
            }
        }

        /// <summary>
        /// Handles user property retrieval.
        /// </summary>
        /// <param name="user"></param>
        /// <param name="propName"></param>
        /// <returns></returns>
        private static string GetUserProperty(SPUser user, string propName)
        {
            // Unknown property names, and any exception while reading the property, both yield "".
            // Boolean properties are mapped to the SUCCESS_TRUE and SUCCESS_FALSE strings.
            string ret = "";
            try
            {
                switch (propName)
                {
                    case "Email":
                        ret = user.Email;
                        break;

                    case "LoginName":
                        ret = user.LoginName;
                        break;

                    case "Name":
                        ret = user.Name;
                        break;

                    case "Notes":
                        ret = user.Notes;
                        break;

                    case "IsSiteAdmin":
                        ret = user.IsSiteAdmin ? SUCCESS_TRUE : SUCCESS_FALSE;
                        break;

                    case "IsDomainGroup":
                        ret = user.IsDomainGroup ? SUCCESS_TRUE : SUCCESS_FALSE;
                        break;

                    case "IsSiteAuditor":
                        ret = user.IsSiteAuditor ? SUCCESS_TRUE : SUCCESS_FALSE;
                        break;
                }
            }
            catch (Exception) { }
            return ret;
        }

        /// <summary>
        /// Creates an XML fragment. Used exclusively by the GetUserProfileByName function.
        /// </summary>
        /// <param name="fieldName"></param>
        /// <param name="fieldValue"></param>
        /// <returns></returns>
        private static string GetFieldXml(string fieldName, object fieldValue)
        {
            /* Adapted from:
             * <PropertyData xmlns="http://microsoft.com/webservices/SharePointPortalServer/UserProfileService">
               <IsPrivacyChanged>false</IsPrivacyChanged>
               <IsValueChanged>false</IsValueChanged>
               <Name>LastName</Name>
               <UserInfoChanged>false</UserInfoChanged>
               <Values>
                  <ValueData xmlns="http://schemas.microsoft.com/office/infopath/2006/WSS">
                     <Value xsi:type="xsd:string">...</Value>
                  </ValueData>
               </Values>
            */

            XmlDocument doc = new XmlDocument();
            // The emptyXml template must contain /tns:PropertyData/tns:Name and the nested
            // tns:Value element, since both selections below are used without null checks.
            doc.LoadXml(emptyXml);
            XPathNavigator nav = doc.CreateNavigator();

            XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
            nsmgr.AddNamespace("tns", "http://microsoft.com/webservices/SharePointPortalServer/UserProfileService");

            // Name node.
            nav.SelectSingleNode("/tns:PropertyData/tns:Name", nsmgr).SetValue(fieldName);
            try
            {
                // Create as typed if possible.
                object value = fieldValue ?? "";
                // A null value is written as ""; SetTypedValue converts the object to text for the
                // Value element.
                nav.SelectSingleNode("/tns:PropertyData/tns:Values/tns:ValueData/tns:Value", nsmgr).SetTypedValue(value);
            }
            catch (Exception e)
            {
                // If conversion fails, the exception message is stored as the value, so the
                // property element is still produced.
                nav.SelectSingleNode("/tns:PropertyData/tns:Values/tns:ValueData/tns:Value", nsmgr).SetTypedValue(e.Message);
            }

            // Returns the whole filled template, ready for AppendChild on the result node.
            return doc.OuterXml;
        }

        /// <summary>
        /// Writes a value into the node selected by xpath, converting with XmlConvert; a missing
        /// node means nothing is written. Examples: int 42 gives "42" and double 0.5 gives "0.5". A
        /// DateTime keeps its kind, so a UTC value ends with "Z" and a Local one with an offset.
        /// </summary>
        private static void SetValue(XPathNavigator baseNode, string xpath, object value)
        {
            // Sets the specified xml value with a value set based on the object type.
            XPathNavigator root = baseNode.SelectSingleNode(xpath);
            if (root != null) // Fields must have been set before they are assigned using this method.
            {
                string val = "";
                if (value != null)
                {
                    // Some things require special handling.
                    if (value is DateTime)
                    {
                        val = XmlConvert.ToString((DateTime)value, XmlDateTimeSerializationMode.RoundtripKind);
                    }
                    else if (value is double)
                    {
                        // All doubles are xsd:decimal since that's what InfoPath understands (XSD has no double type).
                        val = XmlConvert.ToString((double)value);
                    }
                    else if (value is int)
                    {
                        val = XmlConvert.ToString((int)value);
                    }
                    else if (value is Int64)
                    {
                        val = XmlConvert.ToString((Int64)value);
                    }
                }

                // Set it.
                root.SetValue(val);
            }
        }

        /// <summary>
        /// Always throws; the command has no implementation on this path.
        /// </summary>
        private static void ListDirectory()
        {
            throw new RulesLibraryException("ListDirectory is not available for browser forms.");
        }
        

        /// <summary>
        /// Builds a term path from the fixed "NorrevikRules_TermSets" data source. It finds the T
        /// element whose a9 attribute equals termId, takes the a40 value of its TM and the a32
        /// value of its TL, and joins them with pathsep (default ";"). Example: a40 "Root;Child",
        /// a32 "Leaf", pathsep "/" gives "Root;Child/Leaf", and the ";" to "/" replacement then
        /// yields "Root/Child/Leaf".
        /// </summary>
        public static void GetTermPath()
        {
            // Validate the parameters.
            string[] paramNames = new string[] { "termId", "?pathsep" };
            ValidateParameters(paramNames, GETTERMPATH_ERROR_USAGE);

            // Gets the parameter values
            string sTermId = GetParamValue("termId");
            // The separator defaults to ";" when pathsep is not supplied.
            string sPathSep = GetParamValue("pathsep", ";");

            // Look these up manually. We're not interested in hooking
            // up the GetTermSets to a data source or anything like that.
            // We just want an easy way to evaluate the term lineage.
            string sDataSource = "NorrevikRules_TermSets";

            // Gets the data source node.
            XPathNavigator dsNav = GetDataSource(sDataSource);

            // For a given term id, find get the corresponding term path.
            string sXpathTermName =
                "/q:NorrevikRulesTermSets/q:GetTermSets/mstns:Container/mstns:TermStore/mstns:T[@a9='" + sTermId + "']/mstns:TMS/mstns:TM/@a40";
            string sXpathTermLabel =
                "/q:NorrevikRulesTermSets/q:GetTermSets/mstns:Container/mstns:TermStore/mstns:T[@a9='" + sTermId + "']/mstns:LS/mstns:TL/@a32";


            // Gets the destination node that is specified by the destination data source and xpath.
            XmlNamespaceManager xnm = new XmlNamespaceManager(dsNav.NameTable);
            // Query namespace.
            xnm.AddNamespace("q", QRULES_TAXONOMY_NAMESPACE);
            // Mock taxonomy namespace.
            xnm.AddNamespace("mstns", SHAREPOINT_TAXONOMY_NAMESPACE);

            // Both attributes are read from the same T element, selected by the termId value
            // placed directly in the expression.
            XPathNavigator xmDestNode = dsNav.SelectSingleNode(sXpathTermName, xnm);
            string sTermName = xmDestNode.Value;
            xmDestNode = dsNav.SelectSingleNode(sXpathTermLabel, xnm);
            string sTermPath = xmDestNode.Value;

            // Replace the path sep.
            if (sTermName != null && sTermName.Length > 0)
            {
                // Get path sep.
                string sOrigPathSep = "";
                // ";" is checked before ":", so a name containing both is treated as
                // ";"-separated.
                if (sTermName.Contains(";"))
                {
                    sOrigPathSep = ";";
                }
                else if (sTermName.Contains(":"))
                {
                    sOrigPathSep = ":";
                }

                // Update term path.
                sTermPath = sTermName + sPathSep + sTermPath;

                // Replace path sep.
                if (sOrigPathSep != sPathSep && !string.IsNullOrEmpty(sOrigPathSep))
                {
                    // The replacement runs over the whole joined string, so matching separators
                    // inside the label are converted too.
                    sTermPath = sTermPath.Replace(sOrigPathSep, sPathSep);
                }
            }

            // When the name is empty, the result is just the label value.
            SetResult(sTermPath);
            SetSuccess(SUCCESS_TRUE);
        }
    }
}
