/*
 * Compares form nodes with SharePoint list items and, in update mode, writes newer list values
 * back into the form. RefreshSharePointListItems runs with automatic updating disabled. It
 * resolves the ID XPath, selects the nodes under the mapping's base path, and checks that ID and
 * qRulesLastModified nodes exist. It then hands off to the subclass's GenerateSharePointListData,
 * which in the web service subclass builds a processor and calls ProcessChanges. Child mappings
 * are refreshed recursively against the same nodes, and RefreshErrors and ListRefreshReport are
 * shared across the whole recursive run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.XPath;
using Norrevik.Tools.RulesLibrary.SharePoint;

namespace Norrevik.Tools.RulesLibrary
{
    /// <summary>
    /// Subclasses supply only GenerateSharePointListData, which fetches the list data for one
    /// mapping; everything else, including recursion into child mappings, lives here.
    /// </summary>
    internal abstract class SharePointListItemRefresher : Command
    {
        protected const string UNABLE_TO_UPDATE_RT_NODE = "Unable to update rich text node for item {0}.";

        protected const string UNABLE_TO_FIND_LASTMODIFIED_ATT = "Unable to find qRulesLastModified attribute.";
        protected const string REFRESHSHAREPOINTLISTITEMS_NOTHING_TO_REFRESH = "No list items to refresh. Verify parameters are correct.";
        protected const string ERROR_FAILED_TO_REFRESH = "Failed to refresh list items: {0}";
        /// <summary>
        /// Raised by the web service subclass when XPathSrc is given but the form's
        /// solutionFormatVersion is not 3.0.0.0.
        /// </summary>
        protected const string ERROR_INVALID_VERSION = "/xpathsrc parameter is only for use in InfoPath 2010.";

        //---------------------------------------------------------------------
        // Member Variables

        internal List<string> RefreshErrors = new List<string>();
        /// <summary>
        /// Report fragments mostly end in a trailing space, so they run together as one stream of
        /// sentences; failures go to RefreshErrors instead and do not stop other mappings.
        /// </summary>
        internal StringBuilder ListRefreshReport = new StringBuilder();

        //---------------------------------------------------------------------

        internal void RefreshSharePointListItems(RefreshListItemSettings settings,
                                                 Mapping mapping, IEnumerable<XPathNavigator> baseNodes)
        {
            // Child mappings re-enter this method from inside the callback, so each nested mapping
            // passes through DisableAutoUpdate again.
            Commands.DisableAutoUpdate(
                () => RefreshListItemsSafe(settings, mapping, baseNodes));
        }

        //---------------------------------------------------------------------

        private void RefreshListItemsSafe(RefreshListItemSettings settings, Mapping mapping, IEnumerable<XPathNavigator> baseNodes)
        {
            // Any exception, whether from CheckIdNode, HandleNoLongerPresentItem or the subclass,
            // ends this mapping and skips its children. It is recorded in RefreshErrors rather
            // than propagated, so sibling mappings still run.
            try
            {
                string idPath = SubmitToSharePointList.GetIdPath(mapping, settings.IdXPath);

                // An empty ID path means the mapping has no ID column. The mapping is then skipped
                // with a report notice, not an error.
                if (string.IsNullOrEmpty(idPath))
                {
                    NoteSkippedMappingNoId(mapping);
                    return;
                }

                var nodesToRefresh = SelectNodesToRefresh(baseNodes, mapping);

                if (!nodesToRefresh.Any())
                {
                    NoteSkippedMappingNoItems(mapping);
                    return;
                }

                // Passes as long as at least one node has an ID node and at least one ID node
                // carries a qRulesLastModified attribute; other nodes may lack both.
                CheckIdNode(mapping, idPath, nodesToRefresh);

                SharePointCommon.UpdateFormItemList(nodesToRefresh, Commands.FormHost.NamespaceManager, idPath, mapping);
                GenerateSharePointListData(mapping, settings, idPath, nodesToRefresh);
                // Children receive the parent's selected nodes as their base nodes, so a child's
                // BasePath is evaluated relative to each of those nodes.
                ProcessChildMappings(settings, mapping, nodesToRefresh);
            }
            catch (Exception ex)
            {
                var msg = ex.Message;
                RefreshErrors.Add(string.Format(ERROR_FAILED_TO_REFRESH, msg));
            }
        }

        //---------------------------------------------------------------------

        private void ProcessChildMappings(RefreshListItemSettings settings, Mapping mapping, IEnumerable<XPathNavigator> mappedNodes)
        {
            var mappings = settings.Mappings.GetChildMappings(mapping);
            foreach (var childMapping in mappings)
            {
                RefreshSharePointListItems(settings, childMapping, mappedNodes);
            }
        }

        //---------------------------------------------------------------------

        private IEnumerable<XPathNavigator> SelectNodesToRefresh(IEnumerable<XPathNavigator> baseNodes, Mapping mapping)
        {
            // Without a base path, "." selects each base node itself. With BasePath "items/item"
            // and two base nodes, the matches under both are concatenated in base-node order.
            var nodePath = mapping.HasBasePath ? mapping.BasePath : ".";
            // Materialised with ToList so the XPath is evaluated once and not again on each
            // enumeration by the later steps.
            return baseNodes.SelectMany(n => GetNodes(n, nodePath)).ToList();
        }

        //---------------------------------------------------------------------

        protected IEnumerable<INodeWithId> GetNodesWithIds(IEnumerable<XPathNavigator> nodes, string idXPath)
        {
            // Nodes whose ID XPath finds nothing are dropped. An ID node with an empty value is
            // kept with ID "", so a cleared ID still takes part in matching.
            return
                (from n in nodes
                 select new NodeWithId { ID = GetIdOrNull(n, idXPath), Node = n })
                .Where(n => n.ID != null)
                .Cast<INodeWithId>();
        }

        //---------------------------------------------------------------------

        private string GetIdOrNull(XPathNavigator node, string idPath)
        {
            var n = Commands.GetNode(node, idPath);
            return n != null ? n.Value : null;
        }

        //---------------------------------------------------------------------

        private void NoteSkippedMappingNoId(Mapping mapping)
        {
            LogMappingNotice(mapping, "Skipping mapping{0}. No ID XPath specified.\n");
        }

        //---------------------------------------------------------------------

        private void NoteSkippedMappingNoItems(Mapping mapping)
        {
            LogMappingNotice(mapping, "Skipping mapping{0}. No nodes to refresh.");
        }

        //---------------------------------------------------------------------

        private void LogMappingNotice(Mapping mapping, string messageFormat)
        {
            // With MappingName Orders the notice reads "Skipping mapping 'Orders'. ..."; with no
            // name it reads "Skipping mapping. ...".
            var disp = string.IsNullOrEmpty(mapping.MappingName) ? "" : " '" + mapping.MappingName + "'";
            ListRefreshReport.AppendFormat(messageFormat, disp);
        }

        //---------------------------------------------------------------------

        protected void UpdateLastModified(string id, DateTime shpModifiedValue, XPathNavigator itemToUpdate)
        {
            // The id argument is the ID XPath, relative to the item. The attribute is matched by a
            // local-name prefix, so any namespace prefix, or text after qRulesLastModified, still
            // matches, and the first such attribute is used.
            var node = itemToUpdate.SelectSingleNode(id + "/@*[starts-with(local-name(), 'qRulesLastModified')]", Commands.FormHost.NamespaceManager);
            if (node != null)
            {
                // Written in a sortable 24-hour form with no time zone; ProcessChanges later reads
                // it back with DateTime.TryParse.
                node.SetValue(shpModifiedValue.ToString("yyyy-MM-dd HH:mm:ss"));
            }
            else
            {
                // A missing attribute is recorded, but the field updates already made to this item
                // stay in place.
                RefreshErrors.Add(UNABLE_TO_FIND_LASTMODIFIED_ATT);
            }
        }

        //---------------------------------------------------------------------

        protected XPathNavigator GetItemToUpdate(IEnumerable<INodeWithId> availableNodes, string shpItemId)
        {
            // Uses an exact, case-sensitive string comparison, so "7" and "07" do not match. The
            // clone points at the same node in the form, so edits made through it change the form
            // itself.
            return (from n in availableNodes
                    where n.ID.Equals(shpItemId)
                    select n.Node.Clone()).FirstOrDefault();
        }

        //---------------------------------------------------------------------

        protected void CheckForAllMatch(XPathNodeIterator shpItems, int matchCount)
        {
            // Nothing is reported when no item matched. For example, 3 matches out of 3 items
            // report "All items match.", while 2 out of 3 report "2 matching items found.".
            if (matchCount > 0)
            {
                ListRefreshReport.Append(matchCount == shpItems.Count ? "All items match. " :
                                          matchCount + " matching items found. ");
            }
        }

        //---------------------------------------------------------------------

        protected void HandleNoLongerPresentItem(RefreshListItemSettings settings, Mapping mapping,
                                               IEnumerable<INodeWithId> nodesWithIds, string idXPath,
                                               string shpItemId)
        {
            // Reported in both modes; only update mode goes on to change the form.
            ListRefreshReport.Append("Item " + shpItemId + " is no longer present in SharePoint List. ");

            if (!settings.IsUpdate)
                return;

            var itemToUpdate = GetItemToUpdate(nodesWithIds, shpItemId);
            if (itemToUpdate != null)
            {
                // Repeating nodes are removed. A non-repeating node cannot be removed, so its ID
                // is blanked instead, and it no longer matches this SharePoint ID.
                if (mapping.IsRepeating)
                {                    
                    itemToUpdate.DeleteSelf();
                }
                else
                {
                    Commands.SetNodeValue(itemToUpdate, idXPath, "");
                    ListRefreshReport.Append("Delete not available for non-repeating items. Id field has been cleared. ");
                }
            }
            else
            {
                // Reached in update mode when no form node carries this ID. The exception ends the
                // mapping through RefreshListItemsSafe, but changes made earlier in the loop
                // remain.
                throw new RulesLibraryException("Unexpected error could not find item to delete with ID '" + shpItemId + "'");
            }
        }

        //---------------------------------------------------------------------

        protected static string GetIdPortion(string fieldValue)
        {
            // The lookup field value is in the form: [ID];#[Value].
            // If we change only the value (as opposed to using ID) then that becomes
            // The ID for the new item, which is recorded by the List itself, so we lose our
            // Link to the original record.
            return RxGetShpLookupId.Replace(fieldValue, "${id}");
        }

        //---------------------------------------------------------------------

        protected void SetRichTextValue(string shpItemId, XPathNavigator targetField, string sourceFieldValue)
        {
            // A null value leaves the field untouched, while an empty string clears it.
            // UpdateRichTextField passes "" in place of null, so on that path the field is always
            // cleared or replaced.
            if (sourceFieldValue == null)
                return;

            // Quotes unquoted attribute values so the markup can be parsed as XML; for example,
            // <td width=50> becomes <td width="50">.
            var enclosedValue = RxUnquotedAttributes.Replace(sourceFieldValue, "\"$0\"");

            // Microsoft sends &nbsp; when generating RT fields but cannot handle it.
            // Replacing with &#xA0; so it can be handled.
            enclosedValue = enclosedValue.Replace("&nbsp;", "&#xA0;");

            // The original content is saved before the children are deleted, so it can be restored
            // if the new markup fails to parse.
            var originalXml = targetField.InnerXml;
            try
            {
                var e = targetField.SelectChildren(XPathNodeType.All);
                Commands.DeleteNodes(e);

                // An empty value leaves the field with no children. Otherwise the value is wrapped
                // in a single div in the XHTML namespace.
                if (!string.IsNullOrEmpty(enclosedValue))
                    targetField.AppendChild("<div xmlns=\"http://www.w3.org/1999/xhtml\">" + enclosedValue + "</div>");
            }
            catch (Exception)
            {
                // The failure is both reported and recorded as an error before the original
                // content is restored. If restoring also fails, that failure is ignored and the
                // field may be left empty.
                var errorMessge = string.Format(UNABLE_TO_UPDATE_RT_NODE, shpItemId);
                ListRefreshReport.Append(errorMessge + " ");
                RefreshErrors.Add(errorMessge);

                // Couldn't add the values, roll back
                try
                {
                    targetField.InnerXml = originalXml;
                }
                catch
                {
                    // Ignore - tried, failed.
                }
            }
        }

        //---------------------------------------------------------------------

        private static readonly Regex RxGetShpLookupId = new Regex("^(?<id>\\d+);#.+");
        /// <summary>
        /// Matches an attribute value inside a tag when it directly follows name= and does not
        /// start with a quote. The lookbehind skips over quoted values earlier in the same tag, and
        /// the final lookahead requires the tag to close with &gt; later on.
        /// </summary>
        private static readonly Regex RxUnquotedAttributes =
            new Regex("(?<=<(?:[^<>\"]*\"[^\"]*\")*[^<>\"]*\\w+\\s*=\\s*)(?!\")[^\\s>]*(?=[^<>]*>)");

        //---------------------------------------------------------------------

        protected abstract void GenerateSharePointListData(
            Mapping mapping, RefreshListItemSettings settings, string idXPath, IEnumerable<XPathNavigator> mappedNodes);

        //---------------------------------------------------------------------

        private static void CheckIdNode(Mapping mapping, string idPath, IEnumerable<XPathNavigator> nodes)
        {
            // Both queries are lazy, and Any stops at the first hit, so evaluation stops as soon
            // as one ID node, or one ID node with the attribute, is found.
            var idNodes = nodes.Select(n => Commands.GetNode(n, idPath)).Where(n => n != null);
            if (!idNodes.Any())
            {
                throw new RulesLibraryException(string.Format("Failed to select node for SharePoint List Id: {0}", idPath));
            }

            var lastModifiedNodes = idNodes.Select(n => Commands.GetNode(n, "@*[starts-with(local-name(), 'qRulesLastModified')]")).Where(n => n != null);
            if (!lastModifiedNodes.Any())
            {
                throw new RulesLibraryException(UNABLE_TO_FIND_LASTMODIFIED_ATT);
            }
        }

        //---------------------------------------------------------------------

        protected static IEnumerable<string> GetShpItemIds(Mapping mapping)
        {
            // These are the item IDs recorded in the form under the mapping's base node, returned
            // in document order; the web service subclass issues one query per ID.
            return from n in mapping.BaseNode.Select("SharePointItems/SharePointItem/Id").OfType<XPathNavigator>()
                   select n.Value;
        }

        //---------------------------------------------------------------------

        protected static XPathNodeIterator GetShpItems(Mapping mapping)
        {
            return mapping.BaseNode.Select("SharePointItems/SharePointItem");
        }

        //---------------------------------------------------------------------

        protected void AppendMappingReportHeader(Mapping mapping)
        {
            // The header is added only for named mappings.
            var mappingName = mapping.MappingName;
            if (!string.IsNullOrEmpty(mappingName))
                ListRefreshReport.Append(string.Format("Report for mapping: {0}. ", mappingName));
        }

        //---------------------------------------------------------------------

        protected void ProcessChanges<TItem, TField>(string idXPath, RefreshListItemSettings settings,
                                                     Mapping mapping,
                                                     SharePointRefreshProcessor<TItem, TField> processor,
                                                     IEnumerable<XPathNavigator> mappedNodes)
        {
            var shpItems = GetShpItems(mapping);
            var fields = mapping.GetFields();
            AppendMappingReportHeader(mapping);

            // This query is deferred, so each GetItemToUpdate call re-reads the ID nodes and sees
            // IDs that were cleared earlier in this loop.
            var nodesWithIds = GetNodesWithIds(mappedNodes, idXPath);


            int matchCount = 0;
            var shpNodeLastModified = from n in shpItems.OfType<XPathNavigator>()
                                      select new
                                      {
                                          // Each SharePointItem must have Id and LastModified
                                          // children. A missing one raises an exception while the
                                          // loop runs, which ends this mapping.
                                          ID = n.SelectSingleNode("Id").Value,
                                          Modified = n.SelectSingleNode("LastModified").Value
                                      };

            foreach (var shp in shpNodeLastModified)
            {
                // A null result means the ID is absent from the fetched list data, and the item is
                // handled as no longer present.
                var shpListItem = processor.GetItem(shp.ID);

                if (shpListItem != null)
                {
                    DateTime? shpModified = processor.GetModifiedDateTime(shpListItem);
                    DateTime shpModifiedValue;
                    // If the stored LastModified cannot be parsed, the value stays
                    // DateTime.MinValue, which is older than any list time, so the item counts as
                    // changed.
                    DateTime.TryParse(shp.Modified, out shpModifiedValue);

                    // Only a strictly newer list time counts as a mismatch. For example, stored
                    // 10:00 against list 10:05 is updated, while equal times match. A null list
                    // time, meaning Modified could not be parsed, also counts as a match.
                    if (shpModified.HasValue && shpModifiedValue < shpModified)
                    {
                        ListRefreshReport.Append("Item " + shp.ID + " does not match. ");

                        if (!settings.IsUpdate)
                            continue;

                        var itemToUpdate = GetItemToUpdate(nodesWithIds, shp.ID);

                        // With no form node for this ID there is nothing to update; the mismatch
                        // stays in the report but is not counted as a match.
                        if (itemToUpdate == null)
                            continue;
                       
                        UpdateFields(processor, fields, shpListItem, shp.ID, itemToUpdate);
                        // The attribute is set to the list's time after the fields are written, so
                        // the next refresh sees this item as matching.
                        UpdateLastModified(idXPath, shpModified.Value, itemToUpdate);
                        continue;
                    }

                    matchCount++;
                }
                else
                {
                    HandleNoLongerPresentItem(settings, mapping, nodesWithIds, idXPath, shp.ID);

                    if (settings.IsUpdate)
                    {
                        // After a removal in update mode, the form item list is rebuilt from the
                        // root of the main data source with the mapping's base path, not only from
                        // the nodes passed in.
                        var formXml = SelectNodesToRefresh(new[] {Commands.GetDataSource()}, mapping);
                        SharePointCommon.UpdateFormItemList(formXml, Commands.FormHost.NamespaceManager, idXPath, mapping);
                    }
                }
            }

            CheckForAllMatch(shpItems, matchCount);
        }

        //---------------------------------------------------------------------

        private void UpdateFields<TItem, TField>(SharePointRefreshProcessor<TItem, TField> processor, IEnumerable<MappingField> fields, TItem shpListItem, string itemId, XPathNavigator itemToUpdate)
        {
            foreach (var f in fields)
                CheckFieldForUpdate(processor, itemId, shpListItem, itemToUpdate, f);
        }

        //---------------------------------------------------------------------

        private void CheckFieldForUpdate<TItem, TField>(SharePointRefreshProcessor<TItem, TField> processor,
                                                     string shpItemId,
                                                     TItem shpListItem, XPathNavigator itemToUpdate,
                                                     MappingField fieldDefinition)
        {
            var xpath = fieldDefinition.XPath;
            var fieldName = fieldDefinition.SharePointColumn;
            var isRichText = fieldDefinition.IsRichText;

            // Fields with no XPath or no SharePoint column are skipped silently, and so is a form
            // field that is not found under the item. Only a column missing from the list data
            // produces a report warning.
            if (string.IsNullOrEmpty(xpath) || string.IsNullOrEmpty(fieldName))
            {
                return;
            }

            var formField = itemToUpdate.SelectSingleNode(xpath, Commands.FormHost.NamespaceManager);
            if (formField == null)
            {
                return;
            }

            var shpField = processor.GetField(shpListItem, fieldName);
            if (shpField == null)
            {
                LogToReport(string.Format("Warning: The field '{0}' was not found in the list.", fieldName));
                return;
            }

            // Rich text fields replace their child markup, while all other fields have their text
            // value set.
            if (isRichText)
            {
                UpdateRichTextField(processor, shpItemId, formField, shpListItem, shpField);
            }
            else
            {
                UpdateFieldData(processor, formField, shpListItem, shpField);
            }
        }

        //---------------------------------------------------------------------

        private void LogToReport(string message)
        {
            // Unlike the other report text, this message ends with a line break.
            ListRefreshReport.AppendLine(message);
        }

        //---------------------------------------------------------------------

        private void UpdateRichTextField<TItem, TField>(SharePointRefreshProcessor<TItem, TField> processor,
                                                      string shpItemId, XPathNavigator targetField,
                                                      TItem sourceItem, TField sourceField)
        {
            var sharePointFieldValue = processor.GetFieldRichTextValue(sourceItem, sourceField);
            // A null value from the processor becomes "", which clears the rich text field.
            SetRichTextValue(shpItemId, targetField, sharePointFieldValue ?? string.Empty);
        }

        //---------------------------------------------------------------------

        private static void UpdateFieldData<TItem, TField>(SharePointRefreshProcessor<TItem, TField> processor, XPathNavigator targetField, TItem sourceItem, TField sourceField)
        {
            var originalValue = processor.GetFieldValue(sourceItem, sourceField);
            var valueToUse = GetValueToUse(processor, sourceField, originalValue);
            Commands.SetNodeValue(targetField, valueToUse);
        }

        //---------------------------------------------------------------------

        private static string GetValueToUse<TItem, TField>(SharePointRefreshProcessor<TItem, TField> processor, TField sourceField, string originalValue)
        {
            // A null value from the list becomes "", so the form field is cleared rather than left
            // as it was.
            if (originalValue == null)
            {
                return string.Empty;
            }

            if (processor.IsLookup(sourceField))
            {
                // Keeps only the leading number of a "id;#value" lookup value, so "12;#Oslo"
                // becomes "12". The greedy .+ means a multi-value "1;#A;#2;#B" also becomes "1". A
                // value not in this form, such as "12" or "12;#", is returned unchanged.
                return GetIdPortion(originalValue);
            }

            if (processor.IsBoolean(sourceField))
            {
                // For example, a boolean value "TRUE" becomes "true".
                return originalValue.ToLower();
            }

            return originalValue;
        }
    }
}
