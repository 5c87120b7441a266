// Stand-in for the SharePoint server object model (Microsoft.SharePoint) used so the project's code can run on Linux; not Microsoft's code.
using System.Collections;
using Microsoft.SharePoint;

namespace Microsoft.Office.DocumentManagement.DocumentSets
{
    public class DocumentSet
    {
        private DocumentSet()
        {
        }

        /// <summary>Adds a folder item (Name, ContentTypeId and the given properties) to the folder's list and creates its folder.</summary>
        public static DocumentSet Create(SPFolder parentFolder, string name, SPContentTypeId ctid, Hashtable properties, bool provisionDefaultContent)
        {
            SPListItem item = parentFolder.List.AddItem(parentFolder.ServerRelativeUrl, SPFileSystemObjectType.Folder);
            item["Name"] = name;
            item["ContentTypeId"] = ctid.ToString();
            foreach (DictionaryEntry property in properties)
            {
                item[(string)property.Key] = property.Value;
            }
            item.Update();
            return new DocumentSet();
        }
    }
}
