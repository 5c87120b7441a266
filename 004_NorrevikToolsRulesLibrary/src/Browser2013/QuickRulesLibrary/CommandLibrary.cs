/*
 * Refreshes form data from SharePoint list items by building one XML document of data/dataRow
 * elements. The rows come either from a secondary data source that already holds the list items
 * (the 2013 path) or from one owssvr query per item ID through a file query connection. The
 * document, with a flag saying which format it holds, goes to
 * SharePointRefreshProcessorWebService, and that processor is passed to ProcessChanges. The
 * processor looks up items, Modified values and fields in that document by ID. On the owssvr path
 * the connection's FileLocation is rewritten for every query and put back afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using System.Xml.XPath;
using Microsoft.Office.InfoPath;
using Microsoft.SharePoint;
using Norrevik.Tools.RulesLibrary.SharePoint;
using System.Web;

namespace Norrevik.Tools.RulesLibrary
{
    class SharePointRefresherWebService : SharePointListItemRefresher
    {
        protected override void GenerateSharePointListData(Mapping mapping, RefreshListItemSettings settings, string idXPath, IEnumerable<XPathNavigator> mappedNodes)
        {

            XmlDocument listData;

            //// Determine whether this is 2013 data or 2010 data.
            //2010 data has /data node under /my:myFields - the 2013 data does not contain /data node under /dfs:DataFields/ds1:settings2

            bool isOwssvrData = true;
            XPathNavigator solutionFormatVersion = Commands.FormHost.Template.Manifest.SelectSingleNode("//@solutionFormatVersion");
            if (solutionFormatVersion != null && solutionFormatVersion.Value == "3.0.0.0" && !String.IsNullOrEmpty(settings.XPathSrc))
            {
                listData = GenerateListDataDoc(settings);
                isOwssvrData = false;
            }
            else
            {
                if (!String.IsNullOrEmpty(settings.XPathSrc))
                    throw new RulesLibraryException(ERROR_INVALID_VERSION);
                listData = GenerateSharePointListData(settings.DsName, mapping);
            }
            // Either builder can return a document with no dataRow, for example when no item ID
            // matched a row. That case is recorded as a refresh error and processing stops here.
            if (listData == null || listData.SelectNodes("data/dataRow").Count == 0)
            {
                RefreshErrors.Add(String.Format(ERROR_FAILED_TO_REFRESH, REFRESHSHAREPOINTLISTITEMS_NOTHING_TO_REFRESH));
                return;
            }

            // isOwssvrData sets how the processor names fields: ows_ attributes on owssvr rows, or
            // d: child elements on 2013 rows.
            var docProcessor = new SharePointRefreshProcessorWebService(listData, Commands.FormHost.NamespaceManager, isOwssvrData);

            ProcessChanges(idXPath, settings, mapping, docProcessor, mappedNodes);
        }

        /// <summary>
        /// Builds data with one dataRow per node matched by XPathSrc in the named data source.
        /// </summary>
        private static XmlDocument GenerateListDataDoc(RefreshListItemSettings settings)
        {
            XmlDocument listData = new XmlDocument();
            listData.LoadXml("<data></data>");

            XPathNodeIterator items = Commands.GetValidNodeSet(Commands.GetDataSource(settings.DsName), settings.XPathSrc, "Error: No nodes were found using the specified XPath.");

            foreach (XPathNavigator n in items)
            {
                XmlElement dataRow = listData.CreateElement("dataRow");
                // InnerXml copies the matched node's children, not the node itself, so each
                // dataRow directly holds that item's field elements.
                dataRow.InnerXml = n.InnerXml;
                listData.DocumentElement.AppendChild(dataRow);
            }
            return listData;
        }

        private XmlDocument GenerateSharePointListData(string dsname, Mapping mapping)
        {
            XmlDocument listData = Extensions.ToXmlDocument("<data />");
            var docElement = listData.DocumentElement;

            // The named connection must be a FileQueryConnection, because the query works by
            // rewriting its FileLocation; any other connection type fails this cast.
            var ds = (FileQueryConnection)Commands.GetDataConnection(dsname);
            var owssvrSource = Commands.GetDataSource(dsname);

            // Kept so the finally block can restore the connection, because each query overwrites
            // FileLocation with an item-specific URL.
            var oldFileLocation = ds.FileLocation;

            string listGuid = mapping.ListName.ID;
            if (listGuid == null || listGuid.Trim().Length == 0)
            {
                throw new RulesLibraryException("No list GUID specified for mapping. List GUID must be specified when refreshing using owssvr.");
            }

            string columns = GetQueryColumns(mapping);
            // The list and column part of the URL is computed once; only the ID filter changes per
            // item.
            string newFileLocation = UpdateFileLocation(oldFileLocation, listGuid, mapping.ListUrl, columns);
            IEnumerable<string> shpItemIds = GetShpItemIds(mapping);

            try
            {
                // Sends one request per item ID. IDs with no matching row are skipped, so the
                // document can hold fewer rows than there are IDs.
                foreach (var shpItemId in shpItemIds)
                {
                    var dataRow = QueryDataRow(owssvrSource, listData, ds, newFileLocation, shpItemId);
                    if (dataRow != null)
                        docElement.AppendChild(dataRow);
                }

                // The schema is appended once, after the rows, so XPath data/dataRow still counts
                // only item rows. IsLookup later searches this schema for lookup columns.
                AppendSchema(listData, docElement, owssvrSource);

                return listData;
            }
            catch (Exception ex)
            {
                // A failure part-way keeps the rows already gathered: the error is recorded and
                // the partial document is returned instead of thrown.
                RefreshErrors.Add(String.Format("Error querying for SharePoint List Items for list {0}: {1}", listGuid, ex.Message));
                return listData;
            }
            finally
            {
                ds.FileLocation = oldFileLocation;
            }
        }

        private static void AppendSchema(XmlDocument doc, XmlNode docElement, XPathNavigator owssvrSource)
        {
            // If the owssvr result has no s:Schema, no schema element is added, and IsLookup then
            // finds no lookup columns.
            var schema = owssvrSource.SelectSingleNode("/xml/s:Schema", Commands.FormHost.NamespaceManager);
            if (null == schema) { return; }

            XmlElement schemaElement = doc.CreateElement("schema");
            schemaElement.InnerXml = schema.OuterXml;

            docElement.AppendChild(schemaElement);
        }

        private static XmlElement QueryDataRow(XPathNavigator owssvrSource, XmlDocument doc, FileQueryConnection owssvr, string newFileLocation, string shpItemId)
        {
            // The filter is appended to the unfiltered per-list location on every call, so filters
            // never pile up. For ID 7 this appends &FilterField1=ID&FilterValue1=7.
            string filter = "&FilterField1=ID&FilterValue1=" + shpItemId;

            owssvr.FileLocation = newFileLocation + filter;

            // The same data source navigator is read after every Execute, relying on it to reflect
            // the latest query's result.
            owssvr.Execute();
            var manager = new XmlNamespaceManager(owssvrSource.NameTable);
            manager.AddNamespace("qrs", "urn:schemas-microsoft-com:rowset");
            manager.AddNamespace("qz", "#RowsetSchema");

            // Only the first z:row is taken, because the ID filter selects a single item.
            var dataRows = owssvrSource.SelectSingleNode("/xml/qrs:data/qz:row", manager);
            if (dataRows != null)
            {
                XmlElement dataRow = doc.CreateElement("dataRow");
                dataRow.InnerXml = dataRows.OuterXml;

                return dataRow;
            }
            return null;
        }

        private static string GetQueryColumns(Mapping mappingNode)
        {
            IEnumerable<string> columns;
            var extraColumns = new List<string>
                {
                    "ID",
                    "Modified",
                };
            // Example: mapped columns Title, ID, Title and an empty one give "ID Modified Title".
            // ID and Modified always lead, because the processor looks items up by ID and reads
            // Modified.
            columns = mappingNode.GetFields()
                .Select(f => f.SharePointColumn)
                .Where(c => !string.IsNullOrEmpty(c) && !extraColumns.Contains(c))
                .Distinct();

            return string.Join(" ", extraColumns.Concat(columns).ToArray());
        }

        private static string UpdateFileLocation(string fileLocation, string listGuid, string url, string queryColumns)
        {
            // The location is unescaped first so the regexes can match the List parameter and the
            // _vti_bin segment in plain text.
            string newFileLocation = Uri.UnescapeDataString(fileLocation);
            // If either the GUID or the URL is empty, the location is returned only unescaped,
            // still pointing at the original list and site.
            if (!String.IsNullOrEmpty(listGuid) && !String.IsNullOrEmpty(url))
            {
                // Example: a base of <site>/_vti_bin/owssvr.dll?Cmd=Display&List=old&XMLDATA=TRUE
                // becomes <url>/_vti_bin/owssvr.dll?Cmd=Display&List=<guid>&Query=ID
                // Modified&XMLDATA=TRUE. The List value is swapped first, then everything before
                // /_vti_bin is replaced.
                listGuid = "List=" + listGuid + "&Query=" + queryColumns;
                string Regex1 = ".+?(?=/_vti_bin)";
                string Regex2 = @"(?<=\?|&)List=.*?(?=&|$)";
                // First regex is to find all before _vti_bin: <portalUrl>/_vti_bin/owssvr.dll
                // Second regex is to find and list parameter: List=6f23ecc0-6e8d-4e9b-bc06-5c030309ba74
                newFileLocation = Regex.Replace(Regex.Replace(newFileLocation, Regex2, listGuid), Regex1, url);
            }
            return newFileLocation;
        }
    }

    class SharePointRefreshProcessorWebService : SharePointRefreshProcessor<XmlNode, XmlNode>
    {
        protected const string ERROR_NO_MODIFIED_NODE = "Unable to find Modified field in data source.";

        private XmlDocument ListDataDoc;
        private XmlNamespaceManager NamespaceManager;
        private string OwssvrPrefix;
        private bool IsOwssvrData;

        internal SharePointRefreshProcessorWebService(XmlDocument listData, XmlNamespaceManager namespaces, bool isOwssvrData)
        {
            ListDataDoc = listData;
            NamespaceManager = namespaces;
            IsOwssvrData = isOwssvrData;
            // owssvr rows carry each column as an ows_ attribute, so "@ows_" selects attributes.
            // 2013 rows carry columns as elements in the namespace that the form's manager binds
            // to d.
            OwssvrPrefix = IsOwssvrData ? "@ows_" : "d:";
        }

        public XmlNode GetItem(string shpItemId)
        {
            // Searches the whole document for the first element whose ID field equals the given
            // string. The comparison is a string match, so "7" and "07" differ.
            return ListDataDoc.SelectSingleNode(String.Format("//*[{0}ID= '{1}']", OwssvrPrefix, shpItemId), NamespaceManager);
        }

        public DateTime? GetModifiedDateTime(XmlNode item)
        {
            XmlNode modifiedNode = item.SelectSingleNode(String.Format("{0}Modified", OwssvrPrefix), NamespaceManager);
            // A row without Modified is an error, while an unparseable Modified value yields null.
            // TryParse uses the current culture.
            if (null == modifiedNode) throw new RulesLibraryException(ERROR_NO_MODIFIED_NODE);
            DateTime modified;
            if (DateTime.TryParse(modifiedNode.InnerText, out modified)) return modified;
            return null;
        }

        public XmlNode GetField(XmlNode item, string name)
        {
            // Returns the ows_ attribute or d: element for the column, or null when the row lacks
            // it.
            return item.SelectSingleNode(OwssvrPrefix + name, NamespaceManager);
        }

        public string GetFieldValue(XmlNode item, XmlNode field)
        {
            // For an attribute, InnerText is the attribute value; for an element, it is all of its
            // text with markup dropped.
            return field == null ? null : field.InnerText;

        }

        // In 2013 data format, have to determine that the field is a lookup type and return true if so.
        public bool IsLookup(XmlNode field)
        {
            // The lookup test does not depend on the row. It looks for a schema AttributeType
            // whose name equals the field node's qualified name and whose datatype has
            // lookup='true'. The field must not be null.
            string xpathForAttributeTypeLookups = "//*[local-name() = 'AttributeType']" +
                                                  "[@name = '" + field.Name + "' and " +
                                                    "*[local-name() = 'datatype']/@*[local-name() = 'lookup'] = 'true']";
            if (ListDataDoc.SelectSingleNode(xpathForAttributeTypeLookups) == null)
            {
                return false;
            }
            return true;
        }

        public string GetFieldRichTextValue(XmlNode item, XmlNode field)
        {
            if (field == null)
            {
                return null;
            }
            // owssvr rich text is stored escaped inside the attribute, so Value returns the markup
            // as text. 2013 rows keep the markup as child nodes, which InnerXml returns.
            if (IsOwssvrData)
            {
                return field.Value;
            }
            return field.InnerXml;
        }

        public bool IsBoolean(XmlNode field)
        {
            // This processor reports no field as boolean.
            return false;
        }
    }
}
