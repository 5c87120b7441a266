using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.XPath;
using System.Text.RegularExpressions;
using Microsoft.Office.InfoPath;

namespace Norrevik.Tools.RulesLibrary
{
    internal class SharePointRefresherWebService : SharePointListItemRefresher
    {
        protected override void GenerateSharePointListData(Mapping mapping, RefreshListItemSettings settings,
                                                           string idXPath,
                                                           IEnumerable<XPathNavigator> mappedNodes)
        {
            XmlDocument shpData;
            bool usingFileLocation = true;

            XPathNavigator urn = Commands.FormHost.Template.Manifest.SelectSingleNode("//@solutionFormatVersion");
            if (urn != null && urn.Value == "3.0.0.0" && !String.IsNullOrEmpty(settings.XPathSrc))
            {
                shpData = GenerateListDataDoc(settings);
                // Tells the processor that these rows are element data; rows from the owssvr path
                // are attribute data.
                usingFileLocation = false;
            }
            else
            {
                if(!String.IsNullOrEmpty(settings.XPathSrc)){
                    throw new RulesLibraryException(ERROR_INVALID_VERSION);
                }
                shpData = GenerateSharePointListData(settings.DsName, mapping);
            }

            // No rows means the refresh is recorded as a failure and ProcessChanges is skipped, so
            // nothing is compared, updated or removed.
            if (shpData == null || shpData.SelectNodes("data/dataRow").Count == 0)
            {
                RefreshErrors.Add(string.Format(ERROR_FAILED_TO_REFRESH, REFRESHSHAREPOINTLISTITEMS_NOTHING_TO_REFRESH));
                return;
            }

            var processor = new SharePointRefreshProcessorWebService(shpData,
                Commands.FormHost.NamespaceManager, usingFileLocation);

            ProcessChanges(idXPath, settings, mapping, processor, mappedNodes);
        }

        //---------------------------------------------------------------------

        private static XmlDocument GenerateListDataDoc(RefreshListItemSettings settings)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<data></data>");
            XPathNodeIterator nodes = Commands.GetValidNodeSet(
                Commands.GetDataSource(settings.DsName), settings.XPathSrc, "Error: No nodes were found using the specified XPath.");
            foreach (XPathNavigator node in nodes)
            {
                XmlElement dataRow = doc.CreateElement("dataRow");
                // Only the selected node's children and text are copied into each dataRow; the
                // node's own attributes are not.
                dataRow.InnerXml = node.InnerXml;
                doc.DocumentElement.AppendChild(dataRow);
            }
            return doc;
        }

        //---------------------------------------------------------------------

        private XmlDocument GenerateSharePointListData(string dsname, Mapping mapping)
        {
            var doc = "<data />".ToXmlDocument();
            var docElement = doc.DocumentElement;

            // The SharePointLib stuff doesn't seem to work from within InfoPath (can't convert from binary)
            //   so we're going to use the owssvr.dll method of transferring data. To make it easier, we will 
            //   get the datasource from the main XML, then temporarily change the FileLocation and submit it.

            var ds = (FileQueryConnection)Commands.GetDataConnection(dsname);
            var xpathNav = Commands.GetDataSource(dsname);
            // Saved so that the finally block can restore the connection's location however the
            // queries end.
            string oldLocation = ds.FileLocation;
            string list = mapping.ListName.ID;

            if (list == null || list.Trim().Length == 0)
            {
                throw new RulesLibraryException("No list GUID specified for mapping. List GUID must be specified when refreshing using owssvr.");
            }

            string queryColumns = GetQueryColumns(mapping);
            // Builds a location that selects the list by GUID and requests only the columns from
            // GetQueryColumns.
            string newFileLocation = UpdateFileLocation(oldLocation, list, mapping.ListUrl, queryColumns);
            var shpItemIds = GetShpItemIds(mapping);

            try
            {
                foreach (string shpItemId in shpItemIds)
                {
                    // Each recorded ID gets its own query. IDs that return no row are left out of
                    // the document, and ProcessChanges later handles them as no longer present.
                    XmlElement dataRow = QueryDataRow(xpathNav, doc, ds, newFileLocation, shpItemId);
                    if (dataRow != null)
                    {
                        docElement.AppendChild(dataRow);
                    }
                }
                
                // SharePoint List Data connections allow per column promotion.                
                // If these are available, then the columns should match the mapping, except that the mapping field
                // may reference a column in the Mapping List Name that is not present in the form.                
                //
                // If we can't retrieve the schema for some reason, we're just going to have to live with the 
                // possibility of renamed fields in the Mapping List Name breaking it.
                AppendSchema(doc, docElement, xpathNav);

                return doc;                
            }
            catch (Exception ex)
            {
                // A failing query keeps the rows gathered so far and skips the schema. The error
                // is recorded, and the partial document is returned.
                RefreshErrors.Add(string.Format("Error querying for SharePoint List Items for list {0}: {1}",
                                                list, ex.Message));
                return doc;
            }
            finally
            {
                // Runs on every exit, so the connection points at its original location again
                // after the queries.
                ds.FileLocation = oldLocation;
            }
        }

        //---------------------------------------------------------------------

        private static void AppendSchema(XmlDocument doc, XmlNode docElement, XPathNavigator owssvrSource)
        {
            // Copies the s:Schema element found in the data source after the last query; IsLookup
            // later searches it for AttributeType entries.
            XPathNavigator schema = owssvrSource.SelectSingleNode("/xml/s:Schema", Commands.FormHost.NamespaceManager);
            if (schema != null)
            {
                var schemaElement = doc.CreateElement("schema");
                schemaElement.InnerXml = schema.OuterXml;
                docElement.AppendChild(schemaElement);
            }
        }

        //---------------------------------------------------------------------

        private static XmlElement QueryDataRow(XPathNavigator owssvrSource, XmlDocument doc, FileQueryConnection owssvr, string newFileLocation, string shpItemId)
        {
            var filter = "&FilterField1=ID&FilterValue1=" + shpItemId;

            // For ID 42 the filter appended to the location is "&FilterField1=ID&FilterValue1=42".
            owssvr.FileLocation = newFileLocation + filter;
            owssvr.Execute();

            XmlNamespaceManager manager = new XmlNamespaceManager(owssvrSource.NameTable);
            manager.AddNamespace("qrs", "urn:schemas-microsoft-com:rowset");
            manager.AddNamespace("qz", "#RowsetSchema");

            // Only the first row of the response is used. The whole row element, with its ows_
            // attributes, becomes the dataRow's child, and the processor's GetItem finds it there
            // by @ows_ID.
            XPathNavigator dataRow = owssvrSource.SelectSingleNode("/xml/qrs:data/qz:row", manager);
            if (dataRow != null)
            {
                XmlElement dataRowElement = doc.CreateElement("dataRow");
                dataRowElement.InnerXml = dataRow.OuterXml;
                return dataRowElement;
            }
            return null;
        }

        //---------------------------------------------------------------------

        private static string GetQueryColumns(Mapping mappingNode)
        {
            var columns = new List<string>();
            // ID and Modified always come first, then the mapping's columns with empty names and
            // duplicates removed. For example, fields Title, ID, Title and an empty column give
            // "ID Modified Title".
            columns.Add("ID");
            columns.Add("Modified");

            var fromFields = from f in mappingNode.GetFields()
                         select f.SharePointColumn;            

            var queryColumns =
                from c in fromFields
                where !(string.IsNullOrEmpty(c) || columns.Contains(c))
                select c;

            var distinctColumns = queryColumns.Distinct();
            var allColumns = columns.Concat(distinctColumns);

            return string.Join(" ", allColumns.ToArray());
        }

        //---------------------------------------------------------------------

        private static string UpdateFileLocation(string fileLocation, string listGuid,
                                                 string url, string queryColumns)
        {
            // The location is unescaped first, so the rewritten location is returned unescaped.
            string loc = Uri.UnescapeDataString(fileLocation);
            if (!string.IsNullOrEmpty(listGuid) && !string.IsNullOrEmpty(url))
            {
                listGuid = "List=" + listGuid + "&Query=" + queryColumns;
                var rxReplaceConn = ".+?(?=/_vti_bin)";
                var rxReplaceList = "(?<=\\?|&)List=.*?(?=&|$)";

                // The List parameter is replaced first, keeping the parameters around it, and then
                // everything before /_vti_bin is replaced by the mapping's URL. For example, "<old
                // site>/_vti_bin/owssvr.dll?Cmd=Display&List=X&XMLDATA=TRUE" becomes
                // "<url>/_vti_bin/owssvr.dll?Cmd=Display&List=<guid>&Query=ID
                // Modified&XMLDATA=TRUE". A location with no List parameter gets none added.
                loc = Regex.Replace(Regex.Replace(loc, rxReplaceList, listGuid), rxReplaceConn, url);
            }

            return loc;
        }
    }
}
