/*
 * Sends rows to a SharePoint list through an InfoPath web service data connection, then writes the
 * item IDs and modification times that SharePoint returns back into the form's nodes.
 * UploadListData gets the list URL and passes the batch to UploadData. UploadData wraps the batch
 * in an UpdateListItems request, runs the connection, and adds any failure to SubmitErrors. When
 * output comes back, PopulateIdsAndLastModified pairs each Result element with the next input node
 * by position. ProcessItemId, SetIdToXml and SetLastModified then copy the returned ID and
 * Modified value into that node. Attachments are sent separately, as one attach command per node.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.XPath;
using Microsoft.Office.InfoPath;
using Norrevik.Tools.RulesLibrary.SharePoint;

namespace Norrevik.Tools.RulesLibrary
{
    internal class SharePointListSubmitterWebService : SharePointListSubmitter
    {

        internal SharePointListSubmitterWebService()
        {
        }
        protected override SharePointListUploadResult UploadListData(Mapping mapping, SubmitToListSettings settings, System.Collections.Generic.IEnumerable<ToMapNode> nodes, string listNameOrGuid, string idXPath, XmlElement batch)
        {
            string rawUrl = mapping.ListUrl;
            Uri url = GetListsUrl(rawUrl);

            XPathNavigator errorsNav;
            XPathNavigator outputNav = this.UploadData(url,
                                    Commands.GetDataConnection(settings.SubmitDsName), listNameOrGuid, batch.OuterXml, out errorsNav);

            // An empty output document means Execute threw or returned nothing. In that case the
            // error document is searched for an errorstring element instead.
            if (!outputNav.CreateNavigator().OuterXml.Equals(""))
            {
                return this.PopulateIdsAndLastModified(outputNav, mapping, nodes, idXPath);
            }
            else
            {
                // Matching on local-name() finds the element whatever namespace the service put it
                // in.
                var errorCode = errorsNav.SelectSingleNode(
                                            "//*[local-name() = 'errorstring']");
                if (errorCode != null)
                {
                    SubmitErrors.Add(errorCode.Value);
                }
                // Only the errorstring text is recorded here; any exception message was already
                // added by UploadData.
                return new SharePointListUploadResult { Success = false };
            }
        }
        /// <summary>
        /// Attachments are handled only when both the data source name and the XPath are given; if
        /// either is null or empty, none are sent.
        /// </summary>
        protected override bool HasAttachments(string attachDsName, string attachXPath)
        {
            return !string.IsNullOrEmpty(attachDsName) && !string.IsNullOrEmpty(attachXPath);
        }

        protected XPathNavigator UploadData(Uri submitUri, DataConnection dc, string listGuid, string batchXml, out XPathNavigator errorsNav)
        {
            var output = new XmlDocument();
            var errors = new XmlDocument();

            var processBatchXml = new XmlDocument();
            // The request puts the list name or GUID in listName and the caller's batch, as raw
            // inner XML, in updates. The SharePoint SOAP namespace is set on the root, and every
            // later lookup uses local-name() so it matches regardless of that namespace.
            processBatchXml.LoadXml(
                @"<UpdateListItems xmlns='http://schemas.microsoft.com/sharepoint/soap/'>      
                                    <listName></listName>
                                    <updates></updates>
                                </UpdateListItems>");
            var listNameNode = processBatchXml.SelectSingleNode("//*[local-name() = 'listName']");
            listNameNode.InnerText = listGuid;

            var updatesNode = processBatchXml.SelectSingleNode("//*[local-name() = 'updates']");
            updatesNode.InnerXml = batchXml;

            var outputNav = output.CreateNavigator();
            errorsNav = errors.CreateNavigator();
            var batchNav = processBatchXml.CreateNavigator();

            try
            {
                // The cast sits inside the try, so a connection that is not a web service
                // connection is recorded in SubmitErrors instead of being thrown.
                var wsc = ((WebServiceConnection)dc);
                // The connection's ServiceUrl is replaced with the URL computed from the mapping
                // before it runs.
                wsc.ServiceUrl = submitUri;
                wsc.Execute(batchNav, outputNav, errorsNav);
            }
            catch (Exception ex)
            {
                var errorString = errorsNav.SelectSingleNode("//*[local-name() = 'errorstring']");
                var error = ex.InnerException == null ? ex.Message : ex.InnerException.ToString();
                // Errors containing this code are reported with a short connection message instead
                // of the full exception text.
                if (error.Contains("0x80043000"))
                {
                    error = "Cannot connnect to list.";
                }
                var fullMessage = string.Format("Failed to submit to SharePoint. URL = '{0}'. Exception: {1}. Full error node text: {2}",
                                                submitUri.ToString(),
                                                error,
                                                errorString != null ? errorString.Value : "No error node text available.");

                SubmitErrors.Add(fullMessage);
            }

            // The navigator is returned even after a failure. The caller checks whether it is
            // empty to tell success from failure.
            return outputNav;
        }
        protected SharePointListUploadResult PopulateIdsAndLastModified(XPathNavigator outputNav, Mapping mapping, IEnumerable<ToMapNode> nodes,
            string idXpath)
        {
            var result = new SharePointListUploadResult { Success = true };

            var outputDoc = new XmlDocument();
            outputDoc.LoadXml(outputNav.OuterXml.ToString());

            XmlNamespaceManager outputNs = GetSharePointListsNsm(outputNav);

            var results = outputNav.SelectSingleNode("//outer:Results", outputNs);
            var resultNodes = results.Select("outer:Result", outputNs);

            // Results are matched to input nodes by position, and the loop stops when either list
            // runs out. For example, with 3 Result elements and 2 nodes, the first two Results are
            // paired and the loop breaks before the third. With no nodes, nothing is processed and
            // Success stays true.
            var i = nodes.GetEnumerator();
            if (i.MoveNext())
            {
                foreach (XPathNavigator resNode in resultNodes)
                {
                    XPathNavigator errorCode = resNode.SelectSingleNode("outer:ErrorCode", outputNs);
                    // A non-zero ErrorCode adds the sibling ErrorText to SubmitErrors. Processing
                    // of that Result still continues, and the overall result stays successful.
                    if (errorCode != null
                        && !errorCode.Value.ToString().Equals("0x00000000")) // 0x00000000 == success
                    {
                        var errMsg = errorCode.SelectSingleNode("../outer:ErrorText", outputNs).Value;
                        SubmitErrors.Add(errMsg);
                    }

                    XPathNavigator att = resNode.SelectSingleNode("@ID", outputNs);
                    if (att != null && i.Current != null)
                    {
                        var  inputNavigator = i.Current.Node;
                        var itemId = this.ProcessItemId(idXpath, outputNs, resNode, att, inputNavigator);
                        if (!string.IsNullOrEmpty(itemId))
                        {
                            // The clone keeps its own position in the input node, independent of
                            // later moves.
                            result.AddItem(itemId, inputNavigator.Clone());
                        }
                    }

                    if (!i.MoveNext())
                    { 
                        break;
                    }
                }
            }
            return result;
        }

        private string ProcessItemId(string idXpath, XmlNamespaceManager oNs, XPathNavigator result, XPathNavigator resultAtt, XPathNavigator currentContext)
        {
            // The ID attribute must split into exactly two comma-separated parts; "a,b" gives
            // status "a" and id "b". Any other shape leaves both empty, and an empty ID is
            // returned. The split only gates the result: the returned ID is read from
            // z:row/@ows_ID.
            string[] resultAttSplit = resultAtt.Value.Split(',');
            string status = "";
            string id = "";
            if (resultAttSplit.Length == 2)
            {
                status = resultAttSplit[0];
                id = resultAttSplit[1];
            }

            var responseIdAttr = result.SelectSingleNode("z:row/@ows_ID", oNs);
            string responseId = string.Empty;
            if (responseIdAttr != null && !string.IsNullOrEmpty(status) && !string.IsNullOrEmpty(id))
            {
                responseId = responseIdAttr.Value;
                // Without an ID XPath, the ID is still returned for the result map, but nothing is
                // written into the form.
                if (!string.IsNullOrEmpty(idXpath))
                {
                    this.SetItemId(idXpath, oNs, result, resultAtt, currentContext, responseId);
                }
            }
            return responseId;
        }

        private void SetItemId(string idXpath, System.Xml.XmlNamespaceManager oNs, System.Xml.XPath.XPathNavigator result, System.Xml.XPath.XPathNavigator resultAtt, System.Xml.XPath.XPathNavigator currentContext, string id)
        {
            // The ID XPath is evaluated relative to the current input node. The node it finds
            // receives both the ID and the last-modified value.
            var qRulesListId = Commands.GetNode(currentContext, idXpath);
            this.SetIdToXml(qRulesListId, resultAtt, id);
            this.SetLastModified(oNs, qRulesListId, result);
        }
        private void SetIdToXml(System.Xml.XPath.XPathNavigator qRulesListId, System.Xml.XPath.XPathNavigator resultAtt, string id)
        {
            // The ID is written only when the Result ID attribute contains "new" in any letter
            // case. Other results leave the ID node unchanged.
            if (resultAtt.Value.ToLower().Contains("new"))
            {
                if (qRulesListId != null)
                {
                    Commands.SetNodeValue(qRulesListId, id);
                }
                else
                {
                    SubmitErrors.Add(string.Format("Failed to select node for SharePoint List Id: {0}", id));
                }
            }
        }

        private void SetLastModified(XmlNamespaceManager oNs, XPathNavigator qRulesListId, XPathNavigator result)
        {
            // Any attribute on the ID node whose local name starts with qRulesLastModified
            // receives the value. If there is no such attribute, the step is skipped silently. If
            // the response has no ows_Modified, an error is recorded.
            var qRulesModifiedAttr = Commands.GetNode(qRulesListId, "@*[starts-with(local-name(), 'qRulesLastModified')]");
            if (qRulesModifiedAttr != null)
            {
                var modifiedAttr = result.SelectSingleNode("z:row/@ows_Modified", oNs);
                if (modifiedAttr != null)
                {
                    qRulesModifiedAttr.SetValue(modifiedAttr.Value);
                }
                else
                {
                    SubmitErrors.Add("Failed to set qRulesLastModified attribute.");
                }
            }
        }

        private static XmlNamespaceManager GetSharePointListsNsm(XPathNavigator outputNav)
        {
            var outputNs = new XmlNamespaceManager(outputNav.NameTable);
            outputNs.AddNamespace("outer", SHAREPOINT_SOAP_NAMESPACE);
            // "z" maps to the RowsetSchema namespace used by the z:row elements in the response.
            outputNs.AddNamespace("z", "#RowsetSchema");
            return outputNs;
        }

        protected override void AddAttachments(string listNameOrGuid, string attchXPath, 
                                             IEnumerable<INodeWithId> nodes, 
                                             Mapping mapping, SubmitToListSettings settings)


        {
            string rawUrl = mapping.ListUrl;
            Uri url = GetListsUrl(rawUrl);

            var attachSettings = settings.AttachSettings;

            // Every node goes to the same list URL with the same attachment settings.
            foreach (var node in nodes)
            {
                SubmitAttachments(listNameOrGuid, node, attchXPath, url, attachSettings);
            }
        }

        private static void SubmitAttachments(string listGuid, INodeWithId node, string xpath, Uri submitUri, AttachToListSettings settings)
        {
            // Attachment nodes are selected under each node with the form's namespace manager, and
            // node.ID tells the command which list item to attach them to.
            var list = node.Node.Select(xpath, Commands.FormHost.NamespaceManager);

            // fire attach command
            Commands.AttachToSharePointList_Client(settings.DsName, submitUri.ToString(), listGuid, node.ID, list, settings.Name, 
                                settings.NameXPath, settings.NameFormat, settings.Clear);
        }
    }
}
