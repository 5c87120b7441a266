/*
 * Carries out a set of rule commands against the host form's data sources. Each command reads its
 * named parameters through ValidateParameters and GetParamValue, works on the main, a secondary or
 * the sample-data DOM, and reports through SetResult, SetSuccess and SetError or by throwing
 * RulesLibraryException. The SharePoint list submit runs as a chain. The outer method resolves the
 * list, and the inner one stores the repeating-group settings in static fields and builds the
 * batch. ProcessBatch_Browser applies it and writes new item IDs back into the form, and
 * AddAttachments_Browser then reads those IDs to attach files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Security.Cryptography;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Xml.XPath;
using Microsoft.SharePoint;
using System.Data;
using Norrevik.Tools.RulesLibrary.HelperCode;

namespace Norrevik.Tools.RulesLibrary
{
    internal partial class Commands
    {

        #region Insert Processing Instruction
        /// <summary>
        /// Adds a top-level processing instruction with the given name and data to the chosen data
        /// source, or replaces an existing one when update is true.
        /// </summary>
        public static void InsertPi()
        {
            string[] lParams = new[] { INFOPATH_URN_ATTRIBUTE, "data", "?update", "?dsname" };
            ValidateParameters(lParams, INSERTPI_ERROR_USAGE);

            string name = GetParamValue(INFOPATH_URN_ATTRIBUTE);
            string data = GetParamValue("data");
            bool update = GetBoolParamValue("update", false);
            string dsName = GetParamValue(PARAM_DSNAME);
            // Double quotes in the name become the text &quot; so the name cannot end the
            // double-quoted XPath literal below.
            name = name.Replace("\"", "&quot;");

            XPathNavigator dom = GetDataSource(dsName);
            XPathNavigator node = dom.SelectSingleNode(string.Format("/processing-instruction()[name() = \"{0}\"]", name));

            // An existing instruction with update left false is a soft failure: an error is
            // recorded and success is false, but nothing is thrown or changed.
            if (node != null && !update)
            {
                SetError(INSERTPI_ERROR_PI_EXISTS);
                SetSuccess(SUCCESS_FALSE);
                return;
            }

            // A throwaway XmlDocument is only needed as the owner that can create the processing
            // instruction node; only its navigator is used afterwards.
            XmlDocument ownerDoc = new XmlDocument();
            XmlProcessingInstruction pi = ownerDoc.CreateProcessingInstruction(name, data);
            if (node != null)
            {
                // The old instruction is removed before inserting, so with update=true there is
                // only ever one instruction of this name at the top level.
                node.DeleteSelf();
            }
            // The new instruction goes directly ahead of the root element, so a replaced
            // instruction may end up in a different position than the old one had.
            dom.SelectSingleNode("/*").InsertBefore(pi.CreateNavigator());
            SetSuccess(SUCCESS_TRUE);
        }
        #endregion

        #region Generate Random Number
        /// <summary>
        /// Produces a random integer as the result, from optional min and max bounds. With no
        /// bounds it uses Random.Next(). With max only, the range is 0 up to but not including max.
        /// With both, the range is min up to but not including max. A min without a max, an
        /// unparsable bound, min greater than max, or a negative max alone all throw.
        /// </summary>
        public static void GenerateRandomNumber()
        {
            string[] lParams = new[] { "?max", "?min" };
            ValidateParameters(lParams, GENERATERANDOMNUMBER_ERROR_USAGE);

            string max = GetParamValue("max", string.Empty);
            string min = GetParamValue("min", string.Empty);

            // A lower bound alone is rejected because every bounded branch below is driven by max.
            if (!string.IsNullOrEmpty(min) && string.IsNullOrEmpty(max))
            {
                throw new RulesLibraryException(GENERATERANDOMNUMBER_ERROR_MIN_WITHOUT_MAX);
            }

            Random rand = new Random();
            int? result = null;
            if (string.IsNullOrEmpty(min) && string.IsNullOrEmpty(max))
            {
                // Without bounds, Random.Next() gives a non-negative value below Int32.MaxValue.
                result = rand.Next();
            }
            else if (!string.IsNullOrEmpty(max))
            {
                int intVal1;
                bool success1 = Int32.TryParse(max, out intVal1);
                if (success1)
                {
                    if (!string.IsNullOrEmpty(min))
                    {
                        int intVal2;
                        bool success2 = Int32.TryParse(min, out intVal2);
                        if (success2)
                        {
                            // Random.Next(min, max) excludes max, so min=3 and max=10 yields 3
                            // through 9; when min equals max, min itself is returned.
                            if (intVal1 >= intVal2)
                                result = rand.Next(intVal2, intVal1);
                            else
                                throw new RulesLibraryException(GENERATERANDOMNUMBER_ERROR_MIN_GREATER_THAN_MAX);
                        }
                        else
                        {
                            throw new RulesLibraryException(GENERATERANDOMNUMBER_ERROR_MIN_NOT_NUMBER);
                        }
                    }
                    else
                    {
                        // Random.Next(max) throws on a negative argument, so that case is turned
                        // into the command's own error first; max=5 yields 0 through 4, and max=0
                        // yields 0.
                        if (intVal1 < 0)
                            throw new RulesLibraryException(GENERATERANDOMNUMBER_ERROR_NEGATIVE_MAX_WITHOUT_MIN);
                        else
                            result = rand.Next(intVal1);
                    }
                }
                else
                {
                    throw new RulesLibraryException(GENERATERANDOMNUMBER_ERROR_MAX_NOT_NUMBER);
                }
            }
            if (result != null)
            {
                SetResult(result.ToString());
                SetSuccess(SUCCESS_TRUE);
            }
            else
            {
                throw new RulesLibraryException(GENERATERANDOMNUMBER_ERROR_FAILED);
            }
        }
        #endregion

        #region Remove Processing Instruction
        /// <summary>
        /// Command entry point: removes the named processing instruction from the main data source
        /// by passing a null data source name.
        /// </summary>
        public static void RemovePi()
        {
            string[] lParams = new[] { INFOPATH_URN_ATTRIBUTE };
            ValidateParameters(lParams, REMOVEPI_ERROR_USAGE);

            string name = GetParamValue(INFOPATH_URN_ATTRIBUTE);
            RemovePi(name, null);
        }

        /// <summary>
        /// Removes the processing instruction from the dom, if it exists.
        /// </summary>
        /// <param name="dsName">
        /// Optional argument. Specifies a secondary data source in which to remove the pi. If not
        /// specified, defaults to the main data source.
        /// </param>
        /// <param name="name">
        /// Required argument. Name of the processing instruction to remove.
        /// </param>
        private static void RemovePi(string name, string dsName)
        {
            XPathNavigator dom = GetDataSource(dsName);
            XPathNavigator node = GetPi(dom, name);

            if (node != null)
            {
                node.DeleteSelf();
                SetSuccess(SUCCESS_TRUE);
            }
            else
            {
                SetError(REMOVEPI_ERROR_PI_NOT_FOUND);
                SetSuccess(SUCCESS_FALSE);
            }
        }

        /// <summary>
        /// Finds the first top-level processing instruction whose name matches, with the same quote
        /// escaping as InsertPi; returns null when none exists.
        /// </summary>
        private static XPathNavigator GetPi(XPathNavigator dom, string name)
        {
            name = name.Replace("\"", "&quot;");

            XPathNavigator node = dom.SelectSingleNode(string.Format("/processing-instruction()[name() = \"{0}\"]", name));
            return node;
        }
        #endregion

        #region Set Caption
        /// <summary>
        /// Sets the active window caption to the caption parameter; any failure from the host
        /// window is rethrown as RulesLibraryException carrying the original message.
        /// </summary>
        private static void SetCaption()
        {
            string[] lParams = new[] { "caption" };
            ValidateParameters(lParams, SETCAPTION_ERROR_USAGE);
            // The value is kept in the shared Caption field before the environment check, so it is
            // stored even if the caption cannot be applied.
            Caption = GetParamValue("caption");

            VerifyEnvironment("SetCaption");
            try
            {
                Application.ActiveWindow.Caption = Caption;
                SetSuccess(SUCCESS_TRUE);
            }
            catch (Exception e)
            {
                throw new RulesLibraryException(string.Format(SETCAPTION_ERROR_COULD_NOT_SET_CAPTION, e.Message));
            }
        }
        #endregion

        #region Set Save / Save As

        /// <summary>
        /// Updates the shared save and save-as blocking settings from whichever optional parameters
        /// are present; absent parameters leave their setting untouched. For example, save=block
        /// and savemsg=* sets BlockSave to true and clears BlockSaveMessage.
        /// </summary>
        private static void SetSave()
        {
            string[] lParams = new[] { "?save", "?savemsg", "?saveloc", "?saveas", "?saveasmsg", "?saveasloc", "?saveasfile" };
            ValidateParameters(lParams, SETSAVE_ERROR_USAGE);
            VerifyEnvironment("SetSave");

            string save = GetParamValue("save", "").ToLower();
            string savemsg = GetParamValue("savemsg");
            string saveloc = GetParamValue("saveloc");
            string saveas = GetParamValue("saveas", "").ToLower();
            string saveasmsg = GetParamValue("saveasmsg");
            string saveasloc = GetParamValue("saveasloc");
            string saveasfile = GetParamValue("saveasfile");

            try
            {
                // Calling with no parameters at all is reported as a usage error rather than
                // silently succeeding.
                if (save == string.Empty &&
                    savemsg == null &&
                    saveloc == null &&
                    saveas == string.Empty &&
                    saveasmsg == null &&
                    saveasloc == null &&
                    saveasfile == null)
                    throw new ArgumentException(string.Format(SETSAVE_ERROR_NO_ACTION, SETSAVE_ERROR_USAGE));

                // save and saveas are lowercased above, so "Block", "ALLOW" and "" are accepted;
                // an empty string means the flag is left as it is.
                List<string> vls = new List<string>(new[] { "", "allow", "block" });
                // All values are checked before any assignment, so an invalid value leaves every
                // setting unchanged.
                if (!vls.Contains(save) || !vls.Contains(saveas))
                    throw new ArgumentException(SETSAVE_ERROR_INVALID_VALUE);

                if (save != string.Empty)
                    BlockSave = (save == "block");
                if (saveas != string.Empty)
                    BlockSaveAs = (saveas == "block");

                // A literal "*" clears a message, location or filename to empty, while null
                // (parameter absent) keeps the current value.
                if (savemsg != null)
                    BlockSaveMessage = (savemsg == "*" ? string.Empty : savemsg);
                // The save location is stored lowercased, while the save-as location and filename
                // keep their case.
                if (saveloc != null)
                    BlockSaveLocation = (saveloc == "*" ? string.Empty : saveloc.ToLower());

                if (saveasmsg != null)
                    BlockSaveAsMessage = (saveasmsg == "*" ? string.Empty : saveasmsg);

                if (saveasloc != null)
                    SaveAsLocation = (saveasloc == "*" ? string.Empty : saveasloc);

                if (saveasfile != null)
                    SaveAsFilename = (saveasfile == "*" ? string.Empty : saveasfile);

                SetSuccess(SUCCESS_TRUE);
            }
            catch (ArgumentException ex)
            {
                // Argument problems are recorded as the error with success false instead of
                // propagating to the caller.
                SetError(ex, ex.Message);
                SetSuccess(SUCCESS_FALSE);
            }
            catch
            {
                // Any other exception is replaced by a generic error message, and its details are
                // dropped.
                SetError(SETSAVE_ERROR_UNKNOWN_ERROR);
                SetSuccess(SUCCESS_FALSE);
            }
        }

        #endregion

        #region Submit To List


        /// <summary>
        /// Returns whether the string parses as a Guid; a null or badly formatted string makes the
        /// constructor throw, which yields false.
        /// </summary>
        private static bool IsGuid(string sGuid)
        {
            try
            {
                Guid guid = new Guid(sGuid);

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the list identifier and site URL from the mapping data source, opens that site and
        /// list, and hands off to the overload that builds and applies the batch. Exceptions inside
        /// the try are recorded through SetError with success false instead of being thrown.
        /// </summary>
        private static void SubmitToSharePointList_Browser(string mappingDs, string idXpath, string attachmentXpath, string name, string nameFormat)
        {
            XmlDocument mapping = new XmlDocument();
            // The mapping data source is copied into an XmlDocument for reading, while mappingNav
            // still points at the live data source so the overload can write the generated batch
            // back into it.
            XPathNavigator mappingNav = FormHost.DataSources[mappingDs].CreateNavigator();            
            mapping.LoadXml(mappingNav.OuterXml);
           
            // The list identifier is the value of the first element whose local name begins with
            // ListCollection; it may be a GUID or a list name.
            string listIdXpath = GetValueFromMapping(mapping, "//*[starts-with(local-name(), 'ListCollection')]");
            string webUrl = GetValueFromMapping(mapping, "/my:myFields/my:SharePointListURL");
            // The Uri is built outside the try block, so a malformed URL throws UriFormatException
            // to the caller instead of being recorded as an error.
            Uri url = new Uri(webUrl);

            try
                {
                        using (SPSite oSite = new SPSite(webUrl))
                        {
                            oSite.AllowUnsafeUpdates = true;
                            using (SPWeb oWeb = oSite.OpenWeb())
                            {
                                oWeb.AllowUnsafeUpdates = true;
                                SPList oList = null;
                                // A GUID-shaped identifier is looked up by id; any other string
                                // goes through the list collection's string indexer.
                                if (IsGuid(listIdXpath))
                                {
                                    Guid guid = new Guid(listIdXpath);
                                    oList = oWeb.Lists[guid];
                                }
                                else
                                {
                                    oList = oWeb.Lists[listIdXpath];
                                }
                                if (oList == null)
                                {
                                    throw new RulesLibraryException(string.Format(ATTACHTOSHAREPOINTLIST_ERROR_LIST_DOES_NOT_EXIST, listIdXpath));
                                }

                                SubmitToSharePointList_Browser(oList, mappingNav, mapping, idXpath, attachmentXpath, name, nameFormat);
                            }
                        }
                    // On success the result is cleared to an empty string; success itself is set
                    // by the overload and by ProcessBatch_Browser.
                    SetResult("");
                }
                catch (Exception e)
                {
                    SetError(e, e.Message);
                    SetSuccess(SUCCESS_FALSE);
                }
        }

        /// <summary>
        /// Builds the CAML-style batch from a copy of the main DOM and applies it to the list. It
        /// also stores the repeating-group settings that the later ID write-back and attachment
        /// steps rely on, and adds attachments only once the batch has run.
        /// </summary>
        private static void SubmitToSharePointList_Browser(SPList list, XPathNavigator mappingNav, XmlDocument mapping,
            string idXpath, string attachmentXpath, string name, string nameFormat)
        {
            string webUrl = GetValueFromMapping(mapping, "/my:myFields/my:SharePointListURL");

            // isRepeatingSubmit and repeatingGroupPathSubmit are static fields shared with
            // UpdateIDandLastModified_Browser and AddAttachments_Browser, so they must be set here
            // before those run; an unparsable IsRepeating value leaves the flag false.
            bool.TryParse(GetValueFromMapping(mapping, "my:myFields/my:Mappings/my:IsRepeating"), out isRepeatingSubmit);
            repeatingGroupPathSubmit = GetValueFromMapping(mapping, "my:myFields/my:Mappings/my:RepeatingGroup");
            string pattern = @"\[.*\]";
            string replacement = string.Empty;
            Regex rgx = new Regex(pattern);

            // The greedy pattern strips everything from the first '[' to the last ']', so
            // "/my:myFields/my:row[1]" becomes "/my:myFields/my:row", which later code indexes by
            // position itself.
            repeatingGroupPathSubmit = rgx.Replace(repeatingGroupPathSubmit, replacement);

            // The ID path is checked against the sample data. For repeating submits it is checked
            // relative to the repeating group, because the ID field lives in each row.
            if (!string.IsNullOrEmpty(idXpath))
            {
                string path = isRepeatingSubmit ? repeatingGroupPathSubmit + "/" + idXpath : idXpath;
                GetValidNode(domSampleData, path, string.Format(SUBMITTOSHAREPOINTLIST_INVALID_LIST_ID, ""));
            }

            // GenerateBatchElement receives a detached XmlDocument copy of the main data source
            // rather than the live navigator.
            XmlDocument mainDom = new XmlDocument();
            mainDom.LoadXml(FormHost.MainDataSource.CreateNavigator().OuterXml);
            List<XmlDocument> additionalDoms = new List<XmlDocument>();
            additionalDoms.Add(mainDom);
            XmlElement batch = GenerateBatch.GenerateBatchElement(additionalDoms, FormHost.NamespaceManager, mapping, idXpath);
            // A missing batch is fatal only when the mapping has no SharePointItem entries, since
            // those entries can still produce delete methods.
            if (batch == null && mapping.SelectNodes("//SharePointItem").Count == 0)
            {
                throw new RulesLibraryException(SUBMITTOSHAREPOINTLIST_FAILED_TO_GENERATE_BATCH);
            }
            // SharePointItem entries in the mapping are turned into delete methods appended to the
            // batch.
            if (mapping.SelectNodes("//SharePointItem").Count > 0)
            {
                batch = AddDeletesToBatch(additionalDoms, mapping, idXpath, batch);
            }
            // The generated batch is also copied into the Batch element of the live mapping data
            // source, replacing its previous contents.
            XPathNavigator mappingBatch = GetValidNode(mappingNav, "//Batch", SUBMITTOSHAREPOINTLIST_FAILED_TO_GET_BATCH);
            mappingBatch.InnerXml = batch.InnerXml;
            // Success is set here before the batch runs; ProcessBatch_Browser sets it again and
            // turns it false if any method failed.
            SetSuccess(SUCCESS_TRUE);
            ProcessBatch_Browser(list, batch, idXpath);

            // Attachments are added after the batch so that IDs of newly created items, written
            // back into the form by ProcessBatch_Browser, are available to find their target
            // items.
            if (!string.IsNullOrEmpty(attachmentXpath))
                AddAttachments_Browser(list, mapping, idXpath, attachmentXpath, webUrl, name, nameFormat);
        }

        /// <summary>
        /// Applies a batch to the list in a fixed order: deletes first, then new items, then
        /// updates. Each Method element is tried on its own, so one failing item does not stop the
        /// rest. All failure messages are collected and joined with ';' into a single error.
        /// </summary>
        private static void ProcessBatch_Browser(SPList list, XmlElement batch, string idXpath)
        {
            string deleteXpath = @"Method[@Cmd='Delete']";
            string newXpath = "Method[@Cmd='New']";
            string updateXpath = "Method[@Cmd='Update']";
            string fieldIdXpath = "Field[@Name='ID']";
            List<string> errors = new List<string>();

            XmlNodeList deleteNodes = batch.SelectNodes(deleteXpath);
            foreach (XmlNode n in deleteNodes)
            {
                try
                {
                    XmlNode fieldNode = n.SelectSingleNode(fieldIdXpath);
                    // The item ID comes from the Method's Field named ID; a missing field or
                    // non-numeric text throws and is collected as an error for that method only.
                    int id = Convert.ToInt32(fieldNode.InnerText);
                    list.Items.DeleteItemById(id);
                }
                catch (Exception ex)
                {
                    errors.Add(ex.Message);
                }
            }

            XmlNodeList newNodes = batch.SelectNodes(newXpath);
            foreach (XmlNode n in newNodes)
            {
                try
                {
                    // New items are filled and committed with Update() before the write-back,
                    // because the list assigns the item's ID only on commit.
                    SPListItem oItem = list.Items.Add();

                    UpdateListItemFields_Browser(oItem, n);
                    oItem.Update();
                    UpdateIDandLastModified_Browser(oItem, n, idXpath, errors);
                }
                catch (Exception ex)
                {
                    errors.Add(ex.Message);
                }
            }

            XmlNodeList updateNodes = batch.SelectNodes(updateXpath);
            foreach (XmlNode n in updateNodes)
            {
                try
                {
                    // Updates locate the existing item by the numeric ID in the Method's ID field.
                    XmlNode fieldNode = n.SelectSingleNode(fieldIdXpath);
                    int id = Convert.ToInt32(fieldNode.InnerText);
                    SPListItem oItem = null;
                    try
                    {
                        oItem = list.Items.GetItemById(id);
                        UpdateListItemFields_Browser(oItem, n);
                        oItem.Update();
                        UpdateIDandLastModified_Browser(oItem, n, idXpath, errors);
                    }
                    catch (ArgumentException)
                    {
                        // An ArgumentException from locating or writing the item is reported as an
                        // invalid-list-ID message that includes the numeric id.
                        string msg = string.Format(SUBMITTOSHAREPOINTLIST_INVALID_LIST_ID, id);
                        errors.Add(msg);
                    }
                }
                catch (Exception ex)
                {
                    errors.Add(ex.Message);
                }
            }

            // The overall outcome reflects every method: one collected error makes success false.
            if (errors.Count == 0)
            {
                SetSuccess(SUCCESS_TRUE);
            }
            else
            {
                SetSuccess(SUCCESS_FALSE);
                SetError("Errors occurred submitting to list: " + string.Join(";", errors.ToArray()));
            }
        }

        /// <summary>
        /// Writes a list item's ID back into the form field named by idXpath and refreshes its
        /// last-modified attribute if present. Missing fields are added to errorList rather than
        /// thrown. Nothing happens when no ID path was given.
        /// </summary>
        private static void UpdateIDandLastModified_Browser(SPListItem listItem, XmlNode methodNode, string idXpath, List<string> errorList)
        {
            if (string.IsNullOrEmpty(idXpath))
                return;
            XPathNavigator itemIdNode = null;
            if (isRepeatingSubmit)
            {
                // need to use ID field to determine right row in submit case.
                int methodID = Convert.ToInt32(methodNode.SelectSingleNode("@ID").Value);
                // The Method's ID attribute is used as the 1-based row position within the
                // repeating group; for example ID 3 with group "/my:myFields/my:row" selects
                // "/my:myFields/my:row[3]", and idXpath is then resolved relative to that row.
                XPathNavigator genericRow = FormHost.MainDataSource.CreateNavigator().SelectSingleNode(
                    string.Format("{0}[{1}]", repeatingGroupPathSubmit, methodID), FormHost.NamespaceManager);
                itemIdNode = genericRow.SelectSingleNode(idXpath, FormHost.NamespaceManager);
            }
            else
            {
                // Without a repeating group, idXpath is resolved once against the main data
                // source.
                itemIdNode = FormHost.MainDataSource.CreateNavigator().SelectSingleNode(idXpath, FormHost.NamespaceManager);
            }
            if (itemIdNode == null)
            {
                errorList.Add(string.Format(SUBMITTOSHAREPOINTLIST_INVALID_LIST_ID, ""));
                return;
            }
            // The ID the list assigned or kept for the item is written into the form, so later
            // submits can send it as an update.
            SetNodeValue(itemIdNode, listItem.ID);

            //update last modified
            XPathNavigator lastModified = itemIdNode.SelectSingleNode(SHAREPOINTLISTITEM_ATTRIBUTE_XPATH_QRULESLASTMODIFIED, FormHost.NamespaceManager);
            // The last-modified attribute is looked up on the ID node itself, and is only set when
            // the form already has it.
            if (lastModified != null)
            {
                DateTime spItemLastModifiedDate = (DateTime)listItem["Modified"];
                // The item's Modified value is serialized with Unspecified mode, so the stored
                // text carries no time-zone offset.
                string lastModifiedDateStr = System.Xml.XmlConvert.ToString(spItemLastModifiedDate, System.Xml.XmlDateTimeSerializationMode.Unspecified);
                lastModified.SetValue(lastModifiedDateStr);
            }
        }

        /// <summary>
        /// Copies every Field element except ID from a batch Method onto the list item, finding
        /// each SharePoint field by its internal name.
        /// </summary>
        private static void UpdateListItemFields_Browser(SPListItem listItem, XmlNode methodNode)
        {
            foreach (XmlNode field in methodNode.SelectNodes("Field[@Name!='ID']"))
            {
                SPList spList = listItem.ParentList;
                string fieldName = field.Attributes["Name"].Value;
                SPField spField = listItem.Fields.GetFieldByInternalName(fieldName);
                // Multi-line Note fields take the element's InnerText, while all other field types
                // take its InnerXml as written.
                if (spField.Type == SPFieldType.Note)
                    listItem[spField.Id] = field.InnerText;
                else
                    listItem[spField.Id] = field.InnerXml;
            }
        }


        /// <summary>
        /// Finds the item ID and attachment nodes in the main data source and passes them to
        /// AttachToSharePointList_Browser. In the repeating case this happens once per row that has
        /// both an ID and an attachment; otherwise it happens once for the whole form.
        /// </summary>
        private static void AddAttachments_Browser(SPList list, XmlDocument mapping,
            string idXpath, string attachmentXpath, string url, string name, string nameFormat)
        {
            XPathNavigator mainDom = FormHost.MainDataSource.CreateNavigator();
            if (isRepeatingSubmit)
            {
                // Rows qualify only when both fields are non-empty, e.g.
                // "/my:myFields/my:row[my:ID!='' and my:File!='']", so rows not yet saved to the
                // list are skipped.
                string repeatingNodesXpath = string.Format("{0}[{1}!='' and {2}!='']", repeatingGroupPathSubmit, idXpath, attachmentXpath);
                XPathNodeIterator mainDomNodes = mainDom.Select(repeatingNodesXpath, FormHost.NamespaceManager);
                foreach (XPathNavigator nav in mainDomNodes)
                {
                    string idValue = nav.SelectSingleNode(idXpath, FormHost.NamespaceManager).Value;
                    // The ID read here is the one ProcessBatch_Browser wrote into the row, which
                    // is why attachments run after the batch.
                    int id = Convert.ToInt32(idValue);
                    XPathNodeIterator attachmentNodes = nav.Select(attachmentXpath, FormHost.NamespaceManager);
                    AttachToSharePointList_Browser(list, id, attachmentNodes, name, nameFormat);
                }
            }
            else
            {
                // In the non-repeating case a single ID and every node matching attachmentXpath in
                // the whole form go to one item.
                string idValue = mainDom.SelectSingleNode(idXpath, FormHost.NamespaceManager).Value;
                int id = Convert.ToInt32(idValue);
                XPathNodeIterator attachmentNodes = mainDom.Select(attachmentXpath, FormHost.NamespaceManager);
                AttachToSharePointList_Browser(list, id, attachmentNodes, name, nameFormat);
            }
        }

        #endregion

        /// <summary>
        /// Retrieves the document whose doc_id is passed from the column spcified from the specified pattern-based-data connection,
        /// overwrites the dom with it and sets the meta data from the pre-existing dat a
        /// </summary>
        private static void SwapDomWithDocument()
        {
            // Both parameters are required: the name of the data connection that fetches the
            // document, and the numeric document id.
            string[] lParams = new[] { "getdocument", "docid" };
            ValidateParameters(lParams, SWAPDOMWITHDOCUMENT_ERROR_USAGE);

            string getDocumentConnection = GetParamValue("getdocument");
            string docid = GetParamValue("docid");

            int docIdInt = 0;
            // The id must parse as an int because it is also written into the form's processing
            // instruction afterwards.
            if (!int.TryParse(docid, out docIdInt))
            {
                throw new RulesLibraryException(INVALID_DOC_ID_FORMAT, docid);
            }

            // The namespace prefixes used by the XPath queries in GetDocument and ReplaceDom must
            // be registered before those queries run.
            EnsureNorrevikNamespace(FormHost.NamespaceManager);

            Microsoft.Office.InfoPath.DataSource getDocumentDs = VerifySecondaryDataSourceExists(getDocumentConnection);
            XPathNavigator docInfo = GetDocument(getDocumentConnection, docid, getDocumentDs);
            // The processing instruction is updated only after the DOM has been replaced, so the
            // new content is tagged with the document's id and metadata.
            if (ReplaceDom(docInfo))
            {
                SetFormPI(docIdInt, docInfo);
                SetSuccess(SUCCESS_TRUE);
            }
        }

        /// <summary>
        /// Replaces the children of the main data source's root with the children of the fetched
        /// document's root element. The existing root element is kept, and it receives the values
        /// of only those attributes it already has. Returns true on success, and converts an
        /// InvalidOperationException from the replacement into a DOM swap failure.
        /// </summary>
        private static bool ReplaceDom(XPathNavigator docInfoNode)
        {
            XPathNavigator docContentNode = docInfoNode.SelectSingleNode("QDW:Content/child::*", FormHost.NamespaceManager);
            XPathNavigator mainDsRoot = FormHost.MainDataSource.CreateNavigator().SelectSingleNode("/child::*", FormHost.NamespaceManager);

            // The is-swapping flag in domQRules stays true only for the duration of the
            // replacement, and it is reset in the finally block even when the swap fails.
            XPathNavigator isSwappingDom = domQRules.SelectSingleNode(QRULES_ISSWAPPINGDOM_XPATH, FormHost.NamespaceManager);
            isSwappingDom.SetValue(SUCCESS_TRUE);
            try
            {
                // Only the inner content is replaced; the root element itself is kept.
                mainDsRoot.InnerXml = docContentNode.InnerXml;
                // Attributes on the fetched root that have no counterpart on the main root are
                // ignored.
                foreach (XPathNavigator attribute in docContentNode.Select("@*"))
                {
                    XPathNavigator targetMainDomAttributeNode = mainDsRoot.SelectSingleNode("@" + attribute.Name, FormHost.NamespaceManager);
                    if (targetMainDomAttributeNode != null)
                    {
                        targetMainDomAttributeNode.SetValue(attribute.Value);
                    }
                }
            }
            catch (InvalidOperationException)
            {
                throw new RulesLibraryException(DOM_SWAP_FAILED);
            }
            finally
            {
                isSwappingDom.SetValue(SUCCESS_FALSE);
            }
            return true;
        }

        /// <summary>
        /// Writes the document id into the secondary data source's query field and executes its
        /// data connection. It checks the response's Success flag and returns the docInfo node. A
        /// false Success throws with the messages gathered by BuildErrorList.
        /// </summary>
        private static XPathNavigator GetDocument(string getDocumentConnection, string docid, Microsoft.Office.InfoPath.DataSource getDocumentDs)
        {
            XPathNavigator nav = getDocumentDs.CreateNavigator();
            // The id must be set before Execute, because the connection reads its query parameters
            // from this data source.
            nav.SelectSingleNode("/dfs:myFields/dfs:queryFields/QDW:GetDocument/QDW:docId", FormHost.NamespaceManager).SetValue(docid);

            Microsoft.Office.InfoPath.DataConnection getDocumentQuery = FormHost.DataConnections[getDocumentConnection];
            getDocumentQuery.Execute();

            XPathNavigator success = nav.SelectSingleNode("/dfs:myFields/dfs:dataFields/QDW:GetDocumentResponse/QDW:GetDocumentResult", FormHost.NamespaceManager);

            // Success is read as an XML boolean, so "true" or "1" passes and anything else is
            // treated as failure.
            if (!success.SelectSingleNode("QDW:Success", FormHost.NamespaceManager).ValueAsBoolean)
                throw new RulesLibraryException(BuildErrorList(success));

            XPathNavigator docInfo = nav.SelectSingleNode("/dfs:myFields/dfs:dataFields/QDW:GetDocumentResponse/QDW:docInfo", FormHost.NamespaceManager);
            return docInfo;
        }

        /// <summary>
        /// Passes the document id and the fetched Name, Author and Description values to
        /// Utilities.SetDocumentIDToDbxlPI on the main data source, with an empty string as the
        /// fourth argument.
        /// </summary>
        private static void SetFormPI(int docIdInt, XPathNavigator docInfoNode)
        {
            XPathNavigator node = docInfoNode.SelectSingleNode("QDW:Name", FormHost.NamespaceManager);
            XPathNavigator author = docInfoNode.SelectSingleNode("QDW:Author", FormHost.NamespaceManager);
            XPathNavigator description = docInfoNode.SelectSingleNode("QDW:Description", FormHost.NamespaceManager);
            Utilities.SetDocumentIDToDbxlPI(FormHost.MainDataSource.CreateNavigator(), docIdInt, string.Empty, node.Value, author.Value, description.Value);
        }


        /// <summary>
        /// Retrieves the URL-encoded, InfoPath-decoded value of a query string parameter from the current InfoPath browser form. Lookup
        /// is case-insensitive.
        /// </summary>
        public static void GetInputParameter()
        {
            string[] lParams = new[] { "key" };
            ValidateParameters(lParams, GETINPUTPARAMETER_ERROR_USAGE);

            string key = GetParamValue("key");
            try
            {
                string retval = "";
                // The key is tried as given and then in lower-invariant form, so "DocID" matches a
                // stored "DocID" or "docid"; a miss throws so that it is reported through the
                // catch below.
                if (!InputParameters.TryGetValue(key, out retval) && !InputParameters.TryGetValue(key.ToLowerInvariant(), out retval))
                    throw new ArgumentException();
                    // The stored value is URL-decoded once before being returned as the result.
                    retval = HttpUtility.UrlDecode(retval);
                    SetResult(retval);
                    SetSuccess(SUCCESS_TRUE);
            }
            catch
            {
                // Every failure, including a missing key, is reported as the same
                // failed-to-get-key error naming the key.
                throw new RulesLibraryException(string.Format(GETINPUTPARAMETER_ERROR_FAILED_TO_GET_KEY, key));
            }
        }

        /// <summary>
        /// Retrieves a weekday in the current week. The weekday is determined by the ?day parameter and the default for the current week is the current date.
        /// </summary>
        public static void GetWeekDay()
        {
            string[] lParams = new[] { "?date", "day" };
            ValidateParameters(lParams, GETWEEKDAY_ERROR_USAGE);

            string date = GetParamValue("date", "");
            string day = GetParamValue("day");

            try
            {
                // -1 is a sentinel outside the DayOfWeek range; it survives only when the day name
                // matches none of the full names or two-letter abbreviations.
                System.DayOfWeek dayOfWeek = (System.DayOfWeek)(-1);
                switch (day.ToLower())
                {
                    case "monday":
                    case "mo":
                        dayOfWeek = System.DayOfWeek.Monday;
                        break;
                    case "tuesday":
                    case "tu":
                        dayOfWeek = System.DayOfWeek.Tuesday;
                        break;
                    case "wednesday":
                    case "we":
                        dayOfWeek = System.DayOfWeek.Wednesday;
                        break;
                    case "thursday":
                    case "th":
                        dayOfWeek = System.DayOfWeek.Thursday;
                        break;
                    case "friday":
                    case "fr":
                        dayOfWeek = System.DayOfWeek.Friday;
                        break;
                    case "saturday":
                    case "sa":
                        dayOfWeek = System.DayOfWeek.Saturday;
                        break;
                    case "sunday":
                    case "su":
                        dayOfWeek = System.DayOfWeek.Sunday;
                        break;
                }

                if ((int)dayOfWeek >= 0)
                {
                    DateTime originalDate = DateTime.Now;
                    if (!string.IsNullOrEmpty(date))
                    {
                        // A supplied date must pass ValidDate before parsing; an empty date falls
                        // back to the current local date and time.
                        if (ValidDate(date))
                        {
                            DateTime.TryParse(date, out originalDate);
                        }
                        else
                        {
                            throw new RulesLibraryException(GETWEEKDAY_ERROR_FAILED_TO_GET_DATE);
                        }
                    }
                    
                    // DayOfWeek numbers Sunday as 0, so the week runs Sunday to Saturday. From a
                    // Wednesday (3), Monday (1) gives 2 and steps back two days, Sunday (0) goes
                    // back three days, and Saturday (6) gives -3 and moves forward three days.
                    int dayDiff = (int)originalDate.DayOfWeek - (int)dayOfWeek;
                    
                    // .Date drops the time, and the result is formatted as yyyy-MM-dd.
                    DateTime resultDate = originalDate.AddDays(-1 * dayDiff).Date;
                    SetResult(resultDate.ToString("yyyy-MM-dd"));
                    SetSuccess(SUCCESS_TRUE);
                }
                else
                {
                    throw new RulesLibraryException(GETWEEKDAY_ERROR_INVALID_DAY);
                }
            }
            catch (RulesLibraryException)
            {
                // The command's own errors are rethrown unchanged so their specific messages reach
                // the caller.
                throw;
            }
            catch
            {
                // Any other failure, such as a parse or date arithmetic error, becomes the generic
                // failed-to-get-date error.
                throw new RulesLibraryException(GETWEEKDAY_ERROR_FAILED_TO_GET_DATE);
            }
        }


        #region Insert
        /// <summary>
        /// Inserts the specified node resulting from the XPath (xpathsrc) or constructed from the specified parent and child node names into the specified location in the main (or named) data source.
        /// The data source used for inserting the node is based on the xpathsrc param, while the destination data source is based on the parent param. This is important because you can only insert 
        /// data from the main data source.  Therefore, if using a secondary data source to select the node defined by xpathsrc and the parent node being selected by a query on the main (or different) 
        /// data source, you will not be able to use the before parameter.  In that case you will need to use the default xpathsrc.
        /// </summary>
        public static void Insert()
        {
            string[] lParams = new[] { "?dsname", PARAM_PARENT, "?child", "?before", "?xpathsrc", "?posn", "?count", "?firstparentonly" };
            ValidateParameters(lParams, INSERT_ERROR_USAGE);

            string dsName = GetParamValue(PARAM_DSNAME);
            string parentXPath = GetParamValue(PARAM_PARENT);
            string child = GetParamValue(PARAM_CHILD);
            string before = GetParamValue("before");
            string sourceXPath = GetParamValue("xpathsrc");
            string posn = GetParamValue("posn");
            string count = GetParamValue("count");
            bool firstParentOnly = GetBoolParamValue(INSERT_PARAM_FIRSTPARENTONLY, true);

            // The node must come from either an explicit source path or a child name, and a child
            // name must be relative to the parent.
            if (child == null && sourceXPath == null)
            {
                throw new RulesLibraryException(INSERT_ERROR_MUST_SPECIFY_NODE);
            }
            else if (child != null && child.StartsWith("/"))
            {
                throw new RulesLibraryException(INSERT_ERROR_CHILD_SLASH);
            }

            if (sourceXPath == null)
            {
                // With no source path, the parent and child are joined with exactly one slash; for
                // example "/my:myFields/my:items" and "my:item" give
                // "/my:myFields/my:items/my:item".
                sourceXPath = parentXPath + (parentXPath.EndsWith("/") ? "" : "/") + child;
            }
            if (child == null)
            {
                // With no child name, the last step of the source path is used;
                // "/my:myFields/my:items/my:item" gives "my:item", which is later used to count
                // and position siblings.
                child = sourceXPath.Substring(sourceXPath.LastIndexOf("/") + 1);
            }
            
            XPathNavigator dom = GetDataSource(dsName);
            // The node to copy is taken from domSampleData, using the source path translated by
            // GetSampleData2dsXPath, not from the target data source.
            XPathNavigator node = GetValidNode(domSampleData, GetSampleData2dsXPath(dsName, sourceXPath), "Failed to select the source node.");
            // Nil attributes are added only for main data source inserts, since AddNils does
            // nothing for a named data source.
            AddNils(dsName, node);
            
            int inserted = 0;
            
            try
            {
                // Auto update is suspended for the whole insert and restored in finally, even if
                // an insert throws.
                DisableAutoUpdate();

                // firstParentOnly defaults to true, so only the first matching parent receives
                // copies; otherwise every matching parent does, and the counts are summed.
                if (firstParentOnly)
                {
                    XPathNavigator nodeParent = GetValidNode(dom, parentXPath, INSERT_ERROR_FAILED_TO_SELECT_PARENT);
                    inserted = PerformInsertOuter(child, before, posn, count, nodeParent, node);
                }
                else
                {
                    XPathNodeIterator allParents = GetValidNodeSet(dom, parentXPath, INSERT_ERROR_FAILED_TO_SELECT_PARENT);
                    foreach (XPathNavigator nav in allParents)
                    {
                        inserted += PerformInsertOuter(child, before, posn, count, nav, node);
                    }
                }
            }
            finally
            {
                EnableAutoUpdate();
            }

            SetResult(inserted.ToString());
            // The result is the number of copies inserted; zero inserts reports success as false
            // without throwing.
            SetSuccess((inserted == 0 ? SUCCESS_FALSE : SUCCESS_TRUE));
        }

        /// <summary>
        /// Turns the textual position and count into values for PerformInsert. A null or "last"
        /// position, or one beyond the existing matching children, appends. Positions of 1 or less
        /// clamp to 1. A missing count means 1, and a count that does not parse or is not positive
        /// throws.
        /// </summary>
        private static int PerformInsertOuter(string child, string before, string posn, string count, XPathNavigator parentNode, XPathNavigator childNode)
        {
            XPathNavigator beforeNode = null;
            if (!string.IsNullOrEmpty(before))
            {
                // The before path is resolved relative to the parent and is only honoured when
                // inserting at the last position.
                beforeNode = parentNode.SelectSingleNode(before, FormHost.NamespaceManager);
            }
            
            int position = 1;
            if (posn == null || posn.ToLower() == "last")
            {
                posn = "last";
            }
            else
            {
                try
                {
                    position = Int32.Parse(posn);
                    if (position <= 1)
                    {
                        position = 1;
                    }
                    else if (position > parentNode.Select(child, FormHost.NamespaceManager).Count)
                    {
                        posn = "last";
                    }
                }
                catch
                {
                    throw new RulesLibraryException(INSERT_ERROR_INVALID_POSITION);
                }
            }
            
            if (count == null)
            {
                count = "1";
            }

            Int32 inCount;
            // A count that fails to parse leaves 0, which falls into the invalid-count error
            // below.
            Int32.TryParse(count, out inCount);
            if (inCount <= 0)
            {
                throw new RulesLibraryException(INSERT_ERROR_INVALID_COUNT);
            }
            
            int inserted = PerformInsert(child, posn, parentNode, childNode, beforeNode, position, inCount);
            return inserted;
        }

        /// <summary>
        /// For the main data source only, loads the form schema and adds nil attributes to the node
        /// about to be copied. Schema load or nil errors are swallowed so that the insert goes
        /// ahead.
        /// </summary>
        private static void AddNils(string dsname, XPathNavigator childNode)
        {
            if (string.IsNullOrEmpty(dsname))
            {
                try
                {
                    XmlSchemaSet schemaSet = TemplateUtility.LoadSchema(FormHost);
                    Utilities.AddNils(childNode, schemaSet);
                }
                catch { }
            }
        }

        /// <summary>
        /// Inserts insertCount clones of childNode and returns how many were inserted. In append
        /// mode each clone goes at the end or ahead of beforeNode. In numbered mode each clone goes
        /// ahead of the child at that position.
        /// </summary>
        private static int PerformInsert(string child, string posn, XPathNavigator parentNode, XPathNavigator childNode, XPathNavigator beforeNode, int position, int insertCount)
        {
            int inserted = 0;
            try
            {
                for (inserted = 0; inserted < insertCount; ++inserted)
                {
                    // Every copy is a fresh clone, so repeated inserts never move the same node.
                    if (posn == "last")
                    {
                        if (beforeNode == null)
                        {
                            parentNode.AppendChild(Utilities.Clone(childNode));
                        }
                        else
                        {
                            beforeNode.InsertBefore(Utilities.Clone(childNode));
                        }
                    }
                    else
                    {
                        try
                        {
                            // If no child exists at the requested position (for example position 1
                            // under a parent with no matching children), the null result throws
                            // and is handled below.
                            XPathNavigator realBeforeNode = parentNode.SelectSingleNode(string.Format("{0}[{1}]", child, position), FormHost.NamespaceManager);
                            realBeforeNode.InsertBefore(Utilities.Clone(childNode));
                        }
                        catch
                        {
                            // The failed copy switches the remaining loop to append mode, and the
                            // counter is decremented so that copy is retried and the total stays
                            // correct.
                            posn = "last";
                            inserted--;
                        }
                    }
                }
            }
            catch
            {
                // Any other insert failure discards the partial count and throws the insert error.
                throw new RulesLibraryException(INSERT_ERROR_FAILED_TO_INSERT);
            }
            return inserted;
        }
        #endregion

        #region Is Dirty
        /// <summary>
        /// Takes no parameters and returns the form's Dirty flag as "true" or "false".
        /// </summary>
        public static void IsDirty()
        {
            string[] lParams = null;
            ValidateParameters(lParams, ISDIRTY_ERROR_USAGE);

            string strDirty = FormHost.Dirty.ToString().ToLower();
            SetResult(strDirty);
            SetSuccess(strDirty.Equals("") ? SUCCESS_FALSE : SUCCESS_TRUE);
        }
        #endregion

        #region Is New
        /// <summary>
        /// Takes no parameters and returns whether the form is new, as "true" or "false".
        /// </summary>
        public static void IsNew()
        {
            String[] lParams = null;
            ValidateParameters(lParams, ISNEW_ERROR_USAGE);

            String strNew = FormHost.New.ToString().ToLower();
            SetResult(strNew);
            SetSuccess(strNew.Equals("") ? SUCCESS_FALSE : SUCCESS_TRUE);
        }
        #endregion

        #region Is Read-Only
        /// <summary>
        /// Takes no parameters and returns the form's read-only state as "true" or "false".
        /// </summary>
        public static void IsReadOnly()
        {
            string[] lParams = null;
            ValidateParameters(lParams, ISREADONLY_ERROR_USAGE);

            string strReadOnly = FormHost.ReadOnly.ToString().ToLower();
            SetResult(strReadOnly);
            SetSuccess(strReadOnly.Equals("") ? SUCCESS_FALSE : SUCCESS_TRUE);
        }
        #endregion
    }
}
