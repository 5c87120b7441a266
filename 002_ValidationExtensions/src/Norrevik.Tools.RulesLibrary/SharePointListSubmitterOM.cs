/*
 * Applies a submit batch through the SharePoint server object model rather than a web service.
 * UploadListData opens the list and ProcessBatch applies the batch's Delete, New and Update
 * methods to SPListItems, in that order. Each item operation catches its own exception into
 * SubmitErrors, so one bad item does not stop the rest and the result stays successful. After an
 * add or update, the new item ID and the Modified time are written back to the form node. The
 * returned items then drive attachments and child mappings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.XPath;
using Microsoft.SharePoint;
using Norrevik.Tools.RulesLibrary.SharePoint;

namespace Norrevik.Tools.RulesLibrary
{
    internal class SharePointListSubmitterOM : SharePointListSubmitter
    {
        private const string SUBMITTOSHAREPOINTLIST_LIST_ITEM_NOT_FOUND = "Failed to find list item for SharePoint List {0},  Id: {1}";
        /// <summary>
        /// These XPaths are evaluated relative to the Batch element and pick Method elements by
        /// their Cmd attribute.
        /// </summary>
        private const string deleteXpath = "Method[@Cmd='Delete']";
        private const string newXpath = "Method[@Cmd='New']";
        private const string updateXpath = "Method[@Cmd='Update']";
        /// <summary>
        /// Selects the Field holding the item ID inside a Method element.
        /// </summary>
        private const string fieldIdXpath = "Field[@Name='ID']";

        internal SharePointListSubmitterOM()
        {
        }

        protected override void AddAttachments(string listNameOrGuid, string attchXPath, IEnumerable<INodeWithId> nodes,
                                               Mapping mapping, SubmitToListSettings settings)
        {
            SharePointCommon.PerformListAction(mapping.ListUrl, settings.UserName, listNameOrGuid,
                                               list => AddAttachments(list, attchXPath, nodes, mapping, settings.AttachSettings));
        }

        /// <summary>
        /// Each node's ID is used as the list item ID that its attachments are added to.
        /// </summary>
        protected void AddAttachments(SPList list, string attchXPath, IEnumerable<INodeWithId> nodes, Mapping mapping, 
            AttachToListSettings settings)
        {
            foreach (var node in nodes)
            {
                SubmitAttachments(list, node, attchXPath, settings);
            }
        }

        protected override SharePointListUploadResult UploadListData(Mapping mapping, SubmitToListSettings settings,
            IEnumerable<ToMapNode> nodes, string listNameOrGuid, string idXPath, XmlElement batch)
        {

            try
            {
                SharePointListUploadResult result = null;

                SharePointCommon.PerformListAction(mapping.ListUrl, settings.UserName, listNameOrGuid,
                                                   list => result = ProcessBatch(list, nodes, mapping, batch, idXPath,settings.Folder));
                return result;
            }
            catch (Exception ex)
            {
                // Only failures outside the per-item handlers reach this point. They give
                // Success=false, so PerformSubmit skips attachments and child mappings.
                AddSubmitError(ex, "Error occurred submitting data to list");
                return new SharePointListUploadResult { Success = false };
            }
        }

        private SharePointListUploadResult ProcessBatch(SPList list, IEnumerable<ToMapNode> nodes, Mapping mapping,
            XmlElement batch, string idXpath, string folder)
        {
            // Success starts true and nothing in this method sets it false; item failures show up
            // only in SubmitErrors.
            var results = new SharePointListUploadResult {Success = true};
            var deleteNodes = batch.SelectNodes(deleteXpath);
            // Deletes run first, then new items, then updates.
            DeleteItems(list, deleteNodes );
            
            var newNodes = batch.SelectNodes(newXpath);
            AddNewItems(list, nodes, mapping, results, idXpath, newNodes, folder);
           
            var updateNodes = batch.SelectNodes(updateXpath);
            UpdateItems(list, nodes, mapping,  results, idXpath,  updateNodes);

            return results;
        }

        private void DeleteItems(SPList list,  XmlNodeList deleteNodes)
        {
            foreach(XmlNode deleteNode in deleteNodes)
            {
                DeleteItem(list, deleteNode);
            }
        }

        /// <summary>
        /// A missing ID field, a non-numeric ID or a missing item is recorded as an error, and the
        /// remaining deletes continue.
        /// </summary>
        private void DeleteItem(SPList list, XmlNode deleteNode)
        {
            try
            {
                var idNode = deleteNode.SelectSingleNode(fieldIdXpath);
                int id = Convert.ToInt32(idNode.InnerText);
                SPListItem item = list.GetItemById(id);
                item.Delete();
            }
            catch (Exception ex)
            {
                AddSubmitError(ex, "Error occurred deleting an item from the list");
            }
        }

        private void AddNewItems(SPList list, IEnumerable<ToMapNode> nodes, Mapping mapping, SharePointListUploadResult results, 
            string idXpath, XmlNodeList newNodes, string folder)
        {
            foreach(XmlNode newNode in newNodes)
            {
                var result = AddNewItem(list, nodes, mapping, idXpath, newNode, folder);
                if (result != null)
                    results.AddItem(result);
            }
        }

        /// <summary>
        /// Creates the item in the given folder, copies the Method's fields, saves it and writes
        /// the new ID back. Returns null on any failure, so the item is left out of the results.
        /// </summary>
        private SharePointListUploadResultItem AddNewItem(SPList list, IEnumerable<ToMapNode> nodes, Mapping mapping, string idXpath, XmlNode newNode, string folder)
        {
            try
            {
                SPListItem spListItem = NewListItem(list, folder);

                UpdateListItemFields(spListItem, newNode);

                spListItem.Update();

                //Update the XML to reflect the ID and last modified
                return UpdateIDandLastModified(spListItem, nodes, mapping, newNode, idXpath);
            }
            catch (Exception ex)
            {
                AddSubmitError(ex, "Error occurred adding a new item");
                return null;
            }
        }

        private void UpdateItems(SPList list, IEnumerable<ToMapNode> nodes, Mapping mapping, SharePointListUploadResult results,
            string idXpath, XmlNodeList updateNodes)
        {
            foreach (XmlNode updateNode in updateNodes)
            {
                var result = UpdateItem(list, nodes, mapping, idXpath, updateNode);
                if (result != null)
                    results.AddItem(result);
            }
        }

        /// <summary>
        /// An ArgumentException from GetItemById is reported as a missing item, naming the list
        /// title and ID. Any other failure is recorded with an update prefix.
        /// </summary>
        private SharePointListUploadResultItem UpdateItem(SPList list, IEnumerable<ToMapNode> nodes, Mapping mapping, string idXpath, XmlNode updateNode)
        {

            try
            {
                var idNode = updateNode.SelectSingleNode(fieldIdXpath);
                var id = Convert.ToInt32(idNode.InnerText);
               

                SPListItem item = null;
                try
                {
                    item = list.GetItemById(id);
                }
                catch (ArgumentException)
                {
                    var message = String.Format(SUBMITTOSHAREPOINTLIST_LIST_ITEM_NOT_FOUND, list.Title, id);
                    SubmitErrors.Add(message);
                    return null;
                }
                UpdateListItemFields(item, updateNode);
                item.Update();

                //Update the XML to reflect the ID and last modified
                return UpdateIDandLastModified(item, nodes, mapping, updateNode, idXpath);
                
            }
            catch (Exception ex)
            {
                AddSubmitError(ex, "Error occurred updating a list item");
            }
            return null;
        }

        /// <summary>
        /// Adds an ordinary list item, of File type, under the given folder.
        /// </summary>
        private static SPListItem NewListItem(SPList list, string folder)
        {
            return list.AddItem(folder, SPFileSystemObjectType.File);
        }

        /// <summary>
        /// Writes the saved item's ID into the source node's ID node. If that node has an attribute
        /// whose local name starts with qRulesLastModified, it gets the item's Modified time in XML
        /// date format. With no ID XPath nothing is written back, but a result item is still
        /// returned.
        /// </summary>
        private SharePointListUploadResultItem UpdateIDandLastModified(SPListItem listItem, IEnumerable<ToMapNode> nodes, Mapping mapping,
            XmlNode methodNode, string idXpath)
        {
            var sourceNode = GetSourceNode(nodes, methodNode);

            if (!String.IsNullOrEmpty(idXpath))
            {
                XPathNavigator idNode = Commands.GetNode(sourceNode, idXpath);
                if (idNode == null)
                {
                    SubmitErrors.Add(String.Format("Failed to select node for SharePoint List Id: {0}", ""));
                }
                else
                {
                    Commands.SetNodeValue(idNode, listItem.ID);

                    //Try to update the attribute
                    XPathNavigator modifiedNode = Commands.GetNode(idNode, "@*[starts-with(local-name(), 'qRulesLastModified')]");

                    if (modifiedNode != null)
                    {
                        var timestamp = (DateTime)listItem["Modified"];
                        var serializedTime = System.Xml.XmlConvert.ToString(timestamp, XmlDateTimeSerializationMode.Unspecified);
                        modifiedNode.SetValue(serializedTime);
                    }
                }
            }

            return new SharePointListUploadResultItem { ID = listItem.ID.ToString(), Node = sourceNode};
        }

        /// <summary>
        /// With more than one node, the Method's ID attribute is read as a 1-based position: ID "3"
        /// picks the third node. With one node, that node is used whatever the ID. A position out
        /// of range gives a null pair, and reading its Node throws into the caller's catch.
        /// </summary>
        private static XPathNavigator GetSourceNode(IEnumerable<ToMapNode> nodes, XmlNode methodNode)
        {
            ToMapNode toMapNode;
            if (nodes.Skip(1).Any())
            {
                int index = Convert.ToInt32(methodNode.SelectSingleNode("@ID").Value);
                toMapNode = nodes.ElementAtOrDefault(index - 1);
            }
            else
            {
                toMapNode = nodes.FirstOrDefault();
            }
            // The clone is a separate navigator positioned on the same node, so writes through it
            // still change the form data.
            return toMapNode.Node.Clone();
        }

        /// <summary>
        /// Copies every Field except ID, looking each one up by internal name. Empty text becomes
        /// null, which clears the field instead of storing an empty string.
        /// </summary>
        private static void UpdateListItemFields(SPListItem listItem, XmlNode methodNode)
        {
            var fieldSelect = "Field[@Name!='ID']";

            // Use method node collection
            var fieldNodes = methodNode.SelectNodes(fieldSelect);
            foreach (XmlNode fieldNode in fieldNodes)
            {
                SPList list = listItem.ParentList;
                string fieldName = fieldNode.Attributes["Name"].Value;
                var spField = listItem.Fields.GetFieldByInternalName(fieldName);
                object value = String.IsNullOrEmpty(fieldNode.InnerText) ? null : fieldNode.InnerText;

                SharePointCommon.SetFieldValue(listItem, spField, value);
            }
        }

        /// <summary>
        /// The node ID must be numeric, since it is the list item ID. Attachment nodes are selected
        /// relative to the node with the form's namespace manager.
        /// </summary>
        private static void SubmitAttachments(SPList list, INodeWithId node, string attachmentXpath, AttachToListSettings settings)
        {
            int id = Convert.ToInt32(node.ID);
            var attachSource = node.Node.Select(attachmentXpath, Commands.FormHost.NamespaceManager);
            Commands.AttachToSharePointList_Browser(list, id, attachSource, settings.Name, 
                settings.NameXPath, settings.NameFormat, settings.Clear);
        }

        /// <summary>
        /// Attachments count as present whenever an XPath is set; the data source name is not
        /// checked.
        /// </summary>
        protected override bool HasAttachments(string attachDsName, string attachXPath)
        {
            return !String.IsNullOrEmpty(attachXPath);
        }

        private void AddSubmitError(Exception ex, string prefix = null)
        {
            // Produces "prefix: message", or just the exception message when there is no prefix.
            var message = prefix == null ? ex.Message : prefix + ": " + ex.Message;
            SubmitErrors.Add(message);
        }
    }
}
