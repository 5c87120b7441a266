/*
 * Base command that brings form nodes mapped to SharePoint list items up to date.
 * RefreshSharePointListItems finds the mapping's ID path and selects its nodes, then checks that
 * they carry an ID and a qRulesLastModified attribute. After that it calls the subclass's
 * GenerateSharePointListData, which is expected to call ProcessChanges with a processor for the
 * list items. ProcessChanges compares each stored LastModified value with the list's Modified time
 * and, when settings.IsUpdate is set, copies changed fields into the form or removes items that
 * have gone. Child mappings are refreshed recursively on the same instance, so RefreshErrors and
 * ListRefreshReport build up over the whole run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.XPath;
using System.Text.RegularExpressions;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Norrevik.Tools.RulesLibrary.SharePoint;

namespace Norrevik.Tools.RulesLibrary
{
    abstract class SharePointListItemRefresher : Command
    {
        /// <summary>
        /// Filled across the parent mapping and all child mappings, since the recursion reuses this
        /// instance.
        /// </summary>
        internal List<string> RefreshErrors = new List<string>();
        internal StringBuilder ListRefreshReport = new StringBuilder();

        protected const string ERROR_FAILED_TO_REFRESH = "Failed to refresh list items: {0}";
        protected const string ERROR_INVALID_VERSION = "/xpathsrc parameter is only for use in InfoPath 2010.";
        protected const string REFRESHSHAREPOINTLISTITEMS_NOTHING_TO_REFRESH = "No list items to refresh. Verify parameters are correct.";
        protected const string UNABLE_TO_FIND_LASTMODIFIED_ATT = "Unable to find qRulesLastModified attribute.";
        protected const string UNABLE_TO_UPDATE_RT_NODE = "Unable to update rich text node for item {0}.";
        /// <summary>
        /// Matches lookup values of the form "12;#Title" and captures the leading digits.
        /// GetIdPortion uses it to reduce such a value to "12". Values that don't match pass
        /// through unchanged.
        /// </summary>
        private static Regex RxGetShpLookupId = new Regex(@"^(?<id>\d+);#.+");
        /// <summary>
        /// Finds attribute values inside tags that are not wrapped in double quotes, such as 50 in
        /// &lt;td width=50&gt;. SetRichTextValue quotes them so the HTML can be appended as XML.
        /// </summary>
        private static Regex RxUnquotedAttributes = new Regex(@"(?<=<(?:[^<>""]*""[^""]*"")*[^<>""]*\w+\s*=\s*)(?!"")[^\s>]*(?=[^<>]*>)");

        internal void RefreshSharePointListItems(RefreshListItemSettings settings, Mapping mapping, IEnumerable<XPathNavigator> baseNodes)
        {
            Commands.DisableAutoUpdate(() =>
            {
                RefreshListItemsSafe(settings, mapping, baseNodes);
            });
        }


        /// <summary>
        /// Any exception is recorded in RefreshErrors instead of being thrown, so the mapping and
        /// its children stop, but sibling child mappings (each entered through this method) still
        /// run.
        /// </summary>
        private void RefreshListItemsSafe(RefreshListItemSettings settings, Mapping mapping, IEnumerable<XPathNavigator> baseNodes)
        {
            try
            {
                string idPath = SubmitToSharePointList.GetIdPath(mapping, settings.IdXPath);
                // A mapping with no ID path is only noted in the report and skipped, not treated
                // as an error.
                if (string.IsNullOrEmpty(idPath))
                {
                    NoteSkippedMappingNoId(mapping);
                    return;
                }
                IEnumerable<XPathNavigator> mappedNodes = SelectNodesToRefresh(baseNodes, mapping);
                if( ! mappedNodes.Any() )
                {
                    NoteSkippedMappingNoItems( mapping );
                    return;
                }
                // CheckIdNode can throw here, which skips the form list update and data generation
                // for this mapping.
                CheckIdNode(mapping, idPath, mappedNodes);
                SharePointCommon.UpdateFormItemList(mappedNodes, Commands.FormHost.NamespaceManager, idPath, mapping);
                this.GenerateSharePointListData(mapping, settings, idPath, mappedNodes);
                // Children are refreshed after the parent and use the parent's mapped nodes as
                // their base nodes.
                ProcessChildMappings(settings, mapping, mappedNodes);
            }
            catch (Exception ex)
            {
                var message = ex.ToString();
                RefreshErrors.Add(string.Format(ERROR_FAILED_TO_REFRESH, message));
            }
        }

        private void ProcessChildMappings(RefreshListItemSettings settings, Mapping mapping, IEnumerable<XPathNavigator> mappedNodes)
        {
            var childMappings = settings.Mappings.GetChildMappings(mapping);
            foreach (var childMapping in childMappings)
            {
                RefreshSharePointListItems(settings, childMapping, mappedNodes);
            }
        }

        private IEnumerable<XPathNavigator> SelectNodesToRefresh(IEnumerable<XPathNavigator> baseNodes, Mapping mapping)
        {
            // Without a BasePath, "." selects the base nodes themselves.
            string nodePath = mapping.HasBasePath ? mapping.BasePath : ".";
            // ToList materializes the selection so the Any check and later passes don't run the
            // XPath again.
            var result = baseNodes.SelectMany(n => GetNodes(n, nodePath)).ToList();
            return result;
        }

        protected abstract void GenerateSharePointListData(Mapping mapping, RefreshListItemSettings settings, string idXPath, IEnumerable<XPathNavigator> mappedNodes);

        /// <summary>
        /// Deferred query: nodes with no ID node are dropped, and each enumeration (such as each
        /// GetItemToUpdate call) reads the IDs again from the current nodes.
        /// </summary>
        protected IEnumerable<INodeWithId> GetNodesWithIds(IEnumerable<XPathNavigator> nodes, string idXPath)
        {
            return nodes
                .Select(n => new NodeWithId { ID = this.GetIdOrNull(n, idXPath), Node = n })
                .Where( n => !(n.ID == null))
                .Cast<INodeWithId>();
        }

        private string GetIdOrNull(XPathNavigator node, string idPath)
        {
            var navigator = Commands.GetNode(node, idPath);
            return null == navigator ? null : navigator.Value;
        }

        private void NoteSkippedMappingNoId(Mapping mapping)
        {
            const string format = "Skipping mapping{0}. No ID XPath specified.\n";
            LogMappingNotice(mapping, format);
        }

        private void NoteSkippedMappingNoItems(Mapping mapping)
        {
            const string format = "Skipping mapping{0}. No nodes to refresh.";
            LogMappingNotice(mapping, format);
        }

        private void LogMappingNotice(Mapping mapping, string messageFormat)
        {
            // A name is inserted with a leading space and quotes, so MappingName "Orders" gives
            // "Skipping mapping 'Orders'. No nodes to refresh."; an empty name gives "Skipping
            // mapping. ...".
            string mappingName = string.IsNullOrEmpty(mapping.MappingName) ? "" : " '" + mapping.MappingName + "'";
            ListRefreshReport.AppendFormat(messageFormat, mappingName);
        }

        protected void UpdateLastModified(string id, DateTime shpModifiedValue, XPathNavigator itemToUpdate)
        {
            // The attribute is searched on the ID node under the item and matches any local name
            // starting with qRulesLastModified. A missing attribute is recorded as an error
            // without throwing.
            var dateTime = itemToUpdate.SelectSingleNode(id + "/@*[starts-with(local-name(), 'qRulesLastModified')]", Commands.FormHost.NamespaceManager);
            if (null == dateTime)
            {
                RefreshErrors.Add(UNABLE_TO_FIND_LASTMODIFIED_ATT);
                return;
            }
            dateTime.SetValue(shpModifiedValue.ToString("yyyy-MM-dd HH:mm:ss"));
        }

        /// <summary>
        /// Returns a clone of the first node whose ID equals shpItemId, or null when none matches.
        /// Moving the clone leaves the stored navigator where it is.
        /// </summary>
        protected XPathNavigator GetItemToUpdate(IEnumerable<INodeWithId> availableNodes, string shpItemId)
        {
            return availableNodes
                .Where(n => n.ID.Equals(shpItemId))
                .Select(n => n.Node.Clone())
                .FirstOrDefault();
        }

        /// <summary>
        /// With 3 items, a matchCount of 3 gives "All items match.", 2 gives "2 matching items
        /// found.", and 0 adds nothing.
        /// </summary>
        protected void CheckForAllMatch(XPathNodeIterator shpItems, int matchCount)
        {
            if (matchCount > 0)
            {
                ListRefreshReport.Append(matchCount == shpItems.Count ? "All items match. " : matchCount + " matching items found. ");
            }
        }

        /// <summary>
        /// The removal is always reported. Only with IsUpdate is the form changed: a repeating node
        /// is deleted, and a non-repeating one has its ID cleared. If the form has no node with
        /// that ID, the thrown exception ends this mapping in RefreshListItemsSafe.
        /// </summary>
        protected void HandleNoLongerPresentItem(RefreshListItemSettings settings, Mapping mapping, IEnumerable<INodeWithId> nodesWithIds, string idXPath, string shpItemId)
        {
            ListRefreshReport.Append("Item " + shpItemId + " is no longer present in SharePoint List. ");
            if (settings.IsUpdate)
            {
                var node = GetItemToUpdate(nodesWithIds, shpItemId);
                if (node != null)
                {
                    if (mapping.IsRepeating)
                    {
                        node.DeleteSelf();
                    }
                    else
                    {
                        Commands.SetNodeValue(node, idXPath, "");
                        ListRefreshReport.Append("Delete not available for non-repeating items. Id field has been cleared. ");
                    }
                }
                else
                {
                    throw new RulesLibraryException("Unexpected error could not find item to delete with ID '" + shpItemId + "'");
                }
            }
        }

        protected static string GetIdPortion(string fieldValue)
        {
            return RxGetShpLookupId.Replace(fieldValue, "${id}");
        }
        /// <summary>
        /// A null value leaves the field as it is. UpdateRichTextField passes an empty string for
        /// null, which clears the existing children and appends nothing.
        /// </summary>
        protected void SetRichTextValue(string shpItemId, XPathNavigator targetField, string sourceFieldValue)
        {
            if (null == sourceFieldValue)
            {
                return;
            }
            var valueToUse = RxUnquotedAttributes.Replace(sourceFieldValue, @"""$0""");
            // &nbsp; is not one of XML's predefined entities, so it becomes the numeric reference
            // for the same character.
            valueToUse = valueToUse.Replace("&nbsp;", "&#xA0;");
            // The old content is kept so it can be put back if deleting or appending fails. A
            // failed restore is ignored, and the error already recorded stands.
            var oldValue = targetField.InnerXml;

            try
            {
                var divs = targetField.SelectChildren(XPathNodeType.All);
                Commands.DeleteNodes(divs);
                if (!string.IsNullOrEmpty(valueToUse))
                {
                    targetField.AppendChild(string.Format("<div xmlns=\"http://www.w3.org/1999/xhtml\">{0}</div>", valueToUse));
                }
            }
            catch (Exception)
            {
                var message = string.Format(UNABLE_TO_UPDATE_RT_NODE, shpItemId);
                ListRefreshReport.Append(message + " ");
                RefreshErrors.Add(message);
                try
                {
                    targetField.InnerXml = oldValue;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Throws unless at least one mapped node has an ID node and at least one of those ID nodes
        /// has a qRulesLastModified attribute; it does not require every node to have them.
        /// </summary>
        private static void CheckIdNode(Mapping mapping, string idPath, IEnumerable<XPathNavigator> nodes)
        {
            var idNodes = nodes.Select(n => Commands.GetNode(n, idPath)).Where(n => n != null);
            if ( ! idNodes.Any())
            {
                throw new RulesLibraryException(string.Format("Failed to select node for SharePoint List Id: {0}", idPath));
            }
            var modifiedNodes = idNodes.Select(n => Commands.GetNode(n, "@*[starts-with(local-name(), 'qRulesLastModified')]")).Where(n => n != null);
            if ( ! modifiedNodes.Any())
            {
                throw new RulesLibraryException(UNABLE_TO_FIND_LASTMODIFIED_ATT);
            }
        }

        /// <summary>
        /// The IDs come from the mapping's own SharePointItems/SharePointItem/Id entries, not from
        /// the form nodes.
        /// </summary>
        protected static IEnumerable<string> GetShpItemIds(Mapping mapping)
        {
            return mapping.BaseNode.Select("SharePointItems/SharePointItem/Id").OfType<XPathNavigator>().Select(n => n.Value);
        }

        protected static XPathNodeIterator GetShpItems(Mapping mapping)
        {
            return mapping.BaseNode.Select("SharePointItems/SharePointItem");
        }

        protected void AppendMappingReportHeader(Mapping mapping)
        {
            string mappingName = mapping.MappingName;
            if (!string.IsNullOrEmpty(mappingName))
            {
                ListRefreshReport.Append(string.Format("Report for mapping: {0}. ", mappingName));
            }
        }

        /// <summary>
        /// For each SharePointItem entry, the processor looks the item up by Id. A null result
        /// means the item is gone and goes to HandleNoLongerPresentItem. Otherwise the entry's
        /// LastModified is compared with the list's Modified time, and when IsUpdate is set every
        /// mapped field is copied into the matching form node.
        /// </summary>
        protected void ProcessChanges<TItem, TField>(string idXPath, RefreshListItemSettings settings, Mapping mapping, SharePointRefreshProcessor<TItem, TField> processor, IEnumerable<XPathNavigator> mappedNodes)
        {
            var shpItems = GetShpItems(mapping);
            var fields = mapping.GetFields();
            AppendMappingReportHeader(mapping);

            var nodesWithIds = GetNodesWithIds(mappedNodes, idXPath);
            int matchCount = 0;
            var shpItemsData = shpItems.OfType<XPathNavigator>()
                .Select(n => new { ID = n.SelectSingleNode("Id").Value, Modified = n.SelectSingleNode("LastModified").Value });

            foreach (var shpItem in shpItemsData)
            {
                var shpListItem = processor.GetItem(shpItem.ID);
                if (null != shpListItem)
                {

                    var shpModifiedValue = processor.GetModifiedDateTime(shpListItem);
                    DateTime modifiedFromFormset;
                    // If the stored value does not parse, modifiedFromFormset stays
                    // DateTime.MinValue, so any Modified value from the list counts as newer and
                    // the item is reported as not matching.
                    DateTime.TryParse(shpItem.Modified, out modifiedFromFormset);

                    // Only a stored time earlier than the list's time counts as a mismatch. An
                    // equal or later stored time, or a null Modified value, counts as a match.
                    if (shpModifiedValue != null && modifiedFromFormset < shpModifiedValue)
                    {
                        ListRefreshReport.Append("Item " + shpItem.ID + " does not match. ");
                        if (settings.IsUpdate)
                        {
                            var itemToUpdate = GetItemToUpdate(nodesWithIds, shpItem.ID);
                            // With no form node for this ID, the mismatch is reported but nothing
                            // is updated.
                            if (null != itemToUpdate)
                            {
                                UpdateFields(processor, fields, shpListItem, shpItem.ID, itemToUpdate);
                                UpdateLastModified(idXPath, shpModifiedValue.Value, itemToUpdate);
                            }
                        }
                    }
                    else
                    {
                        matchCount++;
                    }

                }
                else
                {
                    HandleNoLongerPresentItem(settings, mapping, nodesWithIds, idXPath, shpItem.ID);
                    if (settings.IsUpdate)
                    {
                        // Once a node has been deleted or its ID cleared, the mapped nodes are
                        // selected again from the whole data source so the form item list is
                        // rebuilt from the changed form.
                        var dataSource = Commands.GetDataSource();
                        var mappedNodesWithId = SelectNodesToRefresh(new[] { dataSource }, mapping);

                        SharePointCommon.UpdateFormItemList(mappedNodesWithId, Commands.FormHost.NamespaceManager, idXPath, mapping);
                    }
                }
            }
            CheckForAllMatch(shpItems, matchCount);
        }

        private void UpdateFields<TItem, TField>(SharePointRefreshProcessor<TItem, TField> processor, IEnumerable<MappingField> fields, TItem shpListItem, string itemId, XPathNavigator itemToUpdate)
        {
            foreach (var fieldDefinition in fields)
                CheckFieldForUpdate<TItem, TField>(processor, itemId, shpListItem, itemToUpdate, fieldDefinition);

        }

        /// <summary>
        /// Fields with an empty XPath or column name, or with no form node at the XPath, are
        /// skipped silently. A column the list does not have adds a warning to the report and skips
        /// only that field.
        /// </summary>
        private void CheckFieldForUpdate<TItem, TField>(SharePointRefreshProcessor<TItem, TField> processor, string shpItemId, TItem shpListItem, XPathNavigator itemToUpdate, MappingField fieldDefinition)
        {
            string xPath = fieldDefinition.XPath;
            string shpName = fieldDefinition.SharePointColumn;
            bool isRichText = fieldDefinition.IsRichText;
            if (!(string.IsNullOrEmpty(xPath) || string.IsNullOrEmpty(shpName)))
            {
                XPathNavigator field = itemToUpdate.SelectSingleNode(xPath, Commands.FormHost.NamespaceManager);
                if (field != null)
                {
                    var spListField = processor.GetField(shpListItem, shpName);
                    if (null == spListField)
                    {
                        LogToReport(string.Format("Warning: The field '{0}' was not found in the list.", shpName));
                        return;
                    }
                    if (isRichText)
                        UpdateRichTextField<TItem, TField>(processor, shpItemId, field, shpListItem, spListField);
                    else
                        UpdateFieldData<TItem, TField>(processor, field, shpListItem, spListField);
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
            this.SetRichTextValue(shpItemId, targetField, fieldValue ?? string.Empty);
        }

        private static void UpdateFieldData<TItem, TField>(SharePointRefreshProcessor<TItem, TField> processor, XPathNavigator targetField, TItem sourceItem, TField sourceField)
        {
            var fieldValue = processor.GetFieldValue(sourceItem, sourceField);
            string valueToUse = GetValueToUse(processor, sourceField, fieldValue);

            Commands.SetNodeValue(targetField, valueToUse);
        }

        /// <summary>
        /// Null becomes an empty string. Lookup values keep only their ID ("5;#Name" gives "5").
        /// Boolean text is lower-cased ("True" gives "true"). The lookup check comes first, and all
        /// other values are returned unchanged.
        /// </summary>
        private static string GetValueToUse<TItem, TField>(SharePointRefreshProcessor<TItem, TField> processor, TField sourceField, string originalValue)
        {
            if (null == originalValue)
                return string.Empty;
            if (processor.IsLookup(sourceField))
                return GetIdPortion(originalValue);
            if (processor.IsBoolean(sourceField))
                return originalValue.ToLower();

            return originalValue;
        }

        /// <summary>
        /// This command is not meant to be run on its own; refreshing starts at
        /// RefreshSharePointListItems.
        /// </summary>
        internal override void Run()
        {
            throw new NotSupportedException();
        }
    }
}
