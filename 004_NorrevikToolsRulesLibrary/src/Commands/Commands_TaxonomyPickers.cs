/*
 * Provides the taxonomy commands, which read and fill a term-set data source,
 * NorrevikRules_TermSets by default. GetTermPath looks up one term's path and label there and
 * joins them with a chosen separator. GetTermsByLabel and GetTermSets first run a query
 * connection, then copy its results into the destination inside DisableAutoUpdate. GetTermsByLabel
 * flattens the results into delimited text, while GetTermSets inserts the parsed term-set XML. The
 * private helpers check GUID text and XML lists of GUIDs.
 */
namespace Norrevik.Tools.RulesLibrary
{
    using System;
    using System.Linq;
    using System.Web;
    using System.Xml;
    using System.Xml.XPath;
    using System.Xml.Xsl;

    using System.Drawing.Imaging;

    using Microsoft.Office.InfoPath;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Utilities;


    public abstract partial class Commands
    {

        /// <summary>
        /// Tracing a path "A;B", label "C" and pathsep ":": the path contains ";", so termLabel
        /// becomes "A;B:C" and then "A:B:C" after replacing ";" with ":".
        /// </summary>
        public static void GetTermPath()
        {
            string[] requiredParameters = new string[] { "termId", "?pathsep" };
            ValidateParameters(requiredParameters, GETTERMPATH_ERROR_USAGE);
            string termId = GetParamValue("termId", null);
            string pathSep = GetParamValue("pathsep", ";");
            string destDataSourceName = "NorrevikRules_TermSets";

            // Get the data sources
            XPathNavigator destDataSourceRoot = GetDataSource(destDataSourceName);

            // termId sits inside single quotes in the predicate, so it must not itself contain a
            // single quote.
            string xpath = string.Format("/q:NorrevikRulesTermSets/q:GetTermSets/mstns:Container/mstns:TermStore/mstns:T[@a9='{0}']/mstns:TMS/mstns:TM/@a40", termId);
            string xpathLabel = string.Format("/q:NorrevikRulesTermSets/q:GetTermSets/mstns:Container/mstns:TermStore/mstns:T[@a9='{0}']/mstns:LS/mstns:TL/@a32", termId);
            XmlNamespaceManager ns = new XmlNamespaceManager(destDataSourceRoot.NameTable);
            ns.AddNamespace("q", QRULES_TAXONOMY_NAMESPACE);
            ns.AddNamespace("mstns", SHAREPOINT_TAXONOMY_NAMESPACE);

            // A missing path is allowed and leaves the bare label, but a missing label throws
            // "Term not found".
            XPathNavigator node = destDataSourceRoot.SelectSingleNode(xpath, ns);
            string termPath = (node != null) ? node.Value : null;
            node = destDataSourceRoot.SelectSingleNode(xpathLabel, ns);
            if (node == null)
            {
                throw new RulesLibraryException(string.Format("Term not found: {0}", termId));
            }
            string termLabel = node.Value;

           // Check if there is an existing path value..
           if ((termPath != null) && (termPath.Length > 0))
           {
                // Get the path delim character..
                string pathDelimChar = "";

                // Expecting either ":" or ";" as the path separator
                if (termPath.Contains(";"))
                    pathDelimChar = ";";
                else if (termPath.Contains(":"))
                    pathDelimChar = ":";

                termLabel = termPath + pathSep + termLabel;

                // if the supplied pathsep is different - replace with the supplied one...
                if ((pathDelimChar != pathSep) && (!string.IsNullOrEmpty(pathDelimChar)))
                {
                    termLabel = termLabel.Replace(pathDelimChar, pathSep);
                }
            }
            // Store the Result..
            SetResult(termLabel);
            SetSuccess(SUCCESS_TRUE);
        }


        public static void GetTermsByLabel()
        {
            string[] requiredParameters = new string[] { "?dsnamesrc", "?dsnamedest", "?timeout" };
            ValidateParameters(requiredParameters, GETTERMSBYLABEL_ERROR_USAGE);
            string dsnamesrc = GetParamValue("dsnamesrc", null);
            string dsnamedest = GetParamValue("dsnamedest", null);
            string timeout = GetParamValue("timeout", null);

            // Empty or missing names fall back to the GetTermsByLabel source and the
            // NorrevikRules_TermSets destination.
            if (string.IsNullOrEmpty(dsnamesrc)) dsnamesrc = "GetTermsByLabel";
            if (string.IsNullOrEmpty(dsnamedest)) dsnamedest = "NorrevikRules_TermSets";

            int iTimeout;
            // A missing or non-numeric timeout becomes 30 seconds.
            if (!int.TryParse(timeout, out iTimeout))
            {
                iTimeout = 30; // seconds
            }

            // The query runs before either data source is read, so domSource holds fresh results.
            QueryData(dsnamesrc, null, iTimeout);
            XPathNavigator domSource = GetDataSource(dsnamesrc);
            XPathNavigator domDest = GetDataSource(dsnamedest);

            System.Action act = () =>
                                    {
                                        string mname, tname, tpname, tpath, sspid, termsetid, termid, tpid, tpidcreated, tsidname, tsidpath;

                                        // Ensures that we don't update the results if the XPath to process is blank.
                                        if (TaxonomyPickerControlInfo.XML_TAXTERMPROCESSING_FULL_XPATH == "")
                                            return;

                                        // The result field is found through
                                        // TaxonomyPickerControlInfo.XML_SOURCE_RESULT_LOCATION
                                        // with the form's namespace manager.
                                        XPathNavigator destNavigator = domDest.SelectSingleNode(TaxonomyPickerControlInfo.XML_SOURCE_RESULT_LOCATION, FormHost.NamespaceManager);

                                        // The prefix is looked up from the form's namespace
                                        // manager rather than fixed, so the path follows whatever
                                        // prefix the form binds to the taxonomy namespace.
                                        XPathNodeIterator nodes = domSource.Select(string.Format("/{0}:NorrevikRulesGetTerms/{0}:GroupTerm", FormHost.NamespaceManager.LookupPrefix(QRULES_TAXONOMY_NAMESPACE)), FormHost.NamespaceManager);
                                        if (nodes.Count > 0)
                                        {
                                            // The field is cleared only when at least one
                                            // GroupTerm exists, so an empty query keeps the
                                            // previous text.
                                            destNavigator.SetValue(QRULES_EMPTYSTRING);

                                            foreach (XPathNavigator node in nodes)
                                            {
                                                // A GroupTerm whose mname equals this exact text
                                                // adds its eleven named fields joined by ";", with
                                                // no trailing ";".
                                                if (node.SelectSingleNode("./mname[. = 'ManagedPropertyCopy : ManagedPropertyCopy.CopyIndex0_1460045765']", FormHost.NamespaceManager) != null)
                                                {
                                                    mname = (string)node.SelectSingleNode("./mname[. = 'ManagedPropertyCopy : ManagedPropertyCopy.CopyIndex0_1460045765']", FormHost.NamespaceManager).TypedValue;
                                                    tname = (string)node.SelectSingleNode("./tname", FormHost.NamespaceManager).TypedValue;
                                                    tpname = (string)node.SelectSingleNode("./tpname", FormHost.NamespaceManager).TypedValue;
                                                    tpath = (string)node.SelectSingleNode("./tpath", FormHost.NamespaceManager).TypedValue;
                                                    sspid = (string)node.SelectSingleNode("./sspid", FormHost.NamespaceManager).TypedValue;
                                                    termsetid = (string)node.SelectSingleNode("./termsetid", FormHost.NamespaceManager).TypedValue;
                                                    termid = (string)node.SelectSingleNode("./termid", FormHost.NamespaceManager).TypedValue;
                                                    tpid = (string)node.SelectSingleNode("./tpid", FormHost.NamespaceManager).TypedValue;
                                                    tpidcreated = (string)node.SelectSingleNode("./tpidcreated", FormHost.NamespaceManager).TypedValue;
                                                    tsidname = (string)node.SelectSingleNode("./tsidname", FormHost.NamespaceManager).TypedValue;
                                                    tsidpath = (string)node.SelectSingleNode("./tsidpath", FormHost.NamespaceManager).TypedValue;

                                                    destNavigator.SetValue(destNavigator.Value + mname + ";" + tname + ";" + tpname + ";" + tpath + ";" + sspid + ";" + termsetid + ";" + termid + ";" + tpid + ";" + tpidcreated + ";" + tsidname + ";" + tsidpath);
                                                }
                                                else
                                                {
                                                    // Any other GroupTerm adds all of its child values
                                                    // joined by ":" plus a final ";", so children x, y
                                                    // and z add "x:y:z;". Aggregate throws
                                                    // InvalidOperationException for a GroupTerm with no
                                                    // children.
                                                    var r = from XPathNavigator navigator in node.Select("*", FormHost.NamespaceManager)
                                                            select navigator.ToString();

                                                    destNavigator.SetValue(destNavigator.Value + r.Aggregate((x, y) => x + ":" + y) + ";");
                                                }
                                            }

                                        }
                                    };

            DisableAutoUpdate(act);

            SetSuccess(SUCCESS_TRUE);
        }


        #region GetTermSets

        public static void GetTermSets()
        {
            string[] requiredParameters = new string[] { "?dsnamesrc", "?dsnamedest", "?timeout" };
            ValidateParameters(requiredParameters, GETTERMSETS_ERROR_USAGE);

            // Defaults are the GetTermSets source and the NorrevikRules_TermSets destination.
            string dsnamesrc = GetParamValue("dsnamesrc", "GetTermSets");
            string dsnamedest = GetParamValue("dsnamedest", "NorrevikRules_TermSets");

            string timeout = GetParamValue("timeout", null);
            int iTimeout;
            if (!int.TryParse(timeout, out iTimeout))
            {
                iTimeout = 30; // seconds
            }

            if (UseBrowserAPIs())
            {
                GetTermSets_Browser(dsnamesrc, dsnamedest, iTimeout);
            }
            else
            {
                GetTermSets_Client(dsnamesrc, dsnamedest, iTimeout);
            }
        }

        /// <summary>
        /// Query and copy run inside DisableAutoUpdate. Timeouts and other errors are not thrown
        /// but recorded as an error with SUCCESS_FALSE.
        /// </summary>
        private static void GetTermSets_Client(string dsnamesrc, string dsnamedest, int iTimeout)
        {
            System.Action act = () =>
                                    {
                                        try
                                        {
                                            QueryData(dsnamesrc, null, iTimeout);
                                            SetTaxonomyResult(dsnamesrc, dsnamedest);
                                        }
                                        catch (TimeoutException te)
                                        {
                                            SetError(te.Message);
                                            SetSuccess(SUCCESS_FALSE);
                                        }
                                        catch (Exception e)
                                        {
                                            SetError(e.Message);
                                            SetSuccess(SUCCESS_FALSE);
                                        }
                                    };

            DisableAutoUpdate(act);
        }

        /// <summary>
        /// Incorporate the Taxonomy addition into the original
        /// data source
        /// </summary>
        private static void SetTaxonomyResult(string dsnamesrc, string dsnamedest)
        {
            // Both prefixes come from the form's namespace manager, one for the SharePoint
            // taxonomy namespace and one for the QRules taxonomy namespace.
            string prefix = FormHost.NamespaceManager.LookupPrefix(SHAREPOINT_TAXONOMY_NAMESPACE);
            XPathNavigator sourceRoot = GetDataSource(dsnamesrc);
            string destPrefix = FormHost.NamespaceManager.LookupPrefix(QRULES_TAXONOMY_NAMESPACE);
            string xpath = string.Format("/dfs:myFields/dfs:dataFields/{0}:GetTermSetsResponse/{0}:GetTermSetsResult", prefix);
            // Get the data sources
            XPathNavigator destDataSourceRoot = GetDataSource(dsnamedest);

            // Grab the Output data
            XPathNavigator node = sourceRoot.SelectSingleNode(xpath, FormHost.NamespaceManager);
            // An absent or empty result records GETTERMSETS_ERROR_NORESULTS and leaves the
            // destination untouched.
            if ((node == null) || (string.IsNullOrEmpty(node.Value)))
            {
                SetError(GETTERMSETS_ERROR_NORESULTS);
                SetSuccess(SUCCESS_FALSE);
            }
            else
            {
                // The data is escaped at this point..
                // Load the XML data into an XMLDocument
                XmlDocument doc = new XmlDocument();
                // The result node holds the term-set XML as text, so LoadXml parses it into a
                // document.
                doc.LoadXml(node.Value);

                // Re-wrapping the element in a root that has the taxonomy namespace as default
                // lets the prefixed /prefix:root path select it. The root's InnerXml is then
                // exactly the original element.
                doc.LoadXml(string.Format("<root xmlns=\"{0}\">", SHAREPOINT_TAXONOMY_NAMESPACE) + doc.DocumentElement.OuterXml + "</root>");
                xpath = string.Format("/{0}:root", prefix);

                XmlNode doc4Insertion = doc.SelectSingleNode(xpath, FormHost.NamespaceManager);

                //Insert data into destination node..
                xpath = string.Format("/{0}:NorrevikRulesTermSets/{0}:GetTermSets", destPrefix);
                XPathNavigator destTermSets = destDataSourceRoot.SelectSingleNode(xpath, FormHost.NamespaceManager);
                // Replaces all existing content of GetTermSets in the destination with the new
                // term sets.
                destTermSets.InnerXml = doc4Insertion.InnerXml;

                SetSuccess(SUCCESS_TRUE);
            }
        }
        #endregion

        /// <summary>
        /// Returns false for null, malformed text and Guid.Empty, and true only for any other
        /// parseable GUID.
        /// </summary>
        private static bool IsValidAndNotEmptyGuid(string guidString)
        {
            try
            {
                Guid guid = new Guid(guidString);
                return !guid.Equals(Guid.Empty);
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
        /// Returns true for empty input, unparseable XML, or any selected node that is not a valid
        /// non-empty GUID. It returns false when every selected node passes, including when the
        /// xpath selects no nodes; for example,
        /// &lt;sspIds&gt;&lt;sspId&gt;…&lt;/sspId&gt;&lt;/sspIds&gt; is judged by each sspId
        /// element's text.
        /// </summary>
        private static bool HasEmptyIds(string ids, string xpath)
        {
            try
            {
                if (string.IsNullOrEmpty(ids))
                    return true;

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(ids);
                XmlNodeList idNodes = doc.SelectNodes(xpath);
                foreach (XmlNode idNode in idNodes)
                {
                    if (!IsValidAndNotEmptyGuid(idNode.InnerText))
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
    }
}
