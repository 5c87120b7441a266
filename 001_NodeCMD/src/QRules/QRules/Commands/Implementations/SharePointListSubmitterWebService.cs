/*
 * Sends list batches through an InfoPath WebServiceConnection that calls UpdateListItems on the
 * list's lists.asmx endpoint. UploadListData wraps the batch in a request and executes it, and an
 * empty result counts as failure. Otherwise PopulateIdsAndLastModified pairs the returned Result
 * elements with the submitted nodes by position. It writes new item IDs and modification times
 * back into the form and collects the items for later attachment and child-mapping steps.
 * Attachments are sent one item at a time through AttachToSharePointList_Client.
 */
namespace Norrevik.Tools.RulesLibrary
{
    using Microsoft.Office.InfoPath;

    using System;
    using System.Collections.Generic;
    using System.Xml;
    using System.Xml.XPath;

    using Norrevik.Tools.RulesLibrary.SharePoint;

    internal class SharePointListSubmitterWebService : SharePointListSubmitter
    {
        internal SharePointListSubmitterWebService()
            : base() { }

        #region Implementation

        protected override SharePointListUploadResult UploadListData(
            Mapping mapping, SubmitToListSettings settings, IEnumerable<ToMapNode> nodes, string listNameOrGuid, string idXPath, XmlElement batch)
        {
            var lurl = GetListsUrl(mapping.ListUrl);
            XPathNavigator errorsNav;
            // The data connection named by SubmitDsName is cast to a WebServiceConnection inside
            // UploadData.
            var resultNav = this.UploadData(lurl, GetDataConnection(settings.SubmitDsName), listNameOrGuid,
                                            batch.OuterXml, out errorsNav);
            // An empty result document means Execute wrote nothing, including when UploadData
            // caught an exception, so the call is treated as failed.
            if (resultNav.CreateNavigator().OuterXml.Equals(""))
            {
                var errStringNav = errorsNav.SelectSingleNode("//*[local-name() = 'errorstring']");
                if (errStringNav != null)
                {
                    this.SubmitErrors.Add(errStringNav.Value);
                }

                // The returned Success flag is false, so the base class skips attachments and
                // child mappings.
                return new SharePointListUploadResult() { Success = false };
            }
            else
            {
                return this.PopulateIdsAndLastModified(resultNav, mapping, nodes, idXPath);
            }
        }

        protected override bool HasAttachments(string attachDsName, string attachXPath)
        {
            // Attachments are handled only when both the data source name and the XPath are given.
            return !string.IsNullOrEmpty(attachDsName) && !string.IsNullOrEmpty(attachXPath);
        }

        protected XPathNavigator UploadData(Uri submitUri, DataConnection dc, string listGuid,
                                  string batchXml, out XPathNavigator errorsNav)
        {
            var outputXDoc = new XmlDocument();
            var errorXDoc = new XmlDocument();

            var inputXml = new XmlDocument();
            // The request template is in the SharePoint SOAP namespace; listName and updates are
            // then found by local-name(), so no namespace manager is needed.
            inputXml.LoadXml(
                        @"<UpdateListItems xmlns='http://schemas.microsoft.com/sharepoint/soap/'>      
                                    <listName></listName>
                                    <updates></updates>
                                </UpdateListItems>");

            inputXml.SelectSingleNode("//*[local-name() = 'listName']").InnerText = listGuid;
            // Assigning to InnerXml parses the batch as child elements of updates rather than
            // storing it as escaped text.
            inputXml.SelectSingleNode("//*[local-name() = 'updates']").InnerXml = batchXml;

            // These navigators wrap empty documents that Execute fills with the response and any
            // error details.
            var resultNav = outputXDoc.CreateNavigator();
            errorsNav = errorXDoc.CreateNavigator();
            var queryNav = inputXml.CreateNavigator();

            try
            {
                // A failed cast throws here and is recorded by the catch below like any other
                // execution failure.
                var webConnection = (WebServiceConnection)dc;
                webConnection.ServiceUrl = submitUri;
                webConnection.Execute(queryNav, resultNav, errorsNav);
            }
            catch (Exception ex)
            {
                var errorString = errorsNav.SelectSingleNode("//*[local-name() = 'errorstring']");
                string exMessage = ex.InnerException == null ? ex.Message : ex.InnerException.ToString();
                // This specific error code is replaced by a short connection message.
                if (exMessage.Contains("0x80043000"))
                {
                    exMessage = "Cannot connnect to list.";
                }

                this.SubmitErrors.Add(
                    string.Format("Failed to submit to SharePoint. URL = '{0}'. Exception: {1}. Full error node text: {2}", submitUri.ToString(), exMessage, errorString != null ? errorString.Value : "No error node text available."));
            }

            // After a failure, resultNav still wraps an empty document, which UploadListData
            // checks for.
            return resultNav;
        }

        protected SharePointListUploadResult PopulateIdsAndLastModified(XPathNavigator outputNav, Mapping mapping, IEnumerable<ToMapNode> nodes, string idXpath)
        {
            var uploadResult = new SharePointListUploadResult { Success = true };
            var outputXml = new XmlDocument();
            outputXml.LoadXml(outputNav.OuterXml.ToString());

            var oNs = GetSharePointListsNsm(outputNav);

            var results = outputNav.SelectSingleNode("//outer:Results", oNs);
            // Results are matched to nodes by order: the first Result goes to the first node, and
            // so on.
            var resultIterator = results.Select("outer:Result", oNs);
            var mapNodeEn = nodes.GetEnumerator();
            // With no nodes nothing is processed. The loop ends when nodes run out, so extra
            // Result elements are ignored; for example, three nodes and four results pair only the
            // first three.
            if (mapNodeEn.MoveNext())
            {
                foreach (XPathNavigator result in resultIterator)
                {
                    var errorCode = result.SelectSingleNode("outer:ErrorCode", oNs);
                    // Any code other than 0x00000000 adds the item's ErrorText to SubmitErrors,
                    // but the result is still processed for an ID.
                    if (errorCode != null && !errorCode.Value.ToString().Equals("0x00000000"))
                    {
                        this.SubmitErrors.Add(errorCode.SelectSingleNode("../outer:ErrorText", oNs).Value);
                    }

                    var resultAtt = result.SelectSingleNode("@ID", oNs);
                    if (resultAtt != null && mapNodeEn.Current != null)
                    {
                        var currentContext = mapNodeEn.Current.Node;
                        string id = this.ProcessItemId(idXpath, oNs, result, resultAtt, currentContext);
                        if (!string.IsNullOrEmpty(id))
                        {
                            // The context node is cloned so the stored item keeps its position
                            // independent of this navigator.
                            uploadResult.AddItem(id, currentContext.Clone());
                        }
                    }

                    if (!mapNodeEn.MoveNext())
                    {
                        break;
                    }
                }
            }

            return uploadResult;
        }


        private string ProcessItemId(string idXpath, XmlNamespaceManager oNs, XPathNavigator result, XPathNavigator resultAtt, XPathNavigator currentContext)
        {
            // The Result ID attribute must split into exactly two comma-separated parts; otherwise
            // the id stays empty and the item is not added.
            var splitResult = resultAtt.Value.Split(',');
            string opType = "";
            string iComp = "";
            if (splitResult.Length == 2)
            {
                opType = splitResult[0];
                iComp = splitResult[1];
            }

            // Populate IDs
            var id_ATT = result.SelectSingleNode("z:row/@ows_ID", oNs);
            var id = string.Empty;
            if (id_ATT != null && !string.IsNullOrEmpty(opType) && !string.IsNullOrEmpty(iComp))
            {
                id = id_ATT.Value;
                if (!string.IsNullOrEmpty(idXpath))
                {
                    SetItemId(idXpath, oNs, result, resultAtt, currentContext, id);
                }
            }
            return id;
        }

        private void SetItemId(string idXpath, XmlNamespaceManager oNs, XPathNavigator result,
            XPathNavigator resultAtt, XPathNavigator currentContext, string id)
        {
            // The form's ID node is found relative to the current node using the ID path.
            var qRulesListId = GetNode(currentContext, idXpath);
            SetIdToXml(qRulesListId, resultAtt, id);
            SetLastModified(oNs, qRulesListId, result);
        }

        private void SetIdToXml(XPathNavigator qRulesListId, XPathNavigator resultAtt, string id)
        {
            var resItem = resultAtt.Value.ToLower();
            // Only results whose ID contains "new" (case-insensitive) write the ID into the form;
            // other operations leave the existing ID node unchanged.
            if (resItem.Contains(@"new"))
            {
                if (qRulesListId != null)
                {
                    SetNodeValue(qRulesListId, id);
                }
                else
                {
                    this.SubmitErrors.Add(string.Format("Failed to select node for SharePoint List Id: {0}", id));
                }
            }
        }

        private void SetLastModified(XmlNamespaceManager oNs, XPathNavigator qRulesListId, XPathNavigator result)
        {
            // Attempt to set the last modified, if required.
            var qRulesLastModified = GetNode(qRulesListId, @"@*[starts-with(local-name(), 'qRulesLastModified')]");
            if (qRulesLastModified != null)
            {
                var dt = result.SelectSingleNode("z:row/@ows_Modified", oNs);
                if (dt != null)
                {
                    // The ows_Modified value of the returned row is copied into that attribute.
                    qRulesLastModified.SetValue(dt.Value);
                }
                else
                {
                    this.SubmitErrors.Add(@"Failed to set qRulesLastModified attribute.");
                }
            }
        }

        private static XmlNamespaceManager GetSharePointListsNsm(XPathNavigator outputNav)
        {
            var resultNS = new XmlNamespaceManager(outputNav.NameTable);
            resultNS.AddNamespace(@"outer", SHAREPOINT_SOAP_NAMESPACE);
            // The z prefix maps to #RowsetSchema, the namespace used for the z:row elements that
            // carry item fields.
            resultNS.AddNamespace(@"z", @"#RowsetSchema");
            return resultNS;
        }

        protected override void AddAttachments(
            string listNameOrGuid, string attchXPath, IEnumerable<INodeWithId> nodes, Mapping mapping, SubmitToListSettings settings)
        {
            var lurl = GetListsUrl(mapping.ListUrl);

            // One attachment call is made for each uploaded item, with that item's list ID.
            foreach (var node in nodes)
            {
                SubmitAttachments(listNameOrGuid, node, attchXPath, lurl, settings.AttachSettings);
            }
        }

        private static void SubmitAttachments(string listGuid, INodeWithId node, string xpath, Uri submitUri, AttachToListSettings settings)
        {
            // Attachment nodes are selected relative to the item node using the form's namespace
            // manager.
            var attaches = node.Node.Select(xpath, FormHost.NamespaceManager);

            AttachToSharePointList_Client(settings.DsName, submitUri.ToString(),
                listGuid, node.ID, attaches, settings.Name,
                settings.NameXPath, settings.NameFormat, settings.Clear);
        }

        #endregion

    }
}
