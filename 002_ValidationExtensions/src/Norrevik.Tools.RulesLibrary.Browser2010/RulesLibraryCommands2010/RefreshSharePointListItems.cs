/*
 * Refreshes form nodes from SharePoint list items one mapping at a time, recursing into child
 * mappings with the parent's selected nodes as their base. For each mapping it resolves the id
 * path, selects the source nodes, checks that an id element and its qRulesLastModified attribute
 * exist, then calls the subclass's GenerateSharePointListData; the OM subclass in turn calls
 * ProcessChanges with a processor over the fetched items. ProcessChanges compares each recorded
 * SharePointItem's LastModified with the list's Modified value and, in update mode, rewrites stale
 * fields or removes items gone from the list. Errors and report text accumulate in two instance
 * members shared by the whole recursive run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.XPath;
using System.Text.RegularExpressions;
using Microsoft.Office.InfoPath;
using System.Reflection;
using Microsoft.SharePoint;
using System.Web.UI.WebControls;

namespace Norrevik.Tools.RulesLibrary
{
    /// <summary>
    /// Retrieves and updates SharePoint list data.
    /// </summary>
    abstract class SharePointListItemRefresher : Command
    {
        /// <summary>
        /// Collects error messages across every mapping and child mapping processed by this
        /// instance; entries are only ever added.
        /// </summary>
        internal List<string> RefreshErrors = new List<string>();
        /// <summary>
        /// Human-readable progress text appended by every step, including skipped mappings and
        /// match counts.
        /// </summary>
        internal StringBuilder ListRefreshReport = new StringBuilder();

        protected const string ERROR_FAILED_TO_REFRESH = "Failed to refresh list items: {0}";
        protected const string ERROR_INVALID_VERSION = "/xpathsrc parameter is only for use in InfoPath 2010.";
        protected const string REFRESHSHAREPOINTLISTITEMS_NOTHING_TO_REFRESH = "No list items to refresh. Verify parameters are correct.";
        protected const string UNABLE_TO_FIND_LASTMODIFIED_ATT = "Unable to find qRulesLastModified attribute.";
        protected const string UNABLE_TO_UPDATE_RT_NODE = "Unable to update rich text node for item {0}.";

        #region Abstract members
        /// <summary>
        /// Generates the SharePoint list item data by consulting the mapping definition and source data.
        /// </summary>
        /// <param name="mapping">The mapping that determines how SharePoint list data is generated.</param>
        /// <param name="settings">The global settings for the refresh command.</param>
        /// <param name="idXPath">The primary key XPath. This uniquely identifies list item(s) corresponding to a source data element.</param>
        /// <param name="mappedNodes">The mapped (source) nodes to generate list data from.</param>
        protected abstract void GenerateSharePointListData(Mapping mapping, RefreshListItemSettings settings, string idXPath, IEnumerable<XPathNavigator> mappedNodes);
        #endregion

        /// <summary>
        /// Entry point for one mapping and also the recursion step for children; the refresh runs
        /// inside Commands.DisableAutoUpdate.
        /// </summary>
        internal void RefreshSharePointListItems(RefreshListItemSettings settings, Mapping mapping, IEnumerable<XPathNavigator> baseNodes)
        {
            Commands.DisableAutoUpdate(() => RefreshListItemsSafe(settings, mapping, baseNodes));
        }

        /// <summary>
        /// Updates the list item with nodes from the mapped node set.
        /// </summary>
        /// <param name="settings">The command settings.</param>
        /// <param name="mapping">The mapping definition.</param>
        /// <param name="baseNodes">The base node set that will contain the SharePoint list item nodes.</param>
        private void RefreshListItemsSafe(RefreshListItemSettings settings, Mapping mapping, IEnumerable<XPathNavigator> baseNodes)
        {
            // Any exception is turned into a RefreshErrors entry, so a failure in one mapping or
            // child mapping stops only that mapping and its children, and sibling mappings still
            // run.
            try
            {
                string idXPathRelative = SubmitToSharePointList.GetIdPath(mapping, settings.IdXPath);
                if (string.IsNullOrEmpty(idXPathRelative))
                {
                    NoteSkippedMappingNoId(mapping);
                    return; //No path to id field no longer continue.
                }

                var mappedNodes = SelectNodesToRefresh(baseNodes, mapping);
                if (!mappedNodes.Any())
                {
                    NoteSkippedMappingNoItems(mapping);
                    return; //The mapped node options are set that generate no SharePoint List data.
                }

                // The id and timestamp attribute are checked before UpdateFormItemList and the
                // list query so a misconfigured mapping fails early with a specific message.
                CheckIdNode(mapping, idXPathRelative, mappedNodes);
                SharePointCommon.UpdateFormItemList(mappedNodes, Commands.FormHost.NamespaceManager, idXPathRelative, mapping);

                GenerateSharePointListData(mapping, settings, idXPathRelative, mappedNodes);
                // Children run after the parent's data is refreshed and receive the parent's
                // mapped nodes as their base nodes.
                ProcessChildMappings(settings, mapping, mappedNodes);
            }
            catch (Exception ex)
            {
                var exMessage = ex.Message;
                RefreshErrors.Add(string.Format(ERROR_FAILED_TO_REFRESH, exMessage));
            }
        }

        private void ProcessChildMappings(RefreshListItemSettings settings, Mapping mapping, IEnumerable<XPathNavigator> mappedNodes)
        {
            IEnumerable<Mapping> childMappings = settings.Mappings.GetChildMappings(mapping);
            foreach (Mapping childMapping in childMappings)
            {
                RefreshSharePointListItems(settings, childMapping, mappedNodes);
            }
        }

        /// <summary>
        /// Selects all source nodes that will generate SharePoint List items.
        /// </summary>
        /// <param name="baseNodes">A set of nodes where we can select nodes from.</param>
        /// <param name="mapping">The mapping that defines how to select nodes.</param>
        private IEnumerable<XPathNavigator> SelectNodesToRefresh(IEnumerable<XPathNavigator> baseNodes, Mapping mapping)
        {
            // A mapping without a base path uses "." so each base node itself becomes a mapped
            // node.
            string nodePath = (mapping.HasBasePath ? mapping.BasePath : ".");
            // ToList evaluates the selection once, so the Any check and later enumerations see the
            // same nodes.
            var nodesWithSourceData = baseNodes.SelectMany(n => GetNodes(n, nodePath)).ToList();
            return nodesWithSourceData;
        }

        /// <summary>
        /// Gets a collection of nodes with element Ids.
        /// </summary>
        /// <param name="nodes">The nodes to search.</param>
        /// <param name="idXPath">The path of element Id within this nodes.</param>
        /// <returns>An enumerable set of <see cref="SharePoint.INodeWithId"/> objects that contain the <see cref="XPathNavigator"/> and <code>Id</code> strings.</returns>
        protected IEnumerable<SharePoint.INodeWithId> GetNodesWithIds(IEnumerable<XPathNavigator> nodes, string idXPath)
        {
            // Nodes whose id element is missing are dropped; an id element with an empty value is
            // kept with ID "".
            return nodes.Select(n => new SharePoint.NodeWithId { ID = GetIdOrNull(n, idXPath), Node = n }).Where(n => n.ID != null).Cast<SharePoint.INodeWithId>();
        }

        private string GetIdOrNull(XPathNavigator node, string idPath)
        {
            var eleId = Commands.GetNode(node, idPath);
            return eleId == null ? null : eleId.Value;
        }

        private void NoteSkippedMappingNoId(Mapping mapping)
        {
            LogMappingNotice(mapping, "Skipping mapping{0}. No ID XPath specified.\n");
        }

        private void NoteSkippedMappingNoItems(Mapping mapping)
        {
            LogMappingNotice(mapping, "Skipping mapping{0}. No nodes to refresh.");
        }

        /// <summary>
        /// The name is inserted with a leading space and quotes: a mapping named Orders gives
        /// "Skipping mapping 'Orders'. No nodes to refresh."; an unnamed one gives "Skipping
        /// mapping. No nodes to refresh."
        /// </summary>
        private void LogMappingNotice(Mapping mapping, string messageFormat)
        {
            var mappingName = (string.IsNullOrEmpty(mapping.MappingName) ? "" : " '" + mapping.MappingName + "'");
            ListRefreshReport.AppendFormat(messageFormat, mappingName);
        }

        protected void UpdateLastModified(string id, DateTime shpModifiedValue, XPathNavigator itemToUpdate)
        {
            // The timestamp attribute is found by local-name prefix on the id element, and the new
            // value is written as "yyyy-MM-dd HH:mm:ss"; a missing attribute is logged as an
            // error, not thrown.
            var modifiedNode = itemToUpdate.SelectSingleNode(id + "/@*[starts-with(local-name(), 'qRulesLastModified')]", Commands.FormHost.NamespaceManager);
            if (modifiedNode != null)
            {
                modifiedNode.SetValue(shpModifiedValue.ToString("yyyy-MM-dd HH:mm:ss"));
            }
            else
            {
                RefreshErrors.Add(UNABLE_TO_FIND_LASTMODIFIED_ATT);
            }
        }

        /// <summary>
        /// IDs are compared with ordinal string equality, so "7" and "07" do not match; the first
        /// match is cloned so the caller can move or delete it without affecting the stored
        /// navigator.
        /// </summary>
        protected XPathNavigator GetItemToUpdate(IEnumerable<SharePoint.INodeWithId> availableNodes, string shpItemId)
        {
            return availableNodes
                .Where(n => n.ID.Equals(shpItemId))
                .Select(n => n.Node.Clone())
                .FirstOrDefault();
        }

        /// <summary>
        /// Compares against the count of all recorded items, including ones not found in the list,
        /// so "All items match" needs every recorded item to be present and current.
        /// </summary>
        protected  void CheckForAllMatch(XPathNodeIterator shpItems, int matchCount)
        {
            if (matchCount > 0)
            {
                ListRefreshReport.Append((matchCount == shpItems.Count) ? "All items match. " : matchCount + " matching items found. ");
            }
        }

        /// <summary>
        /// In update mode a repeating node is deleted outright, while a non-repeating one keeps its
        /// data and only has its id cleared. If no form node carries the id, the exception aborts
        /// the rest of this mapping through RefreshListItemsSafe's catch.
        /// </summary>
        protected  void HandleNoLongerPresentItem(RefreshListItemSettings settings, Mapping mapping, IEnumerable<SharePoint.INodeWithId> nodesWithIds, string idXPath, string shpItemId)
        {
            ListRefreshReport.Append("Item " + shpItemId + " is no longer present in SharePoint List. ");

            if (settings.IsUpdate)
            {
                var itemToUpdate = GetItemToUpdate(nodesWithIds, shpItemId);

                if (itemToUpdate != null)
                {
                    if (mapping.IsRepeating)
                    {
                        itemToUpdate.DeleteSelf();
                    }
                    else
                    {
                        //Clears Id element ForRecord
                        Commands.SetNodeValue(itemToUpdate, idXPath, "");
                        ListRefreshReport.Append("Delete not available for non-repeating items. Id field has been cleared. ");
                    }
                }
                else
                {
                    //unexpected situation.
                    throw new RulesLibraryException("Unexpected error could not find item to delete with ID '" + shpItemId + "'");
                }
            }
        }

        /// <summary>
        /// Strips a lookup value to its id: "12;#Oslo" becomes "12"; a value without the "digits;#"
        /// prefix is returned unchanged.
        /// </summary>
        protected static string GetIdPortion(string fieldValue)
        {
            return RxGetShpLookupId.Replace(fieldValue, "${id}");
        }

        private static Regex RxGetShpLookupId = new Regex(@"^(?<id>\d+);#.+");
        /// <summary>
        /// Matches an attribute value with no quotes inside a tag, so "&lt;td width=50&gt;" can be
        /// rewritten as "&lt;td width="50"&gt;".
        /// </summary>
        private static Regex RxUnquotedAttributes = new Regex(@"(?<=<(?:[^<>""]*""[^""]*"")*[^<>""]*\w+\s*=\s*)(?!"")[^\s>]*(?=[^<>]*>)");

        /// <summary>
        /// A null value leaves the field untouched; an empty string clears its children and adds
        /// nothing. Otherwise the HTML is wrapped in an XHTML div so InfoPath treats it as rich
        /// text.
        /// </summary>
        protected void SetRichTextValue(string shpItemId, XPathNavigator targetField, string sourceFieldValue)
        {
            if (sourceFieldValue == null)
            {
                return;
            }

            //Add quotes around attributes without quotes (which cause SetInnerText to throw an error)
            string sourceFieldUpdated = RxUnquotedAttributes.Replace(sourceFieldValue, @"""$0""");

            //browsers convert nbsp to unicode whitespace which does not validate according to InfoPath, convert it back to ampersand format.
            sourceFieldUpdated = sourceFieldUpdated.Replace("&nbsp;", "&#xA0;");

            //Maintain the same value if we get an exception.
            string innerXml = targetField.InnerXml;
            try
            {
                var children = targetField.SelectChildren(XPathNodeType.All);
                Commands.DeleteNodes(children);

                //set the HTML value to the targetField as parsed xml
                if (!string.IsNullOrEmpty(sourceFieldUpdated))
                {
                    targetField.AppendChild("<div xmlns=\"http://www.w3.org/1999/xhtml\">" + sourceFieldUpdated + "</div>");
                }
            }
            catch (Exception)
            {
                var errorUpdatingValue = string.Format(UNABLE_TO_UPDATE_RT_NODE, shpItemId);
                ListRefreshReport.Append(errorUpdatingValue + " ");
                RefreshErrors.Add(errorUpdatingValue);
                // Restores the previous content after a failed parse; a failure during restore is
                // ignored so the original error report still stands.
                try
                {
                    targetField.InnerXml = innerXml;
                }
                catch { }
            }
        }

        /// <summary>
        /// Passes when at least one mapped node has the id element and at least one of those has
        /// the timestamp attribute; nodes lacking either are not rejected individually.
        /// </summary>
        private static void CheckIdNode(Mapping mapping, string idPath, IEnumerable<XPathNavigator> nodes)
        {
            var eleId = nodes.Select(n => Commands.GetNode(n, idPath)).Where(n => n != null);
            if (!eleId.Any())
            {
                throw new RulesLibraryException(String.Format("Failed to select node for SharePoint List Id: {0}", idPath));
            }

            var attrLastModified = eleId.Select(n => Commands.GetNode(n, "@*[starts-with(local-name(), 'qRulesLastModified')]")).Where(n => n != null);
            if (!attrLastModified.Any())
            {
                throw new RulesLibraryException(UNABLE_TO_FIND_LASTMODIFIED_ATT);
            }
        }

        /// <summary>
        /// Reads the ids that the mapping's base node has recorded for list items; these drive
        /// which items the subclass fetches.
        /// </summary>
        protected static IEnumerable<string> GetShpItemIds(Mapping mapping)
        {
            return mapping.BaseNode.Select("SharePointItems/SharePointItem/Id")
                .Cast<XPathNavigator>()
                .Select(n => n.Value);
        }

        /// <summary>
        /// Gets the nodeset of SharePointItem XML elements.
        /// </summary>
        /// <param name="mapping">The mapping to parse.</param>
        /// <returns>The nodeset of SharePointItem XML elements.</returns>
        protected static XPathNodeIterator GetShpItems(Mapping mapping)
        {
            return mapping.BaseNode.Select("SharePointItems/SharePointItem");
        }

        protected void AppendMappingReportHeader(Mapping mapping)
        {
            var mappingName = mapping.MappingName;
            if (!string.IsNullOrEmpty(mappingName))
            {
                ListRefreshReport.Append(String.Format("Report for mapping: {0}. ", mappingName));
            }
        }

        /// <summary>
        /// Each SharePointItem must have Id and LastModified children; if one is missing, the lazy
        /// query throws inside the loop and the mapping is aborted by RefreshListItemsSafe's catch.
        /// </summary>
        protected void ProcessChanges<TItem, TField>(string idXPath, RefreshListItemSettings settings, Mapping mapping, SharePointRefreshProcessor<TItem,TField> processor, IEnumerable<XPathNavigator> mappedNodes)
        {
            //***Resolves changes to underlying list***
            XPathNodeIterator shpItems = GetShpItems(mapping);
            var fields = mapping.GetFields();
            AppendMappingReportHeader(mapping);

            //Gets eleNode elements that have been given ids already
            var nodesWithIds = GetNodesWithIds(mappedNodes, idXPath);

            //Iterate over items on list and check for modifications.
            int matchCount = 0;
            var shpItemIds = from XPathNavigator n in shpItems
                      select new {ID = n.SelectSingleNode("Id").Value, Modified = n.SelectSingleNode("LastModified").Value};

            foreach (var shp in shpItemIds)
            {
                var shpListItem = processor.GetItem(shp.ID);
                if (shpListItem != null)
                {
                    //Verify by SharePoint Call 
                    DateTime? shpModifiedValue = processor.GetModifiedDateTime(shpListItem);
                    DateTime shpModified;
                    // If the stored date does not parse, shpModified stays DateTime.MinValue, so
                    // any SharePoint date counts as newer and the item is treated as changed.
                    DateTime.TryParse(shp.Modified, out shpModified);

                    // Only a strictly newer SharePoint date is a mismatch; an equal or older date,
                    // or a missing SharePoint date, counts as a match.
                    if (shpModifiedValue.HasValue && shpModified < shpModifiedValue)
                    {
                        ListRefreshReport.Append("Item " + shp.ID + " does not match. ");
                        if (settings.IsUpdate)
                        {
                            var itemToUpdate = GetItemToUpdate(nodesWithIds, shp.ID);
                            if (itemToUpdate == null)
                            {
                                // A changed item with no matching form node is reported but not
                                // updated, and is not counted as a match.
                                continue;
                            }
                            
                            UpdateFields(processor, fields, shpListItem, shp.ID, itemToUpdate);
                            // The timestamp is written after the fields so the form records the
                            // SharePoint date it now reflects.
                            UpdateLastModified(idXPath, shpModifiedValue.Value, itemToUpdate);
                        }
                    }
                    else
                    {
                        //match! count to see if all are the same.
                        matchCount++;
                    }
                }
                else
                {
                    //This item must have been deleted.
                    HandleNoLongerPresentItem(settings, mapping, nodesWithIds, idXPath, shp.ID);

                    //update DataSource on form.
                    if (settings.IsUpdate)
                    {
                        // After a deletion the mapped nodes are reselected from the form's data
                        // source so the item list reflects the removed node.
                        var nodesToRefresh = SelectNodesToRefresh(new[] { Commands.GetDataSource() }, mapping);
                        SharePointCommon.UpdateFormItemList(nodesToRefresh, Commands.FormHost.NamespaceManager, idXPath, mapping);
                    }
                }
            }

            CheckForAllMatch(shpItems, matchCount);
        }

        private void UpdateFields<TItem, TField>(SharePointRefreshProcessor<TItem, TField> processor, IEnumerable<MappingField> fields, TItem shpListItem, string itemId, XPathNavigator itemToUpdate)
        {
            foreach (var eleField in fields)
            {
                CheckFieldForUpdate(processor, itemId, shpListItem, itemToUpdate, eleField);
            }
        }

        private void CheckFieldForUpdate<TItem,TField>(SharePointRefreshProcessor<TItem, TField> processor, string shpItemId, TItem shpListItem, XPathNavigator itemToUpdate, MappingField fieldDefinition)
        {
            var xpath = fieldDefinition.XPath;
            var fieldName = fieldDefinition.SharePointColumn;
            var isRichText = fieldDefinition.IsRichText;

            // Fields missing either a form XPath or a SharePoint column are skipped; a missing
            // form node is skipped silently, while a missing list field only logs a warning.
            if (string.IsNullOrEmpty(xpath) || string.IsNullOrEmpty(fieldName))
            {
                return;
            }

            var targetField = itemToUpdate.SelectSingleNode(xpath, Commands.FormHost.NamespaceManager);
            if (targetField != null)
            {
                var sourceField = processor.GetField(shpListItem, fieldName);
                if (sourceField == null)
                {
                    LogToReport(string.Format("Warning: The field '{0}' was not found in the list.", fieldName));
                    return;
                }

                if (isRichText)
                {
                    UpdateRichTextField(processor, shpItemId, targetField, shpListItem, sourceField);
                }
                else
                {
                    UpdateFieldData(processor, targetField, shpListItem, sourceField);
                }
            }
        }

        private void LogToReport(string message)
        {
            ListRefreshReport.AppendLine(message);
        }

        private void UpdateRichTextField<TItem, TField>(SharePointRefreshProcessor<TItem, TField> processor, string shpItemId, XPathNavigator targetField, TItem sourceItem, TField sourceField)
        {
            var fieldValue = processor.GetFieldRichTextValue(sourceItem, sourceField);
            // Null becomes empty so a cleared SharePoint value also clears the form field instead
            // of leaving the old content.
            SetRichTextValue(shpItemId, targetField, fieldValue ?? string.Empty);
        }        

        private static void UpdateFieldData<TItem, TField>(SharePointRefreshProcessor<TItem, TField> processor, XPathNavigator targetField, TItem sourceItem, TField sourceField)
        {
            string fieldValue = processor.GetFieldValue(sourceItem, sourceField);
            var valueToUse = GetValueToUse(processor, sourceField, fieldValue);
            Commands.SetNodeValue(targetField, valueToUse);
        }

        /// <summary>
        /// Empty values become "", lookups keep only their numeric id, and booleans are lower-cased
        /// so "True" is stored as "true"; all other values pass through unchanged.
        /// </summary>
        private static string GetValueToUse<TItem, TField>(SharePointRefreshProcessor<TItem, TField> processor, TField sourceField, string originalValue)
        {
            if (String.IsNullOrEmpty(originalValue)) return string.Empty; //ignores null values
            
            if (processor.IsLookup(sourceField))
            {
                return GetIdPortion(originalValue);
            }
            
            if (processor.IsBoolean(sourceField))
            {
                return originalValue.ToLower();
            }

            return originalValue;
        }
    }
}
