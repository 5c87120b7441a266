using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Xml;
using System.Xml.XPath;
using System.Text;
using System.Globalization;
using Microsoft.Office.InfoPath;

namespace Norrevik.Tools.RulesLibrary
{
    public abstract partial class Commands
    {
     
        #region String commands
        /// <summary>
        /// Pads a string on the left or right side
        /// </summary>
        public static void PadString()
        {
            string[] lstRequiredParams = { "?dsnamesrc",
                                           "xpathsrc",
                                           "?pad", 
                                           "width", 
                                           "?side"
                                         };

            // Validate the required parameters
            ValidateParameters(lstRequiredParams, PADSTRING_ERROR_USAGE);

            // Get the function parameters
            string dsnamesrc = GetParamValue("dsnamesrc", null);
            string xpathsrc = GetParamValue("xpathsrc", null);
            string pad = GetParamValue("pad", " ");
            string width = GetParamValue("width", null);
            string side = GetParamValue("side", "Left");

            // Get the source node
            XPathNavigator sourceNode = GetValidNode(
                GetDataSource(dsnamesrc),
                xpathsrc, 
                "Failed to select the source node.");
            
            // Ensure the pad width is a valid positive int
            int iWidth;
            int.TryParse(width, out iWidth);
            if (iWidth <= 0)
            {
                throw new RulesLibraryException(CommandConstants.PADSTRING_ERROR_INVALID_WIDTH);
            }

            // Ensure that a valid char was given
            char pwChar;
            if (!char.TryParse(pad, out pwChar))
            {
                throw new RulesLibraryException(CommandConstants.PADSTRING_ERROR_INVALID_PAD);
            }

            var paddedString = "";
            try
            {
                switch (side)
                {
                    case "Right" : 
                        paddedString = sourceNode.Value.PadRight(iWidth, pwChar);
                        break;
                    case "Left" : 
                        paddedString = sourceNode.Value.PadLeft(iWidth, pwChar);
                        break;
                    default:
                        throw new RulesLibraryException(CommandConstants.PADSTRING_ERROR_INVALID_SIDE);
                }

                // Set the destination node value with the result  
                SetResult(paddedString);
   
                // Set success to true
                SetSuccess(CommandConstants.SUCCESS_TRUE);
            }
            catch (RulesLibraryException)
            {
                // Just rethrow this one
                throw;
            }
            catch
            {
                throw new RulesLibraryException(CommandConstants.PADSTRING_ERROR);
            }

            // Done
        }

        /// <summary>
        /// Sets a string to be Upper, Lower or Title case
        /// </summary>
        public static void SetCase()
        {
            string[] lstRequiredParams = { "?dsnamesrc",
                                               "xpathsrc",
                                               "?case",
                                             };

            // Validate the required parameters
            ValidateParameters(lstRequiredParams, SETCASE_ERROR_USAGE);

            // Get the function parameters
            string dsnamesrc = GetParamValue("dsnamesrc", null);
            string xpathsrc = GetParamValue("xpathsrc", null);
            string newCase = GetParamValue("case", "Upper");

            // Get the source node
            XPathNavigator sourceNode = GetValidNode(
                GetDataSource(dsnamesrc),
                xpathsrc,
                "Failed to select the source node.");

            var caseMod = "";
            try
            {
                var props = new CultureInfo(CultureInfo.CurrentCulture.Name);
                switch (newCase)
                {
                    case "Upper":
                        caseMod = props.TextInfo.ToUpper(sourceNode.Value);
                        break;
                    case "Lower":
                        caseMod = props.TextInfo.ToLower(sourceNode.Value);
                        break;
                    case "Title":
                        caseMod = props.TextInfo.ToTitleCase(sourceNode.Value);
                        break;
                    default:
                        throw new RulesLibraryException(CommandConstants.SETCASE_ERROR_USAGE);
                }

                // Set the destination node value with the result  
                SetResult(caseMod);
                
                // Set success to true
                SetSuccess(CommandConstants.SUCCESS_TRUE);
            }
            catch (RulesLibraryException)
            {
                // Just rethrow this one
                throw;
            }
            catch
            {
                throw new RulesLibraryException(string.Format(CommandConstants.SETCASE_ERROR, newCase));
            }

            // Done
        }

        #endregion

        #region File System Commands

        /// <summary>
        /// Deletes a file
        /// </summary>
        private static void DeleteFile()
        {
            // Validate the parameters
            var requiredParams = new string[] {PARAM_PATH};
            ValidateParameters(requiredParams, DELETEFILE_ERROR_USAGE);

            // Get params
            var path = GetParamValue(PARAM_PATH, null);

            // Do the deed...

            DeleteFile(path);
        }


        /// <summary>
        /// Implementation of deletefile
        /// </summary>
        /// <param name="path">The full path to the file to delete</param>
        private static void DeleteFile(string path)
        {
            try
            {
                var exists = File.Exists(path);
                File.Delete(path);
                if (!exists)
                {
                    var msg = string.Format(DELETEFILE_ERROR_FILENOTFOUND, path);
                    throw new FileNotFoundException(msg);
                }

                // No errors, success is true
                SetSuccess(SuccessValue.True);

                // Set the value of the result in the DOM  
                SetResult(path);
            }
            catch (SecurityException se)
            {
                var msg = string.Format(DELETEFILE_ERROR_SECURITY, path, se.Message);
                throw new RulesLibraryException(msg);
            }
            catch (Exception ex)
            {
                var msg = string.Format(DELETEFILE_ERROR_GENERAL, path, ex.Message);
                throw new RulesLibraryException(msg);
            }

        }

        #endregion


        #region SQL commands
        /// <summary>
        /// Executes a SQL command given the name of the connection and the SQL command.
        /// </summary>
        public static void ExecuteSqlQuery()
        {
            // Validate params 

            var requiredParams = new string[]
                                     { PARAM_DSNAME, 
                                         "sql", 
                                         "?timeout", };
            ValidateParameters(requiredParams, EXECUTESQLQUERY_ERROR_USAGE);

            // Get Params

            string dsname = GetParamValue(PARAM_DSNAME, null);
            string sql = GetParamValue("sql", null);
            int timeout = Convert.ToInt32(GetParamValue("timeout", "30"));

            // Use connection to run the query

            DataConnection conn = null;
            try
            {
                conn = FormHost.DataConnections[dsname];
            }
            catch (Exception)
            {
                throw new RulesLibraryException("Data Source not found.");
            }

            if (conn is AdoQueryConnection)
            {
                AdoQueryConnection queryConn = conn as AdoQueryConnection;
                if (queryConn != null)
                {
                    string defaultCommand = queryConn.Command;
                    try
                    {
                        // change the command to sql
                        queryConn.Command = sql;
                        queryConn.Timeout = timeout;
                        queryConn.Execute();

                        // Success!
                        SetSuccess(CommandConstants.SUCCESS_TRUE);
                    }
                    catch (Exception ex)
                    {
                        throw new RulesLibraryException(string.Format(EXECUTESQLQUERY_ERROR, ex.Message));
                    }
                    finally
                    {
                        // reset the command
                        queryConn.Command = defaultCommand;
                    }
                }
            }
            else
            {
                throw new RulesLibraryException(EXECUTESQLQUERY_UNSUPPORTED_CONNECTION_TYPE_ERROR);
            }
        }
        #endregion

        #region Taxonomy commands
        /// <summary>
        /// Gets the term set ids from a list.
        /// </summary>
        public static void GetTermSetIds()
        {
            // Validate params   
            string[] lstRequiredParams = {
                                             "?list", 
                                             "?dsnamesrc", 
                                             "?dsnamedest", 
                                             "?timeout",
                                         };
            ValidateParameters(lstRequiredParams, CommandConstants.GETTERMSETIDS_ERROR_USAGE);

            string listName = GetParamValue("list", "");
            string dsnamesrc = GetParamValue("dsnamesrc", "GetList");
            string dsnamedest = GetParamValue("dsnamedest", "GetTermSets");
            string timeout = GetParamValue("timeout", null);

            int iTimeout;
            if (!int.TryParse(timeout, out iTimeout))
            {
                iTimeout = 30;
            }

            // Call the implementation
            GetTermSetIds_Client(dsnamesrc, dsnamedest, listName, iTimeout);
        }
  
        /// <summary>
        /// Implementation of GetTermsSetIds; uses direct web service query
        /// </summary>
        /// <param name="dsnamesrc">The data source to use for the initial GetList query.</param>
        /// <param name="dsnamedest">The data source to use to store the results from the GetList query.</param>
        /// <param name="list">The name (or title) of the list to get the term set IDs from.</param>
        /// <param name="timeout">The timeout (in seconds) to specify in the queries. (&lt;= 0) equals no timeout.</param>
        private static void GetTermSetIds_Client(
            string dsnamesrc,
            string dsnamedest,
            string list,
            int timeout)
        {
            int timeOut = timeout;
            
            // Use Shared Documents if none was query'd.
            if (string.IsNullOrEmpty(list)) list = "Shared Documents";

            // Get dom
            var domGetList = GetDataSource(dsnamesrc);

            // Modify source xml
            if (null != domGetList)
            {
                string strXpath;
                // Set the list to be listed
                var nsmgr = new XmlNamespaceManager(domGetList.NameTable);
                nsmgr.AddNamespace("ns2", SHAREPOINT_SOAP_NAMESPACE);
                nsmgr.AddNamespace("dfs", DFS_NAMESPACE);
                strXpath = "/dfs:myFields/dfs:queryFields/ns2:GetList/ns2:listName";
                var nav = domGetList.SelectSingleNode(strXpath, nsmgr);
                if (null != nav)
                {
                    nav.SetValue(list);
                }

                // Perform the query
                QueryData(dsnamesrc, null, timeOut);

                // Attempt to retrieve results
                List<TermSetInfo> infos = new List<TermSetInfo>();
                strXpath = "/dfs:myFields/dfs:dataFields/ns2:GetListResponse/ns2:GetListResult/ns2:List/ns2:Fields/ns2:Field[@Type='TaxonomyFieldType']";
                var nodeIt = domGetList.Select(strXpath, nsmgr);
                foreach (XPathNavigator nav1 in nodeIt)
                {
                    var xml = nav1.OuterXml;

                    // retrieve the info for the set (hierarchy) that contains this node
                    TermSetInfo info;
                    string xpathFilter = "//ns2:Property/ns2:Value[../ns2:Name = '{0}']";
                    GetTermSetInfoFromSchemaXml(nsmgr, xml, xpathFilter, out info);

                    // Store all term sets of interest, but taxonomy field can result in duplicates of
                    // the same info
                    if (!infos.Contains(info)) infos.Add(info);
                }

                // Set params
                XPathNavigator domDest = GetDataSource(dsnamedest);
                SetTermSetParams(domDest, infos);

                // Set success 
                SetSuccess(CommandConstants.SUCCESS_TRUE);
            }

        }

        /// <summary>
        /// Extracts term set info from a taxonomy column in schema.xml.
        /// </summary>
        /// <param name="nsmgr">
        /// An XmlNamespaceManager instance; if null, a new one is created for the parsed document.
        /// </param>
        /// <param name="xml">The taxonomy Field node to parse.</param>
        /// <param name="xpathFilter">The filter string for properties.</param>
        /// <param name="info">Out. The TermSetInfo object extracted from the xml.</param>
        private static void GetTermSetInfoFromSchemaXml(XmlNamespaceManager nsmgr, string xml, string xpathFilter, out TermSetInfo info)
        {
            string sspId = null;
            string termSetId = null;
            string anchorId = null;

            XmlDocument dom = new XmlDocument();
            dom.LoadXml(xml);

            if (nsmgr == null)
              nsmgr = new XmlNamespaceManager(dom.NameTable);

            // get term set id
            var nodeTermset = dom.SelectSingleNode(string.Format(xpathFilter, "TermSetId"), nsmgr);
            if (nodeTermset != null)
            {
                termSetId = nodeTermset.InnerText;
            }

            // get anchor id
            var nodeAnchor = dom.SelectSingleNode(string.Format(xpathFilter, "AnchorId"), nsmgr);
            if (nodeAnchor != null)
            {
                anchorId = nodeAnchor.InnerText;
            }

            // get ssp id
            var nodeSspId = dom.SelectSingleNode(string.Format(xpathFilter, "SspId"), nsmgr);
            if (nodeSspId != null)
            {
                sspId = nodeSspId.InnerText;
            }

            // form the info object
            info = new TermSetInfo(sspId, termSetId, anchorId);
        }

        /// <summary>
        /// Sets the necessary params in the GetTermSets data source to perform
        /// the web service query
        /// </summary>
        /// <param name="domGetTermSets">The xmldoc of the getTermSets data source.</param>
        /// <param name="infos">The TermSetInfo objects containing term set info on each term set of interest.</param>
        private static void SetTermSetParams(XPathNavigator
            domGetTermSets, List<TermSetInfo> infos)
        {
            string prefix
                = FormHost.NamespaceManager.LookupPrefix(SHAREPOINT_TAXONOMY_NAMESPACE);
            string strXpathSsp
                = string.Format("/dfs:myFields/dfs:queryFields/{0}:GetTermSets/{0}:sharedServiceIds", prefix);
            string strXpathTermSets
                = string.Format("/dfs:myFields/dfs:queryFields/{0}:GetTermSets/{0}:termSetIds", prefix);
            string strXpathClientVersions
                = string.Format("/dfs:myFields/dfs:queryFields/{0}:GetTermSets/{0}:clientVersions", prefix);
            string strXpathClientTimestamps
                = string.Format("/dfs:myFields/dfs:queryFields/{0}:GetTermSets/{0}:clientTimeStamps", prefix);
            string strXpathLcid
                = string.Format("/dfs:myFields/dfs:queryFields/{0}:GetTermSets/{0}:lcid", prefix);

            StringBuilder sbSspIds = new StringBuilder();
            StringBuilder sbTermSetIds = new StringBuilder();
            StringBuilder sbDateTimes = new StringBuilder();
            StringBuilder sbVersions = new StringBuilder();
            sbSspIds.Append("<sspIds>");
            sbTermSetIds.Append("<termSetIds>");
            sbDateTimes.Append("<dateTimes>");
            sbVersions.Append("<versions>");
            for (int i = 0; i < infos.Count; i++)
            {
                sbSspIds.AppendFormat("<sspId>{0}</sspId>", infos[i].SspId);
                sbTermSetIds.AppendFormat("<termSetId>{0}</termSetId>", infos[i].TermSetId);
                sbDateTimes.AppendFormat("<dateTime>1900-01-01T00:00:00</dateTime>");
                sbVersions.AppendFormat("<version>0</version>");
            }

            sbSspIds.Append("</sspIds>");
            sbTermSetIds.Append("</termSetIds>");
            sbDateTimes.Append("</dateTimes>");
            sbVersions.Append("</versions>");

            //// set Lcid
            var nodeLcid = domGetTermSets.SelectSingleNode
                (strXpathLcid, FormHost.NamespaceManager);
            if (nodeLcid != null && string.IsNullOrEmpty(nodeLcid.Value))
            {
                nodeLcid.SetValue("1033");
            }

            // Set ssp ids
            var nodeSspIds = domGetTermSets.SelectSingleNode
                (strXpathSsp, FormHost.NamespaceManager);
            if (nodeSspIds != null)
            {
                nodeSspIds.SetValue(sbSspIds.ToString());
            }

            // set term set ids
            var nodeTermSetIds = domGetTermSets.SelectSingleNode
                (strXpathTermSets, FormHost.NamespaceManager);
            if (nodeTermSetIds != null)
            {
                nodeTermSetIds.SetValue(sbTermSetIds.ToString());
            }

            // set client versions
            var nodeVersions = domGetTermSets.SelectSingleNode
                (strXpathClientVersions, FormHost.NamespaceManager);
            if (null != nodeVersions)
            {
                nodeVersions.SetValue(sbVersions.ToString());
            }

            // Set the dates
            var nodeDates = domGetTermSets.SelectSingleNode
                (strXpathClientTimestamps, FormHost.NamespaceManager);
            if (null != nodeDates)
            {
                nodeDates.SetValue(sbDateTimes.ToString());
            }
        }
        #endregion

        #region User Profile
        /// <summary>
        /// Retrieves the profile information for a user by user name
        /// </summary>
        public static void GetUserProfileByName()
        {
            // Validate params 
            string[] lstRequiredParams = { "?dsname", "?user",};
            ValidateParameters(lstRequiredParams, GETUSERPROFILE_ERROR_USAGE);

            // Get Params
            string dsname = GetParamValue(CommandConstants.PARAM_DSNAME, "GetUserProfileByName");
            string user = GetParamValue("user", "");

            // Verify the data connection exists
            VerifyDataConnectionExists(dsname);
            
            // Run the query
            try
            {
                // Set the user name
                if (!string.IsNullOrEmpty(dsname)) SetUserProfileName(dsname, user);
                
                // Query it
                DataConnection conn = FormHost.DataConnections[dsname];
                if (conn == null)
                {
                    throw new RulesLibraryException("Data Source not found.");
                }
                conn.Execute();

                // Success!
                SetSuccess(CommandConstants.SUCCESS_TRUE);
            }
            catch (RulesLibraryException)
            {
                // Let this one go through
                throw;
            }
            catch (Exception ex)
            {
                SetError(ex, ex.Message);
                SetSuccess(CommandConstants.SUCCESS_FALSE);
            }
        }

        private static void SetUserProfileName(string dsname, string user)
        {
            DataSource ds = FormHost.DataSources[dsname];
            if (ds == null)
            {
                throw new RulesLibraryException("Data Source not found.");
            }

            // Set the name on it..
            XPathNavigator nav = ds.CreateNavigator();

            //// Get the namespace mgr
            var nsmgr = new XmlNamespaceManager(nav.NameTable);
            nsmgr.AddNamespace("dfs", DFS_NAMESPACE);
            nsmgr.AddNamespace("tns", "http://microsoft.com/webservices/SharePointPortalServer/UserProfileService");

            // Modify source xml
            string strXpath;
            strXpath = "/dfs:myFields/dfs:queryFields/tns:GetUserProfileByName/tns:AccountName";
            // Find the node...
            var navUser = nav.SelectSingleNode(strXpath, nsmgr);

            if (navUser == null)
            {
                throw new RulesLibraryException(GETUSERPROFILE_ERROR_DSERROR);
            }

            // Set new info
            navUser.SetValue(user);
        }

        #endregion

        #region Directory Listing
        private static void ListDirectory()
        {
            // Validate
            var requiredParams = new[]
                                    { 
                                        CommandConstants.PARAM_PATH, 
                                        CommandConstants.PARAM_PARENT, 
                                        CommandConstants.PARAM_CHILD,
                                        "?mode",
                                        "?dsname",
                                        "?clear"
                                    };

            ValidateParameters(requiredParams, CommandConstants.LISTDIRECTORY_ERROR_USAGE);

            // Get params
            var path = GetParamValue(CommandConstants.PARAM_PATH, null);
            var parent = GetParamValue(CommandConstants.PARAM_PARENT, null);
            var child = GetParamValue(CommandConstants.PARAM_CHILD, null);
            var mode = GetParamValue(CommandConstants.PARAM_MODE, null);
            var destds = GetParamValue(CommandConstants.PARAM_DSNAME, null);
            var clear = GetBoolParamValue(LISTDIRECTORY_PARAM_CLEAR, true);

            // Get destination nav
            var nav = GetDataSource(destds);

            // Determine the mode
            var fileMode = DetermineListDirectoryMode(mode);

            // Get this directory list
            var items = ListDirectory(path, fileMode);

            // Get the matching parent node(s)
            var parentIt = GetValidNodeSet(nav, parent, CommandConstants.ERROR_INVALID_XPATH);

            if (parentIt.Count == 0)
            {
                throw new RulesLibraryException(CommandConstants.LISTDIRECTORY_ERROR_NO_PARENT);
            }

            // Trim the slashes between parent and child
            if (parent.EndsWith("/"))
            {
                parent = parent.TrimEnd('/');
            }

            if (child.StartsWith("/"))
            {
                child = child.TrimStart('/');
            }

            // Check if child has a namespace
            GetValidNode(
                GetSampleData(),
                GetSampleData2dsXPath(destds, parent + "/" + child),
                CommandConstants.LISTDIRECTORY_ERROR_INVALID_CHILD + child);

            string childPrefix, childNs;
            SplitNodeName(ref child, out childPrefix, out childNs);

            // Write to the destination
            foreach (XPathNavigator navDest in parentIt)
            {
                if (clear)
                {
                    // Remove all children
                    while (navDest.MoveToChild(XPathNodeType.Element))
                    {
                        navDest.DeleteSelf();
                    }
                }

                // Create a new children and add string values for each
                WriteListDirectoryChildren(items, navDest, childPrefix, child, childNs);
            }

            // Set count 
            SetResult(items.Length.ToString());

            // Set success to true
            SetSuccess(SuccessValue.True);

            // Done
        }

        private static void SplitNodeName(ref string child, out string childPrefix, out string childNs)
        {
            if (child.Contains(":"))
            {
                var parts = child.Split(new[] { ":" }, 2, StringSplitOptions.None);
                if (parts.Length != 2)
                {
                    throw new RulesLibraryException(CommandConstants.LISTDIRECTORY_ERROR_INVALID_CHILD + child);
                }
                childPrefix = parts[0];
                child = parts[1];
                childNs = FormHost.NamespaceManager.LookupNamespace(childPrefix);
            }
            else
            {
                childPrefix = childNs = null;
            }
        }

        private static void WriteListDirectoryChildren(string[] items, XPathNavigator destination, string childPrefix, string childName, string childNs)
        {
            using (var xw = destination.AppendChild())
            {
                if (childPrefix == null)
                {
                    foreach (var s in items)
                    {
                        xw.WriteElementString(childName, s);
                    }
                }
                else
                {
                    foreach (var s in items)
                    {
                        xw.WriteElementString(childPrefix, childName, childNs, s);
                    }
                }
            }
        }        

        /// <summary>
        /// Retrieves a listing of the directory at path
        /// </summary>
        /// <param name="path">path to directory</param>
        /// <param name="fileMode">Specify true to get files, false for folders</param>
        /// <returns>The names of the files or folders found</returns>
        private static string[] ListDirectory(string path, bool fileMode)
        {
            try
            {
                string[] files;
                if (fileMode)
                {
                    files = Directory.GetFiles(path);
                }
                else
                {
                    files = Directory.GetDirectories(path);
                }

                //// Trim them
                for (int i = 0; i < files.Length; i++)
                {
                    files[i] = Path.GetFileName(files[i]);
                }

                return files;
            }
            catch (SecurityException se)
            {
                // Call is denied
                throw new RulesLibraryException(LISTDIRECTORY_ERROR_SECURITY2, new[] { path, se.Message });
            }
            catch (Exception ex)
            {
                // General error
                throw new RulesLibraryException(LISTDIRECTORY_ERROR_GENERAL2, new[] { path, ex.Message });
            }
        }

        private static bool DetermineListDirectoryMode(string mode)
        {
            // Determine the mode (default: file)
            if (string.IsNullOrEmpty(mode) || mode.Equals("file", StringComparison.InvariantCulture))
            {
                return true;
            }

            if (mode.Equals("directory", StringComparison.InvariantCulture))
            {
                return false;
            }

            throw new RulesLibraryException("Invalid mode value: " + mode + ". Allowed values are 'file' and 'directory'.");
        }

        #endregion

        /// <summary>
        /// Performs the GetTermPath command
        /// </summary>
        public static void GetTermPath()
        {
            // Validate the required parameters
            string[] lstRequiredParams = {
                                             "termId",
                                             "?pathsep"
                                         };
            ValidateParameters(lstRequiredParams, CommandConstants.GETTERMPATH_ERROR_USAGE);

            // Get the function parameters
            string termId = GetParamValue("termId", null);
            string pathsep = GetParamValue("pathsep", ";");

            const string strDs = "NorrevikRules_TermSets";
            XPathNavigator nav = GetDataSource(strDs);

            // Modify xml
            string strTermXpath = string.Format("/q:NorrevikRulesTermSets/q:GetTermSets/mstns:Container/mstns:TermStore/mstns:T[@a9='{0}']/mstns:TMS/mstns:TM/@a40", termId);
            string strTermSetXpath = string.Format(
                "/q:NorrevikRulesTermSets/q:GetTermSets/mstns:Container/mstns:TermStore/mstns:T[@a9='{0}']/mstns:LS/mstns:TL/@a32",
                termId);

            // Create a namespace manager and add the necessar prefixes
            var nsmgr = new XmlNamespaceManager(nav.NameTable);
            var loclXmlNs = QRULES_TAXONOMY_NAMESPACE;
            nsmgr.AddNamespace("q", loclXmlNs);
            var tsXmlNs = SHAREPOINT_TAXONOMY_NAMESPACE;
            nsmgr.AddNamespace("mstns", tsXmlNs);

            // Get the path
            var nodeTerm = nav.SelectSingleNode(strTermXpath, nsmgr);
            var path = nodeTerm == null ? null : nodeTerm.Value;

            // Get the term name
            nodeTerm = nav.SelectSingleNode(strTermSetXpath, nsmgr);
            if (nodeTerm == null)
            {
                throw new RulesLibraryException(string.Format("Term not found: {0}", termId));
            }
            var termName = nodeTerm.Value;

            // Full path (can include redundant delims, listed as is...)
            if (path != null && path.Length > 0)
            {
                // Handle different path seperator chars ; and : (there should only be one type..)
                var wrongPathSepChar = "";
                if (path.Contains(";"))
                {
                    wrongPathSepChar = ";";
                }
                else if (path.Contains(":"))
                {
                    wrongPathSepChar = ":";
                }

                // Combine everything
                termName = path + pathsep + termName;

                // Fix up the character if needs be
                if (wrongPathSepChar != pathsep &&!string.IsNullOrEmpty(wrongPathSepChar))
                {
                    termName = termName.Replace(wrongPathSepChar, pathsep);
                }
            }

            // Set destination to the term name
            SetResult(termName);
            
            // Set success to true;
            SetSuccess(CommandConstants.SUCCESS_TRUE);

            // Done
        } 

        /// <summary>
        /// Retrieve the term set matching the term name
        /// </summary>
        public static void GetTermsByLabel()
        {
            // Validate params 
            string[] lstRequiredParams = { 
                                         "?dsnamesrc", 
                                         "?dsnamedest", 
                                         "?timeout",
            };
            ValidateParameters(lstRequiredParams, GETTERMSBYLABEL_ERROR_USAGE);

            // Get Params
            string dsnamesrc = GetParamValue("dsnamesrc", null);
            string dsnamedest = GetParamValue("dsnamedest", null);
            string timeout = GetParamValue("timeout", null);

            // Set the source, destination and timeout values
            if (string.IsNullOrEmpty(dsnamesrc)) dsnamesrc = "GetTermsByLabel";
            if (string.IsNullOrEmpty(dsnamedest)) dsnamedest = "NorrevikRules_TermSets";

            int iTimeout;
            if (!int.TryParse(timeout, out iTimeout))
            {
                iTimeout = 30;
            }

            // Query the terms
            QueryData(dsnamesrc, null, iTimeout);
            XPathNavigator domSource = GetDataSource(dsnamesrc);
            XPathNavigator domDest = GetDataSource(dsnamedest);
            var hasResults = true;
            DisableAutoUpdate(() =>
            {
                // Copy info, possibly using a namespace-recognized xml doc
                var tsNsPrefix = FormHost.NamespaceManager.LookupPrefix(CommandConstants.SHAREPOINT_TAXONOMY_NAMESPACE);
                var qrulesNsPrefix = FormHost.NamespaceManager.LookupPrefix(CommandConstants.QRULES_TAXONOMY_NAMESPACE);

                string strXpath = string.Format("/dfs:myFields/dfs:dataFields/{0}:GetTermsByLabelResponse/{0}:GetTermsByLabelResult", tsNsPrefix);
                var navResult = domSource.SelectSingleNode(strXpath, FormHost.NamespaceManager);

                // Set to 0 results if none were returned
                if (navResult == null || string.IsNullOrEmpty(navResult.Value))
                {
                    SetError(CommandConstants.GETTERMSETS_ERROR_NORESULTS);
                    SetSuccess(CommandConstants.SUCCESS_FALSE);
                    hasResults = false;
                    return;
                }

                var xdoc = new XmlDocument { XmlResolver = null };
                xdoc.LoadXml(navResult.Value);
                xdoc.LoadXml(string.Format("<root xmlns=\"{0}\"><Container>", CommandConstants.SHAREPOINT_TAXONOMY_NAMESPACE)
                             + xdoc.DocumentElement.OuterXml
                             + "</Container></root>");

                strXpath = string.Format("/{0}:root", tsNsPrefix);
                var nodeResult = xdoc.SelectSingleNode(strXpath, FormHost.NamespaceManager);

                strXpath = string.Format("/{0}:NorrevikRulesTermSets/{0}:GetTermsByLabel", qrulesNsPrefix);
                var navDestData = domDest.SelectSingleNode(strXpath, FormHost.NamespaceManager);

                navDestData.InnerXml = nodeResult.InnerXml;
            });
            // Success!
            if (hasResults) SetSuccess(CommandConstants.SUCCESS_TRUE);
        }

        /// <summary>
        /// Gets the term sets from the service given a ssp id and term set id.
        /// </summary>
        public static void GetTermSets()
        {
            // Validate params   
            string[] lstRequiredParams = { 
                                                 "?dsnamesrc", 
                                                 "?dsnamedest", 
                                                 "?timeout",
                                             };

            ValidateParameters(lstRequiredParams, CommandConstants.GETTERMSETS_ERROR_USAGE);

            // Get Params
            string dsnamesrc = GetParamValue("dsnamesrc", "GetTermSets");
            string dsnamedest = GetParamValue("dsnamedest", "NorrevikRules_TermSets");
            string timeout = GetParamValue("timeout", null);

            int iTimeout;
            if (!int.TryParse(timeout, out iTimeout))
            {
                iTimeout = 30;
            }

            // Call the implementation
            GetTermSets_Client(dsnamesrc, dsnamedest, iTimeout);
        }
 
        /// <summary>
        /// Implementation of GetTermsSets; uses results of calls to GetTermSetSession and GetTermsByTermSetId.
        /// </summary>
        /// <param name="dsnamesrc">The data source that contains the SharePointTermSessionHeader node 
        /// and was used to query the server earlier.</param>
        /// <param name="dsnamedest">The dataSource object to be used for the destination (this is currently
        /// the NorrevikRules_TermSets data source).</param>
        /// <param name="iTimeout">The timeout (in seconds) to specify in the queries.</param>
        private static void GetTermSets_Client(
            string dsnamesrc,
            string dsnamedest,
            int iTimeout)
        {
            DisableAutoUpdate(() => {
                // Request the term sets
                QueryData(dsnamesrc, null, iTimeout);

                // Get taxonomy result from the query
                SetTaxonomyResult(dsnamesrc, dsnamedest);
            });
        }

        private static void SetTaxonomyResult(string dsnamesrc, string dsnamedest)
        {
            string tsPrefix
                = FormHost.NamespaceManager.LookupPrefix(CommandConstants.SHAREPOINT_TAXONOMY_NAMESPACE);

            // Copy info, possibly using a namespace-recognized xml doc
            var domSource = GetDataSource(dsnamesrc);
            string locPrefix = FormHost.NamespaceManager.LookupPrefix(CommandConstants.QRULES_TAXONOMY_NAMESPACE);

            string navtionProperty;
            navtionProperty = string.Format(
                "/dfs:myFields/dfs:dataFields/{0}:GetTermSetsResponse/{0}:GetTermSetsResult",
                tsPrefix);
            var domDest = GetDataSource(dsnamedest);
            var navResult = domSource.SelectSingleNode(navtionProperty, FormHost.NamespaceManager);

            // Set to 0 results if none were returned
            if (navResult == null || string.IsNullOrEmpty(navResult.Value))
            {
                SetError(CommandConstants.GETTERMSETS_ERROR_NORESULTS);
                SetSuccess(CommandConstants.SUCCESS_FALSE);
                return;
            }

            var xdoc = new XmlDocument { XmlResolver = null };
            xdoc.LoadXml(navResult.Value);
            xdoc.LoadXml(string.Format("<root xmlns=\"{0}\">", CommandConstants.SHAREPOINT_TAXONOMY_NAMESPACE)
                         + xdoc.DocumentElement.OuterXml
                            + "</root>");
            var navPattern = string.Format(
                "/{0}:root",
                tsPrefix);
            var nodeResult = xdoc.SelectSingleNode(navPattern, FormHost.NamespaceManager);
            var navDestPath = string.Format(
                "/{0}:NorrevikRulesTermSets/{0}:GetTermSets",
                locPrefix);
            var navDestData = domDest.SelectSingleNode(navDestPath, FormHost.NamespaceManager);
            navDestData.InnerXml = nodeResult.InnerXml;
            SetSuccess(CommandConstants.SUCCESS_TRUE);
        }
        #region TermSet/TermSetId handling method

        /// <summary>
        /// Checks whether the id is a valid, non-empty guid; if empty or has invalid chars,
        /// return false
        /// </summary>
        /// <param name="guidString">The string to check</param>
        /// <returns>True if the string is a valid guid that is not empty</returns>
        private static bool IsValidAndNotEmptyGuid(string guidString)
        {
            try
            {
                var guid = new Guid(guidString);
                
                // Check if it's empty
                return !guid.Equals(Guid.Empty);
            }
            catch (Exception)
            {
                // failure on parse, invalid char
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

        private static bool HasEmptyIds(string ids, string xpath)
        {
            try
            {
                if (string.IsNullOrEmpty(ids)) return true;

                // Create a xmldoc and get all ids..
                var xdoc = new XmlDocument();
                xdoc.LoadXml(ids);

                // Get all ids
                var nodes = xdoc.SelectNodes(xpath);

                foreach (XmlNode node in nodes)
                {
                    if (!IsValidAndNotEmptyGuid(node.InnerText)) return true;
                }

                // All is valid and not empty guids
                return false;
            }
            catch (Exception)
            {
                return true;
            }
        }
        #endregion
        #region DBXL

        /// <summary>
        /// Resets the PI(s) with name of norrevik-data-xl-definition in the host to a new version value
        /// </summary>
        public static void ResetDbxlVersion()
        {
            // Validate the required parameters
            string[] lstRequiredParams = { 
                                                 "?version",
                                                 "?dsname"
                                             };
            ValidateParameters(lstRequiredParams, CommandConstants.RESETDBXLVERSION_ERROR_USAGE);

            // Get the function parameters
            string version = GetParamValue(RELINK_PARAMETER_VERSION, null);
            string dsname = GetParamValue(PARAM_DSNAME, null);

            // Get data source
            var nav = GetDataSource(dsname);

            // Find the subnodes
            var navPI = nav.SelectSingleNode(string.Format("/processing-instruction()[name() = \"{0}\"]", CommandConstants.NORREVIK_DBXL_PI_NAME));

            // Make sure it exists...
            if (navPI == null)
            {
                // No PI to modify; error: failure
                SetError(CommandConstants.RESETDBXLVERSION_ERROR_NO_DBXL_PI);
                SetSuccess(CommandConstants.SUCCESS_FALSE);
                return;
            }

            //// Create new node...

            // Sample PI:
            // <? norrevik-data-xl-definition version="1" filename="CompanyInformation.xml"?>
            string versionPattern = "version=\"[0-9]+\"";
            var sourcePI = navPI.Value;
            string replacedPI = sourcePI;
            if (System.Text.RegularExpressions.Regex.IsMatch(sourcePI, versionPattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            {
                if (string.IsNullOrEmpty(version))
                {
                    // Remove the version, revert to 'latest' by default
                    replacedPI = System.Text.RegularExpressions.Regex.Replace(sourcePI, versionPattern, string.Empty);

                }
                else
                {
                    replacedPI = System.Text.RegularExpressions.Regex.Replace(sourcePI, versionPattern, "version=\"" + version + "\"");
                }
            }

            // Create the new pi
            var xdoc = new XmlDocument();
            var newPI = xdoc.CreateProcessingInstruction(CommandConstants.NORREVIK_DBXL_PI_NAME, replacedPI);
            
            // Remove the old..
            if (navPI != null)
            {
                navPI.DeleteSelf();
            }

            // Insert the node into the root of the data source...
            var root = nav.SelectSingleNode("/*");
            root.InsertBefore(newPI.CreateNavigator());
            
            // Done
            SetSuccess(CommandConstants.SUCCESS_TRUE);
        }
        #endregion

        #region URL

        /// <summary>
        /// Opens the desired url in the browser (should not be required for
        /// forms opened in browser)
        /// </summary>
        public static void OpenUrlInBrowser()
        {
            // Validate the required parameters
            string[] lstRequiredParams = {
                                         CommandConstants.PARAM_URL
                                     };
            ValidateParameters(lstRequiredParams, CommandConstants.OPENURLINBROWSER_ERROR_USAGE);

            string url = GetParamValue(PARAM_URL, null);

            // Check env
            if (!OpenedInClient())
            {
                throw new RulesLibraryException(CommandConstants.OPENURLINBROWSER_ERROR_ENVIRONMENT);
            }

            try
            {
                // Use the process strategy
                System.Diagnostics.Process.Start(url);
                SetSuccess(CommandConstants.SUCCESS_TRUE);
            }
            catch (Exception ex)
            {
                throw new RulesLibraryException(string.Format(CommandConstants.OPENURLINBROWSER_ERROR, ex.Message));
            }
        }

        #endregion

        #region SQL commands
        /// <summary>
        /// Executes a SQL command given the name of the connection and the WHERE clause.
        /// The existing SQL that is in the data connection at design time will be used and the
        /// WHERE clause will be appended.
        /// </summary>
        public static void ModifySqlQuery()
        {
            // Validate params 

            var requiredParams = new string[]
                                     { PARAM_DSNAME, 
                                         "where", 
                                         "?timeout", };
            ValidateParameters(requiredParams, MODIFYSQLQUERY_ERROR_USAGE);

            // Get Params

            string dsname = GetParamValue(PARAM_DSNAME, null);
            string where = GetParamValue("where", null);
            int timeout = Convert.ToInt32(GetParamValue("timeout", "30"));

            // Use connection to run the query

            DataConnection conn = null;
            try
            {
                conn = FormHost.DataConnections[dsname];
            }
            catch (Exception)
            {
                throw new RulesLibraryException("Data Source not found.");
            }

            if (conn is AdoQueryConnection)
            {
                AdoQueryConnection queryConn = conn as AdoQueryConnection;
                if (queryConn != null)
                {
                    string defaultCommand = queryConn.Command;
                    try
                    {
                        // change the command by adding the where clause
                        string newCommand = defaultCommand + " " + where;
                        queryConn.Command = newCommand;
                        queryConn.Timeout = timeout;
                        queryConn.Execute();

                        // Success!
                        SetSuccess(CommandConstants.SUCCESS_TRUE);
                    }
                    catch (Exception ex)
                    {
                        throw new RulesLibraryException(string.Format(MODIFYSQLQUERY_ERROR, ex.Message));
                    }
                    finally
                    {
                        // reset the command
                        queryConn.Command = defaultCommand;
                    }
                }
            }
            else
            {
                throw new RulesLibraryException(MODIFYSQLQUERY_UNSUPPORTED_CONNECTION_TYPE_ERROR);
            }
        }
        #endregion

        #region Date commands

        public static void GetDayOfYear()
        {
            // Validate the required parameters
            string[] lstRequiredParams = {
                                                  "?date"
                                             };
            ValidateParameters(lstRequiredParams, GETDAYOFYEAR_ERROR_FAILED_TO_GET_DAY);

            // Get the function parameters
            string strDate = GetParamValue("date", DateTime.Today.ToShortDateString());

            DateTime dt;
            string val;
            try
            {
                dt = DateTime.Parse(strDate);
                val = dt.DayOfYear.ToString();
                // Set the value of the result in the DOM  
                SetResult(val);

                // Set success to true
                SetSuccess(CommandConstants.SUCCESS_TRUE);
            }
            catch (Exception e)
            {
                
                throw new RulesLibraryException(GETDAYOFYEAR_ERROR_FAILED_TO_GET_DAY, new[] {e.Message});
            }
        }
        
        #endregion

        #region SharePoint List
        public static void AttachToSharePointList()
        {
            PerformAttachToSharePointList();
        }

        private static void PerformAttachToSharePointList()
        {
            string[] lstRequiredParams = null;
            // Validate the required parameters
            lstRequiredParams = new[]
                                             {
                                                 CommandConstants.PARAM_DSNAME, 
                                                 "?url",
                                                 "?guid",
                                                 "id",
                                                 CommandConstants.PARAM_XPATH,
                                                 "?name",
                                                 "?namexpath",
                                                 "?uniqueName",
                                                 "?clear"
                                             };

            ValidateParameters(lstRequiredParams, CommandConstants.ATTACHTOSHAREPOINTLIST_ERROR_USAGE);

            // Get the function parameters
            string dsname = GetParamValue(PARAM_DSNAME, null);
            string url = GetParamValue(PARAM_URL, string.Empty);
            string guid = GetParamValue("guid", string.Empty);
            string id = GetParamValue("id", string.Empty);
            string xpath = GetParamValue(PARAM_XPATH, null);
            string name = GetParamValue("name", string.Empty);
            string namexpath = GetParamValue("namexpath", null);
            string uniqueName = GetParamValue("uniqueName", "no");
            bool clear = GetBoolParamValue(LISTDIRECTORY_PARAM_CLEAR, true);

            // Validate id
            int i;
            if (!int.TryParse(id, out i))
            {
                throw new RulesLibraryException(CommandConstants.ATTACHTOSHAREPOINTLIST_ERROR_INVALID_ID);
            }

            // Format name
            var nameFormat = CommandConstants.ATTACHTOSHAREPOINTLIST_FORMAT_DEFAULT;
            if (string.Equals(uniqueName, "yes", StringComparison.InvariantCultureIgnoreCase))
            {
                nameFormat = ATTACHTOSHAREPOINTLIST_FORMAT;
            }

            AttachToSharePointList_Client(dsname, url, guid, id, xpath, name, namexpath, nameFormat, clear);
        }

        /// <summary>
        /// Used to determine the client, and use the appropriate client to generate the items
        /// </summary>
        /// <param name="dsname">The name of the data connection</param>
        /// <param name="url">The url of the site</param>
        /// <param name="guid">The guid of the list</param>
        /// <param name="id">The id of the list item</param>
        /// <param name="xpath">The xpath of the attachment nodes in the main data source</param>
        /// <param name="name">The attachment name</param>
        /// <param name="namexpath">The xpath of the attachment name nodes</param>
        /// <param name="nameFormat">The format used for the attachment names</param>
        /// <param name="clear">Whether to clear existing values</param>
        internal static void AttachToSharePointList_Client(
            string dsname,
            string url,
            string guid,
            string id,
            string xpath,
            string name,
            string namexpath,
            string nameFormat,
            bool clear)
        {
            var it = GetValidNodeSet(GetDataSource(null), xpath, CommandConstants.ERROR_INVALID_XPATH);
            AttachToSharePointList_Client(dsname, url, guid, id, it, name, namexpath, nameFormat, clear);
        }
        #endregion
    }
}
