/*
 * Creates a nested folder path in a SharePoint library one segment at a time, in two ways.
 * CreateFolderHelper_OM uses the server object model, and CreateFolderHelper_WS sends
 * UpdateListItems batches through an InfoPath web service connection. Both split CreationInfo.Name
 * on '/', drop empty segments and walk from the top down, so "a//b/" becomes the folders "a" and
 * "a/b". The content type from CreationInfo is applied only to the last segment. The shared base
 * supplies the content type switch and the field name to write it into.
 */
using System;
using System.Linq;
using Microsoft.SharePoint;
using System.Collections.Generic;
using System.Xml;
using Microsoft.Office.InfoPath;
using System.Xml.XPath;

namespace Norrevik.Tools.RulesLibrary
{
    internal abstract class CreateFolderHelper
    {
        internal abstract void Create();

        protected ContentTypeCreationInfo CreationInfo { get; set; }

        protected CreateFolderHelper(ContentTypeCreationInfo creationInfo)
        {
            CreationInfo = creationInfo;
        }

        /// <summary>
        /// A content type is applied only when one is named; an empty value creates plain folders.
        /// </summary>
        protected bool CreateWithContentType { get { return !string.IsNullOrEmpty(CreationInfo.ContentType); } }

        /// <summary>
        /// Gives "ContentTypeId" when the value is an ID and "ContentType" otherwise; this is the
        /// list field the content type value is written into.
        /// </summary>
        protected string ContentTypeProperty { get { return "ContentType" + (CreationInfo.ContentTypeIsId ? "Id" : ""); } }
    }

    internal class CreateFolderHelper_OM : CreateFolderHelper
    {
        internal CreateFolderHelper_OM(ContentTypeCreationInfo creationInfo)
            : base(creationInfo)
        {
        }

        internal override void Create()
        {
            SharePointCommon.PerformListAction(CreationInfo.SiteUrl, null, CreationInfo.LibraryName, (list) =>
                 {
                     // The walk starts with an empty prefix, so paths are relative to the library
                     // root.
                     CreateFoldersRec(list.RootFolder, list.Folders, CreationInfo.Name);
                 });
        }

        internal void CreateFoldersRec(SPFolder rootFolder, string path)
        {
            var folders = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            CreateFoldersRec(rootFolder, rootFolder.Name, folders);
        }

        internal void CreateFoldersRec(SPFolder rootFolder, string soFar, IEnumerable<string> remaining)
        {
            if (remaining.Any())
            {
                string subPath = soFar + "/" + remaining.First();

                EnsureFolder(rootFolder, subPath + "/");
                CreateFoldersRec(rootFolder, subPath, remaining.Skip(1));
            }
        }

        internal void EnsureFolder(SPFolder rootFolder, string folder)
        {
            int pos = folder.LastIndexOf("/");
            if (pos > -1)
            {
                rootFolder.SubFolders.Add(folder);
            }
        }

        internal void CreateFoldersRec(SPFolder root, SPListItemCollection folderCollection, string path)
        {
            var folders = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            CreateFoldersRec(root, folderCollection, "", folders);
        }

        private void CreateFoldersRec(SPFolder root, SPListItemCollection folderCollection, string soFar, IEnumerable<string> remaining)
        {
            if (remaining.Any())
            {
                string subPath = soFar + remaining.First();

                // Only the deepest segment gets the content type. For "a/b/c", the call for "c"
                // sees one remaining segment, while "a" and "a/b" are created as plain folders.
                bool useContentType = remaining.Count() == 1 && CreateWithContentType;
                EnsureFolder(root, folderCollection, subPath, useContentType);
                // The trailing slash is added here so the next segment joins as "a/b" rather than
                // "ab".
                CreateFoldersRec(root, folderCollection, subPath + "/", remaining.Skip(1));
            }
        }

        private void EnsureFolder(SPFolder root, SPListItemCollection folderCollection, string path, bool useContentType)
        {
            // Existing items are matched by a URL built from the root folder's URL plus the
            // relative path; for example, root URL "Docs" and path "a/b" give "Docs/a/b".
            string newPath = root.Url + "/" + path;
            if (!HasFolder(folderCollection, newPath))
            {
                // The item is added at the root's server-relative URL, while Name and BaseName
                // carry the full relative path such as "a/b".
                var item = folderCollection.Add(root.ServerRelativeUrl, SPFileSystemObjectType.Folder);
                if (item != null)
                {
                    item["Name"] = path;
                    item["BaseName"] = path;
                    // FSObjType 1 marks the item as a folder. None of these fields reach
                    // SharePoint until Update is called.
                    item["FSObjType"] = 1;
                    if (useContentType)
                    {
                        item[this.ContentTypeProperty] = this.CreationInfo.ContentType;
                    }
                    item.Update();
                }
            }
        }

        private static bool HasFolder(SPListItemCollection folderCollection, string path)
        {
            // Compares each existing item's Url to the path through EqualsIgnoreCase, scanning the
            // whole collection once for every level.
            return folderCollection.OfType<SPListItem>().Any(f => f.Url.EqualsIgnoreCase(path));
        }
    }

    internal class CreateFolderHelper_WS : CreateFolderHelper
    {
        /// <summary>
        /// Batch template for one new folder item. listName and BaseName are filled per call, and
        /// FSObjType may be replaced by a content type field.
        /// </summary>
        const string CreateFolderCAML = @"
            <UpdateListItems xmlns='http://schemas.microsoft.com/sharepoint/soap/'>
              <listName />
              <updates>
                <Batch PreCalc='TRUE' xmlns=''>
                  <Method ID='1' Cmd='New'>
                    <Field Name='ID'>New</Field>
                    <Field Name='FSObjType'>1</Field>
                    <Field Name='BaseName' />
                  </Method>
                </Batch>
              </updates>
            </UpdateListItems>";

        /// <summary>
        /// Returned when the folder already exists. IsOkFolderCode treats it as success, so running
        /// again over an existing path does not fail.
        /// </summary>
        private const string FOLDER_EXISTS_CODE = "0x8107090d";

        /// <summary>
        /// Resolves the "s" prefix used in the XPath queries on the template.
        /// </summary>
        private static readonly XmlNamespaceManager Manager = SharePointCommon.GetSoapManager();

        private WebServiceConnection WebService { get; set; }

        internal CreateFolderHelper_WS(ContentTypeCreationInfo creationInfo, WebServiceConnection webService)
            : base(creationInfo)
        {
            WebService = webService;
        }

        internal override void Create()
        {
            CreateFolderRec();
        }

        private void CreateFolderRec()
        {
            // Name must not be null here; it is split by the same rules as on the object model
            // side.
            CreateFolderRec("", CreationInfo.Name.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries));
        }

        private void CreateFolderRec(string soFar, IList<string> remaining)
        {
            if (remaining.Any())
            {
                string subPath = soFar + remaining.First();

                bool useContentType = remaining.Count() == 1 && CreateWithContentType;
                EnsureFolder(subPath, useContentType);
                // Copies the rest into a new list at each step because the parameter is an IList.
                CreateFolderRec(subPath + "/", remaining.Skip(1).ToList());
            }
        }

        private void EnsureFolder(string path, bool useContentType)
        {
            // Each level sends its own request, built from a fresh copy of the template.
            XmlDocument source = MakeCreationCaml(path, useContentType);
            XmlDocument empty = new XmlDocument();
            var output = empty.CreateNavigator();

            // The response is written through the empty document's navigator and then read back as
            // SharePointResult entries.
            WebService.Execute(source.CreateNavigator(), output, null);
            var result = SharePointResult.GetResults(output).FirstOrDefault();
            // Only the first result is checked, and having no result counts as success.
            if (result != null && !IsOkFolderCode(result.ErrorCode))
            {
                throw new RulesLibraryException(string.Format("Failed to create folder '{0}': {1}", path, result.ErrorText));
            }
        }

        private XmlDocument MakeCreationCaml(string path, bool useContentType)
        {
            // Parsing the constant again on each call keeps one folder's edits out of the next
            // request.
            var camlXml = CreateFolderCAML.ToXmlDocument();

            PrepareFolderCAML(this.CreationInfo.LibraryName, path, camlXml);

            if (useContentType)
            {
                PrepareContentTypeCAML(camlXml);
            }

            return camlXml;
        }

        private static void PrepareFolderCAML(string library, string path, XmlDocument input)
        {
            input.SelectSingleNode("/*/s:listName", Manager).InnerText = library;
            input.SelectSingleNode("/*/s:updates/Batch/Method/Field[@Name = 'BaseName']", Manager).InnerText = path;
        }

        private void PrepareContentTypeCAML(XmlDocument camlXml)
        {
            var fsObjType = camlXml.SelectSingleNode("/*/s:updates/Batch/Method/Field[@Name = 'FSObjType']", Manager);
            // When a content type is used, the FSObjType field is removed and a ContentType or
            // ContentTypeId field carrying the configured value is appended to the Method in its
            // place.
            fsObjType.ParentNode.RemoveChild(fsObjType);

            using (var writer = camlXml.SelectSingleNode("/*/s:updates/Batch/Method", Manager).CreateNavigator().AppendChild())
            {
                writer.WriteStartElement("Field");
                writer.WriteAttributeString("Name", ContentTypeProperty);
                writer.WriteValue(CreationInfo.ContentType);
                writer.WriteEndElement();
            }
        }

        private static bool IsOkFolderCode(string code)
        {
            // Only these two codes are accepted; any other code fails the folder with the returned
            // error text.
            return code.EqualsIgnoreCase("0x00000000") || code.EqualsIgnoreCase(FOLDER_EXISTS_CODE);
        }
    }
}
