/*
 * Submits form nodes to a SharePoint list as an XML Batch, with subclasses supplying the transport
 * through UploadListData, HasAttachments and AddAttachments. PerformSubmit selects the nodes under
 * the mapping's base path for each parent node and builds the batch. It then appends Delete
 * methods for recorded items that are no longer present and uploads the batch. After a successful
 * upload it sends attachments, updates the form's item list, and recurses into child mappings,
 * using the uploaded items as their parents. Most failures are collected in SubmitErrors; a
 * missing ID path when attachments are configured throws RulesLibraryException.
 */
namespace Norrevik.Tools.RulesLibrary
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml;
    using System.Xml.XPath;

    using Norrevik.Tools.RulesLibrary.SharePoint;

    internal abstract class SharePointListSubmitter : Command
    {
        /// <summary>
        /// Shared by the recursive child-mapping submits, so messages from every level accumulate
        /// in one list.
        /// </summary>
        internal List<string> SubmitErrors = new List<string>();

        protected abstract void AddAttachments(string listNameOrGuid, string attchXPath, IEnumerable<INodeWithId> nodes, Mapping mapping, SubmitToListSettings settings);

        protected abstract SharePointListUploadResult UploadListData(
            Mapping mapping, SubmitToListSettings settings, IEnumerable<ToMapNode> nodes, string listNameOrGuid, string idXPath, XmlElement batch);
        protected abstract bool HasAttachments(string attachDsName, string attachXPath);

        internal void PerformSubmit(Mapping mapping, SubmitToListSettings settings, IEnumerable<INodeWithId> baseNodes)
        {
            // The ID path comes from the mapping or from settings.IDXPath, through GetIdPath.
            var idXPath = SubmitToSharePointList.GetIdPath(mapping, settings.IDXPath);
            var mapNodes = SelectNodesToMap(baseNodes, mapping).ToArray();
            // True when the mapping's base node holds SharePointItem entries recorded earlier, so
            // a submit with no current nodes still runs to delete them.
            var containsDeletes = mapping.BaseNode.Select("SharePointItems/SharePointItem").Count != 0;

            if (!mapNodes.Any() && !containsDeletes)
            {
                // Nothing found to submit 
                return;
            }

            if (mapNodes.Any())
            {
                // The ID node is checked only when there are nodes to map.
                SubmitToSharePointList.CheckIdNode(idXPath, mapNodes);
            }

            var attchXpath = GetAttachmentXPath(mapping, settings.AttachSettings.XPath);
            // This can throw before anything is uploaded when attachments are configured but no ID
            // path exists.
            var hasAttachments = this.CheckAttachmentPreReqs(attchXpath, settings.AttachSettings.DsName, idXPath);

            XmlElement batch = null;
            try
            {
                // Any exception is recorded and ends this mapping's submit, so its child mappings
                // are not processed either.
                batch = GenerateBatch.GenerateBatchElement(
                            mapNodes, FormHost.NamespaceManager, mapping, idXPath, settings.Folder);
            }
            catch (Exception e)
            {
                this.SubmitErrors.Add(@"Failed to generate new Batch from mapping. Error information: " + e.Message);
                return;
            }

            if (batch == null && !containsDeletes)
            {
                // Nothing to Batch (possibly due to errors)
                return;
            }

            if (containsDeletes)
            {
                // AddDeletesToBatch creates its own Batch when batch is null, which allows a
                // delete-only submit.
                batch = this.AddDeletesToBatch(mapping, mapNodes, idXPath, batch);
            }

            // Submit Items
            var listNameOrGuid = mapping.ListName.ListNameToUse;
            var submitResult = this.UploadListData(mapping, settings, mapNodes, listNameOrGuid, idXPath, batch);

            if (submitResult.Success)
            {
                if (hasAttachments)
                {
                    // Attachments go to the items returned by the upload, which carry the list
                    // IDs, rather than to the raw map nodes.
                    this.AddAttachments(listNameOrGuid, attchXpath, submitResult.Items.OfType<INodeWithId>(), mapping, settings);
                }

                if (!string.IsNullOrEmpty(idXPath) && mapping.BaseNode.SelectSingleNode("SharePointItems") != null)
                {
                    SharePointCommon.UpdateFormItemList(mapNodes.Select(n => n.Node), FormHost.NamespaceManager, idXPath, mapping);
                }

                // Child mappings run only after the parent upload succeeds, because they need the
                // parent items' IDs.
                this.ProcessChildMappings(mapping, settings, submitResult);
            }
        }

        private IEnumerable<ToMapNode> SelectNodesToMap(IEnumerable<INodeWithId> baseNodes, Mapping mapping)
        {
            // With no base path, "." maps each base node itself.
            var path = mapping.HasBasePath ? mapping.BasePath : ".";
            // Each matched node takes its base node's ID as ParentId; two base nodes with three
            // matches each give six ToMapNodes.
            return baseNodes.SelectMany(
                n => GetNodes(n.Node, path).Select(
                    n2 => new ToMapNode { ParentId = n.ID, Node = n2 }));
        }

        private void ProcessChildMappings(Mapping mapping, SubmitToListSettings settings, SharePointListUploadResult result)
        {
            var childMappings = settings.Mappings.GetChildMappings(mapping);
            var itemResults = result.Items.OfType<INodeWithId>();
            foreach (var childMapping in childMappings)
            {
                // Recursion: each child mapping receives this upload's items as its base nodes.
                this.PerformSubmit(childMapping, settings, itemResults);
            }
        }

        private XmlElement AddDeletesToBatch(Mapping mapping, IEnumerable<ToMapNode> mapNodes, string idXPath, XmlElement batch)
        {
            // Without an existing batch, a new Batch element with OnError="Continue" is created to
            // hold only deletes.
            if (batch == null)
            {
                var doc = new XmlDocument();
                batch = doc.CreateElement(@"Batch");
                batch.SetAttribute(@"OnError", @"Continue");
            }

            // Example: recorded ids 1, 2 and 3 with current ids 1 and 3 give deletedIds {2}; nodes
            // whose ID node is missing add no current id.
            var originalIds = mapping.BaseNode
                    .Select(@"SharePointItems/SharePointItem/Id").OfType<XPathNavigator>().Select(n => n.Value);
            var currentIds = mapNodes.Select(n => GetNode(n.Node, idXPath)).Where(n => n != null)
                    .Select(n => n.Value);
            var deletedIds = originalIds.Except(currentIds);

            if (deletedIds.Any())
            {
                // The AppendChild writer adds the written elements as children of batch, and
                // disposing it commits them.
                using (var xWriter = batch.CreateNavigator().AppendChild())
                {
                    foreach (string i in deletedIds)
                    {
                        WriteItemDelete(xWriter, i);
                    }
                }
            }

            return batch;
        }

        private static void WriteItemDelete(XmlWriter xWriter, string id)
        {
            // Writes a Method element with ID and Cmd set to Delete, holding a Field with Name ID
            // whose text is the item id.
            xWriter.WriteStartElement(@"Method");
            xWriter.WriteAttributeString(@"ID", @"Delete");
            xWriter.WriteAttributeString(@"Cmd", @"Delete");
            xWriter.WriteStartElement(@"Field");
            xWriter.WriteAttributeString(@"Name", @"ID");
            xWriter.WriteValue(id);
            xWriter.WriteEndElement();
            xWriter.WriteEndElement();
        }

        private bool CheckAttachmentPreReqs(string attchXpath, string attchDsname, string idXPath)
        {
            var hasAttachments = this.HasAttachments(attchDsname, attchXpath);
            if (hasAttachments && string.IsNullOrEmpty(idXPath))
            {
                throw new RulesLibraryException("Adding attachments requires specifying the ID either in the mapping or the command. ");
            }

            return hasAttachments;
        }

        protected static Uri GetListsUrl(string url)
        {
            // A trailing slash is added if missing, so the base URL and the service path join with
            // exactly one slash.
            if (!url.EndsWith(@"/"))
            {
                url += @"/";
            }

            return new Uri(url + @"_vti_bin/lists.asmx");
        }

        private static string GetAttachmentXPath(Mapping mapping, string attchXpath)
        {
            // An explicit attachment XPath takes precedence; otherwise the first mapping field
            // flagged IsAttachment supplies it, and if there is none the value stays empty.
            if (string.IsNullOrEmpty(attchXpath))
            {
                var attachNode = mapping.GetFields().FirstOrDefault(n => n.IsAttachment);
                if (attachNode != null)
                {
                    attchXpath = attachNode.XPath;
                }
            }
            return attchXpath;
        }
    }
}
