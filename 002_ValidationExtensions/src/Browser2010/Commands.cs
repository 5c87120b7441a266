/*
 * Runs the rule commands of a form as static methods: number helpers, string helpers that work on
 * one node's value, a SQL query runner, lookup of taxonomy term set ids, user profile lookup and
 * formatting of a term's path. Most public commands follow one pattern. They declare their
 * parameter names, check them with ValidateParameters, read each value with GetParamValue and its
 * default, do the work, and then report through SetResult and SetSuccess. Failures surface as
 * RulesLibraryException with a message for each command. State is shared through FormHost's data
 * sources, data connections and namespace manager, which several helpers read and write in place.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.XPath;
using Microsoft.Office.InfoPath;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using System.Text;
using System.Globalization;

namespace Norrevik.Tools.RulesLibrary
{
    public abstract partial class Commands
    {
        /// <summary>
        /// Rounds the value down to the nearest whole number, e.g. "2.7" gives "2" and "-2.1" gives
        /// "-3". Using decimal keeps the digits exact, so the result prints without a fraction
        /// part.
        /// </summary>
        public static void Floor()
        {
            string[] parameters = new string[] {
                PARAM_VALUE
            };
            // Must run before any GetParamValue call so that a bad parameter set fails with the
            // usage message.
            ValidateParameters(parameters, FLOOR_ERROR_USAGE);
            string valueString = GetParamValue(PARAM_VALUE, null);
            try {
                // decimal.Parse uses the current culture, so the decimal separator depends on the
                // user's locale. A value outside decimal range throws OverflowException, which
                // falls to the general catch below and not the not-a-number one.
                decimal value = decimal.Parse(valueString);
                decimal floor = Math.Floor(value);
                SetResult(floor.ToString());
                SetSuccess(SUCCESS_TRUE);
            }
            catch (FormatException) {
                throw new RulesLibraryException(ERROR_VALUE_NOT_A_NUMBER);
            }
            catch {
                throw new RulesLibraryException(FLOOR_ERROR_FAILED);
            }
        }

        /// <summary>
        /// Returns e raised to the given power, e.g. "1" gives about 2.718. Large inputs make
        /// Math.Exp return positive infinity instead of throwing, so that text is passed on as a
        /// success.
        /// </summary>
        public static void Exp() {
            string[] parameters = new string[] {
                PARAM_VALUE
            };
            ValidateParameters(parameters, EXP_ERROR_USAGE);
            string valueString = GetParamValue(PARAM_VALUE, null);
            try {
                double value = double.Parse(valueString);
                double exp = Math.Exp(value);
                // ToString uses the current culture, so the result's separator matches what
                // double.Parse accepted.
                SetResult(exp.ToString());
                SetSuccess(SUCCESS_TRUE);
            }
            catch (FormatException) {
                throw new RulesLibraryException(ERROR_VALUE_NOT_A_NUMBER);
            }
            catch {
                throw new RulesLibraryException(EXP_ERROR_FAILED);
            }
        }

        /// <summary>
        /// Takes two whole numbers and returns "quotient, remainder" in a single string. For
        /// example 7 and 2 give "3, 1", and -7 and 2 give "-3, -1", because the division truncates
        /// toward zero.
        /// </summary>
        public static void DivRem() {
            string[] parameters = new string[] {
                "value1",
                "value2"
            };
            ValidateParameters(parameters, DIVREM_ERROR_USAGE);
            string value1String = GetParamValue("value1", null);
            string value2String = GetParamValue("value2", null);
            try {
                long val1 = long.Parse(value1String);
                long val2 = long.Parse(value2String);
                // Zero is caught by hand so the caller gets a dedicated message and not the
                // general failure text.
                if (val2 == 0) {
                    throw new RulesLibraryException(DIVREM_ERROR_FAILED_ZERO);
                }
                long remainder;
                long quotient = Math.DivRem(val1, val2, out remainder);
                string result = quotient.ToString() + ", " + remainder.ToString();
                SetResult(result);
                SetSuccess(SUCCESS_TRUE);
            }
            catch (RulesLibraryException) {
                throw;
            }
            catch (FormatException) {
                throw new RulesLibraryException(ERROR_VALUE_NOT_A_NUMBER);
            }
            catch {
                throw new RulesLibraryException(DIVREM_ERROR_FAILED);
            }
        }

        /// <summary>
        /// Returns the hyperbolic cosine, e.g. "0" gives "1". As with Exp, large magnitudes give
        /// infinity without an exception.
        /// </summary>
        public static void Cosh() {
            string[] parameters = new string[] {
                PARAM_VALUE
            };
            ValidateParameters(parameters, COSH_ERROR_USAGE);
            string valueString = GetParamValue(PARAM_VALUE, null);
            try {
                double value = double.Parse(valueString);
                double cosh = Math.Cosh(value);
                SetResult(cosh.ToString());
                SetSuccess(SUCCESS_TRUE);
            }
            catch (FormatException) {
                throw new RulesLibraryException(ERROR_VALUE_NOT_A_NUMBER);
            }
            catch {
                throw new RulesLibraryException(COSH_ERROR_FAILED);
            }
        }

        /// <summary>
        /// Finds where a substring occurs in the value of the node selected by xpathsrc. The result
        /// is the zero-based index, or "-1" if the substring is absent. Parameters with a leading
        /// "?" are listed that way for ValidateParameters but read without it, so their
        /// GetParamValue defaults apply.
        /// </summary>
        public static void GetIndex() {
            string[] parameters = new string[] {
                "?dsnamesrc",
                "xpathsrc",
                "string",
                "?pos"
            };
            ValidateParameters(parameters, GETINDEX_ERROR_USAGE);
            string dsnamesrc = GetParamValue("dsnamesrc", null);
            string xpathsrc = GetParamValue("xpathsrc", null);
            string substring = GetParamValue("string", null);
            string pos = GetParamValue("pos", "First");

            // GetValidNode resolves the data source (null name passed through as given) and the
            // XPath, and raises its message if nothing is selected.
            XPathNavigator nodeSrc = GetValidNode(GetDataSource(dsnamesrc), xpathsrc, "Failed to select the source node.");

            try {
                Int32 index;
                // pos must match "First" or "Last" exactly, including case. For example, with
                // value "abcabc" and substring "b", First gives 1 and Last gives 4.
                switch(pos) {
                    case "First":
                        index = nodeSrc.Value.IndexOf(substring);
                        break;
                    case "Last":
                        index = nodeSrc.Value.LastIndexOf(substring);
                        break;
                    default:
                        throw new RulesLibraryException(GETINDEX_ERROR_INVALID_POS);
                }
                SetResult(index.ToString());
                SetSuccess(SUCCESS_TRUE);
            }
            catch (RulesLibraryException) {
                throw;
            }
            catch {
                throw new RulesLibraryException(GETINDEX_ERROR);
            }
        }

        /// <summary>
        /// Removes characters from the selected node's value, starting at a zero-based position.
        /// With no count, everything from start to the end is removed. A count larger than what is
        /// left is cut down to fit.
        /// </summary>
        public static void RemoveFromString() {
            string[] parameters = new string[] {
                "?dsnamesrc",
                "xpathsrc",
                "start",
                "?count"
            };
            ValidateParameters(parameters, REMOVEFROMSTRING_ERROR_USAGE);
            string dsnamesrc = GetParamValue("dsnamesrc", null);
            string xpathsrc = GetParamValue("xpathsrc", null);
            string startString = GetParamValue("start", null);
            string countString = GetParamValue("count", null);

            XPathNavigator nodeSrc = GetValidNode(GetDataSource(dsnamesrc), xpathsrc, "Failed to select the source node.");

            int start;
            // start is required; any text that is not an int is rejected before the node value is
            // touched.
            if (!int.TryParse(startString, out start)) {
                throw new RulesLibraryException(REMOVEFROMSTRING_ERROR_INVALID_START);
            }

            int tmpCount = 0;
            // count is optional; a null countString skips parsing and leaves tmpCount at 0, which
            // the later choice ignores.
            if ((countString != null) && (!int.TryParse(countString, out tmpCount))) {
                throw new RulesLibraryException(REMOVEFROMSTRING_INVALID_COUNT);
            }

            string val = nodeSrc.Value;
            // remaining is how many characters follow start. A start past the end gives a negative
            // value and is rejected here, while start equal to the length gives 0 and removes
            // nothing.
            int remaining = val.Length - start;
            if (remaining < 0) {
                throw new RulesLibraryException(REMOVEFROMSTRING_INVALID_LENGTH);
            }
            // Example: value "abcdef", start 2, count 10 gives remaining 4, so count becomes 4 and
            // the result is "ab". With count 1 the result is "abdef". A negative start or count
            // gets past these checks, makes Remove throw, and is reported as
            // REMOVEFROMSTRING_ERROR.
            int count = ((countString != null) && (tmpCount < remaining)) ? tmpCount : remaining;
            string result = "";
            try {
                result = val.Remove(start, count);
                SetResult(result);
                SetSuccess(SUCCESS_TRUE);
            }
            catch {
                throw new RulesLibraryException(REMOVEFROMSTRING_ERROR);
            }
        }

        /// <summary>
        /// Trims characters from one or both ends of the selected node's value. side defaults to
        /// "Both" and must be "Both", "Left" or "Right" exactly.
        /// </summary>
        public static void TrimString() {
            string[] parameters = new string[] {
                "?dsnamesrc",
                "xpathsrc",
                "?chars",
                "?side"
            };
            ValidateParameters(parameters, TRIMSTRING_ERROR_USAGE);
            string dsnamesrc = GetParamValue("dsnamesrc", null);
            string xpathsrc = GetParamValue("xpathsrc", null);
            string charsString = GetParamValue("chars", null);
            string sideStr = GetParamValue("side", "Both");

            XPathNavigator nodeSrc = GetValidNode(GetDataSource(dsnamesrc), xpathsrc, "Failed to select the source node.");

            // Without a chars parameter the array stays null, and String.Trim, TrimStart and
            // TrimEnd then strip white space. Otherwise each character of the string is trimmed on
            // its own; it is not a sequence. For example, chars "xy" on "yxabcx" with side Left
            // gives "abcx".
            char[] chars = (charsString != null) ? charsString.ToCharArray() : null;

            string result = "";
            try {
                switch(sideStr) {
                    case "Both":
                        result = nodeSrc.Value.Trim(chars);
                        break;
                    case "Right":
                        result = nodeSrc.Value.TrimEnd(chars);
                        break;
                    case "Left":
                        result = nodeSrc.Value.TrimStart(chars);
                        break;
                    default:
                        throw new RulesLibraryException(TRIMSTRING_ERROR_INVALID_SIDE);
                }
                SetResult(result);
                SetSuccess(SUCCESS_TRUE);
            }
            catch (RulesLibraryException) {
                throw;
            }
            catch {
                throw new RulesLibraryException(TRIMSTRING_ERROR);
            }
        }

        /// <summary>
        /// Pads the selected node's value to a total width with one pad character. The default pad
        /// is a space on the left, so "42" with width 5 and pad "0" gives "00042". A value already
        /// at least width long comes back unchanged.
        /// </summary>
        public static void PadString() {
            string[] parameters = new string[] {
                "?dsnamesrc",
                "xpathsrc",
                "?pad",
                "width",
                "?side"
            };
            ValidateParameters(parameters, PADSTRING_ERROR_USAGE);
            string dsnamesrc = GetParamValue("dsnamesrc", null);
            string xpathsrc = GetParamValue("xpathsrc", null);
            string padString = GetParamValue("pad", " ");
            string widthString = GetParamValue("width", null);
            string sideStr = GetParamValue("side", "Left");

            XPathNavigator nodeSrc = GetValidNode(GetDataSource(dsnamesrc), xpathsrc, "Failed to select the source node.");

            int width;
            // The TryParse result is not checked here, but a failed parse leaves width at 0, so
            // the next check rejects both bad text and non-positive widths.
            int.TryParse(widthString, out width);
            if (width <= 0) {
                throw new RulesLibraryException(PADSTRING_ERROR_INVALID_WIDTH);
            }

            char pad;
            // char.TryParse succeeds only for a string of exactly one character, so an empty or
            // multi-character pad is rejected.
            if (!char.TryParse(padString, out pad)) {
                throw new RulesLibraryException(PADSTRING_ERROR_INVALID_PAD);
            }

            string result = "";
            try {
                switch(sideStr) {
                    case "Right":
                        result = nodeSrc.Value.PadRight(width, pad);
                        break;
                    case "Left":
                        result = nodeSrc.Value.PadLeft(width, pad);
                        break;
                    default:
                        throw new RulesLibraryException(PADSTRING_ERROR_INVALID_SIDE);
                }
                SetResult(result);
                SetSuccess(SUCCESS_TRUE);
            }
            catch (RulesLibraryException) {
                throw;
            }
            catch {
                throw new RulesLibraryException(PADSTRING_ERROR);
            }
        }

        /// <summary>
        /// Changes the case of the selected node's value with the current culture's rules. case
        /// defaults to "Upper" and accepts "Upper", "Lower" or "Title".
        /// </summary>
        public static void SetCase() {
            string[] parameters = new string[] {
                "?dsnamesrc",
                "xpathsrc",
                "?case"
            };
            ValidateParameters(parameters, SETCASE_ERROR_USAGE);
            string dsnamesrc = GetParamValue("dsnamesrc", null);
            string xpathsrc = GetParamValue("xpathsrc", null);
            string caseStr = GetParamValue("case", "Upper");

            XPathNavigator nodeSrc = GetValidNode(GetDataSource(dsnamesrc), xpathsrc, "Failed to select the source node.");
            string result = "";
            try {
                // Builds a CultureInfo from the current culture's name to get its TextInfo, so
                // casing follows the user's locale. For example, Turkish cultures map "i" to a
                // dotted capital I.
                TextInfo textInfo = new CultureInfo(CultureInfo.CurrentCulture.Name).TextInfo;
                switch(caseStr) {
                    case "Upper":
                        result = textInfo.ToUpper(nodeSrc.Value);
                        break;
                    case "Lower":
                        result = textInfo.ToLower(nodeSrc.Value);
                        break;
                    case "Title":
                        // ToTitleCase capitalises the first letter of each word and lowers the
                        // rest, but leaves words that are fully upper case unchanged, so "hello
                        // WORLD" becomes "Hello WORLD".
                        result = textInfo.ToTitleCase(nodeSrc.Value);
                        break;
                    default:
                        throw new RulesLibraryException(SETCASE_ERROR_USAGE);
                }
                SetResult(result);
                SetSuccess(SUCCESS_TRUE);
            }
            catch (RulesLibraryException) {
                throw;
            }
            catch {
                // The requested case name is formatted into the message so the caller can see
                // which conversion failed.
                throw new RulesLibraryException(String.Format(SETCASE_ERROR, caseStr));
            }
        }

        /// <summary>
        /// Not offered in this context: calling it always throws with a fixed message.
        /// </summary>
        private static void DeleteFile() {
            throw new RulesLibraryException("DeleteFile is not available for browser forms.");
        }

        /// <summary>
        /// Runs a SQL command through a named ADO query connection, then puts the connection's own
        /// command back. Only an AdoQueryConnection is accepted. timeout is in the units that
        /// AdoQueryConnection.Timeout uses and defaults to "30".
        /// </summary>
        public static void ExecuteSqlQuery() {
            string[] parameters = new string[] {
                PARAM_DSNAME,
                "sql",
                "?timeout"
            };
            ValidateParameters(parameters, EXECUTESQLQUERY_ERROR_USAGE);
            string dsname = GetParamValue(PARAM_DSNAME, null);
            string sql = GetParamValue("sql", null);
            // Convert.ToInt32 runs outside any try block, so a non-numeric timeout throws its
            // FormatException directly and not as a RulesLibraryException.
            int timeout = Convert.ToInt32(GetParamValue("timeout", "30"));
            DataConnection dc = null;
            try {
                // A lookup that throws becomes a "Data Source not found." error. A lookup that
                // returns null falls through to the type check and is reported as an unsupported
                // connection type.
                dc = FormHost.DataConnections[dsname];
            }
            catch (Exception) {
                throw new RulesLibraryException("Data Source not found.");
            }
            if (dc is AdoQueryConnection) {
                AdoQueryConnection adoConn = (AdoQueryConnection)dc;
                if (adoConn != null) {
                    // The connection's configured command is saved before it is overwritten. The
                    // finally block restores it so later uses of this connection run their normal
                    // query and not this SQL.
                    string Command = adoConn.Command;
                    try {
                        adoConn.Command = sql;
                        adoConn.Timeout = timeout;
                        adoConn.Execute();
                        SetSuccess(SUCCESS_TRUE);
                    }
                    catch (System.Exception e) {
                        // Any execution error, including a bad SQL string or a timeout, is wrapped
                        // with the original message formatted in.
                        throw new RulesLibraryException(String.Format(EXECUTESQLQUERY_ERROR, e.Message));
                    }
                    finally {
                        adoConn.Command = Command;
                    }
                }
            }
            else {
                throw new RulesLibraryException(EXECUTESQLQUERY_UNSUPPORTED_CONNECTION_TYPE_ERROR);
            }
        }


        /* Taxonomy Functions */
        public static void GetTermSetIds() {
            // Fills the query fields of the term-set data source with the shared service ids and
            // term set ids of the taxonomy fields on a list. Every parameter is optional: list
            // defaults to "", the source to "GetList", the destination to "GetTermSets" and
            // timeout to 30. The browser path uses the SharePoint object model, and the other path
            // queries the list through the source data connection.
            string[] parameters = new string[] {
                "?list", 
                "?dsnamesrc", 
                "?dsnamedest", 
                "?timeout"
            };
            ValidateParameters(parameters, GETTERMSETIDS_ERROR_USAGE);

            string list = GetParamValue("list", "");
            string dsnamesrc = GetParamValue("dsnamesrc", "GetList");
            string dsnamedest = GetParamValue("dsnamedest", "GetTermSets");
            string strTimeout = GetParamValue("timeout", null);
            int timeout;
            // A missing or non-numeric timeout falls back to 30 without error.
            if (!int.TryParse(strTimeout, out timeout)) {
                timeout = 30;
            }

            if (UseBrowserAPIs()) {
                UpdateTaxonomyIds_Browser(dsnamedest, list);
            }
            else {
                GetTermSetIds_Client(dsnamesrc, dsnamedest, list, timeout);
            }
        }

        /// <summary>
        /// In browser mode, reads the current sharedServiceIds and termSetIds query values from the
        /// destination source. Only when HasEmptyTermSetIds or HasEmptySspIds reports an empty
        /// value does it contact the site, collect the term set info for listName and write it
        /// back. Existing ids are therefore left alone.
        /// </summary>
        private static void UpdateTaxonomyIds_Browser(string dsnamedest, string listName) {
            XPathNavigator domSrc = GetDataSource(dsnamedest);
            // The prefix is looked up from FormHost's namespace manager, not hard-coded, so the
            // XPaths match whatever prefix the form declares for the taxonomy namespace.
            string tr = FormHost.NamespaceManager.LookupPrefix(SHAREPOINT_TAXONOMY_NAMESPACE);
            string sspIdsXPath = string.Format("/dfs:myFields/dfs:queryFields/{0}:GetTermSets/{0}:sharedServiceIds", tr);
            string termSetIdsXPath = string.Format("/dfs:myFields/dfs:queryFields/{0}:GetTermSets/{0}:termSetIds", tr);

            string sspIds = null;
            XPathNavigator node = domSrc.SelectSingleNode(sspIdsXPath, FormHost.NamespaceManager);
            if (node != null) {
                sspIds = node.Value;
            }

            string termSetIds = null;
            node = domSrc.SelectSingleNode(termSetIdsXPath, FormHost.NamespaceManager);
            if (node != null) {
                termSetIds = node.Value;
            }

            if (HasEmptyTermSetIds(termSetIds) || HasEmptySspIds(sspIds)) {
                string siteUrl = null;
                siteUrl = FormHost.ServerInfo.SharePointSiteUrl.ToString();
                List<TermSetInfo> infos = GetMetadataIDs(siteUrl, listName);
                SetTermSetParams(domSrc, infos);
            }

        }

        /// <summary>
        /// Client path. It writes the list name into the GetList query, runs that query, reads
        /// every field of type TaxonomyFieldType from the response and writes the collected term
        /// set info to the destination source. If the source cannot be resolved to a navigator,
        /// nothing is written and no success is set.
        /// </summary>
        private static void GetTermSetIds_Client(string dsnamesrc, string dsnamedest, string list, int timeout) {
            if (string.IsNullOrEmpty(list))
                list = "Shared Documents";  // default document library

            XPathNavigator domSrc = GetDataSource(dsnamesrc);

            if (domSrc != null) {

                // A local namespace manager is built on the source's name table, because this data
                // source uses its own fixed prefixes "ns2" and "dfs" for the XPaths below.
                XmlNamespaceManager nsmgr = new System.Xml.XmlNamespaceManager(domSrc.NameTable);
                nsmgr.AddNamespace("ns2", SHAREPOINT_SOAP_NAMESPACE);
                nsmgr.AddNamespace("dfs", DFS_NAMESPACE);

                string xpath = "/dfs:myFields/dfs:queryFields/ns2:GetList/ns2:listName";
                XPathNavigator node = domSrc.SelectSingleNode(xpath, nsmgr);
                if (node != null) {
                    node.SetValue(list);
                }

                // Must follow the listName assignment so the query is run for the requested list;
                // the response fields read next come from this call.
                QueryData(dsnamesrc, null, timeout);

                List<TermSetInfo> infos = new List<TermSetInfo>();
                xpath = "/dfs:myFields/dfs:dataFields/ns2:GetListResponse/ns2:GetListResult/ns2:List/ns2:Fields/ns2:Field[@Type='TaxonomyFieldType']";
                XPathNodeIterator it = domSrc.Select(xpath, nsmgr);
                TermSetInfo info;
                foreach (XPathNavigator node2 in it) {
                    // {0} is filled in with TermSetId, AnchorId or SspId to pick the Value whose
                    // sibling Name matches.
                    string xpathFilter = "//ns2:Property/ns2:Value[../ns2:Name = '{0}']";
                    GetTermSetInfoFromSchemaXml(nsmgr, node2.OuterXml, xpathFilter, out info);
                    // List.Contains uses TermSetInfo's equality, so several fields bound to the
                    // same term set only add one entry.
                    if (!infos.Contains(info))
                        infos.Add(info);
                }

                {
                    XPathNavigator domGetTermSets = GetDataSource(dsnamedest);
                    SetTermSetParams(domGetTermSets, infos);
                    SetSuccess(SUCCESS_TRUE);
                }
            }
        }

        /// <summary>Extracts values from the schema XML for a term set</summary>
        /// <param name="info">Returned result</param>
        /// <param name="xml">Schema XML</param>
        /// <param name="xpathFilter">XPath filter that specifies "TermSetId", "AnchorId" and "SspId".  Use {0} where these are defined.</param>
        /// <param name="nsmgr">XmlNamespaceManager</param>
        private static void GetTermSetInfoFromSchemaXml(XmlNamespaceManager nsmgr, string xml, string xpathFilter, out TermSetInfo info) {
            // The XPath filter is formatted once for each of the three property names. A property
            // that is not found stays null in the resulting TermSetInfo and raises no error.
            // Without a manager a new empty one is made, which fits the unprefixed filter used by
            // GetTermSetInfo.
            string sspId = null;
            string termSetId = null;
            string anchorId = null;

            // The fragment is parsed into its own document so that absolute "//" queries search
            // only this field's schema and not the whole data source.
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);

            if (nsmgr == null) {
                nsmgr = new XmlNamespaceManager(doc.NameTable);
            }

            XmlNode node = doc.SelectSingleNode(string.Format(xpathFilter, "TermSetId"), nsmgr);
            if (node != null)
                termSetId = node.InnerText;
            node = doc.SelectSingleNode(string.Format(xpathFilter, "AnchorId"), nsmgr);
            if (node != null)
                anchorId = node.InnerText;
            node = doc.SelectSingleNode(string.Format(xpathFilter, "SspId"), nsmgr);
            if (node != null)
                sspId = node.InnerText;

            info = new TermSetInfo(sspId, termSetId, anchorId);
        }

        /// <summary>
        /// Writes the term set ids into the GetTermSets query fields of the given source. It builds
        /// four parallel lists with one entry for each info in list order, so index i in each list
        /// belongs to the same term set. Nodes that are not present are skipped silently.
        /// </summary>
        private static void SetTermSetParams(XPathNavigator domGetTermSets, List<TermSetInfo> infos) {
            string tr = FormHost.NamespaceManager.LookupPrefix(SHAREPOINT_TAXONOMY_NAMESPACE);

            string sspIdsXPath = string.Format("/dfs:myFields/dfs:queryFields/{0}:GetTermSets/{0}:sharedServiceIds", tr);
            string termSetIdsXPath = string.Format("/dfs:myFields/dfs:queryFields/{0}:GetTermSets/{0}:termSetIds", tr);
            string clientVersionsXPath = string.Format("/dfs:myFields/dfs:queryFields/{0}:GetTermSets/{0}:clientVersions", tr);
            string clientTimeStampsXPath = string.Format("/dfs:myFields/dfs:queryFields/{0}:GetTermSets/{0}:clientTimeStamps", tr);
            string lcidXPath = string.Format("/dfs:myFields/dfs:queryFields/{0}:GetTermSets/{0}:lcid", tr);

            StringBuilder sbSspIds = new StringBuilder();
            StringBuilder sbTermSetIds = new StringBuilder();
            StringBuilder sbDateTimes = new StringBuilder();
            StringBuilder sbVersions = new StringBuilder();

            sbSspIds.Append("<sspIds>");
            sbTermSetIds.Append("<termSetIds>");
            sbDateTimes.Append("<dateTimes>");
            sbVersions.Append("<versions>");

            // For example, two infos with ssp ids A and B give
            // "<sspIds><sspId>A</sspId><sspId>B</sspId></sspIds>". An empty list gives just
            // "<sspIds></sspIds>". Every entry gets the same fixed time stamp and version 0.
            for (int i = 0; i < infos.Count; i++) {
                sbSspIds.AppendFormat("<sspId>{0}</sspId>", infos[i].SspId);
                sbTermSetIds.AppendFormat("<termSetId>{0}</termSetId>", infos[i].TermSetId);
                sbDateTimes.AppendFormat("<dateTime>1900-01-01T00:00:00</dateTime>");
                sbVersions.AppendFormat("<version>0</version>");
            }
            sbSspIds.Append("</sspIds>");
            sbTermSetIds.Append("</termSetIds>");
            sbDateTimes.Append("</dateTimes>");
            sbVersions.Append("</versions>");

            // The lcid is only filled when the node exists and is empty, so a value the form
            // already holds is kept.
            XPathNavigator node = domGetTermSets.SelectSingleNode(lcidXPath, FormHost.NamespaceManager);
            if (node != null && string.IsNullOrEmpty(node.Value)) {
                node.SetValue("1033");
            }

            node = domGetTermSets.SelectSingleNode(sspIdsXPath, FormHost.NamespaceManager);
            // XPathNavigator.SetValue stores the built fragment as the node's text content; it
            // does not insert it as child elements.
            if (node != null)
                node.SetValue(sbSspIds.ToString());

            node = domGetTermSets.SelectSingleNode(termSetIdsXPath, FormHost.NamespaceManager);
            if (node != null)
                node.SetValue(sbTermSetIds.ToString());

            node = domGetTermSets.SelectSingleNode(clientVersionsXPath, FormHost.NamespaceManager);
            if (node != null)
                node.SetValue(sbVersions.ToString());

            node = domGetTermSets.SelectSingleNode(clientTimeStampsXPath, FormHost.NamespaceManager);
            if (node != null)
                node.SetValue(sbDateTimes.ToString());
        }




        /// <summary>
        /// Runs the source query with the given timeout, then copies the taxonomy result into the
        /// destination. The copy is passed as a callback to DisableAutoUpdate and does not run
        /// directly.
        /// </summary>
        public static void GetTermSets_Browser(string dsnamesrc, string dsnamedest, int iTimeout) {
            QueryData(dsnamesrc, null, iTimeout);
            DisableAutoUpdate(() => { SetTaxonomyResult(dsnamesrc, dsnamedest); });
        }

        /// <summary>
        /// Collects term set info from the site's lists. An empty listName scans every list in the
        /// web. A name that parses as a GUID is looked up by id, and a missing list then yields an
        /// empty result. Any other name is used as the list's title.
        /// </summary>
        private static List<TermSetInfo> GetMetadataIDs(string siteUrl, string listName) {
            List<TermSetInfo> infos = new List<TermSetInfo>();
            // The using blocks dispose the SPSite and SPWeb opened here even if a lookup throws.
            using (SPSite site = new SPSite(siteUrl)) {
                using (SPWeb web = site.OpenWeb()) {
                    if (string.IsNullOrEmpty(listName)) {
                        // get all lists
                        foreach (SPList list in web.Lists) {
                            GetTermSetsForList(list, infos);
                        }
                    }
                    else {
                        Guid listGuid = Guid.Empty;
                        try {
                            // The Guid constructor throws on text that is not a GUID. The catch
                            // keeps listGuid as Guid.Empty, which sends the name down the title
                            // lookup branch.
                            listGuid = new Guid(listName);
                        }
                        catch (Exception) {
                            // if we couldn't parse the guid, assume it's a title
                        }
                        if (listGuid != Guid.Empty) {
                            SPList foundList = null;
                            try {
                                foundList = web.Lists[listGuid];
                            }
                            catch (Exception) {
                                // the list does not exist in the web
                            }
                            if (foundList != null) {
                                GetTermSetsForList(foundList, infos);
                            }
                        }
                        else {
                            // The title lookup has no try block, so any exception from the indexer
                            // for an unknown title propagates to the caller.
                            GetTermSetsForList(web.Lists[listName], infos);
                        }
                    }
                }
            }
            return infos;
        }

        /// <summary>
        /// Adds one TermSetInfo per field whose type display name is exactly "Managed Metadata",
        /// skipping repeats through TermSetInfo equality. The shared infos list is filled in place.
        /// </summary>
        private static void GetTermSetsForList(SPList list, List<TermSetInfo> infos) {
            TermSetInfo info;
            foreach (SPField field in list.Fields) {
                if (field.TypeDisplayName == "Managed Metadata") {
                    GetTermSetInfo(field, out info);
                    if (!infos.Contains(info))
                        infos.Add(info);
                }
            }
        }

        private static void GetTermSetInfo(SPField field, out TermSetInfo info) {
            // Object-model schema XML carries no namespace, so the filter has no prefixes and a
            // null manager is passed.
            string xpathFilter = "//Property/Value[../Name = '{0}']";
            GetTermSetInfoFromSchemaXml(null, field.SchemaXml, xpathFilter, out info);
        }


        /* Sharepoint Functions */
        public static void GetUserProfileByName() {
            // Loads a user's profile into the named data source. dsname defaults to
            // "GetUserProfileByName", and an empty user means the current user in the browser
            // path. In the client path, errors other than RulesLibraryException are recorded with
            // SetError and a false success flag; they are not thrown.
            string[] parameters = new string[]{
                "?dsname",
                "?user"
            };
            ValidateParameters(parameters, GETUSERPROFILE_ERROR_USAGE);
            string dsname = GetParamValue(PARAM_DSNAME, "GetUserProfileByName");
            string user = GetParamValue("user", "");

            // Checked up front so both paths fail early on a missing connection.
            VerifyDataConnectionExists(dsname);

            if (UseBrowserAPIs()) {
                GetUserProfile_Browser(dsname, user);
                return;
            }
            else {
                try {
                    if (!string.IsNullOrEmpty(dsname)) {
                        // The account name is written into the query fields before Execute so the
                        // web service is asked about this user.
                        SetUserProfileName(dsname, user);
                    }
                    DataConnection dc = FormHost.DataConnections[dsname];
                    if (dc == null) {
                        throw new RulesLibraryException("Data Source not found.");
                    }
                    dc.Execute();
                    SetSuccess(SUCCESS_TRUE);
                }
                catch (RulesLibraryException) {
                    throw;
                }
                catch (System.Exception e) {
                    SetError(e, e.Message);
                    SetSuccess(SUCCESS_FALSE);
                }
            }
        }

        /// <summary>
        /// Writes the account name into the query field of a GetUserProfileByName data source. It
        /// throws when the source does not exist or lacks the AccountName node, so callers can rely
        /// on the query being set once it returns.
        /// </summary>
        private static void SetUserProfileName(string dsname, string user) {
            DataSource ds = FormHost.DataSources[dsname];
            if (ds == null) {
                throw new RulesLibraryException("Data Source not found.");
            }
            XPathNavigator dom = ds.CreateNavigator();

            XmlNamespaceManager nsmgr = new XmlNamespaceManager(dom.NameTable);
            nsmgr.AddNamespace("dfs", DFS_NAMESPACE);
            nsmgr.AddNamespace("tns", "http://microsoft.com/webservices/SharePointPortalServer/UserProfileService");

            string xpath = "/dfs:myFields/dfs:queryFields/tns:GetUserProfileByName/tns:AccountName";
            XPathNavigator node = dom.SelectSingleNode(xpath, nsmgr);
            if (node == null) {
                throw new RulesLibraryException(GETUSERPROFILE_ERROR_DSERROR);
            }
            node.SetValue(user);
        }

        /// <summary>
        /// Browser path. It fills the same data source layout the web service would, but builds the
        /// data from the SharePoint object model. Old result entries are removed first, then a user
        /// is resolved and its properties are appended as PropertyData elements.
        /// </summary>
        private static void GetUserProfile_Browser(string dsname, string username) {
            SetUserProfileName(dsname, username);
            DataSource ds = null;
            XPathNavigator domGetUserProfileByName = null;
            if (!string.IsNullOrEmpty(dsname)) {
                ds = FormHost.DataSources[dsname];
            }
            if (ds == null) {
                throw new RulesLibraryException("Data Source not found.");
            }
            domGetUserProfileByName = ds.CreateNavigator();

            XmlNamespaceManager nsmgr = new XmlNamespaceManager(domGetUserProfileByName.NameTable);
            nsmgr.AddNamespace("dfs", DFS_NAMESPACE);
            nsmgr.AddNamespace("tns", "http://microsoft.com/webservices/SharePointPortalServer/UserProfileService");

            string xpath = "/dfs:myFields/dfs:dataFields/tns:GetUserProfileByNameResponse/tns:GetUserProfileByNameResult/*";
            // Clearing the previous result stops entries from an earlier lookup mixing with the
            // appended ones.
            DeleteNodes(domGetUserProfileByName.Select(xpath, nsmgr));

            string siteUrl = null;
            siteUrl = FormHost.ServerInfo.SharePointSiteUrl.ToString();

            using (SPSite site = new SPSite(siteUrl)) {
                using (SPWeb web = site.OpenWeb()) {
                    SPUser user = web.CurrentUser;

                    // The current user is used as is when no username is given or when it matches
                    // by login name, ignoring case. Otherwise EnsureUser resolves the name.
                    if (!string.IsNullOrEmpty(username) && (user == null || !string.Equals(user.LoginName, username, StringComparison.InvariantCultureIgnoreCase))) {
                        // try to find the user by their login name
                        bool oldAllowUnsafeUpdates = web.AllowUnsafeUpdates;
                        // AllowUnsafeUpdates is turned on only for EnsureUser and restored in
                        // finally, so the web's earlier setting comes back whether or not the call
                        // throws.
                        web.AllowUnsafeUpdates = true;
                        try {
                            user = web.EnsureUser(username);
                        }
                        catch (SPException) {
                            // An SPException from EnsureUser is treated as an unknown user, which
                            // leads to the not-found result below.
                            user = null;
                        }
                        finally {
                            web.AllowUnsafeUpdates = oldAllowUnsafeUpdates;
                        }
                    }
                    if (user == null) {
                        // The not-found message is written as the result text and success is set
                        // false; no exception is thrown, so the calling rule can check the flag.
                        SetResult(string.Format(GETUSERPROFILE_ERROR_USERNOTFOUND0, username));
                        SetSuccess(SUCCESS_FALSE);
                        return;
                    }

                    UpdateValues(null, user, domGetUserProfileByName, nsmgr);
                    SetSuccess(SUCCESS_TRUE);
                }
            }
        }

        /// <summary>Merges the item's values into the XML values, overwriting any common ones.</summary>
        /// <param name="item">The SPListItem</param>
        /// <param name="user">The user whose information is added when item is null</param>
        /// <param name="root">The navigator to base's outer node to append new created nodes</param>
        /// <param name="nsmgr">The XmlNamespaceManager.</param>
        /// <remarks>item can be null, then it will only update the current user information</remarks>
        private static void UpdateValues(SPListItem item, SPUser user, XPathNavigator root, XmlNamespaceManager nsmgr) {
            // root is moved to the GetUserProfileByNameResult element, and each generated
            // PropertyData fragment is appended as its child. With an item, one entry is appended
            // per field, using the field title for both the name and the value lookup. Without
            // one, seven fixed user properties are appended, with the user's Name stored under
            // "PreferredName".
            root = root.SelectSingleNode("/dfs:myFields/dfs:dataFields/tns:GetUserProfileByNameResponse/tns:GetUserProfileByNameResult", nsmgr);

            if (item != null) {
                foreach (SPField field in item.Fields) {
                    string fieldXml = GetFieldXml(field.Title, item[field.Title]);
                    root.AppendChild(fieldXml);
                }
            }
            else {
                root.AppendChild(GetFieldXml("Email", GetUserProperty(user, "Email")));
                root.AppendChild(GetFieldXml("LoginName", GetUserProperty(user, "LoginName")));
                root.AppendChild(GetFieldXml("PreferredName", GetUserProperty(user, "Name")));
                root.AppendChild(GetFieldXml("Notes", GetUserProperty(user, "Notes")));
                root.AppendChild(GetFieldXml("IsSiteAdmin", GetUserProperty(user, "IsSiteAdmin")));
                root.AppendChild(GetFieldXml("IsDomainGroup", GetUserProperty(user, "IsDomainGroup")));
                root.AppendChild(GetFieldXml("IsSiteAuditor", GetUserProperty(user, "IsSiteAuditor")));
            }

        }

        /// <summary>
        /// Maps a property name to the user's value as text. Flags become SUCCESS_TRUE or
        /// SUCCESS_FALSE. Unknown names, and any exception from reading the property, return "" and
        /// are not raised.
        /// </summary>
        private static string GetUserProperty(SPUser user, string propName) {
            string propValue = "";
            try {
                switch (propName) {
                    case "Email":
                        propValue = user.Email;
                        break;
                    case "LoginName":
                        propValue = user.LoginName;
                        break;
                    case "Name":
                        propValue = user.Name;
                        break;
                    case "Notes":
                        propValue = user.Notes;
                        break;
                    case "IsSiteAdmin":
                        propValue = user.IsSiteAdmin ? SUCCESS_TRUE : SUCCESS_FALSE;
                        break;
                    case "IsDomainGroup":
                        propValue = user.IsDomainGroup ? SUCCESS_TRUE : SUCCESS_FALSE;
                        break;
                    case "IsSiteAuditor":
                        propValue = user.IsSiteAuditor ? SUCCESS_TRUE : SUCCESS_FALSE;
                        break;
                }
            }
            catch (Exception) {
            }
            return propValue;
        }

        /// <summary>
        /// Builds one PropertyData fragment from the emptyXml template and returns it as text. It
        /// fills Name with fieldName and Value with fieldValue. Null becomes "", and if
        /// SetTypedValue rejects the value, the exception message is stored as the value.
        /// </summary>
        private static string GetFieldXml(string fieldName, object fieldValue) {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(emptyXml);
            XPathNavigator root = doc.CreateNavigator();
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
            nsmgr.AddNamespace("tns", "http://microsoft.com/webservices/SharePointPortalServer/UserProfileService");

            root.SelectSingleNode("/tns:PropertyData/tns:Name", nsmgr).SetValue(fieldName);
            try {
                object oValue = fieldValue;
                if (oValue == null) {
                    oValue = "";
                }
                root.SelectSingleNode("/tns:PropertyData/tns:Values/tns:ValueData/tns:Value", nsmgr).SetTypedValue(oValue);
            }
            catch (Exception ex) {
                root.SelectSingleNode("/tns:PropertyData/tns:Values/tns:ValueData/tns:Value", nsmgr).SetTypedValue(ex.Message);
            }
            return doc.OuterXml;
        }

        /// <summary>
        /// Writes a value to the node at xpath under baseNode if it exists. DateTime, double, int
        /// and long are converted to XML format text, with DateTime keeping its kind. Any other
        /// type, and null, writes an empty string.
        /// </summary>
        private static void SetValue(XPathNavigator baseNode, string xpath, object value) {
            XPathNavigator node = baseNode.SelectSingleNode(xpath);
            if (node != null) {
                string data = "";
                if (value != null) {
                    if (value is DateTime) {
                        data = System.Xml.XmlConvert.ToString((DateTime)value, XmlDateTimeSerializationMode.RoundtripKind);
                    }
                    else if (value is double) {
                        data = System.Xml.XmlConvert.ToString((double)value);
                    }
                    else if (value is int) {
                        data = System.Xml.XmlConvert.ToString((int)value);
                    }
                    else if (value is long) {
                        data = System.Xml.XmlConvert.ToString((long)value);
                    }
                }
                node.SetValue(data);
            }
        }



        /// <summary>
        /// Not offered in this context: calling it always throws with a fixed message.
        /// </summary>
        private static void ListDirectory() {
            throw new RulesLibraryException("ListDirectory is not available for browser forms.");
        }

        /// <summary>
        /// Returns a term's label prefixed with its path from the cached term sets source, with
        /// pathsep between the parts; pathsep defaults to ";". The path is optional, but a missing
        /// label throws. Attribute names in the XPaths are used as stored in the source.
        /// </summary>
        public static void GetTermPath() {
            string[] parameters = new string[] {
                "termId", 
                "?pathsep",
            };

            ValidateParameters(parameters, GETTERMPATH_ERROR_USAGE);
            string termId = GetParamValue("termId", null);
            string pathsep = GetParamValue("pathsep", ";");

            string dsname = "NorrevikRules_TermSets";

            XPathNavigator node = GetDataSource(dsname);

            string path = string.Format(
                "/q:NorrevikRulesTermSets/q:GetTermSets/mstns:Container/mstns:TermStore/mstns:T[@a9='{0}']/mstns:TMS/mstns:TM/@a40",
                termId);
            string labels = string.Format(
                "/q:NorrevikRulesTermSets/q:GetTermSets/mstns:Container/mstns:TermStore/mstns:T[@a9='{0}']/mstns:LS/mstns:TL/@a32",
                termId);
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(node.NameTable);
            nsmgr.AddNamespace("q", QRULES_TAXONOMY_NAMESPACE);
            nsmgr.AddNamespace("mstns", SHAREPOINT_TAXONOMY_NAMESPACE);

            // pathNode is read before node is reused for the label query, because that
            // reassignment moves the navigator away from the document root.
            XPathNavigator pathNode = node.SelectSingleNode(path, nsmgr);
            string resultPath = (pathNode != null) ? pathNode.Value : null;
            node = node.SelectSingleNode(labels, nsmgr);
            if (node == null) {
                throw new RulesLibraryException("Term label not found.");
            }
            string resultLabel = node.Value;
            if (resultPath != null && resultPath.Length > 0) {
                string foundPathSplitChar = "";
                // The stored path's separator is detected with ";" checked first. A path
                // containing both keeps ";" as its separator and leaves ":" as it is.
                if (resultPath.Contains(";")) {
                    foundPathSplitChar = ";";
                }
                else if (resultPath.Contains(":")) {
                    foundPathSplitChar = ":";
                }
                // Example: path "A;B", label "C", pathsep "/" gives "A;B/C" here, and the
                // replacement below turns it into "A/B/C". With path "A:B" and the default ";" the
                // result is "A;B;C". The replacement runs over the label too, so a separator
                // inside the label is converted as well.
                resultLabel = resultPath + pathsep + resultLabel;
                if (foundPathSplitChar != pathsep && !string.IsNullOrEmpty(foundPathSplitChar)) {
                    resultLabel = resultLabel.Replace(foundPathSplitChar, pathsep);
                }
            }
            // With no path, or an empty one, only the label is returned.
            SetResult(resultLabel);
            SetSuccess(SUCCESS_TRUE);
        }

    }

}
