/*
 * Defines the shared flow for writing mapped form data to a SharePoint list; subclasses supply the
 * upload, the attachment handling and the attachment check. PerformSubmit selects the nodes under
 * each parent, builds a Batch of methods and appends Delete methods for listed items that are no
 * longer sent. It then uploads the batch. On success it adds attachments, updates the form's item
 * list and recurses into child mappings, with the uploaded items as the new parents.
 * Batch-generation failures are recorded in SubmitErrors rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.XPath;
using Norrevik.Tools.RulesLibrary.SharePoint;
using Microsoft.Office.InfoPath;

namespace Norrevik.Tools.RulesLibrary
{
    internal abstract class SharePointListSubmitter : Command
    {
        /// <summary>
        /// Collects errors for the whole recursive submit, because child mappings run on the same
        /// instance.
        /// </summary>
        internal List<string> SubmitErrors = new List<string>();

        protected SharePointListSubmitter()
        {

        }

        internal void PerformSubmit(Mapping mapping, SubmitToListSettings settings,
            IEnumerable<INodeWithId> baseNodes)
        {
            string idXPath = SubmitToSharePointList.GetIdPath(mapping, settings.IDXPath);
            var nodesToMap = SelectNodesToMap(baseNodes, mapping).ToArray();
            // SharePointItem entries under the mapping record items that are already in the list.
            // Their presence means some of them may need deleting even when no nodes are sent.
            bool hasDeletes = mapping.BaseNode.Select("SharePointItems/SharePointItem").Count > 0;

            // Allow an empty batch list if there are deletes to perform
            if (!nodesToMap.Any() && !hasDeletes)
                return;   

            // The ID node check runs only when there are nodes; a delete-only submit skips it.
            if (nodesToMap.Any())
                SubmitToSharePointList.CheckIdNode(idXPath, nodesToMap);
            
            string attchXpath = GetAttachmentXPath(mapping, settings.AttachSettings.XPath);

            // Throws before anything is uploaded when attachments are configured but no ID XPath
            // exists.
            bool attachmentsPresent = CheckAttachmentPreReqs(attchXpath, settings.AttachSettings.DsName, idXPath);

            XmlElement batch = null;
            try
            {
                batch = GenerateBatch.GenerateBatchElement(nodesToMap, Commands.FormHost.NamespaceManager,
                                                           mapping, idXPath, settings.Folder);
            }
            catch (Exception e)
            {
                SubmitErrors.Add("Failed to generate new Batch from mapping. Error information: " + e.Message);
                // A failed batch stops this mapping and all its child mappings; the caller sees
                // the reason only in SubmitErrors.
                return;
            }

            // Still perform when deletes are present and the batch is null
            if (batch == null && !hasDeletes)
                return;

            if (hasDeletes)
            {
                // AddDeletesToBatch creates an empty batch when none was generated, so deletes
                // alone still reach the upload.
                batch = AddDeletesToBatch(mapping, nodesToMap, idXPath, batch);
            }

            string listNameOrGuid = mapping.ListName.ListNameToUse;

            var result = UploadListData(mapping, settings, nodesToMap, listNameOrGuid, idXPath, batch);

            // On failure, attachments, the item-list update and child mappings are all skipped.
            if (result.Success)
            {
                if (attachmentsPresent)
                {
                    AddAttachments(listNameOrGuid, attchXpath, result.Items.OfType<INodeWithId>(), mapping, settings);
                }

                if (!String.IsNullOrEmpty(idXPath) && mapping.BaseNode.SelectSingleNode("SharePointItems") != null)
                {
                    var sourceNodeIter = nodesToMap.Select(n => n.Node);
                    SharePointCommon.UpdateFormItemList(sourceNodeIter, Commands.FormHost.NamespaceManager,
                                                        idXPath, mapping);
                }

                // Children run after the parent upload so that each child node can be paired with
                // its parent's new list item ID.
                ProcessChildMappings(mapping, settings, result);
            }
        }

        /// <summary>
        /// Pairs each node found under a parent with that parent's ID. Without a base path, the
        /// parent node itself is the only node mapped for it.
        /// </summary>
        private IEnumerable<ToMapNode> SelectNodesToMap(IEnumerable<INodeWithId> baseNodes, Mapping mapping)
        {
            string path =  mapping.HasBasePath ? mapping.BasePath : ".";
            return baseNodes.SelectMany(n => GetNodes(n.Node, path).Select(n2 => new ToMapNode { ParentId = n.ID, Node = n2 }));
        }

        /// <summary>
        /// Each child mapping is submitted with the items returned by this upload as its parents,
        /// so recursion follows the mapping tree.
        /// </summary>
        private void ProcessChildMappings(Mapping mapping, SubmitToListSettings settings, SharePointListUploadResult result)
        {
            var childMappings = settings.Mappings.GetChildMappings(mapping);
            var newNodes = result.Items.OfType<INodeWithId>();

            foreach (var child in childMappings)
            {
                PerformSubmit(child, settings, newNodes);
            }
        }

        /// <summary>
        /// Items listed under SharePointItems whose IDs are not among the sent nodes get a Delete
        /// method. For example, listed 1, 2 and 3 with sent 1 and 3 gives a Delete for 2. Sent
        /// nodes without an ID node are ignored, and Except drops duplicate IDs.
        /// </summary>
        private XmlElement AddDeletesToBatch(Mapping mapping, IEnumerable<ToMapNode> mapNodes, string idXPath, XmlElement batch)
        {
            if (batch == null)
            {
                var doc = new XmlDocument();
                batch = doc.CreateElement("Batch");
                // OnError="Continue" is set on a batch created here.
                batch.SetAttribute("OnError", "Continue");
            }

            var editedIds = mapping.BaseNode.Select("SharePointItems/SharePointItem/Id").OfType<XPathNavigator>()
                                    .Select(n => n.Value);
            var sentIds = mapNodes.Select(n => Commands.GetNode(n.Node, idXPath))
                .Where(n => n != null).Select(n => n.Value);
            var deleteIds = editedIds.Except(sentIds);

            if (deleteIds.Any())
            {
                using (var writer = batch.CreateNavigator().AppendChild())
                {
                    foreach (var deleteId in deleteIds)
                    {
                        WriteItemDelete(writer, deleteId);
                    }
                }
            }
            return batch;
        }

        /// <summary>
        /// Writes a Method element with ID and Cmd set to "Delete" and one Field element named ID
        /// that holds the item ID.
        /// </summary>
        private static void WriteItemDelete(XmlWriter xWriter, string id)
        {
            xWriter.WriteStartElement("Method");
            xWriter.WriteAttributeString("ID", "Delete");
            xWriter.WriteAttributeString("Cmd", "Delete");

            xWriter.WriteStartElement("Field");
            xWriter.WriteAttributeString("Name", "ID");
            xWriter.WriteValue(id);
            xWriter.WriteEndElement();
            xWriter.WriteEndElement();
        }

        private bool CheckAttachmentPreReqs(string attchXpath, string attchDsname, string idXPath)
        {
            bool attachmentsPresent = HasAttachments(attchDsname, attchXpath);

            //Require an ID field
            if (attachmentsPresent && String.IsNullOrEmpty(idXPath))
            {
                throw new RulesLibraryException(
                    "Adding attachments requires specifying the ID either in the mapping or the command. ");
            }
            return attachmentsPresent;
        }

        protected abstract void AddAttachments(string listNameOrGuid, string attchXPath, IEnumerable<INodeWithId> nodes,
            Mapping mapping, SubmitToListSettings settings);

        /// <summary>
        /// Adds a trailing slash when needed, then appends the Lists web service path, so "site"
        /// and "site/" give the same service URL.
        /// </summary>
        protected static Uri GetListsUrl(String url)
        {
            if (!url.EndsWith("/"))
                url += "/";
            return new Uri(url + "_vti_bin/lists.asmx");
        }

        protected abstract SharePointListUploadResult UploadListData(Mapping mapping, SubmitToListSettings settings,
            IEnumerable<ToMapNode> nodes, string listNameOrGuid, string idXPath, XmlElement batch);

        protected abstract bool HasAttachments(string attachDsName, string attachXPath);

        /// <summary>
        /// An explicit attachment XPath wins; otherwise the XPath of the first mapping field marked
        /// as an attachment is used; if there is neither, the value comes back unchanged.
        /// </summary>
        private static string GetAttachmentXPath(Mapping mapping, string attchXpath)
        {
            // For both attachment name and the XPath, we want to determine the
            // defaults based on the mapping itself.
            if (String.IsNullOrEmpty(attchXpath))
            {
                var mappingField = mapping.GetFields().FirstOrDefault(n => n.IsAttachment);
                if (mappingField != null)
                {
                    attchXpath = mappingField.XPath;
                }
            }
            return attchXpath;
        }
    }
}
