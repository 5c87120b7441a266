/*
 * Runs one rule command per call against the open InfoPath form: ExecuteCommand checks the rules
 * version, loads the template's sampledata.xml, splits the command line, and dispatches by command
 * name to a static handler. Handlers share static state set elsewhere in the class, such as
 * FormHost, Application, domQRules, domSampleData and the parsed parameters. They report back
 * through SetSuccess, SetResult and SetError, and failures travel as RulesLibraryException up to
 * ExecuteCommand, which turns them into an error text and a false success flag. SetMemberVariables
 * has to run before ExecuteCommand, since dispatch reads FormHost and domQRules. The SharePoint
 * list submit chain shares isRepeatingSubmit and repeatingGroupPathSubmit from one helper to the
 * next.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml;
using System.Xml.Xsl;
using System.Xml.XPath;
using System.Xml.Schema;
using Microsoft.Win32;
using Microsoft.Office.InfoPath;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;

namespace Norrevik.Tools.RulesLibrary
{
    partial class Commands
    {
        #region Replace

        /// <summary>
        /// Replaces the destination node with the source node.
        /// </summary>
        public static void Replace()
        {
            // Names starting with '?' are the parameters read below as possibly absent; nsredef,
            // for one, is checked against null before use.
            ValidateParameters(new string[] { "?dsnamesrc", "xpathsrc", "?dsnamedest", "xpathdest", "?nsredef" }, REPLACE_ERROR_USAGE);

            string sourceDsParam = GetParamValue("dsnamesrc");
            string sourcePathParam = GetParamValue("xpathsrc");
            string destDsParam = GetParamValue("dsnamedest");
            string destPathParam = GetParamValue("xpathdest");
            string nsredefParam = GetParamValue("nsredef");

            // Both data sources are resolved before either node is selected, so a bad data source
            // name fails before any XPath is evaluated.
            XPathNavigator source = GetDataSource(sourceDsParam);
            XPathNavigator destination = GetDataSource(destDsParam);
            XPathNavigator sourceNode = GetValidNode(source, sourcePathParam, "Failed to select the source node.");
            XPathNavigator destinationNode = GetValidNode(destination, destPathParam, "Failed to select the destination node.");

            XmlNamespaceManager nsm = new XmlNamespaceManager(sourceNode.NameTable);

            // nsredef is a ';'-separated list, and each entry is either "p" or "src:dest". With
            // "my:my2", the declaration xmlns:my="uriA" in the source text becomes
            // xmlns:my="uriB", where uriB is what my2 is bound to at the destination node.
            if (nsredefParam != null)
            {
                try
                {
                    // The rewrite is plain text on the source's serialized XML, so it only matches
                    // declarations written as a single space, xmlns:prefix, '=' and a
                    // double-quoted URI.
                    string sourceNodeString = sourceNode.OuterXml;
                    string[] namespaceReplacements = nsredefParam.Split(';');
                    foreach (string namespaceReplacement in namespaceReplacements)
                    {
                        string sourcePrefix = namespaceReplacement;
                        string destPrefix = namespaceReplacement;

                        if (namespaceReplacement.Contains(":"))
                        {
                            // Only the first two parts are used, so an entry such as "a:b:c" maps
                            // prefix a to prefix b and ignores c.
                            string[] split = namespaceReplacement.Split(':');
                            sourcePrefix = split[0];
                            destPrefix = split[1];
                        }

                        string sourceString = string.Format(@" xmlns:{0}=""{1}""", sourcePrefix, sourceNode.LookupNamespace(sourcePrefix));
                        // The prefix written back is still the source prefix, so element names in
                        // the source keep their prefixes and only the namespace URI bound to them
                        // changes.
                        string destinationString = string.Format(@" xmlns:{0}=""{1}""", sourcePrefix, destinationNode.LookupNamespace(destPrefix));
                        sourceNodeString = sourceNodeString.Replace(sourceString, destinationString);
                    }

                    // used to apply all the namespaces to source node
                    XmlDocument doc = new XmlDocument();
                    // The rewritten text is parsed again so that the node handed to ReplaceSelf
                    // carries the redefined namespaces. Malformed text, or any other failure in
                    // this block, becomes REPLACE_ERROR_FAILED_TO_REPLACE_NAMESPACES.
                    doc.LoadXml(sourceNodeString);
                    sourceNode = doc.CreateNavigator();
                }
                catch
                {
                    throw new RulesLibraryException(REPLACE_ERROR_FAILED_TO_REPLACE_NAMESPACES);
                }
            }

            // Auto update stays off while the node is swapped. If ReplaceSelf throws,
            // EnableAutoUpdate below is skipped, but ExecuteCommand's finally still calls
            // FormHost.CurrentView.EnableAutoUpdate.
            DisableAutoUpdate();
            try
            {
                // DO NOT use ReplaceAndReturnFocus, since schemas change.
                destinationNode.ReplaceSelf(sourceNode);
            }
            catch
            {
                throw new RulesLibraryException(REPLACE_ERROR_FAILED_TO_REPLACE_DESTINATION_NODE);
            }
            EnableAutoUpdate();

            SetSuccess(SUCCESS_TRUE);
        }

        #endregion

        #region SetDirty

        /// <summary>
        /// Sets the FormHost.Dirty property to the value of the 'dirty' parameter.
        /// </summary>
        public static void SetDirty()
        {
            ValidateParameters(new string[] { "dirty" }, SETDIRTY_ERROR_USAGE);

            // A missing or unparseable value falls back to false through the default argument of
            // GetBoolParamValue.
            bool dirty = GetBoolParamValue("dirty", false);
            FormHost.Dirty = dirty;

            SetSuccess(SUCCESS_TRUE);
        }

        #endregion

        #region SetValue

        /// <summary>
        /// Writes the same value, an empty string or nil into every node that the xpath matches in
        /// the chosen data source.
        /// </summary>
        public static void SetValue()
        {
            ValidateParameters(new string[] { "?dsname", "xpath", "?value", "?blank", "?nil" }, SETVALUE_ERROR_USAGE);

            string dsname = GetParamValue(PARAM_DSNAME);
            string xpath = GetParamValue("xpath");
            string value = GetParamValue("value");
            bool blank = GetBoolParamValue("blank", false);
            bool nil = GetBoolParamValue("nil", false);

            // At least one of value, blank or nil must be given. nil beats both others, and blank
            // overrides any explicit value with an empty string.
            if (value == null && (blank == false && nil == false))
                throw new RulesLibraryException(SETVALUE_ERROR_NO_VALUE_SPECIFIED);

            if (blank)
                value = string.Empty;

            XPathNavigator ds = GetDataSource(dsname);
            // Every node in the set is written. If an exception is thrown partway through, the
            // earlier nodes keep their new values and the command reports
            // SETVALUE_ERROR_FAILED_TO_SET_VALUE.
            XPathNodeIterator nodes = GetValidNodeSet(ds, xpath, ERROR_INVALID_XPATH);
            try
            {
                foreach (XPathNavigator node in nodes)
                {
                    if (nil)
                        SetNil(node);
                    else
                        SetNodeValue(node, value);
                }
                // Success is set inside the try, so it is only reached after every node has been
                // written.
                SetSuccess(SUCCESS_TRUE);
            }
            catch
            {
                throw new RulesLibraryException(SETVALUE_ERROR_FAILED_TO_SET_VALUE);
            }
        }

        #endregion

        #region SubmitToSharePointList

        /// <summary>
        /// Validates the parameters, then sends the form's data to a SharePoint list as a batch
        /// through either the browser or the client implementation. When dsname and xpath are both
        /// given, it also attaches files.
        /// </summary>
        public static void SubmitToSharePointList()
        {
            String[] paramNames = null;
            if (UseBrowserAPIs())
            {
                // In the browser environment, "submit" and "dsname" are not valid parameters.
                paramNames = new[] { "mapping", "?id", "?xpath", "?name", "?uniqueName", "?submit", "?dsname" };
            }
            else
            {
                // On the client, submit and mapping have no '?' and must both be present. In the
                // browser the two lists differ only in that prefix, with every name except mapping
                // marked '?'.
                paramNames = new[] { "submit", "mapping", "?id", "?dsname", "?xpath", "?name", "?uniqueName" };
            }
            
            ValidateParameters(paramNames, SUBMITTOSHAREPOINTLIST_ERROR_USAGE);
            string submit = GetParamValue("submit");
            string mapping = GetParamValue("mapping");
            string id = GetParamValue("id", string.Empty);
            string dsname = GetParamValue(PARAM_DSNAME, string.Empty);
            string xpath = GetParamValue("xpath", string.Empty);
            // The form's name parameter is looked up under the key INFOPATH_URN_ATTRIBUTE rather
            // than under a literal "name", and defaults to an empty string.
            string name = GetParamValue(INFOPATH_URN_ATTRIBUTE, "");
            string uniqueName = GetParamValue("uniqueName", "no");

            if (!UseBrowserAPIs())
            {
                // 'submit' is not valid in the browser
                VerifyDataConnectionExists(submit);
            }

            VerifyDataConnectionExists(mapping);
            // Any validation error on the form blocks the submit before any connection is used.
            if (FormHost.Errors.Count > 0)
                throw new RulesLibraryException(SUBMITTOSHAREPOINTLIST_CANNOT_SUBMIT);

            // Attachments need both dsname and xpath. Once both are given, id becomes mandatory,
            // because uploaded files are tied to list items by that id.
            if (!string.IsNullOrEmpty(dsname) && !string.IsNullOrEmpty(xpath))
            {
                if (string.IsNullOrEmpty(id))
                    throw new RulesLibraryException(SUBMITTOSHAREPOINTLIST_ERROR_USAGE);

                VerifyDataConnectionExists(dsname);
            }

            string nameFormat = ATTACHTOSHAREPOINTLIST_FORMAT_DEFAULT;
            // Only "yes", in any letter case, turns on the unique file name format. Every other
            // value keeps the default format.
            if (String.Equals(uniqueName, "yes", StringComparison.InvariantCultureIgnoreCase))
            {
                nameFormat = ATTACHTOSHAREPOINTLIST_FORMAT;
            }

            if (UseBrowserAPIs())
            {
                // Implementation for browser forms:
                SubmitToSharePointList_Browser(mapping, id, xpath, name, nameFormat);
            }
            else
            {
                // Implementation for client forms:
                SubmitToSharePointList_Client(submit, mapping, id, dsname, xpath, name, nameFormat);
            }
        }

        /// <summary>
        /// Builds the batch from the main data source and the mapping, writes it into the mapping
        /// data source's Batch node, and runs the submit connection against the list's site. It
        /// then writes returned ids back into the form and, when asked, uploads attachments.
        /// </summary>
        private static void SubmitToSharePointList_Client(string submitDs, string mappingDs, string id, string dsname, string xpath, string name, string nameFormat)
        {
            XmlDocument mapping = new XmlDocument();
            XPathNavigator mappingNav = FormHost.DataSources[mappingDs].CreateNavigator();
            // mapping is a separate copy that is used for reading. mappingNav stays on the live
            // data source, and that is where the batch is written further down.
            mapping.LoadXml(mappingNav.OuterXml);
            
            string url = GetValueFromMapping(mapping, "/my:myFields/my:SharePointListURL");

            // If IsRepeating is missing or not a valid boolean, TryParse leaves isRepeatingSubmit
            // false and the submit is treated as a single item.
            Boolean.TryParse(GetValueFromMapping(mapping, "my:myFields/my:Mappings/my:IsRepeating"), out isRepeatingSubmit);
            repeatingGroupPathSubmit = GetValueFromMapping(mapping, "my:myFields/my:Mappings/my:RepeatingGroup");
           
            //Trim off node position if a repeating group
            String trimXPath = @"\[.*\]";
            String trimReplace = string.Empty;
            Regex regex = new Regex(trimXPath);
            // The greedy pattern removes everything from the first '[' to the last ']'. For
            // example "my:items/my:item[3]" becomes "my:items/my:item", so the id path is checked
            // against every row rather than one position.
            String trimmedRepeatingGroup = regex.Replace(repeatingGroupPathSubmit, trimReplace);
            
            if (!string.IsNullOrEmpty(id))
            {
                string errorMessage = string.Format(SUBMITTOSHAREPOINTLIST_INVALID_LIST_ID, id);
                // The id path is checked against the template's sample data, loaded in
                // ExecuteCommand, rather than against the live form. In repeating mode it is
                // resolved below the repeating group.
                GetValidNode(domSampleData, isRepeatingSubmit ? trimmedRepeatingGroup + "/" + id : id, errorMessage);
            }

            XmlDocument mainDoc = new XmlDocument();
            mainDoc.LoadXml(FormHost.MainDataSource.CreateNavigator().OuterXml);
            List<XmlDocument> docs = new List<XmlDocument>();
            docs.Add(mainDoc);

            XmlElement batch = GenerateBatch.GenerateBatchElement(docs, FormHost.NamespaceManager, mapping, id);
            // A null batch is only accepted when the mapping lists existing SharePointItem
            // entries, because deletions may still produce a batch below.
            if (batch == null && mapping.SelectNodes("//SharePointItem").Count == 0)
                throw new RulesLibraryException(SUBMITTOSHAREPOINTLIST_FAILED_TO_GENERATE_BATCH);

            // Items recorded in the mapping but no longer present in the form are turned into
            // Delete methods. If no batch exists yet, a new one is created.
            if (mapping.SelectNodes("//SharePointItem").Count > 0)
                batch = AddDeletesToBatch(docs, mapping, id, batch);

            XPathNavigator batchNav = GetValidNode(mappingNav, "//Batch", SUBMITTOSHAREPOINTLIST_FAILED_TO_GET_BATCH);
            // Only the batch's children are copied into the mapping's Batch node, so that node's
            // own attributes stay as the mapping defines them.
            batchNav.InnerXml = batch.InnerXml;

            XPathNavigator errorsNav;
            XPathNavigator outputNav = UploadData(url, FormHost.DataConnections[submitDs], out errorsNav);

            // An empty output document is treated as failure. The first errorstring element in the
            // error output, if there is one, goes into the exception text.
            if (!outputNav.CreateNavigator().OuterXml.Equals(""))
            {
                SetSuccess(SUCCESS_TRUE);
                // PopulateIdsAndLastModified calls SetSuccess again from the per-row results, so
                // it can replace the success flag set just above.
                PopulateIdsAndLastModified(outputNav, mapping, mappingNav, id);

                if (!string.IsNullOrEmpty(dsname) && !string.IsNullOrEmpty(xpath))
                    AddAttachments(mapping, id, dsname, xpath, url, name, nameFormat);
            }
            else
            {
                XPathNavigator err = errorsNav.SelectSingleNode("//*[local-name() = 'errorstring']");
                throw new RulesLibraryException(SUBMITTOSHAREPOINTLIST_ERROR_FAILED_TO_SUBMIT, url, err != null ? err.Value : "");
            }
        }

        /// <summary>
        /// Reads the inner text of the first node that the XPath selects, after binding the prefix
        /// "my" to the namespace of the mapping's root element. It returns an empty string when
        /// nothing matches.
        /// </summary>
        private static string GetValueFromMapping(XmlDocument mapping, string xpath)
        {
            string result = "";
            
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(mapping.NameTable);
            // With "my" bound this way, the absolute "/my:myFields/..." form and the relative
            // "my:myFields/..." form select the same node, because both are evaluated from the
            // document node.
            nsmgr.AddNamespace("my", mapping.DocumentElement.NamespaceURI);

            XmlNode node = mapping.SelectSingleNode(xpath, nsmgr);
            if (node != null)
                result = node.InnerText;

            return result;
        }

        /// <summary>
        /// Identifies deleted nodes and adds them to the batch update.
        /// </summary>
        /// <param name="docs">The xmlDocuments representing the current form.</param>
        /// <param name="mapping">The xmlDocument representing the mapping of xml to list.</param>
        /// <param name="batch">The xmlElement acting as the active batch.</param>
        /// <returns>The xmlElement with the added deletes.</returns>
        private static XmlElement AddDeletesToBatch(List<XmlDocument> docs, XmlDocument mapping, string id, XmlElement batch)
        {
            // With no batch from GenerateBatch, a new Batch element with OnError="Continue" is
            // created, so that deletes alone can still be sent.
            if (batch == null)
            {
                XmlDocument tempDoc = new XmlDocument();
                batch = tempDoc.CreateElement("Batch");
                batch.SetAttribute("OnError", "Continue");
            }

            foreach (XmlDocument doc in docs)
            {
                // Each Id under SharePointItem in the mapping is an item known from an earlier
                // load. An id with no matching value in the live main data source becomes a
                // Delete. For example, known ids 5 and 7 against a form that only holds 7 add one
                // Delete for 5.
                XmlNodeList ids = mapping.SelectNodes("//SharePointItem/Id");
                foreach (XmlNode currId in ids)
                {
                    // The candidate value goes into the XPath as a single-quoted literal and is
                    // compared with the id field, which sits under the trimmed repeating group
                    // when isRepeatingSubmit is set. The check reads the live main data source,
                    // not doc.
                    if (FormHost.MainDataSource.CreateNavigator().SelectSingleNode((isRepeatingSubmit ? Regex.Replace(repeatingGroupPathSubmit, @"\[.*\]", string.Empty) + "/" + id : id) + "[.='" + currId.InnerText + "']", FormHost.NamespaceManager) == null)
                    {
                        // Disposing the writer closes the Method element, which is left open after
                        // the Field element is ended.
                        using (XmlWriter w = batch.CreateNavigator().AppendChild())
                        {
                            w.WriteStartElement("Method");
                            w.WriteAttributeString("ID", "Delete");
                            w.WriteAttributeString("Cmd", "Delete");

                            w.WriteStartElement("Field");
                            w.WriteAttributeString("Name", "ID");
                            w.WriteValue(currId.InnerText); //don't change
                            w.WriteEndElement();
                        }
                    }
                }
            }

            return batch;
        }

        /// <summary>
        /// Uploads attachments for the submitted item or items. It reads the list name from the
        /// first mapping element whose local name starts with ListCollection.
        /// </summary>
        private static void AddAttachments(XmlDocument mapping, string id, string dsname, string xpath, string url, string name, string nameFormat)
        {
            string list = GetValueFromMapping(mapping, "//*[starts-with(local-name(), 'ListCollection')]");
            // Unlike UploadData, this appends "/_vti_bin/lists.asmx" without checking for a
            // trailing slash, so a url that ends in '/' produces a double slash.
            Uri webServiceUri = new Uri(url + "/_vti_bin/lists.asmx");

            //attach matching files to current list item
            XPathNavigator main = FormHost.MainDataSource.CreateNavigator();
            if (isRepeatingSubmit)
            {
                // Only rows where both the id and the attachment field are non-empty are used, so
                // rows not yet saved, which have no list id, get no uploads.
                XPathNodeIterator containers = main.Select(repeatingGroupPathSubmit + "[" + id + "!='' and " + xpath + "!='']", FormHost.NamespaceManager);
                foreach (XPathNavigator container in containers)
                {
                    String idValue = container.SelectSingleNode(id, FormHost.NamespaceManager).Value;
                    XPathNodeIterator paths = container.Select(xpath, FormHost.NamespaceManager);
                    // In repeating mode the attachment nodes are passed as an iterator already
                    // scoped to the row. The single-item branch passes the xpath string to the
                    // other overload.
                    AttachToSharePointList_Client(dsname, webServiceUri.ToString(), list, idValue, paths, name, nameFormat);
                }
            }
            else
            {
                // In single-item mode the id field must exist in the main data source. If it is
                // missing, SelectSingleNode returns null and reading Value throws.
                String idValue = main.SelectSingleNode(id, FormHost.NamespaceManager).Value;
                AttachToSharePointList_Client(dsname, webServiceUri.ToString(), list, idValue, xpath, name, nameFormat);
            }
        }
        /// <summary>
        /// Executes the SharePoint lists web service connection against the given site.
        /// </summary>
        /// <param name="siteUrl">The URL of the site to upload to.</param>
        /// <param name="dc">The data connection to the SharePoint web service.</param>
        /// <returns>The output returned by the web service</returns>
        private static XPathNavigator UploadData(string siteUrl, DataConnection dc, out XPathNavigator errorsNav)
        {
            if (!siteUrl.EndsWith("/"))
                siteUrl += "/";

            Uri webServiceUri = new Uri(siteUrl + "_vti_bin/lists.asmx");

            // inputDom receives the service's output, through the output navigator. errorDom
            // collects any error details that Execute writes.
            XmlDocument inputDom = new XmlDocument();
            XmlDocument errorDom = new XmlDocument();
            XPathNavigator output = inputDom.CreateNavigator();
            errorsNav = errorDom.CreateNavigator();

            // The connection has to be a WebServiceConnection, otherwise the cast throws inside
            // this try. Its ServiceUrl is moved to the target site before it runs, and null input
            // means the connection sends its own data source.
            try
            {
                ((WebServiceConnection)dc).ServiceUrl = webServiceUri;
                ((WebServiceConnection)dc).Execute(null, output, errorsNav);
            }
            catch (System.Exception e)
            {
                XPathNavigator err = errorsNav.SelectSingleNode("//*[local-name() = 'errorstring']");
                throw new RulesLibraryException(SUBMITTOSHAREPOINTLIST_ERROR_FAILED_TO_SUBMIT, e, webServiceUri.ToString(), err != null ? err.Value : "");
            }

            return output;
        }

        /// <summary>
        /// Reads the per-method results returned by the Lists service. It writes new item ids and
        /// modification times back into the form, sets success or error, and refreshes the form's
        /// item list.
        /// </summary>
        private static void PopulateIdsAndLastModified(XPathNavigator outputNav, XmlDocument mapping, XPathNavigator mappingNav, string idXpath)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(outputNav.OuterXml.ToString());

            XmlNamespaceManager nsmgr = new XmlNamespaceManager(outputNav.NameTable);
            nsmgr.AddNamespace("outer", SHAREPOINT_SOAP_NAMESPACE);
            // z is bound to "#RowsetSchema" so that z:row, the returned item rows, can be
            // selected.
            nsmgr.AddNamespace("z", "#RowsetSchema");

            XPathNavigator destNode = null;
            XPathNavigator resultNav = outputNav.SelectSingleNode("//outer:Results", nsmgr);
            XPathNodeIterator returnedResults = resultNav.Select("outer:Result", nsmgr);
            List<string> errors = new List<string>();
            foreach (XPathNavigator result in returnedResults)
            {
                XPathNavigator ec = result.SelectSingleNode("outer:ErrorCode", nsmgr);
                // Any ErrorCode other than "0x00000000" counts as a failure, and its sibling
                // ErrorText is collected. A Result without an ErrorCode is handled as a success.
                if (ec != null && !ec.Value.ToString().Equals("0x00000000"))
                    errors.Add(ec.SelectSingleNode("../outer:ErrorText", nsmgr).Value);
                else
                {
                    XPathNavigator method = result.SelectSingleNode("@ID", nsmgr);

                    if (method != null && !string.IsNullOrEmpty(idXpath))
                    {
                        // The result ID has the form "number,command", for example "3,New". Any
                        // other shape leaves both parts empty, and that result is skipped.
                        String[] splitString = method.Value.Split(',');
                        String methodNumber = "";
                        String methodId = "";
                        if (splitString.Length == 2)
                        {
                            methodNumber = splitString[0];
                            methodId = splitString[1];
                        }
                        XPathNavigator newId = result.SelectSingleNode("z:row/@ows_ID", nsmgr);
                        if(newId != null && !string.IsNullOrEmpty(methodNumber) && !string.IsNullOrEmpty(methodId))
                        {
                            String newIdValue = newId.Value;
                            if (isRepeatingSubmit)
                            {
                                // The number before the comma is used as the 1-based position in
                                // the repeating group, so "3,New" updates the id field of the
                                // third row.
                                XPathNavigator group = FormHost.MainDataSource.CreateNavigator().SelectSingleNode(string.Format("{0}[{1}]", repeatingGroupPathSubmit, methodNumber), FormHost.NamespaceManager);
                                destNode = group.SelectSingleNode(idXpath, FormHost.NamespaceManager);
                            }
                            else
                            {
                                destNode = FormHost.MainDataSource.CreateNavigator().SelectSingleNode(idXpath, FormHost.NamespaceManager);
                            }
                            
                            // The returned id is only written for results whose ID contains "new"
                            // in any letter case. Updates and deletes keep the id they already
                            // have.
                            if (method.Value.ToLower().Contains("new"))
                            {
                                if (destNode != null)
                                {
                                    SetNodeValue(destNode, newIdValue);
                                }
                                else
                                    errors.Add(string.Format(SUBMITTOSHAREPOINTLIST_INVALID_LIST_ID, newIdValue));
                            }

                            // The last-modified attribute is optional. When the target has it, it
                            // is filled from ows_Modified, and a missing ows_Modified is reported
                            // as an error.
                            XPathNavigator lastModifiedAtt = destNode != null ? destNode.SelectSingleNode(SHAREPOINTLISTITEM_ATTRIBUTE_XPATH_QRULESLASTMODIFIED, FormHost.NamespaceManager) : null;
                            if (lastModifiedAtt != null)
                            {
                                XPathNavigator lastModified = result.SelectSingleNode("z:row/@ows_Modified", nsmgr);
                                if (lastModified != null)
                                    lastModifiedAtt.SetValue(lastModified.Value);
                                else
                                    errors.Add(SUBMITTOSHAREPOINTLIST_UNABLE_TO_SET_LASTMODIFIED_ATT);
                            }
                        }
                    }
                }
            }

            // The rows are processed first, so one failed result does not stop ids from being
            // written for the others. Every collected message is then joined with ';' into a
            // single error.
            if (errors.Count == 0)
                SetSuccess(SUCCESS_TRUE);
            else
            {
                SetSuccess(SUCCESS_FALSE);
                SetError("Errors occurred submitting to list: " + string.Join(";", errors.ToArray()));
            }
            
            if (!string.IsNullOrEmpty(idXpath))
            {
                // In repeating mode the id path is prefixed with the repeating group path, so
                // every row's id is passed on to UpdateFormItemList_Client.
                string trimmedXpath = isRepeatingSubmit ? repeatingGroupPathSubmit + "/" + idXpath : idXpath;
                UpdateFormItemList_Client(trimmedXpath, mapping, mappingNav);
            }
        }
        #endregion

        #region SetDefaultView

        /// <summary>
        /// Sets the Default View for the Form
        /// </summary>
        public static void SetDefaultView()
        {
            ValidateParameters(new string[] { "view" }, SETDEFAULTVIEW_ERROR_USAGE);

            string view = GetParamValue("view");
            ViewInfo viewInfo = ValidView(view);

            // When the view is valid but FormLoadArgs is null, nothing is changed and success
            // keeps the empty value that ExecuteCommand set.
            if (viewInfo != null)
            {
                if (FormLoadArgs != null)
                {
                    try
                    {
                        {
                            FormLoadArgs.SetDefaultView(viewInfo);
                            SetSuccess(SUCCESS_TRUE);
                        }
                    }
                    catch
                    {
                        throw new RulesLibraryException(SETDEFAULTVIEW_UNAVAILABLE);
                    }
                    finally
                    {
                        // FormLoadArgs is cleared even when the call fails, so one set of load
                        // arguments can be used for one SetDefaultView only.
                        FormLoadArgs = null;
                    }
                }
            }
            else
            {
                SetSuccess(SUCCESS_FALSE);
                SetError(SETDEFAULTVIEW_INVALID_VIEW);
            }
        }

        // Checks to see if the view passed in is a valid view name
        private static ViewInfo ValidView(string viewParam)
        {
            ViewInfo validView = null;
            ViewInfoCollection viewInfos = null;
            if (FormHost.ViewInfos != null)
                viewInfos = FormHost.ViewInfos;
            // The comparison ignores letter case and the loop does not stop at the first match, so
            // when two view names differ only in case, the last one is returned.
            foreach (ViewInfo currViewInfo in viewInfos)
            {
                if (currViewInfo.Name.ToUpper().Equals(viewParam.ToUpper()))
                {
                    validView = currViewInfo;
                }
            }
            return validView;
        }
        #endregion

        #region Transform

        /// <summary>
        /// Applies an XSLT from the form template to a source node and writes the output to a
        /// destination node, or as a string when tostring is set.
        /// </summary>
        public static void Transform()
        {
            ValidateParameters(new string[] { TRANSFORM_XSLTFILE, "?sourcepath", "?sourceds", "?destpath", "?destds", "?tostring" }, TRANSFORM_ERROR_USAGE);

            string fileName = GetParamValue(TRANSFORM_XSLTFILE);
            string sourceDs = GetParamValue(PARAM_SOURCEDS);
            string sourcePath = GetParamValue(PARAM_SOURCEPATH);
            string destDs = GetParamValue(PARAM_DESTDS);
            string destPath = GetParamValue(PARAM_DESTPATH);
            bool toString = GetBoolParamValue(TRANSFORM_TOSTRING, false);

            XPathNavigator sourceData = GetDataSource(sourceDs);
            XPathNavigator destinationData = GetDataSource(destDs);
            // A missing sourcepath or destpath defaults to "/", the root of the chosen data
            // source.
            XPathNavigator sourceNode = GetValidNode(sourceData, sourcePath ?? "/", "Failed to select the source node.");
            XPathNavigator destinationNode = GetValidNode(destinationData, destPath ?? "/", "Failed to select the destination node.");

            XslCompiledTransform xslt = GetTransform(fileName);
            Transforms.PerformTransform(xslt, sourceNode, destinationNode, toString);

            // The result is cleared to an empty string, so any text output has to go to the
            // destination node.
            SetResult(string.Empty);
            SetSuccess(SUCCESS_TRUE);
        }

        /// <summary>
        /// Compiles each XSLT file from the template package once and then serves it from the
        /// s_xslTransforms cache, keyed by file name.
        /// </summary>
        private static XslCompiledTransform GetTransform(string fileName)
        {
            if (!s_xslTransforms.ContainsKey(fileName))
            {
                XmlDocument doc = new XmlDocument();
                try
                {
                    // Only an IOException from opening or reading the file is turned into
                    // TRANSFORM_ERROR_FAILED_TO_SELECT_TRANSFORM. XML or compile errors reach
                    // ExecuteCommand unchanged.
                    using (Stream xslStream = FormHost.Template.OpenFileFromPackage(fileName))
                        doc.Load(xslStream);
                    s_xslTransforms.Add(fileName, Transforms.GetTransform(doc));
                }
                catch (IOException)
                {
                    throw new RulesLibraryException(TRANSFORM_ERROR_FAILED_TO_SELECT_TRANSFORM);
                }
            }

            return s_xslTransforms[fileName];
        }
        #endregion

        #region ValidateUser
        // Browser implementation doesn't seem to be a good use case
        private static void ValidateUser()
        {
            // Always throws, so the ValidateUser command reports this message as an error.
            throw new RulesLibraryException("ValidateUser is not available for Browser forms");
        }
        #endregion
        #region Internal

        /// <summary>
        /// Splits an InfoPath base64 value into a file name, extension, size and bytes. The input
        /// is either a file attachment, recognised by its signature prefix, or a bare picture.
        /// </summary>
        private static void GetBase64Values(string base64Value, out string fileName, out string fileExtension, out int fileSize, out byte[] file)
        {
            // Is this an attachment file?
            // (skip first 16 bytes, next need to be "1 0 0 2")
            if (base64Value.StartsWith(BASE64_SIGNATURE_ATTACHMENT))
            {

                // Get original file name and file terminator '.ext'
                int fileInfoPosition = 16;
                // The layout read below is a 16-byte header, a 4-byte file size, a 4-byte name
                // length in characters, the UTF-16 name ending in a null character, and then the
                // file bytes.
                byte[] bytes = Convert.FromBase64String(base64Value);
                using (MemoryStream ms = new MemoryStream(bytes))
                {
                    BinaryReader binRdr = new BinaryReader(ms);

                    // 1. File header
                    byte[] fileHeader = new byte[fileInfoPosition];
                    fileHeader = binRdr.ReadBytes(fileHeader.Length);

                    // 2. File size (int 32, 4 bytes)
                    fileSize = (int)binRdr.ReadUInt32();

                    // 3. File name length (int32, 4 bytes)
                    // This is the length of the file name that follows
                    int size2X = (int)binRdr.ReadUInt32() * 2;
                    // The length counts characters including the terminating null. A value of 6
                    // for "a.txt" reads 12 bytes, and the last 2, the null, are dropped when
                    // decoding.
                    byte[] originalFileNameBytes = binRdr.ReadBytes(size2X);

                    // Get original file name ('original_filename.ext')
                    fileName = System.Text.Encoding.Unicode.GetString(originalFileNameBytes, 0, size2X - 2);

                    // Check for extension
                    int extensionPosition = fileName.LastIndexOf('.');
                    // Here the extension has no leading dot ("a.txt" gives "txt"), whereas the
                    // picture branch below returns ".gif" and similar. A name that starts with its
                    // only dot gets an empty extension.
                    fileExtension = extensionPosition > 0 ? fileName.Substring(extensionPosition + 1) : string.Empty;

                    // Get the file
                    file = binRdr.ReadBytes(fileSize);
                }
            }
            else
            {
                // Get picture signature
                switch (base64Value.Substring(0, 4))
                {
                    case BASE64_SIGNATURE_GIF:
                        fileExtension = ".gif";
                        break;

                    case BASE64_SIGNATURE_JPG:
                        fileExtension = ".jpg";
                        break;

                    case BASE64_SIGNATURE_PNG:
                        fileExtension = ".png";
                        break;

                    default:
                        fileExtension = ".bmp";
                        break;
                }

                // Picture file name
                fileName = BASE64_PICTURE_FILENAME + fileExtension;

                // Get the picture file
                file = Convert.FromBase64String(base64Value);
                fileSize = file.Length;
            }
        }

        #endregion

        #region Command execution engine

        /// <summary>
        /// Stores the application, form host and rules navigator in static fields that
        /// ExecuteCommand and every handler read, so it must run before each dispatch.
        /// </summary>
        internal static void SetMemberVariables(Application application, XmlFormHostItem formHost, XPathNavigator commandsNavigator)
        {
            Application = application;
            FormHost = formHost;
            domQRules = commandsNavigator;
        }

        #region ExecuteCommand

        /// <summary>
        /// This method splits the command into a command and its arguments.  Then
        /// it determines which command to execute and executes it.
        /// </summary>
        internal static void ExecuteCommand()
        {
            XPathNavigator navVersion = domQRules.SelectSingleNode(QRULES_VERSION_XPATH);
            // A missing or different rules version stops here with an error. This return comes
            // before the try, so the cleanup in finally does not run.
            if (navVersion == null || navVersion.Value != QRULES_VERSION)
            {
                SetError(string.Format(COMMANDS_ERROR_WRONG_QRULES_VERSION, navVersion == null ? string.Empty : navVersion.Value, QRULES_VERSION));
                return;
            }

            XmlDocument xmlDocument = new XmlDocument();
            // The template's sample data is reloaded on every command. The SharePoint submit path
            // checks list id paths against it.
            using (Stream sampleStream = FormHost.Template.OpenFileFromPackage("sampledata.xml"))
                xmlDocument.Load(sampleStream);
            domSampleData = xmlDocument.CreateNavigator();

            // Find the first command that the form designer checked.
            XPathNavigator command = GetValidNode(domQRules, QRULES_COMMAND_XPATH, COMMANDS_ERROR_NO_SUCH_COMMAND);
            string cmd = command.Value;

            // An empty command, or one starting with '#', returns before the result, error and
            // success values are reset.
            if (cmd.Length == 0)
            {
                return;
            }

            // if first char is '#', it is a comment:
            if (cmd.Length >= 1 && cmd[0] == '#')
            {
                return;
            }

            try
            {
                // Scan the parameters into a table
                SplitCommandLine(cmd);

                // Result, error and success are cleared before dispatch, so values left by an
                // earlier command are not reported for this one.
                SetResult(""); // UP sets this to "Null" by default
                // ValidateParameters sets this Error value, and the commands may also set it with "" for Success in some cases
                ClearError();
                SetSuccess("");

                // g_Command is read after SplitCommandLine has run. An unknown name goes to the
                // default case, which reports it as an invalid command.
                switch (g_Command)
                {
                    case "AssignDocument":
                        AssignDocument();
                        break;
                    case "AttachToSharePointList":
                        AttachToSharePointList();
                        break;
                    case "ChangeConnectionUrl":
                        ChangeConnectionUrl();
                        break;
                    case "ChangeSubmitUrl":
                        ChangeSubmitUrl();
                        break;
                    case "ClearErrors":
                        ClearErrors();
                        break;
                    case "CreateDirectory":
                        CreateDirectory();
                        break;
                    case "CopyRichText":
                        CopyRichText();
                        break;
                    case "CopyTable":
                        CopyTable(false);
                        break;
                    case "DateAdd":
                        DateAdd();
                        break;
                    case "DateDiff":
                        DateDiff();
                        break;
                    case "DecodeBase64":
                        DecodeBase64();
                        break;
                    case "Decrypt":
                        Decrypt();
                        break;
                    case "Delete":
                        Delete();
                        break;
                    case "DeleteFile":
                        DeleteFile();
                        break;
                    case "DeleteFromSharePoint":
                        DeleteFromSharePoint();
                        break;
                    case "DelimitedList":
                        DelimitedList();
                        break;
                    case "Encode":
                        Encode();
                        break;
                    case "Encrypt":
                        Encrypt();
                        break;
                    case "ExecuteAction":
                        ExecuteAction();
                        break;
                    case "ExecuteSqlQuery":
                        ExecuteSqlQuery();
                        break;
                    case "FilterOwssvr":
                        FilterOwssvr();
                        break;
                    case "FormatDate":
                        FormatDate();
                        break;
                    case "GenerateGuid":
                        GenerateGuid();
                        break;
                    case "GenerateRandomNumber":
                        GenerateRandomNumber();
                        break;
                    case "GetAttachmentAttribute":
                        GetAttachmentAttribute();
                        break;
                    case "GetDayOfYear":
                        GetDayOfYear();
                        break;
                    case "GetEnvironment":
                        GetEnvironment();
                        break;
                    case "GetErrorCount":
                        GetErrorCount();
                        break;
                    case "GetFileName":
                        GetFileName();
                        break;
                    case "GetFullDateTime":
                        GetFullDateTime();
                        break;
                    case "GetInputParameter":
                        GetInputParameter();
                        break;
                    case "GetUserName":
                        GetUserName();
                        break;
                    case "GetUserProfileByName":
                        GetUserProfileByName();
                        break;
                    case "GetTermSetIds":
                        GetTermSetIds();
                        break;
                    case "GetTermPath":
                        GetTermPath();
                        break;
                    case "GetTermSets":
                        GetTermSets();
                        break;
                    case "GetTermsByLabel":
                        GetTermsByLabel();
                        break;
                    case "GetValue":
                        GetValue();
                        break;
                    case "GetWeekDay":
                        GetWeekDay();
                        break;
                    case "GetXml":
                        GetXml();
                        break;
                    case "Insert":
                        Insert();
                        break;
                    case "InsertPi":
                        InsertPi();
                        break;
                    case "IsDirty":
                        IsDirty();
                        break;
                    case "IsNew":
                        IsNew();
                        break;
                    case "IsReadOnly":
                        IsReadOnly();
                        break;
                    case "ListDirectory":
                        ListDirectory();
                        break;
                    case "ModifySqlQuery":
                        ModifySqlQuery();
                        break;
                    case "MoveTable":
                        // MoveTable shares CopyTable and differs only in the true flag.
                        CopyTable(true);
                        break;
                    case "OpenUrlInBrowser":
                        OpenUrlInBrowser();
                        break;
                    case "Print":
                        Print();
                        break;
                    case "QueryData":
                        QueryData();
                        break;
                    case "RefreshSharePointListItems":
                        RefreshSharePointListItems();
                        break;
                    case RELINK_COMMAND_NAME:
                        RelinkDocument();
                        break;
                    case "RemoveDbxlPi":
                        RemoveDbxlPi();
                        break;
                    case "RemovePi":
                        RemovePi();
                        break;
                    case "Replace":
                        Replace();
                        break;
                    case "ResetDbxlVersion":
                        ResetDbxlVersion();
                        break;
                    case "SaveToDbxl":
                        SaveToDbxl();
                        break;
                    case "SaveToPath":
                        SaveToPath();
                        break;
                    case "SaveToSharePoint":
                        SaveToSharePoint();
                        break;
                    case "SetCaption":
                        SetCaption();
                        break;
                    case "SetDefaultView":
                        SetDefaultView();
                        break;
                    case "SetDirty":
                        SetDirty();
                        break;
                    case "SetFocus":
                        SetFocus();
                        break;
                    case "SetSave":
                        SetSave();
                        break;
                    case "SetValue":
                        SetValue();
                        break;
                    case "SortTable":
                        SortTable();
                        break;
                    case "SubmitToDbxl":
                        SubmitToDbxl();
                        break;
                    case "SubmitToSharePointList":
                        SubmitToSharePointList();
                        break;
                    case "SwapDomWithDocument":
                        SwapDomWithDocument();
                        break;
                    case "Transform":
                        Transform();
                        break;
                    case "ValidateUser":
                        ValidateUser();
                        break;
                    default:
                        throw new RulesLibraryException(COMMANDS_ERROR_INVALID_COMMAND, g_Command);
                }
            }
            catch (RulesLibraryException e)
            {
                // Include the inner exception's message, if any
                // (happens when we get .net framework errors that we want to make comprehensible)
                SetError(e, e.Message +
                           (e.InnerException != null
                               ? ":\r\n" + e.InnerException.Message
                               : string.Empty));
                // Every failure path below sets success to false after setting the error,
                // overriding anything the handler set before it threw.
                SetSuccess(SUCCESS_FALSE);
            }
            catch (System.Security.SecurityException secure)
            {
                SetError(secure, string.Format(COMMANDS_ERROR_ACTION_SIMPLE, g_Command, GetArgumentList(g_Parameter),
                           "Security Exception - please check security requirements for this command"));
                SetSuccess(SUCCESS_FALSE);
            }
            catch (System.Exception e)
            {
                // Unexpected exceptions report the command, its arguments, the message and the
                // stack trace.
                SetError(string.Format(COMMANDS_ERROR_ACTION, g_Command, GetArgumentList(g_Parameter), e.Message, e.StackTrace));
                SetSuccess(SUCCESS_FALSE);
            }
            finally
            {
                // Keep this stuff no matter what.
                ClearCommand();
                // EnableAutoUpdate is called here after every command that reaches the try,
                // including Replace when it fails between its disable and enable calls. Errors
                // from this call are swallowed.
                try //Hard to reproduce, but always seems to fail with a null reference exception when using firefox
                {
                    FormHost.CurrentView.EnableAutoUpdate();
                }
                catch { }
            }
        }

        /// <summary>
        /// Formats the parsed parameters as "key: value" lines for error messages. It returns
        /// "None" when there are none or the dictionary is null.
        /// </summary>
        private static string GetArgumentList(Dictionary<string, string> arguments)
        {
            if (arguments == null || arguments.Count == 0)
            {
                return "None";
            }
            else
            {
                StringBuilder sb = new StringBuilder();
                foreach (KeyValuePair<string, string> item in arguments)
                {
                    sb.AppendFormat("{0}: {1}\r\n", item.Key, item.Value);
                }
                return sb.ToString();
            }
        }
    }
    #endregion
    #endregion
}
