/*
 * Connects the server object model to the generic SharePointRefreshProcessor contract that
 * ProcessChanges drives. Item lookup by ID runs against a prefetched SPListItemCollection. Items
 * and fields are wrapped in ListItemWrapper and ListFieldWrapper so the refresher can read
 * Modified times and field values and can tell lookup and boolean columns apart.
 */
using System;
using System.Linq;
using Microsoft.SharePoint;

namespace Norrevik.Tools.RulesLibrary
{
    internal class SharePointRefreshProcessorOM : SharePointRefreshProcessor<ListItemWrapper, ListFieldWrapper>
    {
        SPListItemCollection ListItems;
        internal SharePointRefreshProcessorOM(SPListItemCollection listItems)
        {
            this.ListItems = listItems;
        }

        /// <summary>
        /// A non-numeric id such as "abc" throws ArgumentException. A numeric id that GetItemById
        /// rejects with ArgumentException returns null, and ProcessChanges treats that as an item
        /// no longer in the list.
        /// </summary>
        public ListItemWrapper GetItem(string shpItemId)
        {
            int itemId;
            if (!Int32.TryParse(shpItemId, out itemId))
            {
                throw new ArgumentException("Invalid list item id: " + shpItemId);
            }
            try
            {
                return new ListItemWrapper(this.ListItems.GetItemById(itemId));
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        public DateTime? GetModifiedDateTime(ListItemWrapper item)
        {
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

        /// <summary>
        /// The value comes from SharePointCommon.GetFieldValue and is turned into a string, but
        /// null stays null so GetValueToUse can map it to an empty string.
        /// </summary>
        public string GetFieldValue(ListItemWrapper item, ListFieldWrapper field)
        {
            var value = SharePointCommon.GetFieldValue(item.Item, field.Field);
            return null == value ? null : value.ToString();
        }

        /// <summary>
        /// Rich text gets no extra handling here and returns the same string as GetFieldValue.
        /// </summary>
        public string GetFieldRichTextValue(ListItemWrapper item, ListFieldWrapper field)
        {
            return this.GetFieldValue(item, field);
        }
    }
}
