/*
 * Wraps an SPListItem so its values can be read by column key through the Fields indexer and its
 * field definitions found by internal name.
 */
using Microsoft.SharePoint;

namespace Norrevik.Tools.RulesLibrary
{
    internal class ListItemWrapper
    {
        internal SPListItem Item { get; private set; }
        internal ListItemWrapper(SPListItem item)
        {
            this.Item = item;
        }

        [System.Runtime.CompilerServices.IndexerName("Fields")]
        internal object this[string key]
        {
            get { return this.Item[key]; }
        }

        /// <summary>
        /// Any exception from the internal-name lookup gives null, which the refresher reports as a
        /// column not found in the list.
        /// </summary>
        internal ListFieldWrapper GetField(string name)
        {
            try
            {
                return new ListFieldWrapper(this.Item.Fields.GetFieldByInternalName(name));
            }
            catch
            {
                return null;
            }
        }

    }
}
