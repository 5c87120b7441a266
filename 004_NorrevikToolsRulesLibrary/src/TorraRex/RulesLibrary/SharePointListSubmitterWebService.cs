/*
 * Submits a batch of list updates to a SharePoint list through the form's web-service data
 * connection and writes the outcome back into the form. UploadListData wraps the batch in an
 * UpdateListItems request and runs it through UploadData. When a response comes back,
 * PopulateIdsAndLastModified pairs each returned Result with the next entity node in order,
 * records the item IDs, and for new items fills in the ID and last-modified attributes in the
 * form. Failures do not throw; they are added as messages to SubmitErrors. Attachments are sent
 * separately, one client call per node.
 */
using System;
using System.Xml;
using System.Xml.XPath;
using Microsoft.Office.InfoPath;
using Norrevik.Tools.RulesLibrary.SharePoint;
using System.Collections.Generic;

namespace Norrevik.Tools.RulesLibrary
{
    internal class SharePointListSubmitterWebService : SharePointListSubmitter
    {
        internal SharePointListSubmitterWebService()
        {
        }

        protected override SharePointListUploadResult UploadListData(Mapping mapping, SubmitToListSettings settings, IEnumerable<ToMapNode> nodes, string listNameOrGuid, string idXPath, XmlElement batch)
        {
            string listUrl = mapping.ListUrl;
            var siteUri = GetListsUrl(listUrl);
            XPathNavigator errorsNav;
            XPathNavigator outputNav = UploadData(siteUri, Commands.GetDataConnection(settings.SubmitDsName), listNameOrGuid, batch.OuterXml, out errorsNav);
            // The output document stays empty when the web-service call threw inside UploadData.
            // The empty output is taken as failure, and the reason is looked for in the errors
            // document.
            if (!outputNav.CreateNavigator().OuterXml.Equals(string.Empty))
            {
                return PopulateIdsAndLastModified(outputNav, mapping, nodes, idXPath);
            }
            else
            {
                XPathNavigator errorNode = errorsNav.SelectSingleNode("//*[local-name() = 'errorstring']");
                if (errorNode != null)
                {
                    SubmitErrors.Add(errorNode.Value);
                }

                return new SharePointListUploadResult { Success = false };
            }
        }

        /// <summary>
        /// Attachments are considered present only when both the data source name and the XPath are
        /// non-empty. Whether the XPath matches anything is not checked here.
        /// </summary>
        protected override bool HasAttachments(string attachDsName, string attachXPath)
        {
            return !string.IsNullOrEmpty(attachDsName) && !string.IsNullOrEmpty(attachXPath);
        }

        protected XPathNavigator UploadData(Uri submitUri, DataConnection dc, string listGuid, string batchXml, out XPathNavigator errorsNav)
        {
            var xd = new XmlDocument();
            var errorsDoc = new XmlDocument();
            XmlDocument inputDoc = new XmlDocument();
            // This is the request skeleton in the SharePoint SOAP namespace. The two empty
            // children are filled in by the next two lines.
            inputDoc.LoadXml(@"<UpdateListItems xmlns='http://schemas.microsoft.com/sharepoint/soap/'>      
                                    <listName></listName>
                                    <updates></updates>
                                </UpdateListItems>");
            inputDoc.SelectSingleNode("//*[local-name() = 'listName']").InnerText = listGuid;
            // InnerXml parses the batch text, so the batch must be well-formed XML.
            inputDoc.SelectSingleNode("//*[local-name() = 'updates']").InnerXml = batchXml;
            XPathNavigator outputNav = xd.CreateNavigator();
            errorsNav = errorsDoc.CreateNavigator();
            XPathNavigator inputNav = inputDoc.CreateNavigator();
            try
            {
                // The service URL is replaced with the mapping's list site before each call. If
                // the connection is not a WebServiceConnection, the cast throws inside the try,
                // and the failure is reported like any other.
                WebServiceConnection wsdc = (WebServiceConnection)dc;
                wsdc.ServiceUrl = submitUri;
                wsdc.Execute(inputNav, outputNav, errorsNav);
            }
            catch (Exception ex)
            {
                XPathNavigator errorNode = errorsNav.SelectSingleNode("//*[local-name() = 'errorstring']");
                // The full inner exception text is preferred because it carries more detail than
                // the outer message. A message containing this code is replaced with a fixed short
                // text.
                string exInfo = ex.InnerException == null ? ex.Message : ex.InnerException.ToString();
                if (exInfo.Contains("0x80043000"))
                    exInfo = "Cannot connnect to list.";
                SubmitErrors.Add(
                    string.Format("Failed to submit to SharePoint. URL = '{0}'. Exception: {1}. Full error node text: {2}",
                                  submitUri.ToString(),
                                  exInfo,
                                  errorNode != null ? errorNode.Value : "No error node text available."));
            }
            // This value is returned even after a failure. The caller checks its emptiness to
            // decide between success and error.
            return outputNav;
        }

        protected SharePointListUploadResult PopulateIdsAndLastModified(XPathNavigator outputNav, Mapping mapping, IEnumerable<ToMapNode> nodes, string idXpath)
        {
            SharePointListUploadResult result = new SharePointListUploadResult { Success = true };
            var outputDoc = new XmlDocument();
            outputDoc.LoadXml(outputNav.OuterXml.ToString());
            var ns = GetSharePointListsNsm(outputNav);

            var results = outputNav.SelectSingleNode("//outer:Results", ns);
            XPathNodeIterator resultsChildren = results.Select("outer:Result", ns);
            var iter = nodes.GetEnumerator();
            // With no entity nodes the submit counts as successful with no items recorded.
            if (!iter.MoveNext()) return result;
            // Results are matched to nodes by position only. For example, with three Results and
            // two nodes, the loop stops after the second Result and the third is never read.
            foreach (XPathNavigator resultNode in resultsChildren)
            {
                XPathNavigator rErrorCode = resultNode.SelectSingleNode("outer:ErrorCode", ns);

                // A missing ErrorCode or a value of 0x00000000 counts as success. Otherwise the
                // message comes from the sibling ErrorText.
                if (rErrorCode != null && !rErrorCode.Value.ToString().Equals("0x00000000"))
                {
                    SubmitErrors.Add(
                        rErrorCode.SelectSingleNode("../outer:ErrorText", ns).Value);
                }
                else
                {
                    XPathNavigator rId = resultNode.SelectSingleNode("@ID", ns);
                    if (rId != null && iter.Current != null)
                    {
                        var entityNode = iter.Current.Node;
                        var itemId = ProcessItemId(idXpath, ns, resultNode, rId, entityNode);
                        if (!string.IsNullOrEmpty(itemId))
                        {
                            result.AddItem(itemId, entityNode.Clone());
                        }
                    }
                }

                // The iterator advances after failed results too, so later results stay aligned
                // with their nodes.
                if (!iter.MoveNext())
                    break;
            }

            return result;
        }

        private string ProcessItemId(string idXpath, XmlNamespaceManager oNs, XPathNavigator result, XPathNavigator resultAtt, XPathNavigator currentContext)
        {
            // The ID attribute must have exactly two comma-separated parts. For example, "1,New"
            // gives bId "1" and itemId "New"; any other count leaves both empty and yields no id.
            string[] idSplit = resultAtt.Value.Split(',');
            string bId = "";
            string itemId = "";
            if (idSplit.Length == 2)
            {
                bId = idSplit[0];
                itemId = idSplit[1];
            }
            // The item id returned to the caller comes from the returned row's ows_ID, not from
            // the ID attribute.
            XPathNavigator zRow = result.SelectSingleNode("z:row/@ows_ID", oNs);
            string id = string.Empty;

            if ((zRow != null) && !string.IsNullOrEmpty(bId) && !string.IsNullOrEmpty(itemId))
            {
                id = zRow.Value;

                // Without an id XPath the id is still returned and recorded in the result, but
                // nothing is written into the form.
                if (!string.IsNullOrEmpty(idXpath))
                {
                    SetItemId(idXpath, oNs, result, resultAtt, currentContext, id);
                }
            }

            return id;
        }

        private void SetItemId(string idXpath, XmlNamespaceManager oNs, XPathNavigator result, XPathNavigator resultAtt, XPathNavigator currentContext, string id)
        {
            // The id node is resolved relative to the entity node that was paired with this
            // Result.
            var qRulesListId = Commands.GetNode(currentContext, idXpath);
            SetIdToXml(qRulesListId, resultAtt, id);
            SetLastModified(oNs, qRulesListId, result);
        }

        private void SetIdToXml(XPathNavigator qRulesListId, XPathNavigator resultAtt, string id)
        {

            // Only results whose ID attribute contains "new", in any letter case, have their id
            // written. Updates to existing items keep the value already in the form.
            if (resultAtt.Value.ToLower().Contains("new"))
            {
                if (null != qRulesListId)
                {
                    Commands.SetNodeValue(qRulesListId, id);
                }
                else
                {
                    SubmitErrors.Add(string.Format(@"Failed to select node for SharePoint List Id: {0}", id));
                }
            }
        }

        private void SetLastModified(XmlNamespaceManager oNs, XPathNavigator qRulesListId, XPathNavigator result)
        {
            // setting last modified date.
            // qRulesLastModified could be qRulesLastModified or qrules:qRulesLastModified v qRulesLastModified1
            var lastModifiedNav = Commands.GetNode(qRulesListId, @"@*[starts-with(local-name(), 'qRulesLastModified')]");

            // If no matching attribute exists, nothing is written and no error is added. An error
            // is added only when the attribute exists but the response row lacks ows_Modified.
            if (null != lastModifiedNav)
            {
                var ows_modified = result.SelectSingleNode("z:row/@ows_Modified", oNs);

                if (null != ows_modified)
                {
                    lastModifiedNav.SetValue(ows_modified.Value);
                }
                else
                {
                    SubmitErrors.Add("Failed to set qRulesLastModified attribute.");
                }
            }
        }

        /// <summary>
        /// This registers the "outer" and "z" prefixes that every XPath query over the response
        /// uses. It is built on the output navigator's name table.
        /// </summary>
        private static XmlNamespaceManager GetSharePointListsNsm(XPathNavigator outputNav)
        {
            var oNs = new XmlNamespaceManager(outputNav.NameTable);
            oNs.AddNamespace("outer", SHAREPOINT_SOAP_NAMESPACE);
            oNs.AddNamespace("z", @"#RowsetSchema");
            return oNs;
        }

        protected override void AddAttachments(string listNameOrGuid, string attchXPath, IEnumerable<INodeWithId> nodes, Mapping mapping, SubmitToListSettings settings)
        {
            string listUrl = mapping.ListUrl;
            // Every node's attachments go to the same list site URL derived from the mapping.
            var siteUri = GetListsUrl(listUrl);
            foreach (var iNode in nodes)
            {
                SubmitAttachments(listNameOrGuid, iNode, attchXPath, siteUri, settings.AttachSettings);
            }
        }

        private static void SubmitAttachments(string listGuid, INodeWithId node, string xpath, Uri submitUri, AttachToListSettings settings)
        {
            // The attachment XPath is evaluated relative to each node with the form's namespace
            // manager. The matches and the node's ID are passed on with the attachment settings.
            XPathNodeIterator atts = node.Node.Select(xpath, Commands.FormHost.NamespaceManager);
            Commands.AttachToSharePointList_Client(settings.DsName, submitUri.ToString(), listGuid, node.ID, atts, settings.Name, settings.NameXPath, settings.NameFormat, settings.Clear);
        }
    }
}
