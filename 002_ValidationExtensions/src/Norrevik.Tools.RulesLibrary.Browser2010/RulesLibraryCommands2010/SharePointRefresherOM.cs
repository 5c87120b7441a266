/*
 * Implements the list refresh through the SharePoint server object model. Stored item ids are
 * turned into a CAML query of nested Or and Eq filters, the matching items are fetched in one
 * call, and a processor wraps them so the shared ProcessChanges logic can look up items, fields,
 * Modified dates and values. Two small wrappers adapt SPListItem and SPField to the processor's
 * generic item and field types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using Microsoft.Office.InfoPath;
using Microsoft.SharePoint;

namespace Norrevik.Tools.RulesLibrary
{
    class SharePointRefresherOM : SharePointListItemRefresher
    {
        protected override void GenerateSharePointListData(Mapping mapping, RefreshListItemSettings settings, string id, System.Collections.Generic.IEnumerable<System.Xml.XPath.XPathNavigator> mappedNodes)
        {
            string shpListTitle = mapping.ListName.ListNameToUse;
            string siteUrl = mapping.ListUrl;
            string queryXml = BuildIdCamlQuery(GetShpItemIds(mapping).ToList());
            // Set only inside the list action and only when a result set came back, so a failed or
            // skipped action is reported as nothing to refresh.
            bool succeeded = false;
            SharePointCommon.PerformListAction(siteUrl, null, shpListTitle, list => { 
                SPQuery query = new SPQuery();
                // With ItemIdQuery set, the query text is the id filter built below.
                query.ItemIdQuery = true;
                query.Query = queryXml;
                var items = list.GetItems(query);

                if (items != null)
                {
                    var processor = new SharePointRefreshProcessorOM(items);
                    ProcessChanges(id, settings, mapping, processor, mappedNodes);
                    succeeded = true;
                }
            });

            if (!succeeded)
            {
                ListRefreshReport.Append(String.Format(ERROR_FAILED_TO_REFRESH, REFRESHSHAREPOINTLISTITEMS_NOTHING_TO_REFRESH));
            }
        }

        /// <summary>
        /// Creates an OM CAML query that filters based on a list of ids.
        /// </summary>
        /// <param name="shpItemIds">The list item Ids.</param>
        /// <returns>A query string.</returns>
        private static string BuildIdCamlQuery(List<string> shpItemIds)
        {
            var builder = new StringBuilder();

            var writerSettings = new XmlWriterSettings();
            writerSettings.OmitXmlDeclaration = true;

            using (var writer = XmlWriter.Create(builder, writerSettings))
            {
                //<Where>
                writer.WriteStartElement("Where");

                // With no ids the output is an empty Where element, so the query carries no id
                // conditions.
                if (shpItemIds.Count > 0)
                {
                    WriteFilter(writer, shpItemIds, 0, shpItemIds.Count);
                }

                writer.WriteEndElement();
            }

            return builder.ToString();
        }

        private static void WriteEqFilter(XmlWriter writer, string id)
        {
            writer.WriteStartElement("Eq");
            writer.WriteStartElement("FieldRef");
            writer.WriteAttributeString("Name", "ID");
            writer.WriteEndElement();
            writer.WriteStartElement("Value");
            writer.WriteAttributeString("Type", "Number");
            writer.WriteString(id);
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        /// <summary>
        /// CAML Or takes exactly two children, so the ids are split in halves recursively into a
        /// balanced tree; for ids 1, 2, 3 the range 3 splits at 1 into Eq(1) and Or(Eq(2), Eq(3)).
        /// </summary>
        private static void WriteFilter(XmlWriter writer, List<string> shpItemIds, int start, int range)
        {
            if (range == 1)
            {
                WriteEqFilter(writer, shpItemIds[start]);
            }
            else if (range > 1)
            {
                int mid = range / 2;
                writer.WriteStartElement("Or");
                WriteFilter(writer, shpItemIds, start, mid);
                WriteFilter(writer, shpItemIds, start + mid, range - mid);
                writer.WriteEndElement();
            }
        }
    }

    class ListItemWrapper
    {
        internal SPListItem Item { get; private set; }

        internal ListItemWrapper(SPListItem item)
        {
            Item = item;
        }

        /// <summary>
        /// IndexerName only renames the indexer for other .NET languages; C# callers still use
        /// item["Modified"].
        /// </summary>
        [System.Runtime.CompilerServices.IndexerName("Fields")]
        internal object this[string key]
        { 
            get
            {
                return Item[key];
            } 
        }

        /// <summary>
        /// Returns null when no field has that internal name, since the lookup throws in that case
        /// and the exception is swallowed.
        /// </summary>
        internal ListFieldWrapper GetField(string name)
        {
            try
            {
                return new ListFieldWrapper(Item.Fields.GetFieldByInternalName(name));
            }
            catch { }
            return null;
        }
    }

    class ListFieldWrapper
    {
        internal SPField Field { get; private set; }

        internal ListFieldWrapper(SPField field)
        {
            Field = field;
        }

        internal SPFieldType Type
        {
            get { return Field.Type; }
        }
    }

    class SharePointRefreshProcessorOM : SharePointRefreshProcessor<ListItemWrapper, ListFieldWrapper>
    {
        private SPListItemCollection ListItems;

        internal SharePointRefreshProcessorOM(SPListItemCollection listItems)
        {
            ListItems = listItems;
        }

        /// <summary>
        /// A non-numeric id throws ArgumentException before the lookup, which aborts the mapping,
        /// while an id GetItemById rejects yields null, which the caller treats as an item gone
        /// from the list.
        /// </summary>
        public ListItemWrapper GetItem(string shpItemId)
        {
            int itemId;
            if (!int.TryParse(shpItemId, out 
                itemId))
            {
                throw new ArgumentException("Invalid list item id: " + shpItemId);
            }
            try
            {
                return new ListItemWrapper(ListItems.GetItemById(itemId));
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        public DateTime? GetModifiedDateTime(ListItemWrapper item)
        {
            // The cast throws if Modified is null or not a DateTime, so this never returns null
            // despite the nullable type.
            return (DateTime)item["Modified"];
        }

        public ListFieldWrapper GetField(ListItemWrapper item, string name)
        {
            return item.GetField(name);
        }

        public bool IsLookup(ListFieldWrapper field)
        {
            return field.Type == SPFieldType.Lookup;
        }

        public bool IsBoolean(ListFieldWrapper field)
        {
            return field.Type == SPFieldType.Boolean;
        }

        public string GetFieldValue(ListItemWrapper item, ListFieldWrapper field)
        {
            object value = SharePointCommon.GetFieldValue(item.Item, field.Field);
            return value == null ? null : value.ToString();
        }

        /// <summary>
        /// Rich text uses the same value lookup as plain fields; the HTML handling happens in
        /// SetRichTextValue.
        /// </summary>
        public string GetFieldRichTextValue(ListItemWrapper item, ListFieldWrapper field)
        {
            return GetFieldValue(item, field);
        }
    }
}
