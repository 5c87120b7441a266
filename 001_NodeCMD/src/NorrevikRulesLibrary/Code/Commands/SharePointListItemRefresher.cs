/*
 * Refreshes form data from SharePoint list items, and separately computes the difference between
 * two dates. SharePointListItemRefresher handles one mapping at a time. It selects the form nodes
 * under the mapping's base path and checks that they carry an ID node with a qRulesLastModified
 * attribute. It then hands off to the subclass hook and recurses into child mappings, using the
 * selected nodes as their base. ProcessChanges compares each recorded item's LastModified against
 * the processor's modified time, copies fields into out-of-date nodes when updating, and deletes
 * or clears items gone from the list. DateDiff parses two dates and returns one component of their
 * difference, optionally counting weekdays that skip holidays.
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
    #region Class SharePointListItemRefresher

    /// <summary>
    /// Base class for fetching up-to-date SharePoint items and optionally
    /// updating out of sync SharePoint items.
    /// </summary>
    internal abstract class SharePointListItemRefresher : Command
    {
        #region Properties / Fields / Constants

        /// <summary>
        /// The {0} placeholder receives the exception message caught in RefreshListItemsSafe.
        /// </summary>
        protected const String ERROR_FAILED_TO_REFRESH = "Failed to refresh list items: {0}";
        protected const String ERROR_INVALID_VERSION = "/xpathsrc parameter is only for use in InfoPath 2010.";
        protected const String REFRESHSHAREPOINTLISTITEMS_NOTHING_TO_REFRESH = "No list items to refresh. Verify parameters are correct.";
        protected const String UNABLE_TO_FIND_LASTMODIFIED_ATT = "Unable to find qRulesLastModified attribute.";
        protected const String UNABLE_TO_UPDATE_RT_NODE = "Unable to update rich text node for item {0}.";

        /// <summary>
        /// Matches a lookup value of the form digits, ";#", then at least one more character, and
        /// captures the digits. For example "12;#Title" becomes "12". A value that does not match
        /// is returned unchanged by Replace.
        /// </summary>
        private static Regex RxGetShpLookupId = new Regex(@"^(?<id>\d+);#.+");
        /// <summary>
        /// Matches an attribute value inside a tag that is not already quoted. The lookbehind steps
        /// over earlier quoted values in the same tag, and the lookahead requires the closing
        /// "&gt;". For example "&lt;td width=50&gt;" yields the match "50", which SetRichTextValue
        /// wraps to give "&lt;td width=\"50\"&gt;".
        /// </summary>
        private static Regex RxUnquotedAttributes = new Regex(@"(?<=<(?:[^<>""]*""[^""]*"")*[^<>""]*\w+\s*=\s*)(?!"")[^\s>]*(?=[^<>]*>)");

        /// <summary>
        /// Errors accumulate here across every mapping and child mapping, and nothing in this class
        /// clears them. Failures caught in RefreshListItemsSafe end up here instead of propagating.
        /// </summary>
        internal List<String> RefreshErrors = new List<String>();

        /// <summary>
        /// Shared text report that every mapping appends to. Most entries end with a space, so they
        /// run together as sentences.
        /// </summary>
        internal StringBuilder ListRefreshReport = new StringBuilder();

        #endregion

        #region Methods       

        #region Commands

        /// <summary>
        /// Hook for subclasses. It is called once the nodes are selected and validated, receives
        /// the resolved ID path, and runs before the child mappings are processed.
        /// </summary>
        protected abstract void GenerateSharePointListData(Mapping mapping, RefreshListItemSettings settings,String idXPath, IEnumerable<XPathNavigator> mappedNodes);

        /// <summary>
        /// Main execution point for Refresh command, handles mappings
        /// in sequence.
        /// </summary>
        /// <param name="mapping"></param>
        internal void RefreshSharePointListItems(RefreshListItemSettings settings, Mapping mapping,IEnumerable<XPathNavigator> baseNodes)
        {
            // Child mappings come back through this method via ProcessChildMappings, so each level
            // of the mapping tree runs inside its own DisableAutoUpdate call.
            Commands.DisableAutoUpdate(() => RefreshListItemsSafe(settings, mapping, baseNodes));
        }

        /// <summary>
        /// Assumes the auto update has been disabled to improve the
        /// performance of method.
        /// </summary>
        /// <param name="mapping"></param>
        private void RefreshListItemsSafe(RefreshListItemSettings settings, Mapping mapping,IEnumerable<XPathNavigator> baseNodes)
        {
            // Any exception for this mapping, such as one thrown by CheckIdNode, becomes an entry
            // in RefreshErrors. That stops this mapping and its children, but the loop in a
            // parent's ProcessChildMappings continues with the next sibling.
            try
            {
                 // An empty ID path is not an error: the mapping is only noted in the report and
                 // skipped.
                 String idPath = SubmitToSharePointList.GetIdPath(mapping, settings.IdXPath);
                if (String.IsNullOrEmpty(idPath))
                {
                    NoteSkippedMappingNoId(mapping);
                    return;
                }

                // The nodes are already materialised by ToList in SelectNodesToRefresh, so the Any
                // check and later passes do not rerun the XPath.
                IEnumerable<XPathNavigator> mappedNodes = SelectNodesToRefresh(baseNodes, mapping);
                if (!mappedNodes.Any())
                {
                    NoteSkippedMappingNoItems(mapping);
                    return;
                }

                // Throws when no selected node has an ID node, or when none of the ID nodes found
                // carries the qRulesLastModified attribute. A single valid node is enough to pass.
                CheckIdNode(mapping, idPath, mappedNodes);

                SharePointCommon.UpdateFormItemList(mappedNodes, Commands.FormHost.NamespaceManager,idPath,mapping);

                GenerateSharePointListData(mapping, settings,idPath, mappedNodes);
                // Children receive this mapping's selected nodes as their base nodes, so a child's
                // BasePath is evaluated relative to each parent node.
                ProcessChildMappings(settings, mapping, mappedNodes);
            }
            catch (Exception ex)
            {
                String error = ex.Message;
                RefreshErrors.Add(String.Format(ERROR_FAILED_TO_REFRESH, error));
            }
        }

        private void ProcessChildMappings(RefreshListItemSettings settings, Mapping mapping, IEnumerable<XPathNavigator> mappedNodes)
        {
            foreach (Mapping childMapping in settings.Mappings.GetChildMappings(mapping))
            {
                RefreshSharePointListItems(settings, childMapping, mappedNodes);
            }
        }

        private IEnumerable<XPathNavigator> SelectNodesToRefresh(IEnumerable<XPathNavigator> baseNodes, Mapping mapping)
        {
            // Without a base path, "." selects each base node itself, so the mapping works
            // directly on the nodes it was given.
            String nodePath = mapping.HasBasePath ? mapping.BasePath : ".";

            return baseNodes
                .SelectMany(n => GetNodes(n, nodePath))
                .ToList();
        }

        /// <summary>
        /// Pairs each node with the value of its ID node and drops nodes whose ID node is missing;
        /// an empty ID value is kept, since only null is filtered. The result is lazy, so the ID
        /// XPath is re-evaluated every time it is enumerated.
        /// </summary>
        protected IEnumerable<INodeWithId> GetNodesWithIds(IEnumerable<XPathNavigator> nodes,String idXPath)
        {
            return nodes
                .Select(n => new Norrevik.Tools.RulesLibrary.SharePoint.NodeWithId() { ID = GetIdOrNull(n, idXPath), Node = n })
                .Where(n => n.ID != null)
                .Cast<INodeWithId>();
        }

        /// <summary>
        /// Returns the string value of the node at idPath relative to node, or null when
        /// Commands.GetNode finds nothing there.
        /// </summary>
        private string GetIdOrNull(XPathNavigator node, String idPath)
        {
            XPathNavigator idNode = Commands.GetNode(node, idPath);
            if (idNode != null)
                return idNode.Value;

            return null;
        }

        #region Report generation

        private void NoteSkippedMappingNoId(Mapping mapping)
        {
            // This message ends with "\n" while the no-items message does not. The name is
            // inserted as " 'Name'" or omitted, for example "Skipping mapping 'Orders'. No ID
            // XPath specified."
            LogMappingNotice(mapping, "Skipping mapping{0}. No ID XPath specified.\n");
        }

        private void NoteSkippedMappingNoItems(Mapping mapping)
        {
            LogMappingNotice(mapping, "Skipping mapping{0}. No nodes to refresh.");
        }

        private void LogMappingNotice(Mapping mapping, String messageFormat)
        {
            // Leading space and quotes are added here so the format strings can place {0} directly
            // after "mapping".
            String mappingName = String.IsNullOrEmpty(mapping.MappingName) ? "" : " '" + mapping.MappingName + "'";
            ListRefreshReport.AppendFormat(messageFormat, mappingName);
        }
        #endregion

        #endregion

        #region InfoPath-related

        /// <summary>
        /// The id argument is the ID XPath, not an item ID. The attribute is looked up on the ID
        /// node under itemToUpdate by a local name that starts with qRulesLastModified, and it is
        /// written in "yyyy-MM-dd HH:mm:ss" form.
        /// </summary>
        protected void UpdateLastModified(String id, DateTime shpModifiedValue,XPathNavigator itemToUpdate)
        {
            XPathNavigator idField = itemToUpdate.SelectSingleNode(id + @"/@*[starts-with(local-name(), 'qRulesLastModified')]", Commands.FormHost.NamespaceManager);
            if (idField != null)
                idField.SetValue(shpModifiedValue.ToString("yyyy-MM-dd HH:mm:ss"));
            else
                RefreshErrors.Add(UNABLE_TO_FIND_LASTMODIFIED_ATT);
        }

        #endregion

        #region SharePoing-Related

        /// <summary>
        /// Finds the first node whose ID string equals shpItemId, or returns null. ID is never null
        /// here because GetNodesWithIds filtered those out. The navigator is cloned so that moving
        /// or editing it does not shift the one held in the list.
        /// </summary>
        protected XPathNavigator GetItemToUpdate(IEnumerable<INodeWithId> availableNodes, String shpItemId)
        {
            return 
                availableNodes
                .Where(n => n.ID.Equals(shpItemId))
                .Select(n => n.Node.Clone())
                .FirstOrDefault();
        }

        /// <summary>
        /// Nothing is written when no item matched. With 3 recorded items and 3 matches the report
        /// says "All items match."; with 2 matches it says "2 matching items found."
        /// </summary>
        protected void CheckForAllMatch(XPathNodeIterator shpItems, int matchCount)
        {
            if (matchCount > 0)
                ListRefreshReport.Append((matchCount == shpItems.Count) ? "All items match. " : matchCount.ToString() + " matching items found. ");
        }

        /// <summary>
        /// The report line is always written. Changes happen only in update mode: a repeating node
        /// is deleted, while a non-repeating node keeps its place and just has its ID cleared. A
        /// missing form node throws, and ProcessChanges does not catch that.
        /// </summary>
        protected void HandleNoLongerPresentItem(RefreshListItemSettings settings, Mapping mapping, IEnumerable<INodeWithId> nodesWithIds, String idXPath, String shpItemId)
        {
            ListRefreshReport.Append("Item " + shpItemId + " is no longer present in SharePoint List. ");

            if (settings.IsUpdate)
            {
                XPathNavigator item = GetItemToUpdate(nodesWithIds, shpItemId);

                if (item != null)
                {
                    if (mapping.IsRepeating)
                    {
                        item.DeleteSelf();
                    }
                    else
                    {
                        Commands.SetNodeValue(item, idXPath, "");
                        ListRefreshReport.Append("Delete not available for non-repeating items. Id field has been cleared. ");
                    }
                }
                else
                {
                    throw new RulesLibraryException("Unexpected error could not find item to delete with ID '" + shpItemId + "'");
                }
            }
        }

        /// <summary>
        /// Strips a lookup value down to its numeric ID, for example "7;#Name" becomes "7". Plain
        /// values pass through unchanged.
        /// </summary>
        protected static String GetIdPortion(String fieldValue)
        {
            return RxGetShpLookupId.Replace(fieldValue, @"${id}");
        }

        /// <summary>
        /// Null leaves the field untouched. Unquoted attributes are quoted first, because the text
        /// is appended as XML, and "&amp;nbsp;", an HTML entity that XML does not define, is
        /// swapped for its numeric reference. An empty result clears the field without adding a
        /// div.
        /// </summary>
        protected void SetRichTextValue(String shpItemId, XPathNavigator targetField, String sourceFieldValue)
        {
            if (sourceFieldValue == null)
                return;

            String newText = RxUnquotedAttributes.Replace(sourceFieldValue, "\"$0\"");
            newText = newText.Replace("&nbsp;", "&#xA0;");

            // The previous content is kept so it can be put back if removing or appending fails
            // partway through.
            string oldText = targetField.InnerXml;
            try
            {
                // All existing children are removed before the new XHTML div is added, so the
                // field holds only the refreshed content.
                Commands.DeleteNodes(targetField.SelectChildren(XPathNodeType.All));

                if (!String.IsNullOrEmpty(newText))
                    targetField.AppendChild("<div xmlns=\"http://www.w3.org/1999/xhtml\">" + newText + "</div>");

            }
            catch (Exception)
            {
                // A failure is recorded in both the report and the error list, then the old
                // content is restored; a failing restore is ignored.
                string message = String.Format(UNABLE_TO_UPDATE_RT_NODE, shpItemId);
                ListRefreshReport.Append(message + " ");
                RefreshErrors.Add(message);

                //try restore the node to previous value.
                try { targetField.InnerXml = oldText; }
                catch { }
            }
        }

        #endregion
        #region Checkers

        /// <summary>
        /// refetchedNodes is lazy, so each Any call below re-runs GetNode over every node.
        /// </summary>
        private static void CheckIdNode(Mapping mapping, String idPath, IEnumerable<XPathNavigator> nodes)
        {
            IEnumerable<XPathNavigator> refetchedNodes = nodes.Select(n => Commands.GetNode(n, idPath)).Where(n => n != null);

            if (!refetchedNodes.Any())
                throw new RulesLibraryException(String.Format("Failed to select node for SharePoint List Id: {0}", idPath));

            // The qRulesLastModified attribute is searched relative to each ID node, the same
            // place UpdateLastModified later writes to.
            if (!refetchedNodes.Select(n => Commands.GetNode(n, @"@*[starts-with(local-name(), 'qRulesLastModified')]")).Where(n => n != null).Any())
                throw new RulesLibraryException(UNABLE_TO_FIND_LASTMODIFIED_ATT);
        }

        #endregion

        #region Processors

        /// <summary>
        /// Reads the Id value of each SharePointItem recorded under the mapping's base node; the
        /// sequence is lazy.
        /// </summary>
        protected static IEnumerable<String> GetShpItemIds(Mapping mapping)
        {            
            return mapping.BaseNode.Select("SharePointItems/SharePointItem/Id")
                    .OfType<XPathNavigator>()
                    .Select(n => n.Value);
        }

        protected static XPathNodeIterator GetShpItems(Mapping mapping)
        {
            return mapping.BaseNode.Select("SharePointItems/SharePointItem");
        }

        /// <summary>
        /// The header is added only when the mapping has a name, so unnamed mappings start their
        /// report entries directly.
        /// </summary>
        protected void AppendMappingReportHeader(Mapping mapping)
        {
            string mappingName = mapping.MappingName;
            if (!String.IsNullOrEmpty(mappingName))
                ListRefreshReport.Append(String.Format("Report for mapping: {0}. ", mappingName));
        }

        /// <summary>
        /// Available to subclasses. For each SharePointItem recorded under mapping.BaseNode, it
        /// fetches the live item through the processor and compares modified times. In update mode,
        /// out-of-date form nodes are rewritten field by field, and items that are gone are deleted
        /// or cleared.
        /// </summary>
        protected void ProcessChanges<TItem,TField>(String idXPath,
                                                RefreshListItemSettings settings,
                                                Mapping mapping,
                                                SharePointRefreshProcessor<TItem,TField> processor, 
                                                IEnumerable<XPathNavigator> mappedNodes)
        {
            XPathNodeIterator shpItems = GetShpItems(mapping);
            IEnumerable<MappingField> fields = mapping.GetFields();

            AppendMappingReportHeader(mapping);

            IEnumerable<INodeWithId> nodesWithIds = GetNodesWithIds(mappedNodes, idXPath);

            int matchCount = 0;

            // Each recorded item must have Id and LastModified children; if one is missing,
            // SelectSingleNode returns null and reading Value throws.
            foreach(var itemIdAndLastModified in shpItems.OfType<XPathNavigator>().Select(n => new { ID = n.SelectSingleNode("Id").Value, Modified = n.SelectSingleNode("LastModified").Value }))
            {
                // A null from the processor is treated as the item having been removed from the
                // SharePoint list.
                TItem shpListItem = processor.GetItem(itemIdAndLastModified.ID);

                if (shpListItem != null)
                {
                    DateTime? latestModifyValue = processor.GetModifiedDateTime(shpListItem);
                    DateTime itemInfoPathLastModified;
                    // If parsing fails, the value stays DateTime.MinValue, so any item with a
                    // modified time counts as out of date.
                    DateTime.TryParse(itemIdAndLastModified.Modified, out itemInfoPathLastModified);

                    // Only a strictly newer SharePoint time is a mismatch. An item whose processor
                    // returns no modified time counts as a match.
                    if (latestModifyValue.HasValue && itemInfoPathLastModified < latestModifyValue.Value)
                    {
                        ListRefreshReport.Append("Item " + itemIdAndLastModified.ID + " does not match. ");

                        if (settings.IsUpdate)
                        {
                            //update the items.
                            XPathNavigator itemToUpdate = GetItemToUpdate(nodesWithIds, itemIdAndLastModified.ID);
                            // When no form node carries this ID, nothing is changed and the report
                            // only says the item does not match.
                            if (itemToUpdate != null)
                            {
                                UpdateFields(processor, fields, shpListItem, itemIdAndLastModified.ID,itemToUpdate);
                                // Stamping the SharePoint time means the next refresh compares
                                // equal times and counts the item as a match.
                                UpdateLastModified(idXPath, latestModifyValue.Value,itemToUpdate);
                            }
                        }
                    }
                    else
                    {
                        matchCount++;
                    }

                }
                else //item no longer exists in SharePoint list
                {
                    HandleNoLongerPresentItem(settings, mapping, nodesWithIds, idXPath, itemIdAndLastModified.ID);

                    // After a delete or clear, the mapping's nodes are reselected from the main
                    // data source root and passed to UpdateFormItemList again.
                    if (settings.IsUpdate)
                        SharePointCommon.UpdateFormItemList(SelectNodesToRefresh(new [] { Commands.GetDataSource() }, mapping), Commands.FormHost.NamespaceManager, idXPath, mapping);
                }


            }

            // The count of recorded items comes from the same iterator that was walked above.
            CheckForAllMatch(shpItems, matchCount);
        }

        private void UpdateFields<TItem,TField>(SharePointRefreshProcessor<TItem,TField> processor, IEnumerable<MappingField> fields,
                                    TItem shpListItem, String itemId, XPathNavigator itemToUpdate)
        {
            foreach (MappingField field in fields)
            {
                CheckFieldForUpdate(processor, itemId, shpListItem, itemToUpdate, field);
            }
        }

        /// <summary>
        /// The field is skipped silently if its XPath or column is empty, or if the target node is
        /// missing. A missing SharePoint column logs a warning and skips only this field.
        /// </summary>
        private void CheckFieldForUpdate<TItem,TField>(SharePointRefreshProcessor<TItem,TField> processor, String shpItemId,
                                                TItem shpListItem, XPathNavigator itemToUpdate, MappingField fieldDefinition)
        {
            String xPath = fieldDefinition.XPath;
            String spColumn = fieldDefinition.SharePointColumn;
            bool isRichText = fieldDefinition.IsRichText;

            if (!String.IsNullOrEmpty(xPath) && !String.IsNullOrEmpty(spColumn))
            {
                XPathNavigator target = itemToUpdate.SelectSingleNode(xPath, Commands.FormHost.NamespaceManager);
                if (target != null)
                {
                    TField shpField = processor.GetField(shpListItem, spColumn);
                    if (shpField == null)
                    {
                        // AppendLine puts this warning on its own line, unlike the space-separated
                        // report entries.
                        LogToReport(String.Format("Warning: The field '{0}' was not found in the list.", spColumn));
                        return;
                    }

                    if (isRichText)
                        UpdateRichTextField(processor, shpItemId, target, shpListItem, shpField);
                    else
                        UpdateFieldData(processor, target, shpListItem, shpField);
                }
            }
        }

        private void LogToReport(String message)
        {
            ListRefreshReport.AppendLine(message);
        }


        /// <summary>
        /// A null rich text value becomes empty, so SetRichTextValue clears the field rather than
        /// leaving the old content.
        /// </summary>
        private void UpdateRichTextField<TItem, TField>(SharePointRefreshProcessor<TItem, TField> processor, String shpItemId, XPathNavigator targetField, TItem sourceItem, TField sourceField)
        {
            String sourceText = processor.GetFieldRichTextValue(sourceItem,sourceField);
            SetRichTextValue(shpItemId,targetField,sourceText ?? string.Empty);
        }

        private static void UpdateFieldData<TItem,TField>(SharePointRefreshProcessor<TItem,TField> processor, XPathNavigator targetField, TItem sourceItem, TField sourceField)
        {
            String originalValue = processor.GetFieldValue(sourceItem,sourceField);
            String valueToUse = GetValueToUse(processor, sourceField, originalValue);

            Commands.SetNodeValue(targetField, valueToUse);
        }

        /// <summary>
        /// Null becomes empty. Lookup is checked before boolean, so a lookup value like "3;#Item"
        /// becomes "3", and a boolean like "True" becomes "true".
        /// </summary>
        private static string GetValueToUse<TItem, TField>(SharePointRefreshProcessor<TItem, TField> processor, TField sourceField, String originalValue)
        {
            if (originalValue == null)
                return String.Empty;

            if (processor.IsLookup(sourceField))
                return GetIdPortion(originalValue);
            else if (processor.IsBoolean(sourceField))
                return originalValue.ToLower();
            else
                return originalValue;
        }

        #endregion

        #endregion
    }

    #endregion

    #region Class DateDiff

    /// <summary>
    /// Command that returns the difference between date1 and date2 as a string, in the component
    /// named by the component parameter, defaulting to weekdays.
    /// </summary>
    internal class DateDiff : CommandStarter
    {
        #region Constants

        const String DATEDIFF_ERROR_DATE1_INVALID = "The first date is invalid.";
        const String DATEDIFF_ERROR_DATE2_INVALID = "The second date is invalid.";
        const String DATEDIFF_ERROR_COMPONENT_INVALID = "The component is invalid.";
        const String DATEDIFF_ERROR_INVALID_PARAM_COMBINATION = "If /xpathhol is provided, the weekdays component must be used.";
        #endregion

        #region Properties

        protected override IEnumerable<QRulesParameter> RequiredParameters
        {
            get
            {
                return new QRulesParameterSet
                {
                    { "date1", "The start date" },
                    { "date2", "The date to subtract from date1" }
                };
            }
        }

        protected override IEnumerable<QRulesParameter> OptionalParameters
        {
            get
            {
                return new QRulesParameterSet
                {
                    { "component", "(defaults to weekdays) Desired portion of the date difference (days | weekdays | hours | minutes | seconds | milliseconds | totaldays | totalhours | totalminutes | totalseconds | totalmilliseconds)" },
                    { "dsnamehol", "If using /weekdays for component, can include a secondary data source for holidays to exclude. If provided, /component not required." },
                    { "xpathhol", "If using /weekdays for component, can include an xpath with holidays to exclude. If provided /component not required" }
                };
            }
        }

        #endregion

        #region Commands

        /// <summary>
        /// Both dates must parse or the command fails with a date-specific message. Holidays are
        /// loaded only when xpathhol is given; dsnamehol on its own is not used.
        /// </summary>
        protected override ICommandResult Execute()
        {
            String nDate1 = Commands.GetParamValue("date1");
            String nDate2 = Commands.GetParamValue("date2");
            String component = Commands.GetParamValue("component", "weekdays");
            String holidaysDS = Commands.GetParamValue("dsnamehol");
            String xPathHolidays = Commands.GetParamValue("xpathhol");

            DateTime DT1 = DateHelper.ParseOrFail(nDate1, DATEDIFF_ERROR_DATE1_INVALID);
            DateTime DT2 = DateHelper.ParseOrFail(nDate2, DATEDIFF_ERROR_DATE2_INVALID);

            XPathNodeIterator holidays = null;

            if (!string.IsNullOrEmpty(xPathHolidays))
            {
                holidays = Commands.GetValidNodeSet(Commands.GetDataSource(holidaysDS), xPathHolidays, "Holidays node could not be selected.");
                // The holiday node set is selected before this check, so a bad holiday XPath
                // reports its own error first.
                if (component.ToLower() != "weekdays")
                {
                    throw new RulesLibraryException(DATEDIFF_ERROR_INVALID_PARAM_COMBINATION);
                }
            }                        

            string dateDiff = GetComponent(DT1, DT2, holidays, component);

            return CommandResult.Succeeded.WithResult(dateDiff);
        }

        private static String GetComponent( DateTime dt1, DateTime dt2, XPathNodeIterator holidays, String component)
        {
            // The span is positive when dt1 is later than dt2.
            TimeSpan ts = dt1.Subtract(dt2);

            // Matching ignores case and accepts short aliases. The non-total cases return only
            // that part of the span: for a span of 1 day 3 hours, "hours" gives "3" while
            // "totalhours" gives "27". Total values use invariant culture, so a fractional result
            // prints like "27.5".
            switch (component.ToLower())
            {
                case "d":
                case "days":
                    return ts.Days.ToString();
                case "weekdays":
                    return GetWeekdays(dt1, dt2, holidays).ToString();
                case "h":
                case "hours":
                    return ts.Hours.ToString();
                case "m":
                case "minutes":
                    return ts.Minutes.ToString();
                case "s":
                case "seconds":
                    return ts.Seconds.ToString();
                case "ms":
                case "milliseconds":
                    return ts.Milliseconds.ToString();
                case "td":
                case "totaldays":
                    return ts.TotalDays.ToString(System.Globalization.CultureInfo.InvariantCulture);
                case "th":
                case "totalhours":
                    return ts.TotalHours.ToString(System.Globalization.CultureInfo.InvariantCulture);
                case "tm":
                case "totalminutes":
                    return ts.TotalMinutes.ToString(System.Globalization.CultureInfo.InvariantCulture);
                case "ts":
                case "totalseconds":
                    return ts.TotalSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture);
                case "tms":
                case "totalmilliseconds":
                    return ts.TotalMilliseconds.ToString(System.Globalization.CultureInfo.InvariantCulture);
                default:
                    throw new RulesLibraryException(DATEDIFF_ERROR_COMPONENT_INVALID);
            }
        }

        /// <summary>
        /// Walks one day at a time from dt1 toward dt2, counting each visited day that is neither a
        /// weekend day nor in the holiday list. dt1's own day is skipped, and the last step lands
        /// on the day that is diff.Days away. For example, with dt1 three whole days after dt2 it
        /// visits dt1-1, dt1-2 and dt1-3; when dt1 is earlier the count comes out negative.
        /// </summary>
        private static int GetWeekdays(DateTime dt1, DateTime dt2, XPathNodeIterator holidays)
        {
            List<DateTime> holidayList = DateHelper.GetHolidayList(holidays);
            int weekdaysTotal = 0;

            TimeSpan diff = dt1.Subtract(dt2);
            // Days truncates partial days, so a gap of 2.9 days takes only 2 steps.
            int totalDays = diff.Days;
            DateTime currentDate = dt1;
            
            int direction = totalDays < 0 ? -1: 1;
            
            while (totalDays != 0)
            {                
                currentDate = currentDate.AddDays(-1 * direction);
                // Holidays are matched against the visited day's midnight date, while the time of
                // day carried from dt1 is ignored.
                if (!DateHelper.IsWeekendDay(currentDate) && !holidayList.Contains(currentDate.Date))
                {
                    weekdaysTotal += direction;
                }
                totalDays -= direction;         
            }
            return weekdaysTotal;
        }    
           

        #endregion
        
    }


    #endregion
}
