/*
 * Creates a folder path in a SharePoint list through the server object model. Create opens the
 * list with SharePointCommon.PerformListAction and walks the slash-separated path one segment at a
 * time. It adds a folder item for each level not already present, so intermediate folders are
 * created as needed. The configured content type, if any, is applied only to the last folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;

namespace Norrevik.Tools.RulesLibrary
{
    internal class CreateFolderHelper_OM : CreateFolderHelper
    {
        internal CreateFolderHelper_OM(ContentTypeCreationInfo creationInfo)
            : base(creationInfo)
        {
        }

        internal override void Create()
        {
            SharePointCommon.PerformListAction(
                    CreationInfo.SiteUrl,
                    null,
                    CreationInfo.LibraryName,
                    list => CreateFoldersRec(list.RootFolder, list.Folders, CreationInfo.Name));
        }

        /// <summary>
        /// A separate route that adds folders through rootFolder.SubFolders, prefixing each level
        /// with the root folder's name. For root "Docs" and path "a/b" it adds "Docs/a/" and then
        /// "Docs/a/b/".
        /// </summary>
        internal void CreateFoldersRec(SPFolder rootFolder, string path)
        {
            var splitPath = path.Split(new [] { '/' }, StringSplitOptions.RemoveEmptyEntries);

            CreateFoldersRec(rootFolder, rootFolder.Name, splitPath);
        }

        internal void CreateFoldersRec(SPFolder rootFolder, string soFar, IEnumerable<string> remaining)
        {
            if (remaining.Any())
            {
                var next = soFar + "/" + remaining.First();
                EnsureFolder(rootFolder, next + "/");
                CreateFoldersRec(rootFolder, next, remaining.Skip(1));
            }
        }

        /// <summary>
        /// Adds the folder only when the string contains a slash; the overload above always passes
        /// one ending in "/".
        /// </summary>
        internal void EnsureFolder(SPFolder rootFolder, string folder)
        {
            var lastSlash = folder.LastIndexOf("/");
            if (lastSlash > -1)
            {
                rootFolder.SubFolders.Add(folder);
            }
        }

        /// <summary>
        /// Empty segments are dropped, so "a//b/" becomes ["a", "b"] and a path made only of
        /// slashes creates nothing.
        /// </summary>
        internal void CreateFoldersRec(SPFolder root, SPListItemCollection folderCollection, string path)
        {
            var splitPath = path.Split(new [] { '/' }, StringSplitOptions.RemoveEmptyEntries);

            CreateFoldersRec(root, folderCollection, "", splitPath);
        }

        /// <summary>
        /// Builds each level's path relative to the root: for "a/b" it ensures "a" and then "a/b".
        /// The content type flag is true only on the final segment, when Count() is 1.
        /// </summary>
        private void CreateFoldersRec(SPFolder root, SPListItemCollection folderCollection, string soFar, IEnumerable<string> remaining)
        {
            if (remaining.Any())
            {
                var next = soFar + remaining.First();

                bool useContentType = remaining.Count() == 1 && CreateWithContentType;

                EnsureFolder(root, folderCollection, next, useContentType);
                CreateFoldersRec(root, folderCollection, next + "/", remaining.Skip(1));
            }
        }

        private void EnsureFolder(SPFolder root, SPListItemCollection folderCollection, string path, bool useContentType)
        {
            // An existing folder is found by comparing list item URLs, ignoring case, with
            // root.Url plus the relative path. Folders that already exist are left untouched.
            var fullPath = root.Url + "/" + path;
            if (!HasFolder(folderCollection, fullPath))
            {
                SPListItem newFolderItem = folderCollection.Add(root.ServerRelativeUrl, SPFileSystemObjectType.Folder);

                if (newFolderItem != null)
                {
                    // Name and BaseName both receive the full relative path, such as "a/b", not
                    // just the last segment; FSObjType 1 is set alongside them.
                    newFolderItem["Name"] = path;
                    newFolderItem["BaseName"] = path;
                    newFolderItem["FSObjType"] = 1;
                    if (useContentType)
                    {
                        newFolderItem[ContentTypeProperty] = CreationInfo.ContentType;
                    }
                    // Update commits the assigned values to the list.
                    newFolderItem.Update();
                }
            }
        }

        private static bool HasFolder(SPListItemCollection folderCollection, string path)
        {
            return folderCollection.OfType<SPListItem>().Any(f => f.Url.EqualsIgnoreCase(path));
        }
    }
}
