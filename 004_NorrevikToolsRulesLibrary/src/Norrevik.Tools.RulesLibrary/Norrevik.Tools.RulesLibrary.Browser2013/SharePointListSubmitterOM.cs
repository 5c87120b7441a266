/*
 * Applies a batch of Method elements directly to a SharePoint list through the object model, and
 * uploads attachments for submitted nodes. UploadListData opens the list through
 * SharePointCommon.PerformListAction and hands it to ProcessBatch, which runs deletes, then adds,
 * then updates. Each added or updated item has its list ID, and a last-modified attribute if one
 * is present, written back to the form node it came from, and is recorded in the result. Per-item
 * failures are added to SubmitErrors instead of being thrown, so one bad Method does not stop the
 * rest of the batch.
 */
namespace Norrevik.Tools.RulesLibrary
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml;
    using System.Xml.XPath;

    using Microsoft.SharePoint;

    using Norrevik.Tools.RulesLibrary.SharePoint;

    /// <summary>
    /// Submitter implementation that does direct updates to the list through the SharePoint object model.
    /// </summary>
    internal class SharePointListSubmitterOM : SharePointListSubmitter
    {
        /// <summary>
        /// Opens the list at the mapping's ListUrl as settings.UserName, then passes it to the
        /// SPList overload with only the attachment part of the settings.
        /// </summary>
        protected override void AddAttachments(string listNameOrGuid, string attchXPath, IEnumerable<INodeWithId> nodes, Mapping mapping, SubmitToListSettings settings)
        {
            SharePointCommon.PerformListAction(mapping.ListUrl, settings.UserName, listNameOrGuid, list => AddAttachments(list, attchXPath, nodes, mapping, settings.AttachSettings));
        }

        /// <summary>
        /// Uploads each node's attachments to the list item whose ID the node carries; the mapping
        /// argument is not read here.
        /// </summary>
        protected void AddAttachments(SPList list, string attchXPath, IEnumerable<INodeWithId> nodes, Mapping mapping, AttachToListSettings settings)
        {
            foreach (var node in nodes)
            {
                SubmitAttachments(list, node, attchXPath, settings);
            }
        }

        private const string SUBMITTOSHAREPOINTLIST_LIST_ITEM_NOT_FOUND
            = "Failed to find list item for SharePoint List {0},  Id: {1}";

        /// <summary>
        /// These selectors are relative to the batch element: the Cmd attribute of each Method
        /// picks the operation, and its Field named ID holds the target item ID.
        /// </summary>
        private const string deleteXpath = "Method[@Cmd='Delete']";
        private const string newXpath = "Method[@Cmd='New']";
        private const string updateXpath = "Method[@Cmd='Update']";

        private const string fieldIdXpath = "Field[@Name='ID']";

        /// <summary>
        /// Initializes a new instance of the SharePointListSubmitterOM class.
        /// </summary>
        internal SharePointListSubmitterOM()
        {
        }

        protected override SharePointListUploadResult UploadListData(
            Mapping mapping,
            SubmitToListSettings settings,
            IEnumerable<ToMapNode> nodes,
            string listNameOrGuid,
            string idXPath,
            XmlElement batch)
        {
            // The lambda assigns result, which is returned after PerformListAction comes back; it
            // stays null if the action never invokes the lambda.
            SharePointListUploadResult result = null;
            try
            {
                SharePointCommon.PerformListAction(
                    mapping.ListUrl,
                    settings.UserName,
                    listNameOrGuid,
                    list => result = ProcessBatch(list, nodes, mapping, batch, idXPath, settings.Folder));
                return result;
            }
            catch (Exception ex)
            {
                // An exception from opening the list or from ProcessBatch is recorded as a submit
                // error, and a result with Success false is returned in place of rethrowing.
                AddSubmitError(ex, "Error ocurred submitting data to list");
                return new SharePointListUploadResult { Success = false };
            }
        }

        private SharePointListUploadResult ProcessBatch(
            SPList list,
            IEnumerable<ToMapNode> nodes,
            Mapping mapping,
            XmlElement batch,
            string idXpath,
            string folder)
        {
            // Success starts true and nothing in ProcessBatch sets it false; per-item failures
            // show up only in SubmitErrors.
            var result = new SharePointListUploadResult { Success = true };

            // Deletes
            var deleteNodes = batch.SelectNodes(deleteXpath);
            // Deletes run first, then adds, then updates, each phase selecting its own Method
            // elements directly under the batch.
            DeleteItems(list, deleteNodes);

            // Adds
            var newNodes = batch.SelectNodes(newXpath);
            AddNewItems(list, nodes, mapping, result, idXpath, newNodes, folder);

            // Updates
            var updateNodes = batch.SelectNodes(updateXpath);
            UpdateItems(list, nodes, mapping, result, idXpath, updateNodes);

            return result;
        }

        private void DeleteItems(SPList list, XmlNodeList deleteNodes)
        {
            foreach (XmlNode methodNode in deleteNodes)
            {
                DeleteItem(list, methodNode);
            }
        }

        /// <summary>
        /// A missing ID field, a non-numeric ID, or any exception from GetItemById or Delete is
        /// caught and reported, and the remaining deletes still run.
        /// </summary>
        private void DeleteItem(SPList list, XmlNode deleteNode)
        {
            try
            {
                var idNode = deleteNode.SelectSingleNode(fieldIdXpath);
                int id = Convert.ToInt32(idNode.InnerText);

                var item = list.GetItemById(id);
                item.Delete();
            }
            catch (Exception ex)
            {
                AddSubmitError(ex, "Error occured deleting an item from the list");
            }
        }

        private void AddNewItems(
            SPList list,
            IEnumerable<ToMapNode> nodes,
            Mapping mapping,
            SharePointListUploadResult results,
            string idXpath,
            XmlNodeList newNodes,
            string folder)
        {
            foreach (XmlNode methodNode in newNodes)
            {
                // A failed add returns null and is left out of the result; its error is already in
                // SubmitErrors.
                var newId = AddNewItem(list, nodes, mapping, idXpath, methodNode, folder);
                if (newId != null)
                {
                    results.AddItem(newId);
                }
            }
        }

        private SharePointListUploadResultItem AddNewItem(
            SPList list,
            IEnumerable<ToMapNode> nodes,
            Mapping mapping,
            string idXpath,
            XmlNode newNode,
            string folder)
        {
            try
            {
                // The item is created in the requested folder, every non-ID field is copied, and
                // Update saves it before UpdateIDandLastModified reads the item's ID and Modified
                // value.
                var listItem = NewListItem(list, folder);
                UpdateListItemFields(listItem, newNode);
                listItem.Update();

                return UpdateIDandLastModified(listItem, nodes, mapping, newNode, idXpath);
            }
            catch (Exception ex)
            {
                AddSubmitError(ex, "Error occurred adding a new item");
                return null;
            }
        }

        private void UpdateItems(SPList list, IEnumerable<ToMapNode> nodes, Mapping mapping, SharePointListUploadResult results, string idXpath, XmlNodeList updateNodes)
        {
            foreach (XmlNode methodNode in updateNodes)
            {
                var newId = UpdateItem(list, nodes, mapping, idXpath, methodNode);
                if (newId != null)
                {
                    results.AddItem(newId);
                }
            }
        }

        private SharePointListUploadResultItem UpdateItem(SPList list, IEnumerable<ToMapNode> nodes, Mapping mapping, string idXpath, XmlNode updateNode)
        {
            try
            {
                var idNode = updateNode.SelectSingleNode("Field[@Name='ID']");
                int id = Convert.ToInt32(idNode.InnerText);

                var listItem = default(SPListItem);
                // A lookup that throws ArgumentException is reported with the list title and ID
                // rather than as a generic update error; every other exception falls through to
                // the outer catch.
                try
                {
                    listItem = list.GetItemById(id);
                }
                catch (ArgumentException)
                {
                    var error = string.Format(SUBMITTOSHAREPOINTLIST_LIST_ITEM_NOT_FOUND, list.Title, id);
                    SubmitErrors.Add(error);
                    return null;
                }

                UpdateListItemFields(listItem, updateNode);
                listItem.Update();
                return UpdateIDandLastModified(listItem, nodes, mapping, updateNode, idXpath);
            }
            catch (Exception ex)
            {
                AddSubmitError(ex, "Error ocurred updating a list item");
            }

            // Reached only after the outer catch has recorded an error.
            return null;
        }

        private static SPListItem NewListItem(SPList list, string folder)
        {
            // The folder comes from the rootFolder parameter, which defaults to an empty string.
            return list.AddItem(folder, SPFileSystemObjectType.File);
        }

        /// <summary>
        /// Finds the form node that produced this Method, writes the item ID into the node at
        /// idXpath, and, if that ID node has an attribute whose local name starts with
        /// qRulesLastModified, sets it to the item's Modified value. With an empty idXpath nothing
        /// is written back. If the ID node is not found, an error is recorded. In both cases a
        /// result item carrying the ID and node is still returned.
        /// </summary>
        private SharePointListUploadResultItem UpdateIDandLastModified(
            SPListItem listItem, 
            IEnumerable<ToMapNode> nodes,
            Mapping mapping,
            XmlNode methodNode,
            string idXpath)
        {
            XPathNavigator nodeToUpdate = GetSourceNode(nodes, methodNode);
            XPathNavigator idNode = null;
            if (!string.IsNullOrEmpty(idXpath))
            {
                idNode = Commands.GetNode(nodeToUpdate, idXpath);
                if (idNode == null)
                {
                    SubmitErrors.Add(string.Format(SubmitToSharePointList.INVALID_LIST_ID_XPATH, string.Empty));
                }
                else
                {
                    Commands.SetNodeValue(idNode, listItem.ID);

                    var qRulesLastModifiedAtt = Commands.GetNode(idNode, "@*[starts-with(local-name(), 'qRulesLastModified')]");
                    if (null != qRulesLastModifiedAtt)
                    {
                        var newDate = (DateTime)listItem["Modified"];
                        // Matches xf:format-dateTime($requiredStartDateTime, '[Y0001]-[M01]-[D01]T[H01]:[m01]:[s01]') which is what's generated normally when we're syncing with a SP Date column.
                        var newModifiedDate = XmlConvert.ToString(newDate, XmlDateTimeSerializationMode.Unspecified);
                        qRulesLastModifiedAtt.SetValue(newModifiedDate);
                    }
                }
            }

            return new SharePointListUploadResultItem
                       {
                           ID = listItem.ID.ToString(),
                           Node = nodeToUpdate
                       };
        }

        /// <summary>
        /// With two or more nodes, the Method's ID attribute is a 1-based index into nodes, so ID 3
        /// selects ElementAtOrDefault(2), the third node. With a single node, every Method maps to
        /// it. A clone is returned, so moving it does not move the navigator held in nodes.
        /// </summary>
        private static XPathNavigator GetSourceNode(IEnumerable<ToMapNode> nodes, XmlNode methodNode)
        {
            if (nodes.Skip(1).Any())
            {
                var index = Convert.ToInt32(methodNode.SelectSingleNode("@ID").Value);
                var node = nodes.ElementAtOrDefault(index - 1);
                return node.Node.Clone();
            }

            var singleNode = nodes.FirstOrDefault();
            return singleNode.Node.Clone();
        }

        private static void UpdateListItemFields(SPListItem listItem, XmlNode methodNode)
        {
            const string fieldsPath = "Field[@Name!='ID']";
            foreach (XmlNode node in methodNode.SelectNodes(fieldsPath))
            {
                // The Name attribute is looked up as a field internal name; empty text is passed
                // to SetFieldValue as null instead of an empty string.
                var propertyName = node.Attributes["Name"].Value;
                var field = listItem.Fields.GetFieldByInternalName(propertyName);
                var fieldValue = string.IsNullOrEmpty(node.InnerText) ? null : node.InnerText;
                SharePointCommon.SetFieldValue(listItem, field, fieldValue);
            }
        }

        private static void SubmitAttachments(SPList list, INodeWithId node, string attachmentXpath, AttachToListSettings settings)
        {
            // node.ID is parsed as the list item ID, and the attachments are selected relative to
            // node using the form's namespace manager.
            var id = Convert.ToInt32(node.ID);
            var attachments = node.Node.Select(attachmentXpath, Commands.FormHost.NamespaceManager);
            Commands.AttachToSharePointList_Browser(
                list,
                id,
                attachments,
                settings.Name,
                settings.NameXPath,
                settings.NameFormat,
                settings.Clear);
        }

        /// <summary>
        /// In this object-model path the answer depends only on whether an attachment XPath was
        /// given; attachDsName is ignored.
        /// </summary>
        protected override bool HasAttachments(string attachDsName, string attachXPath)
        {
            return !string.IsNullOrEmpty(attachXPath);
        }

        private void AddSubmitError(Exception ex, string prefix = null)
        {
            // With a prefix the message reads "prefix: exception message"; without one it is the
            // exception message alone.
            string error = prefix == null ? ex.Message : prefix + ": " + ex.Message;
            SubmitErrors.Add(error);
        }
    }
}
