/*
 * Submits one mapping and, recursively, its child mappings to a SharePoint list. PerformSubmit
 * selects the form nodes to map and builds a Batch element from them. It appends Delete methods
 * for recorded item IDs that no longer appear in the form, then passes the batch to the subclass's
 * UploadListData. After a successful upload it adds attachments, updates the form's item list, and
 * submits each child mapping with the uploaded items as parents. Batch generation failures are
 * recorded in SubmitErrors rather than thrown, and the caller reads that list once all mappings
 * have run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.XPath;
using Norrevik.Tools.RulesLibrary.SharePoint;

namespace Norrevik.Tools.RulesLibrary
{
    abstract class SharePointListSubmitter : Command
    {
        /// <summary>
        /// Shared by every PerformSubmit call on this instance, including recursive child-mapping
        /// calls.
        /// </summary>
        internal List<string> SubmitErrors = new List<string>();

        protected abstract void AddAttachments(string listNameOrGuid, string attchXPath, IEnumerable<INodeWithId> nodes,
                                               Mapping mapping,
                                               SubmitToListSettings settings);

        protected SharePointListSubmitter()
        {
        }

        internal void PerformSubmit(Mapping mapping, SubmitToListSettings settings, IEnumerable<INodeWithId> baseNodes)
        {
            string idXPath = SubmitToSharePointList.GetIdPath(mapping, settings.IDXPath);

            // Materialised once so that the repeated Any calls and later passes do not re-run the
            // XPath selection.
            var mapNodes = SelectNodesToMap(baseNodes, mapping).ToArray();

            // Existing SharePointItem entries under the mapping are IDs previously recorded on the
            // form, which are candidates for deletion.
            var hasItemsToDelete = mapping.BaseNode.Select("SharePointItems/SharePointItem").Count != 0;

            // With nothing to add or update and nothing recorded, there is nothing to send.
            if (!mapNodes.Any() && ! hasItemsToDelete)
                return;

            if(mapNodes.Any())
                SubmitToSharePointList.CheckIdNode(idXPath, mapNodes);

            string attchXPath = GetAttachmentXPath(mapping, settings.AttachSettings.XPath);
            // Attachment prerequisites are checked before any upload, so a missing id path throws
            // before the list is changed.
            bool attachPre = CheckAttachmentPreReqs(attchXPath, settings.AttachSettings.DsName, idXPath);
            XmlElement batch = null;
            // A generation failure is recorded and this mapping is abandoned, and so are its child
            // mappings, since the return comes before ProcessChildMappings.
            try
            {
                batch = GenerateBatch.GenerateBatchElement(mapNodes, Commands.FormHost.NamespaceManager, mapping, idXPath, settings.Folder);

            }
            catch(Exception ex)
            {
                SubmitErrors.Add( "Failed to generate new Batch from mapping. Error information: " + ex.Message);
                return;
            }
            if(batch == null && ! hasItemsToDelete)
            {
                return;
            }
            if(hasItemsToDelete)
            {
                batch = AddDeletesToBatch(mapping, mapNodes, idXPath, batch);
            }
            var listNameGuid = mapping.ListName.ListNameToUse;

            SharePointListUploadResult result = UploadListData(mapping, settings, mapNodes, listNameGuid, idXPath, batch);

            // Attachments, the item-list update and child mappings all depend on a successful
            // upload. If it fails, none of them run.
            if (result.Success)
            {
                if (attachPre)
                    AddAttachments(listNameGuid, attchXPath, result.Items.OfType<INodeWithId>(), mapping, settings);

                if (!string.IsNullOrEmpty(idXPath) && mapping.BaseNode.SelectSingleNode("SharePointItems") != null)
                {
                    var mappedNodes = mapNodes.Select(n => n.Node);

                    SharePointCommon.UpdateFormItemList(mappedNodes, Commands.FormHost.NamespaceManager, idXPath, mapping);
                }

                ProcessChildMappings(mapping, settings, result);
            }

        }

        /// <summary>
        /// Pairs each base node with every node under the mapping's BasePath, or with itself when
        /// there is none, and tags each pair with the base node's ID as ParentId.
        /// </summary>
        IEnumerable<ToMapNode> SelectNodesToMap(IEnumerable<INodeWithId> baseNodes, Mapping mapping)
        {
            
            string path = mapping.HasBasePath ? mapping.BasePath : ".";

            return from n in baseNodes
                   from n2 in GetNodes(n.Node, path)
                   select new ToMapNode {ParentId = n.ID, Node = n2};
        }

        /// <summary>
        /// Child mappings receive the upload result items as their base nodes, so their ParentId
        /// values come from the items just created or updated.
        /// </summary>
        void ProcessChildMappings(Mapping mapping, SubmitToListSettings settings, SharePointListUploadResult result)
        {
            var children = settings.Mappings.GetChildMappings(mapping);

            var nodeWithIds = result.Items.OfType<INodeWithId>();

            foreach (var childMapping in children)
            {
                PerformSubmit(childMapping, settings, nodeWithIds);
            }
        }

        /// <summary>
        /// Creates a standalone Batch with OnError="Continue" when generation produced none. IDs to
        /// delete are the recorded IDs minus those read through idXPath from the mapped nodes;
        /// Except also removes duplicates. With recorded IDs 1, 2 and 3 and form IDs 1 and 3, only
        /// 2 gets a Delete method.
        /// </summary>
        XmlElement AddDeletesToBatch(Mapping mapping, IEnumerable<ToMapNode> mapNodes, string idXPath, XmlElement batch)
        {
            if(batch == null)
            {
                var batchDoc = new XmlDocument();
                batch = batchDoc.CreateElement("Batch");
                batch.SetAttribute("OnError", "Continue");

            }

            var idXPathToSearch = idXPath;

            var existingIds = from XPathNavigator n in mapping.BaseNode.Select("SharePointItems/SharePointItem/Id")
                              select n.Value;
            var actualIds = from n in mapNodes
                            select Commands.GetNode(n.Node, idXPathToSearch)
                            into n
                        where n != null
                        select n.Value;

            var idsToDelete = existingIds.Except(actualIds);

            if (idsToDelete.Any())
            {
                using (var xWriter = batch.CreateNavigator().AppendChild())
                {

                    foreach (var id in idsToDelete)
                    {
                        WriteItemDelete(xWriter, id);
                    }
                }
            }

            return batch;
        }

        /// <summary>
        /// Writes a Method element with Cmd="Delete" and a Field named ID holding the item id;
        /// every delete method carries the same ID attribute value.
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

        protected abstract SharePointListUploadResult UploadListData(Mapping mapping,
                                                                     SubmitToListSettings settings,
                                                                     IEnumerable<ToMapNode> nodes,
                                                                     string listNameOrGuid,
                                                                     string idXPath, XmlElement batch);

        protected abstract bool HasAttachments(string attachDsName, string attachXPath);
        
        private bool CheckAttachmentPreReqs(string attchXpath, string attchDsname, string idXPath)
        {
            var hasAttachments = HasAttachments(attchDsname, attchXpath);
            if( hasAttachments && string.IsNullOrEmpty(idXPath) )
            {
                throw new RulesLibraryException(SubmitToSharePointList.ATTACHMENT_WITHOUT_ID);
            }

            return hasAttachments;
        }

        /// <summary>
        /// A trailing slash is added if it is missing, so site URLs with and without one produce
        /// the same lists.asmx endpoint.
        /// </summary>
        protected static Uri GetListsUrl(string url)
        {
            if (!url.EndsWith("/"))
            {
                url += "/";
            }
            return new Uri(url + "_vti_bin/lists.asmx");
        }

        /// <summary>
        /// An explicit xpath parameter takes precedence. Otherwise the first mapping field flagged
        /// IsAttachment is used, and if there is none the value stays empty.
        /// </summary>
        private static string GetAttachmentXPath(Mapping mapping, string attchXpath)
        {
            if (string.IsNullOrEmpty(attchXpath))
            {
                var xPathField = mapping.GetFields().FirstOrDefault(n => n.IsAttachment);
                if (xPathField != null)
                {
                    attchXpath = xPathField.XPath;
                }
            }
            return attchXpath;
        }
    }
}
