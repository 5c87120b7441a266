/*
 * Writes changes to a SharePoint list through the server object model, working from a batch
 * element whose Method children carry a Cmd of Delete, New or Update. UploadListData opens the
 * list via SharePointCommon.PerformListAction and runs ProcessBatch, which applies every Delete,
 * then every New, then every Update. Each created or updated item writes its list ID, and a
 * Modified timestamp when a matching attribute exists, back into its source form node, and is
 * collected in the upload result. Per-item failures are appended to SubmitErrors instead of being
 * thrown, so one bad row does not stop the others.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using System.Xml;
using System.Xml.XPath;
using Norrevik.Tools.RulesLibrary.SharePoint;

namespace Norrevik.Tools.RulesLibrary
{
	class SharePointListSubmitterOM : SharePointListSubmitter
	{
		private const string SUBMITTOSHAREPOINTLIST_LIST_ITEM_NOT_FOUND = "Failed to find list item for SharePoint List {0},  Id: {1}";

		internal SharePointListSubmitterOM()
		{
		}

		/// <summary>
		/// These XPaths are relative to the batch element or to one Method node, and select methods
		/// by their Cmd attribute or the ID field inside a method.
		/// </summary>
		const string deleteXpath = "Method[@Cmd='Delete']";
		const string newXpath = "Method[@Cmd='New']";
		const string updateXpath = "Method[@Cmd='Update']";
		const string fieldIdXpath = "Field[@Name='ID']";

		/// <summary>
		/// Opens the list from the mapping's URL with settings.UserName and hands it to the SPList
		/// overload, so all nodes share one opened list.
		/// </summary>
		protected override void AddAttachments(string listNameOrGuid, string attchXPath, IEnumerable<INodeWithId> nodes, Mapping mapping, SubmitToListSettings settings)
		{
			SharePointCommon.PerformListAction(mapping.ListUrl, settings.UserName, listNameOrGuid,
				list => AddAttachments(list, attchXPath, nodes, mapping, settings.AttachSettings));
		}

		protected void AddAttachments(SPList list, string attchXPath, IEnumerable<INodeWithId> nodes, Mapping mapping, AttachToListSettings settings)
		{
			foreach (var node in nodes)
			{
				SubmitAttachments(list, node, attchXPath, settings);
			}
		}

		/// <summary>
		/// Any exception escaping the list action, including one raised while opening the list, is
		/// recorded in SubmitErrors and returned as an unsuccessful result.
		/// </summary>
		protected override SharePointListUploadResult UploadListData(Mapping mapping, SubmitToListSettings settings, IEnumerable<ToMapNode> nodes, string listNameOrGuid, string idXPath, XmlElement batch)
		{
			try
			{
				// The result is captured from inside the lambda because the lambda itself returns
				// nothing.
				var result = default(SharePointListUploadResult);
				SharePointCommon.PerformListAction(mapping.ListUrl, settings.UserName, listNameOrGuid, list =>
				{
					result = ProcessBatch(list, nodes, mapping, batch, idXPath, settings.Folder);
				});
				return result;
			}
			catch (Exception e)
			{
				AddSubmitError(e, "Error occurred submitting data to list");
				return new SharePointListUploadResult() { Success = false };
			}
		}

		/// <summary>
		/// Success stays true here, and per-item failures are reported only through SubmitErrors.
		/// Within each command type, methods run in batch document order.
		/// </summary>
		private SharePointListUploadResult ProcessBatch(SPList list, IEnumerable<ToMapNode> nodes, Mapping mapping, XmlElement batch, string idXpath, string folder)
		{
			var result = new SharePointListUploadResult { Success = true };
			var deleteNodes = batch.SelectNodes(deleteXpath);
			DeleteItems(list, deleteNodes);
			var newNodes = batch.SelectNodes(newXpath);
			AddNewItems(list, nodes, mapping, result, idXpath, newNodes, folder);
			var updateNodes = batch.SelectNodes(updateXpath);
			UpdateItems(list, nodes, mapping, result, idXpath, updateNodes);
			return result;
		}

		private void DeleteItems(SPList list, XmlNodeList deleteNodes)
		{
			foreach (XmlNode deleteNode in deleteNodes)
			{
				DeleteItem(list, deleteNode);
			}
		}

		private void DeleteItem(SPList list, XmlNode deleteNode)
		{
			try
			{
				// The ID field text must parse as an integer. A missing Field node or bad text
				// throws and is recorded like any other delete failure, and the remaining deletes
				// still run.
				var id = Convert.ToInt32(deleteNode.SelectSingleNode(fieldIdXpath).InnerText);
				var item = list.GetItemById(id);
				item.Delete();
			}
			catch (Exception e)
			{
				AddSubmitError(e, "Error occurred deleting an item from the list");
			}
		}

		private void AddNewItems(SPList list, IEnumerable<ToMapNode> nodes, Mapping mapping, SharePointListUploadResult results, string idXpath, XmlNodeList newNodes, string folder)
		{
			foreach (XmlNode newNode in newNodes)
			{
				var item = AddNewItem(list, nodes, mapping, idXpath, newNode, folder);
				// A failed add returns null and is left out of the result.
				if (item == null) continue;
				results.AddItem(item);
			}
		}

		private SharePointListUploadResultItem AddNewItem(SPList list, IEnumerable<ToMapNode> nodes, Mapping mapping, string idXpath, XmlNode newNode, string folder)
		{
			try
			{
				// The item is created under the given folder and its fields are filled and saved
				// before UpdateIDandLastModified reads its ID and Modified values.
				var item = NewListItem(list, folder);
				UpdateListItemFields(item, newNode);
				item.Update();
				return UpdateIDandLastModified(item, nodes, mapping, newNode, idXpath);
			}
			catch (Exception e)
			{
				AddSubmitError(e, "Error occurred adding a new item");
				return null;
			}
		}

		private void UpdateItems(SPList list, IEnumerable<ToMapNode> nodes, Mapping mapping, SharePointListUploadResult results, string idXpath, XmlNodeList updateNodes)
		{
			foreach (XmlNode updateNode in updateNodes)
			{
				var item = UpdateItem(list, nodes, mapping, idXpath, updateNode);
				if (item == null) continue;
				results.AddItem(item);
			}
		}

		private SharePointListUploadResultItem UpdateItem(SPList list, IEnumerable<ToMapNode> nodes, Mapping mapping, string idXpath, XmlNode updateNode)
		{
			try
			{
				var id = Convert.ToInt32(updateNode.SelectSingleNode(fieldIdXpath).InnerText);
				SPListItem item = null;
				// The inner try separates a missing item from other failures. If GetItemById
				// throws ArgumentException, item is still null and a not-found message is added.
				// An ArgumentException raised after the item was found is rethrown to the outer
				// handler.
				try
				{
					item = list.GetItemById(id);
					UpdateListItemFields(item, updateNode);
					item.Update();
					return UpdateIDandLastModified(item, nodes, mapping, updateNode, idXpath);
				}
				catch (ArgumentException)
				{
					if (item != null) throw;
					var item_not_found_message = string.Format(SUBMITTOSHAREPOINTLIST_LIST_ITEM_NOT_FOUND, list.Title, id);
					SubmitErrors.Add(item_not_found_message);
				}
			}
			catch (Exception e)
			{
				AddSubmitError(e, "Error occurred updating a list item");
			}
			// Every failure path reaches this line, so the caller skips the node.
			return null;
		}

		private static SPListItem NewListItem(SPList list, string folder)
		{
			return list.AddItem(folder, SPFileSystemObjectType.File);
		}

		/// <summary>
		/// Writes the item ID into the source node found by idXpath. If that node has an attribute
		/// whose local name starts with qRulesLastModified, it also sets that attribute to the
		/// item's Modified time. A missing id node is reported, but a result item is still
		/// returned.
		/// </summary>
		private SharePointListUploadResultItem UpdateIDandLastModified(SPListItem listItem, IEnumerable<ToMapNode> nodes, Mapping mapping, XmlNode methodNode, string idXpath)
		{
			var sourceNode = GetSourceNode(nodes, methodNode);
			if (!string.IsNullOrEmpty(idXpath))
			{
				var idNode = Commands.GetNode(sourceNode, idXpath);
				if (idNode == null)
				{
					var selectIdSourceErrorMessage = string.Format(SubmitToSharePointList.INVALID_LIST_ID_XPATH, "");
					SubmitErrors.Add(selectIdSourceErrorMessage);
				}
				else
				{
					Commands.SetNodeValue(idNode, listItem.ID);

					var lastModAttrNode = Commands.GetNode(idNode, "@*[starts-with(local-name(), 'qRulesLastModified')]");
					if (lastModAttrNode != null)
					{
						// Unspecified mode writes the DateTime without a time-zone offset.
						var listModified = XmlConvert.ToString((DateTime)listItem["Modified"], XmlDateTimeSerializationMode.Unspecified);
						lastModAttrNode.SetValue(listModified);
					}
				}
			}

			return (new SharePointListUploadResultItem
			{
				ID = listItem.ID.ToString(),
				Node = sourceNode,
			});
		}

		/// <summary>
		/// With two or more nodes, the Method's ID attribute is a 1-based index, so ID 3 gives
		/// ElementAtOrDefault(2), the third node. With a single node, that node is used.
		/// </summary>
		private static XPathNavigator GetSourceNode(IEnumerable<ToMapNode> nodes, XmlNode methodNode)
		{
			ToMapNode sourceNode;
			// old way, node ID has to correspond to index
			if (nodes.Skip(1).Any())
			{
				var nodeId = Convert.ToInt32(methodNode.SelectSingleNode("@ID").Value);
				sourceNode = nodes.ElementAtOrDefault(nodeId - 1);
			}
			else
			{
				// A context node was specified, so we know this only contains one node
				sourceNode = nodes.FirstOrDefault();
			}
			// Clone gives an independent navigator on the same node, so later moves through it do
			// not shift the caller's navigator.
			return sourceNode.Node.Clone();
		}

		private static void UpdateListItemFields(SPListItem listItem, XmlNode methodNode)
		{
			// ID is skipped because it was already used to locate the item.
			var fieldNodeXpath = "Field[@Name!='ID']";
			var fieldNodes = methodNode.SelectNodes(fieldNodeXpath);
			foreach (XmlNode fieldNode in fieldNodes)
			{
				var list = listItem.ParentList;
				var fieldName = fieldNode.Attributes["Name"].Value;
				var field = listItem.Fields.GetFieldByInternalName(fieldName);
				// Empty text is passed on as null rather than as an empty string.
				var val = string.IsNullOrEmpty(fieldNode.InnerText) ? null : fieldNode.InnerText;

				SharePointCommon.SetFieldValue(listItem, field, val);
			}
		}

		private static void SubmitAttachments(SPList list, INodeWithId node, string attachmentXpath, AttachToListSettings settings)
		{
			// node.ID must be an integer string. It names the list item that receives the
			// attachments selected under the form's namespace manager.
			var id = Convert.ToInt32(node.ID);
			var attachmentNodes = node.Node.Select(attachmentXpath, Commands.FormHost.NamespaceManager);
			Commands.AttachToSharePointList_Browser(list, id, attachmentNodes, settings.Name, settings.NameXPath, settings.NameFormat, settings.Clear);
		}

		protected override bool HasAttachments(string attachDsName, string attachXPath)
		{
			// Attachments are handled whenever an attachment XPath is given.
			return !string.IsNullOrEmpty(attachXPath);
		}

		private void AddSubmitError(Exception ex, string prefix = null)
		{
			// Without a prefix the bare exception message is stored; otherwise the entry reads
			// "prefix: message".
			var error = (prefix == null) ? ex.Message : (prefix + ": " + ex.Message);
			SubmitErrors.Add(error);
		}
	}
}
