/*
 * Creates a nested folder path in a SharePoint list. Create passes the list's root folder, its
 * Folders item collection and CreationInfo.Name to a recursive walk that handles one '/' segment
 * per call and grows the relative path each time. For "A/B/C", EnsureFolder checks "A", then
 * "A/B", then "A/B/C", and adds each missing level as a folder list item. Only the last level gets
 * the configured content type, and only when CreateWithContentType is true. A separate overload
 * pair adds folders through SPFolder.SubFolders instead; Create does not use it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;

namespace Norrevik.Tools.RulesLibrary
{
	class CreateFolderHelper_OM : CreateFolderHelper
	{
		internal CreateFolderHelper_OM(ContentTypeCreationInfo creationInfo) : base(creationInfo) { }
		internal override void Create()
		{
		    SharePointCommon.PerformListAction(CreationInfo.SiteUrl, null, CreationInfo.LibraryName, (list) => 
                CreateFoldersRec(list.RootFolder, list.Folders, CreationInfo.Name));
		}

        internal void CreateFoldersRec(SPFolder rootFolder, String path)
        {
            // RemoveEmptyEntries drops blank segments, so "/A//B/" yields A and B.
            var folders = path.Split(new [] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            CreateFoldersRec(rootFolder, rootFolder.Name, folders);
        }
		
		internal void CreateFoldersRec(SPFolder rootFolder, String soFar, IEnumerable<String> remaining)
		{
			if (remaining.Any())
			{
				// This path starts from the root folder's name; for a root named Docs and the path
				// "A/B", it adds "Docs/A/" and then "Docs/A/B/".
				var scanFor = soFar + "/" + remaining.First();
				EnsureFolder(rootFolder, scanFor + "/");
				CreateFoldersRec(rootFolder, scanFor, remaining.Skip(1));
			}
		}
		
		internal void EnsureFolder(SPFolder rootFolder, String folder)
		{
		    // The callers always pass a trailing slash, so for them this check always passes.
		    if (folder.LastIndexOf("/") > -1)
		        rootFolder.SubFolders.Add(folder);
		}

        internal void CreateFoldersRec(SPFolder root, SPListItemCollection folderCollection, String path)
        {
            var folders = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            CreateFoldersRec(root, folderCollection, "", folders);
        }

		private void CreateFoldersRec(SPFolder root, SPListItemCollection folderCollection, String soFar, IEnumerable<String> remaining)
		{
			if (remaining.Any())
			{
				var scanFor = soFar + remaining.First();
				// This is true only on the final segment, because Count() then sees one item left.
				var useContentType = remaining.Count() == 1 && CreateWithContentType;
				EnsureFolder(root, folderCollection, scanFor, useContentType);
				CreateFoldersRec(root, folderCollection, scanFor + "/", remaining.Skip(1));
			}
		}

		private void EnsureFolder(SPFolder root, SPListItemCollection folderCollection, String path, bool useContentType)
		{
			// For a root at Lists/Docs and the path "A/B", the existing item's Url is compared
			// with "Lists/Docs/A/B" through EqualsIgnoreCase.
			var fullUrlPart = root.Url + "/" + path;
			if (!HasFolder(folderCollection, fullUrlPart))
			{
				// The item is added at the root folder's URL, and the full relative path such as
				// "A/B" goes into Name and BaseName.
				var curFolder = folderCollection.Add(root.ServerRelativeUrl, SPFileSystemObjectType.Folder);
			    // A null item ends only this level; the caller still recurses into the deeper
			    // segments.
			    if (curFolder == null) return;
			    curFolder["Name"] = path;
			    curFolder["BaseName"] = path;
			    curFolder["FSObjType"] = (int)SPFileSystemObjectType.Folder;
			    if (useContentType)
			        curFolder[ContentTypeProperty] = CreationInfo.ContentType;
			    curFolder.Update();
			}
		}

		private static bool HasFolder(SPListItemCollection folderCollection, String path)
		{
			return folderCollection.OfType<SPListItem>().Any(f => f.Url.EqualsIgnoreCase(path));
		}
	}
}
