/*
 * Implements rule-library commands that read their parameters, act on InfoPath form data sources
 * or SharePoint, and report back through SetSuccess, SetResult and SetError. The taxonomy commands
 * query a web service source, parse the XML string it returns and copy it into a destination
 * source. The browser list refresh copies tracked item ids and stamps into the mapping source,
 * queries the list for those ids with a CAML Where clause and writes changed values back into the
 * form. The attachment commands fill a web service connection's query fields for each file node
 * and restore its URL and list name afterwards. Static fields such as isUpdate,
 * isRepeatingRefresh, origListName and origAttName carry state between methods, so the order of
 * calls matters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using Microsoft.Office.InfoPath;
using Microsoft.SharePoint;
using System.Xml.XPath;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Norrevik.Tools.RulesLibrary
{
    partial class Commands
    {
        #region Command: GetTermsByLabel
        /// <summary>
        /// Runs the source query, then copies the term-label result into the GetTermsByLabel node
        /// of the destination source, wrapped in a Container element.
        /// </summary>
        public static void GetTermsByLabel()
        {
            String[] requiredParams = { "?dsnamesrc", "?dsnamedest", "?timeout" };
            ValidateParameters(requiredParams, GETTERMSBYLABEL_ERROR_USAGE);

            string dsNameSrc = GetParamValue("dsnamesrc");
            string dsNameDest = GetParamValue("dsnamedest");
            string sTimeOut = GetParamValue("timeout");

            if (string.IsNullOrEmpty(dsNameSrc)) dsNameSrc = "GetTermsByLabel"; //defaults to the "GetTermsByLabel" datasource as a part of aligning with the calling code.
            // An empty destination name falls back to the same term-set store that GetTermSets
            // writes to by default.
            if (string.IsNullOrEmpty(dsNameDest)) dsNameDest = "NorrevikRules_TermSets";

            int iTimeOut;
            // TryParse fails on a missing or non-numeric value such as "abc" and leaves 30
            // seconds; a value like "0" or "-5" parses and is passed on unchanged.
            if (!int.TryParse(sTimeOut, out iTimeOut))
            {
                iTimeOut = 30;
            }

            // The query must finish before the source is read below, because the result node comes
            // from the data it returns.
            QueryData(dsNameSrc, null, iTimeOut);
            
            XPathNavigator dsSrc = GetDataSource(dsNameSrc);
            XPathNavigator dsDest = GetDataSource(dsNameDest);
            // Auto update is suspended before the destination is rewritten; each return path below
            // turns it back on.
            DisableAutoUpdate();

            // Prefixes are looked up in the form's namespace manager, so the XPath uses whatever
            // prefix the form declares for each namespace.
            string spPrefix = FormHost.NamespaceManager.LookupPrefix(SHAREPOINT_TAXONOMY_NAMESPACE);
            string qrulesPrefix = FormHost.NamespaceManager.LookupPrefix(QRULES_TAXONOMY_NAMESPACE);
            string xpath = String.Format(
                "/dfs:myFields/dfs:dataFields/{0}:GetTermsByLabelResponse/{0}:GetTermsByLabelResult", spPrefix);
            XPathNavigator resultNode;

            #region [Support for exchanged TermSet format]
            resultNode = dsSrc.SelectSingleNode(xpath, FormHost.NamespaceManager);
            // A missing result node, or one with no text, ends the command unsuccessfully without
            // setting an error message and leaves the destination untouched.
            if (resultNode == null || String.IsNullOrEmpty(resultNode.Value))
            {
                EnableAutoUpdate();
                SetSuccess(SUCCESS_FALSE);
                return;
            }
			
			XmlDocument xmlDoc = new XmlDocument();
			// The result arrives as XML serialized into a text value, so it is parsed here;
			// DocumentElement.OuterXml then gives the markup without any XML declaration, so it
			// can be embedded in the wrapper.
			xmlDoc.LoadXml(resultNode.Value);

			// The wrapper declares the SharePoint taxonomy namespace as its default, so the root
			// can be found with spPrefix, and unprefixed result elements that declare no namespace
			// of their own are read in that namespace. The Container element is what ends up in
			// the destination.
			xmlDoc.LoadXml(String.Format("<root xmlns=\"{0}\"><Container>",
				SHAREPOINT_TAXONOMY_NAMESPACE) + xmlDoc.DocumentElement.OuterXml + "</Container></root>");

            xpath = String.Format("/{0}:root", spPrefix);
            XmlNode root = xmlDoc.SelectSingleNode(xpath, FormHost.NamespaceManager);

            xpath = String.Format("/{0}:NorrevikRulesTermSets/{0}:GetTermsByLabel", qrulesPrefix);
            XPathNavigator resultsMapNode = dsDest.SelectSingleNode(xpath, FormHost.NamespaceManager);
            // Replaces all existing children of the destination node, so an earlier result is
            // discarded rather than merged.
            resultsMapNode.InnerXml = root.InnerXml;
            #endregion

            EnableAutoUpdate();
            SetSuccess(SUCCESS_TRUE);
        }
        #endregion

        #region Command: GetTermSets
        /// <summary>
        /// Resolves parameters once and then chooses the browser or client implementation; both
        /// receive the same source name, destination name and timeout.
        /// </summary>
        public static void GetTermSets()
        {
            String[] requiredParams = { "?dsnamesrc", "?dsnamedest", "?timeout" };
            ValidateParameters(requiredParams, GETTERMSETS_ERROR_USAGE);
            
            // The two-argument GetParamValue supplies the same defaults that GetTermsByLabel
            // assigns by hand.
            string dsNameSrc = GetParamValue("dsnamesrc", "GetTermSets");
            string dsNameDest = GetParamValue("dsnamedest", "NorrevikRules_TermSets");
			
			string sTimeOut = GetParamValue("timeout");
            int iTimeOut;
            if (!int.TryParse(sTimeOut, out iTimeOut))
            {
                iTimeOut = 30;
            }
			
			if (UseBrowserAPIs())
            {
                GetTermSets_Browser(dsNameSrc, dsNameDest, iTimeOut);
            }
            else
            {
                GetTermSets_Client(dsNameSrc, dsNameDest, iTimeOut);
            }			

        }

        /// <summary>
        /// Suspends auto update before querying; SetTaxonomyResult re-enables it on both its
        /// success path and its error path, so it must only be called after DisableAutoUpdate.
        /// </summary>
        private static void GetTermSets_Client(string dsNameSrc, string dsNameDest, int iTimeOut)
        {
            DisableAutoUpdate();
            QueryData(dsNameSrc, null, iTimeOut);

            SetTaxonomyResult(dsNameSrc, dsNameDest);
        }

        /// <summary>
        /// Parses the GetTermSetsResult string from the source and copies it into the GetTermSets
        /// node of the destination. Unlike GetTermsByLabel, there is no Container wrapper, and an
        /// empty result sets an error message before reporting failure.
        /// </summary>
        private static void SetTaxonomyResult(string dsNameSrc, string dsNameDest)
        {
            string spPrefix = FormHost.NamespaceManager.LookupPrefix(SHAREPOINT_TAXONOMY_NAMESPACE);
            XPathNavigator dsSrc = GetDataSource(dsNameSrc);
            string qrulesPrefix = FormHost.NamespaceManager.LookupPrefix(QRULES_TAXONOMY_NAMESPACE);
            string xpath = String.Format(
                "/dfs:myFields/dfs:dataFields/{0}:GetTermSetsResponse/{0}:GetTermSetsResult", spPrefix);
            XPathNavigator dsDest = GetDataSource(dsNameDest);
            XPathNavigator resultNode = dsSrc.SelectSingleNode(xpath, FormHost.NamespaceManager);
            if (resultNode == null || String.IsNullOrEmpty(resultNode.Value))
            {
                #region[ERROR RESULT]
                SetError(GETTERMSETS_ERROR_NORESULTS);
                SetSuccess(SUCCESS_FALSE);
                EnableAutoUpdate();
                return;
                #endregion
            }

            #region [Support for exchanged TermSet format]
            // Parsed first only to get the document element's markup without an XML declaration;
            // that markup is then embedded in a root element that declares the taxonomy namespace
            // as its default.
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(resultNode.Value);
            
            xmlDoc.LoadXml(String.Format("<root xmlns=\"{0}\">",
                SHAREPOINT_TAXONOMY_NAMESPACE) + xmlDoc.DocumentElement.OuterXml + "</root>");
            
            xpath = String.Format("/{0}:root", spPrefix);
            XmlNode root = xmlDoc.SelectSingleNode(xpath, FormHost.NamespaceManager);
            xpath = String.Format("/{0}:NorrevikRulesTermSets/{0}:GetTermSets", qrulesPrefix);
            XPathNavigator resultsMapNode = dsDest.SelectSingleNode(xpath, FormHost.NamespaceManager);
            // Overwrites the destination's current children with the term sets.
            resultsMapNode.InnerXml = root.InnerXml;
            #endregion

            EnableAutoUpdate();
            SetSuccess(SUCCESS_TRUE);
        }
        #endregion

        #region Command: RefreshSharePointListItems
        #region [FCNs]
        /// <summary>
        /// Returns false both for text that Guid cannot parse, including null, which makes the
        /// constructor throw, and for a value equal to Guid.Empty.
        /// </summary>
        private static bool IsValidAndNotEmptyGuid(String guidString)
        {
            try
            {
                Guid g = new Guid(guidString);
                return !g.Equals(Guid.Empty);
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        private static bool HasEmptyTermSetIds(string termSetIds)
        {
            return HasEmptyIds(termSetIds, "/termSetIds/termSetId");
        }

        private static bool HasEmptySspIds(string sspIds)
        {
            return HasEmptyIds(sspIds, "/sspIds/sspId");
        }

        /// <summary>
        /// Returns true when ids is null or empty, is not well-formed XML, or contains any node at
        /// xpath whose text is not a usable Guid; the first bad id stops the scan. A document where
        /// xpath matches no nodes, such as an empty termSetIds element, returns false.
        /// </summary>
        private static bool HasEmptyIds(string ids, string xpath)
        {
            try
            {
                if (string.IsNullOrEmpty(ids))
                {
                    return true;
                }

                XmlDocument xdoc = new XmlDocument();
                xdoc.LoadXml(ids);
                XmlNodeList nl = xdoc.SelectNodes(xpath);
                foreach (XmlNode id in nl)
                {
                    if (!IsValidAndNotEmptyGuid(id.InnerText))
                    {
                        return true;
                    }
                }

                return false;
            }
            catch (System.Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// Entry point for the browser refresh. It stores the mode and the repeating-group settings
        /// in static fields that ProcessChanges_Browser reads later, checks that the id path exists
        /// in the form, rebuilds the tracked item list and then compares it with SharePoint. Every
        /// exception, including the invalid-path one thrown inside, is rethrown wrapped in the
        /// failed-to-refresh message, and auto update is restored in all cases.
        /// </summary>
        private static void RefreshSharePointListItems_Browser(String id, String mappingDs, String mode)
        {
            try
            {
                DisableAutoUpdate();
                // The comparison ignores case, so "Update" or "UPDATE" enables writing changes
                // into the form; any other mode only reports differences. mode must not be null.
                isUpdate = mode.ToLower().Equals("update") ? true : false;

                XmlDocument mapping = new XmlDocument();                
                XPathNavigator mappingNav = FormHost.DataSources[mappingDs].CreateNavigator();
                // The mapping source is copied into an XmlDocument so it can be queried and edited
                // with XmlDocument APIs; the live source changes again only at the end of
                // UpdateFormItemList_Browser.
                mapping.LoadXml(mappingNav.OuterXml);

                // A missing or unparsable IsRepeating value leaves isRepeatingRefresh false, and
                // id is then treated as a path from the form root.
                bool.TryParse(GetValueFromMapping(mapping, "my:myFields/my:Mappings/my:IsRepeating"), out isRepeatingRefresh);
                repeatingGroupPathRefresh = GetValueFromMapping(mapping, "my:myFields/my:Mappings/my:RepeatingGroup");

                // For a repeating group, id is relative to each row: with group "my:Items/my:Item"
                // and id "my:ItemId" the path becomes "my:Items/my:Item/my:ItemId".
                String fullIdPath = isRepeatingRefresh ? repeatingGroupPathRefresh + "/" + id : id;
                // At least one node must match; otherwise the command fails before anything in the
                // mapping is rebuilt.
                if (FormHost.CreateNavigator().SelectSingleNode(fullIdPath, FormHost.NamespaceManager) == null)
                {
                    throw new RulesLibraryException(
                        String.Format(REFRESHSHAREPOINTLISTITEMS_ERROR_INVALID_ID_XPATH, id));
                }

                UpdateFormItemList_Browser(fullIdPath, mapping, mappingNav);
                GenerateSharePointListData_Browser(mapping, id);
            }
            catch (System.Exception ex)
            {
                throw new RulesLibraryException(String.Format(REFRESHSHAREPOINTLISTITEMS_ERROR_FAILED_TO_REFRESH,ex.Message));
            }
            finally
            {
                EnableAutoUpdate();
            }
        }

        //Go though all items with the list type column
        //Any items with a blank last modified are added to a local storage xml
        private static void UpdateFormItemList_Browser(String fullIdPath, XmlDocument mapping, XPathNavigator mappingNav)
        {
            //Get all items with id field not empty
            String xpath = fullIdPath + "[. != '' and " + SHAREPOINTLISTITEM_ATTRIBUTE_XPATH_QRULESLASTMODIFIED + "]";
            // Selects every id node in the form that is non-empty and meets the last-modified
            // attribute condition; each one becomes a tracked item.
            XPathNodeIterator results = FormHost.CreateNavigator().Select(xpath, FormHost.NamespaceManager);

            XPathNavigator itemsNode = mapping.CreateNavigator().SelectSingleNode("//SharePointItems");
            // On the first refresh of a mapping without a SharePointItems element, one is created
            // under the document element so the lookups below have a parent.
            if (itemsNode == null)
            {
                XmlElement itemsElement = mapping.CreateElement("SharePointItems");
                mapping.DocumentElement.AppendChild(itemsElement);

                itemsNode = mapping.CreateNavigator().SelectSingleNode("//SharePointItems");
            }

            // The path starts with //, so it gathers SharePointItem elements anywhere in the
            // mapping, not only under itemsNode.
            XPathNodeIterator nodes = itemsNode.Select("//SharePointItem");

            //Remove any mapping items that are no longer present
            if (nodes.Count > 0)
            {
                // Clearing every earlier entry means the list is rebuilt from the current form
                // each time, and items removed from the form stop being tracked.
                DeleteNodes(nodes);
            }

            foreach (XPathNavigator result in results) 
            {
                String id = result.Value;
                // Assumes the attribute exists, which the selection filter above requires.
                String modified = result.SelectSingleNode(SHAREPOINTLISTITEM_ATTRIBUTE_XPATH_QRULESLASTMODIFIED, FormHost.NamespaceManager).Value;

                // All entries were just deleted, so a match here only happens when the same id
                // appears more than once in the form; the later occurrence then overwrites the
                // stored LastModified instead of adding a second entry.
                XPathNavigator itemNode = itemsNode.SelectSingleNode("SharePointItem[Id='" + id + "']");

                // Set a local id field for tracking
                if (itemNode == null)
                {
                    // Builds
                    // <SharePointItem><Id>7</Id><LastModified>stamp</LastModified></SharePointItem>;
                    // each text node goes into the element just appended, which LastChild refers
                    // to at that moment.
                    XmlElement nodeElem = mapping.CreateElement("SharePointItem");
                    XmlElement child1Elem = mapping.CreateElement("Id");
                    XmlElement child2Elem = mapping.CreateElement("LastModified");
                    nodeElem.AppendChild(child1Elem);
                    nodeElem.LastChild.AppendChild(mapping.CreateTextNode(id));
                    nodeElem.AppendChild(child2Elem);
                    nodeElem.LastChild.AppendChild(mapping.CreateTextNode(modified));
                    mapping.SelectSingleNode("//SharePointItems").AppendChild(nodeElem);
                }
                else
                {
                    //Update the mapping value with the value from the last refresh
                    itemNode.SelectSingleNode("LastModified", FormHost.NamespaceManager).SetValue(modified);
                }
            }

            // Replaces the live mapping source's SharePointItems with the rebuilt copy, appended
            // under the root element whose local name starts with myFields; the XmlDocument keeps
            // its own list for GenerateSharePointListData_Browser.
            DeleteNodes(mappingNav, "//SharePointItems");
            mappingNav.SelectSingleNode("//*[starts-with(local-name(), 'myFields')]").AppendChild(itemsNode);
        }

        /// <summary>
        /// Compares each tracked item's stored stamp with the list item's Modified value and
        /// collects a text note for each out-of-date or missing item; the notes become the command
        /// result. When isUpdate is set, it also copies mapped column values into the form row,
        /// updates the row's stamp attribute, and deletes or clears rows whose list item is gone.
        /// </summary>
        private static void ProcessChanges_Browser(String id, XmlDocument mapping, SPListItemCollection listItems)
        {
            StringBuilder xmlString = new StringBuilder();
            XmlNamespaceManager namespaces = new XmlNamespaceManager(mapping.NameTable);
            // The mapping elements are read with the namespace of the mapping's document element
            // under the "my" prefix, separate from the form's namespace manager.
            namespaces.AddNamespace("my", mapping.DocumentElement.NamespaceURI);

            XmlNode mappingCollection = mapping.SelectSingleNode("my:myFields/my:Mappings", namespaces);
            IEnumerable mappings = mappingCollection.SelectNodes("my:Mapping", namespaces);
            XmlNodeList itemNodes = mapping.SelectNodes("//SharePointItem");

            //Step through all local items
            foreach (XmlNode item in itemNodes)
            {
                //Retreive the id and modified stamp from the local xml
                String sitemId = item.SelectSingleNode("Id").InnerText;
                String smodified = item.SelectSingleNode("LastModified").InnerText;
                DateTime dtmodified;
                // An unparsable stamp leaves DateTime.MinValue, so any existing list item then
                // compares as newer and is refreshed.
                DateTime.TryParse(smodified, out dtmodified);

                // Ids are SharePoint integer item ids; non-numeric text throws here and ends the
                // refresh through the caller's catch.
                int itemId = System.Convert.ToInt32(sitemId);
                SPListItem listItem = null;
                //Retreive list item with the mapped id
                try
                {
                    listItem = listItems.GetItemById(itemId);
                }
                catch (System.ArgumentException)
                {
                    // GetItemById reports an id that is not in the collection with
                    // ArgumentException, which is handled the same way as a deleted item.
                    listItem = null;
                }

                //Check if the SP list item exists
                if (listItem != null)
                {
                    //Check if the modified was updated
                    DateTime spItemModified = (DateTime)listItem["Modified"];
                    // Only a list item modified after the stored stamp counts as changed; equal
                    // times are left alone.
                    if (dtmodified < spItemModified)
                    {
                        //Add a note to the result for this item
                        xmlString.Append("Item " + sitemId + " does not match. ");

                        //modify the item in InfoPath if this is an update and not just a refresh
                        if (isUpdate)
                        {
                            XPathNavigator itemNav = null;
                            //if id, lastmodified is a child of a repeating group, use a currentNode
                            if (isRepeatingRefresh)
                            {
                                // Selects the row whose id child equals the list item id, e.g.
                                // "my:Items/my:Item[my:ItemId = '7']"; if no row matches, itemNav
                                // is null and the values are skipped.
                                String idXpath = repeatingGroupPathRefresh +
                                    "[" + id + " = '" + sitemId + "']";
                                //Find node with id
                                itemNav = FormHost.MainDataSource.CreateNavigator().SelectSingleNode(
                                    idXpath, FormHost.NamespaceManager);
                            }
                            //Otherwise, use the main datasource (currentNode/ current XPath not there) 
                            else
                            {
                                // A non-repeating form holds a single item, so field paths are
                                // resolved from the root of the main data source.
                                itemNav = FormHost.MainDataSource.CreateNavigator();
                            }

                            if (itemNav != null)
                            {
                                //Refresh the values based on the field settings
                                foreach (XmlNode innerMapping in mappings)
                                {
                                    // FormField is an XPath relative to itemNav and
                                    // SharePointColumn is a list field's internal name; a mapping
                                    // with either one blank is skipped.
                                    String infopathColumn = innerMapping.SelectSingleNode("my:FormField", namespaces).InnerText;
                                    String spListColumn = innerMapping.SelectSingleNode("my:SharePointColumn", namespaces).InnerText;
                                    XmlNode isRichTextNode = 
                                    	innerMapping.SelectSingleNode("my:FormField", namespaces).Attributes.
                                    		GetNamedItem("my:IsRichText");

                                    //Check if the mapping is not empty
                                    if (!infopathColumn.Equals(String.Empty) &&
                                        !spListColumn.Equals(String.Empty))
                                    {
                                        XPathNavigator itemColNav = null;
                                        Object value = null;
                                        SPField field = listItem.Fields.GetFieldByInternalName(spListColumn);

                                        itemColNav = itemNav.SelectSingleNode(infopathColumn, FormHost.NamespaceManager);
                                        if (itemColNav != null)
                                        {
                                            //Get the value of the list column
                                            value = listItem[field.Id];
                                            // A null column value leaves the form field unchanged
                                            // rather than clearing it.
                                            if (value != null)
                                            {
                                                //Handling for Rich Text
                                                if (isRichTextNode != null
                                                        && isRichTextNode.InnerText.ToLower().Equals(SUCCESS_TRUE))
                                                {
                                                    String strValue = (String)value;

                                                    // Wraps unquoted attribute values inside tags in
                                                    // double quotes so the HTML can be parsed as XML,
                                                    // e.g. <td width=50> becomes <td width="50">; values
                                                    // that are already quoted do not match.
                                                    Regex rgx = new Regex(@"(?<=<(?:[^<>""]*""[^""]*"")*[^<>""]*\w+\s*=\s*)(?!"")[^\s>]*(?=[^<>]*>)");
                                                    String newStrValue = strValue;
                                                    newStrValue = rgx.Replace(newStrValue, "\"$0\"");
                                                    // keep non-breaking spaces as character references
                                                    newStrValue = newStrValue.Replace("&nbsp;", "&#xA0;");

                                                    try
                                                    {
                                                        // The field's current content is removed before the
                                                        // new XHTML is appended. XML predefines only a few
                                                        // named entities, which is why &nbsp; was turned
                                                        // into a numeric reference above.
                                                        XPathNodeIterator rtChildren = itemColNav.SelectChildren(XPathNodeType.All);
                                                        DeleteNodes(rtChildren);
                                                        
                                                        // An empty value leaves the field with no children.
                                                        if(!String.IsNullOrEmpty(newStrValue))
														{
                                                    		// The content goes inside a div in the XHTML
                                                    		// namespace, which is how a rich text field holds
                                                    		// its markup.
                                                    		itemColNav.AppendChild(
                                                            	"<div xmlns=\"http://www.w3.org/1999/xhtml\">" + 
                                                            		newStrValue + "</div>");
                                                        }
                                                        // Skips the generic SetValue below, which would
                                                        // replace the markup with plain text.
                                                        continue;
                                                    }
                                                    catch (System.Exception)
                                                    {
                                                        // A failure on one rich text field is noted in the
                                                        // result, and the remaining mappings still run.
                                                        xmlString.Append(String.Format(REFRESHSHAREPOINTLISTITEMS_UNABLE_TO_UPDATE_RT_NODE,sitemId) + " ");
                                                        continue;
                                                    }
                                                }
                                                //Generic Handling
                                                itemColNav.SetValue(value.ToString());
                                            } // End If (Has value)
                                        } // End If (Node exists)
                                    } // End If
                                } // End For

                                //Update the Modified node
                                XPathNavigator modifiedNav = itemNav.SelectSingleNode(id + "/@*[starts-with(local-name(), 'qRulesLastModified')]"
                                    , FormHost.NamespaceManager);

                                if (modifiedNav != null)
                                {
                                    // Written in a fixed sortable format that DateTime.TryParse
                                    // reads back on the next refresh for the same comparison.
                                    modifiedNav.SetValue(spItemModified.ToString("yyyy-MM-dd HH:mm:ss"));
                                }
                                else
                                {
                                    // A missing stamp attribute marks the command unsuccessful,
                                    // but the loop goes on with the next item.
                                    SetResult(REFRESHSHAREPOINTLISTITEMS_UNABLE_TO_FIND_LASTMODIFIED_ATT);
                                    SetSuccess(SUCCESS_FALSE);
                                }
                            } // End if itemNav is not Null
                        } // End If (isUpdate)
                    } // End If (time is more recent)
                } // End If (item exists)
                else
                {
                    //Add a note to the result for this item
                    xmlString.Append("Item " + sitemId + " is no longer present in SharePoint List. ");

                    // Only update mode changes the form for list items that no longer exist.
                    if (isUpdate)
                    {
                        XPathNavigator itemNav = null;
                        //if id, lastmodified is a child of a repeating group, use a currentNode
                        if (isRepeatingRefresh)
                        {
                            String idXpath = repeatingGroupPathRefresh +
                                "[" + id + " = '" + sitemId + "']";
                            //Find node with id
                            itemNav = FormHost.MainDataSource.CreateNavigator().SelectSingleNode(
                                idXpath, FormHost.NamespaceManager);
                            //Delete the row if it is still available
                            if (itemNav != null)
                            {
                                // Removes the whole repeating row that belonged to the deleted
                                // list item.
                                itemNav.DeleteSelf();
                            }
                        }
                        //Otherwise, use the main datasource (currentNode/ current XPath not there)
                        else
                        {
                            //Clear out the id field - this is not a repeating row
                            itemNav = FormHost.MainDataSource.CreateNavigator();
                            // A single-item form has no row to delete, so only its id field is
                            // emptied.
                            itemNav.SelectSingleNode(id, FormHost.NamespaceManager).SetValue(String.Empty);
                            xmlString.Append("Delete not available for non-repeating items. Id field has been cleared. ");
                        }

                    }
                }
            } //End For

            //Create a result that indicates which items are 'out of synch'
            SetResult(xmlString.ToString());
        }

        //Create an xml that holds these nodes and their last modified dates
        //LocalStorage for Datasource
        private static void GenerateSharePointListData_Browser(XmlDocument mapping, String id)
        {
            // Reads the list identifier and site URL from the mapping copy, queries the list for
            // the tracked ids and passes the items found to ProcessChanges_Browser. A list that
            // cannot be found by Guid or by title throws; the closing block after the using
            // statements runs only when GetItems returns null.
            SPListItemCollection results = null;

            // The first element whose local name starts with ListCollection holds either the list
            // Guid or its title.
            String SPLISTID = GetValueFromMapping(mapping, "//*[starts-with(local-name(), 'ListCollection')]");
            String SITEURI = GetValueFromMapping(mapping, "/my:myFields/my:SharePointListURL");
            Guid spListId = Guid.Empty;

            //See if the id is a guid - if not, use it as a display name
            if (IsGuid(SPLISTID))
            {
                spListId = new Guid(SPLISTID);
            }

            XmlNodeList IDs = mapping.SelectNodes("//SharePointItem/Id");
            // The Where clause built from the tracked ids limits the query to those items; ids
            // deleted from the list do not come back, and ProcessChanges_Browser reports them as
            // missing.
            String camlQuery = BuildIdCamlQuery(IDs);
            SPQuery query = new SPQuery();
            query.ItemIdQuery = true;
            query.Query = camlQuery;

            // SPSite and SPWeb are disposed by the using blocks.
            using (SPSite site = new SPSite(SITEURI))
            {
                site.AllowUnsafeUpdates = true;
                using (SPWeb web = site.OpenWeb())
                {
                    web.AllowUnsafeUpdates = true;
                    SPList list = null;

                    // Any exception from the lookup is swallowed, so a bad Guid or title is
                    // reported by the null check below instead.
                    try
                    {
                        if (spListId != Guid.Empty)
                        {
                            list = web.Lists[spListId];
                        }
                        else
                        {
                            // Without a Guid, the value is used as the list title.
                            list = web.Lists[SPLISTID];
                        }
                    }
                    catch (System.Exception)
                    {
                    }

                    if (list == null)
                    {
                        throw new RulesLibraryException(REFRESHSHAREPOINTLISTITEMS_INVALID_LIST_ID);
                    }

                    results = list.GetItems(query);

                    if (results != null)
                    {
                        ProcessChanges_Browser(id, mapping, results);
                        SetSuccess(SUCCESS_TRUE);
                        // Returning here skips the nothing-to-refresh result below.
                        return;
                    }
                }
            }

            {
                // Reached only when GetItems returned null.
                SetResult(
                    String.Format(
                        REFRESHSHAREPOINTLISTITEMS_ERROR_FAILED_TO_REFRESH, REFRESHSHAREPOINTLISTITEMS_NOTHING_TO_REFRESH));
                SetSuccess(SUCCESS_FALSE);
            }
        }

        //Idenfity all items that are still present now
        private static String BuildIdCamlQuery(XmlNodeList shpItemIds)
        {
            // Builds a CAML Where element without an XML declaration; one id 7 gives
            // <Where><Eq><FieldRef Name="ID" /><Value Type="Number">7</Value></Eq></Where>, and
            // with no ids the writer emits an empty <Where />.
            StringBuilder builder = new StringBuilder();

            XmlWriterSettings omit = new XmlWriterSettings();
            omit.OmitXmlDeclaration = true;

            using (XmlWriter writer = XmlWriter.Create(builder, omit))
            {
                writer.WriteStartElement("Where");

                if (shpItemIds.Count > 0)
                {
                    WriteFilter(writer, shpItemIds, 0);
                }

                writer.WriteEndElement();
            }

            return builder.ToString();
        }


        //Write out an Eq
        private static void WriteEqFilter(XmlWriter writer, XmlNode idNode)
        {
            // Matches the list's ID field against the node's text as a number; the writer escapes
            // the text.
            writer.WriteStartElement("Eq");
            writer.WriteStartElement("FieldRef");
            writer.WriteAttributeString("Name", "ID");
            writer.WriteEndElement(); //FieldRef
            writer.WriteStartElement("Value");
            writer.WriteAttributeString("Type", "Number");
            writer.WriteString(idNode.InnerText);
            writer.WriteEndElement(); //Value
            writer.WriteEndElement(); //Eq
        }

        // write out the filter 
        // Start writing Ors automatically when there are more than two
        private static void WriteFilter(XmlWriter writer, XmlNodeList shpItemIds, int index)
        {
            // CAML Or takes exactly two conditions, so the ids are nested in pairs. When more than
            // two ids remain from index, an outer Or is opened whose first child is the recursive
            // filter for the ids from index+2 and whose second child is the pair at index and
            // index+1.
            bool recursionNeeded = shpItemIds.Count - index > 2;
            if(recursionNeeded)
            {
                writer.WriteStartElement("Or");
            }

            // limit marks the end of this call's pair. With 3 ids: index 0 opens an Or and
            // recurses at index 2, which writes Eq(id2) alone; then Or(Eq(id0), Eq(id1)) is
            // written and the outer Or is closed, giving Or(Eq2, Or(Eq0, Eq1)). With 5 ids the
            // result is Or(Or(Eq4, Or(Eq2, Eq3)), Or(Eq0, Eq1)).
            int limit = Math.Min(shpItemIds.Count, index + 2);
            if (limit < shpItemIds.Count)
            {
                WriteFilter(writer, shpItemIds, (index + 2));
            }

            // A single remaining id is written as a bare Eq; two ids get their own Or.
            bool needsOrAndEq = limit - index > 1;
            if(needsOrAndEq)
            {
                writer.WriteStartElement("Or");
            }

            // Writes one or two Eq elements.
            for (int i = index; i < limit; i++)
            {
                XmlNode id = shpItemIds[i];
                WriteEqFilter(writer, id);
            }

            if (needsOrAndEq)
            {
                writer.WriteEndElement(); //Or
            }

            // Closes the outer Or opened at the start, after both of its children.
            if (recursionNeeded)
            {
                writer.WriteEndElement(); //Or
            }

        }


        #endregion
        #endregion

        #region Command: ResetDbxlVersion
        /// <summary>
        /// Rewrites the version pseudo-attribute of the named processing instruction in a data
        /// source. With version "5", the text version="3" becomes version="5"; an empty version
        /// removes the version="…" text; text without a digit-only version is kept as it is. Once
        /// found, the instruction is deleted and inserted again before the root element.
        /// </summary>
        public static void ResetDbxlVersion()
        {
            String[] requiredParams = { "?version", "?dsname" };
            ValidateParameters(requiredParams, RESETDBXLVERSION_ERROR_USAGE);

            String version = GetParamValue(RELINK_PARAMETER_VERSION);
            String dsName = GetParamValue(PARAM_DSNAME);
            XPathNavigator dataSource = GetDataSource(dsName);

            XPathNavigator pi = dataSource.SelectSingleNode(
                String.Format("/processing-instruction()[name() = \"{0}\"]", NORREVIK_DBXL_PI_NAME));

            if (pi == null)
            {
                SetError(RESETDBXLVERSION_ERROR_NO_DBXL_PI);
                SetSuccess(SUCCESS_FALSE);
                return;
            }

            // Matches only a double-quoted string of digits, so single quotes or non-numeric
            // values are left alone; IgnoreCase also accepts VERSION="3", and every match is
            // replaced.
            string versionRegex = @"version=""[0-9]+""";
            string piValue = pi.Value;
            string newPiValue = piValue;

            if (Regex.IsMatch(piValue, versionRegex, RegexOptions.IgnoreCase))
            {
                if (string.IsNullOrEmpty(version))
                {
                    newPiValue = Regex.Replace(piValue, versionRegex, string.Empty, RegexOptions.IgnoreCase);
                }
                else
                {
                    newPiValue = Regex.Replace(piValue, versionRegex, @"version=""" + version + @"""", RegexOptions.IgnoreCase);
                }
            }

            XmlDocument xdoc = new XmlDocument();
            // The new instruction is created in a throwaway document; only its navigator is used
            // to copy it into the data source.
            XmlProcessingInstruction newPI = xdoc.CreateProcessingInstruction(NORREVIK_DBXL_PI_NAME, newPiValue);

            if (pi != null)
            {
                pi.DeleteSelf();
            }

            // Inserted before the root element, which puts it in the document prolog.
            dataSource.SelectSingleNode("/*").InsertBefore(newPI.CreateNavigator());
            SetSuccess(SUCCESS_TRUE);
        }
        #endregion

        #region Command: OpenUrlInBrowser
        /// <summary>
        /// Works only when the form is opened in the client; the environment check comes after
        /// parameter validation and before the URL is examined.
        /// </summary>
        public static void OpenUrlInBrowser()
        {
            String[] requiredParams = { PARAM_URL };
            ValidateParameters(requiredParams, OPENURLINBROWSER_ERROR_USAGE);

            string url = GetParamValue(PARAM_URL);

            if (!OpenedInClient())
            {
                throw new RulesLibraryException(OPENURLINBROWSER_ERROR_ENVIRONMENT);
            }

            try
            {
                Uri uri;
                // Accepts only absolute URLs with the http or https scheme; relative paths, file
                // paths and other schemes raise ArgumentException, which the catch turns into the
                // command's error message.
                if (!Uri.TryCreate(url, UriKind.Absolute, out uri)
                    || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                {
                    throw new ArgumentException("Only http and https addresses can be opened.");
                }

                // Process.Start hands the address to the shell, which opens it with the default
                // handler for its scheme.
                Process.Start(url);
                SetSuccess(SUCCESS_TRUE);
            }
            catch (Exception ex)
            {
                throw new RulesLibraryException(String.Format(OPENURLINBROWSER_ERROR, ex.Message));
            }
        }
        #endregion

        #region Command: ModifySqlQuery
        /// <summary>
        /// Appends the where text to the stored command of an ADO query connection, runs the query
        /// once and restores the original command. For example, the command "SELECT * FROM Orders"
        /// with where "WHERE Id = 4" runs as "SELECT * FROM Orders WHERE Id = 4".
        /// </summary>
        public static void ModifySqlQuery()
        {
            String[] requiredParams = { PARAM_DSNAME, "where" };
            ValidateParameters(requiredParams, MODIFYSQLQUERY_ERROR_USAGE);


            string dsName = GetParamValue(PARAM_DSNAME);
            string where = GetParamValue("where");
            DataConnection dc = null;
            try
            {
                // A name that the connection collection cannot resolve throws, and this is
                // reported as data source not found.
                dc = FormHost.DataConnections[dsName];
            }
            catch (Exception)
            {
                throw new RulesLibraryException("Data Source not found.");
            }

            // check if it's a query adapter
            if (dc  is AdoQueryConnection)
            {
                AdoQueryConnection adoQueryConn = dc as AdoQueryConnection;
                if (adoQueryConn != null)
                {
                    string origQuery = adoQueryConn.Command;
                    try
                    {
                        // A single space separates the original command from the appended text, so
                        // where must supply its own keyword such as WHERE or AND.
                        string newQuery = origQuery + " " + where;
                        adoQueryConn.Command = newQuery;
                        // The finally block restores the command even when execution fails, so
                        // later queries on this connection run the original text.
                        adoQueryConn.Execute();
                        SetSuccess(SUCCESS_TRUE);
                    }
                    catch (Exception ex)
                    {
                        throw new RulesLibraryException(String.Format(MODIFYSQLQUERY_ERROR, ex.Message));
                    }
                    finally
                    {
                        // re-set to original query
                        adoQueryConn.Command = origQuery;
                    }
                }
            }
            else
            {
                // Any other connection type, such as a web service connection, is rejected.
                throw new RulesLibraryException(MODIFYSQLQUERY_UNSUPPORTED_CONNECTION_TYPE_ERROR);
            }
        }
        #endregion

        #region Command: GetDayOfYear
        /// <summary>
        /// Returns the 1-based day of the year for a date, defaulting to today; 1 February gives
        /// 32, and 31 December gives 365, or 366 in a leap year.
        /// </summary>
        public static void GetDayOfYear()
        {
            String[] requiredParams = { "?date" };
            ValidateParameters(requiredParams, GETDAYOFYEAR_ERROR_FAILED_TO_GET_DAY);

            // The default is today in the current culture's short date pattern, which
            // DateTime.Parse reads back with the same culture.
            string date = GetParamValue("date", DateTime.Today.ToShortDateString());
            try
            {
                DateTime iDate = DateTime.Parse(date);
                string strDayOfYear = iDate.DayOfYear.ToString();
                SetResult(strDayOfYear);
                SetSuccess(SUCCESS_TRUE);
            }
            catch (Exception ex)
            {
                // Parse failures are rethrown with the parser's message passed as an argument.
                throw new RulesLibraryException(GETDAYOFYEAR_ERROR_FAILED_TO_GET_DAY, new String[] { ex.Message });
            }
        }
        #endregion

        #region Command: AttachToSharePointList
        /// <summary>
        /// Reads the attachment parameters and dispatches to the browser or the client
        /// implementation. Only the client path requires a data connection name; both require id
        /// and xpath. id must parse as an integer such as "12", and uniqueName "yes" in any letter
        /// case selects the unique name format; any other value uses the default format.
        /// </summary>
        public static void AttachToSharePointList()
        {
            String[] requiredParams = null;

            if (UseBrowserAPIs())
            {
                requiredParams = new String[] { "?dsname", "?url", "?guid", "id",
                                "xpath", "?name", "?uniqueName" };
            }
            else
            {
                requiredParams = new String[] { PARAM_DSNAME, "?url", "?guid", "id",
                                "xpath", "?name", "?uniqueName" };
            }
            ValidateParameters(requiredParams, ATTACHTOSHAREPOINTLIST_ERROR_USAGE);

            String dsname 		= GetParamValue(PARAM_DSNAME);
            String url    		= GetParamValue(PARAM_URL, "");
            String guid   		= GetParamValue("guid", "");
            String id     		= GetParamValue("id", "");
            String xpath  		= GetParamValue("xpath");
            String name   		= GetParamValue(INFOPATH_URN_ATTRIBUTE, "");
            String uniqueName   = GetParamValue("uniqueName", "no");
            int iID;
            if (!int.TryParse(id, out iID))
            {
                throw new RulesLibraryException(ATTACHTOSHAREPOINTLIST_ERROR_INVALID_ID);
            }
            
            string attFormat = ATTACHTOSHAREPOINTLIST_FORMAT_DEFAULT;
            if (string.Equals(uniqueName, "yes", StringComparison.InvariantCultureIgnoreCase))
            {
                attFormat = ATTACHTOSHAREPOINTLIST_FORMAT;
            }

            Guid g;
            // The browser path gets the parsed Guid and integer id, while the client path gets the
            // original guid and id text.
            ValidateGuid(guid, out g);
			
			if (UseBrowserAPIs())
            {
                AttachToSharePointList_Browser(dsname, url, g, iID, xpath, name, attFormat);
            }
            else
            {
                AttachToSharePointList_Client(dsname, url, guid, id, xpath, name, attFormat);
            }
        }

        private static void AttachToSharePointList_Client(String dsname, String url, String guid, String id,
            String xpath, String name, String nameFormat)
        {
            // Resolves xpath against the data source from GetDataSource(null) to get the set of
            // file nodes to upload, then delegates to the overload that takes that node set.
            XPathNodeIterator attachmentNodes = GetValidNodeSet(GetDataSource(null), xpath, ERROR_INVALID_XPATH);
            AttachToSharePointList_Client(dsname, url, guid, id, attachmentNodes, name, nameFormat);
        }

        /// <summary>
        /// For each file node, fills the connection's query fields and executes it; a blank node
        /// sets an error and is skipped without stopping the loop. The finally block puts back the
        /// service URL held in origUri and the listName value saved by SetQueryFields, so the
        /// connection is reset even when an upload throws.
        /// </summary>
        private static void AttachToSharePointList_Client(String dsname, String url, String guid, String id,
            XPathNodeIterator attachmentNodes, String name, String nameFormat)
        {
            if (String.IsNullOrEmpty(nameFormat))
            {
                nameFormat = ATTACHTOSHAREPOINTLIST_FORMAT_DEFAULT;
            }

            VerifyDataConnectionExists(dsname);
            // The cast requires the named connection to be a web service connection; any other
            // type throws InvalidCastException.
            WebServiceConnection ws = (WebServiceConnection)FormHost.DataConnections[dsname];
            ConfigureWebServiceConnection(ws, url);
            try
            {

            foreach (XPathNavigator node in attachmentNodes)
            {
                if (String.IsNullOrEmpty(node.Value))
                {
                    SetError(ATTACHTOSHAREPOINTLIST_BLANK_FIELD);
                    SetSuccess(SUCCESS_FALSE);
                }
                else
                {
                    string base64data = node.Value;
                    string fileName;
                    string extension;
                    int length;
                    byte[] attachment;
                    // Splits the field value into file name, extension, length and file bytes.
                    GetBase64Values(base64data, out fileName, out extension, out length, out attachment);

                    if (!String.IsNullOrEmpty(name))
                    {
                        // A supplied name replaces the base name but keeps the file's extension,
                        // e.g. name "Report" with extension "pdf" gives "Report.pdf".
                        fileName = name + "." + extension;
                    }

                    // The unformatted name is kept in origAttName for the image attribute that
                    // AddAttachment_Client sets.
                    origAttName = fileName;
                    // The format receives the current time as {0} and the file name as {1}.
                    fileName = String.Format(nameFormat, DateTime.Now ,fileName);

                    // The query fields are filled before each Execute in AddAttachment_Client,
                    // which passes null as its input.
                    SetQueryFields(dsname, guid, id, fileName, attachment);
                    AddAttachment_Client(ws, node);
                }
            }
            
            }
            finally
            {
                ws.ServiceUrl = origUri;
                FormHost.DataSources[((DataConnection)(ws)).Name].
                    CreateNavigator().SelectSingleNode("//*[starts-with(local-name(), 'listName')]").SetValue(origListName);
            }
        }

        /// <summary>
        /// Executes the web service and writes the site URL plus the returned AddAttachmentResult
        /// as the result. For nodes that carry both image attributes, it also replaces the file
        /// content with a nil marker and sets the original name and the new link.
        /// </summary>
        private static void AddAttachment_Client(WebServiceConnection ws, XPathNavigator node)
        {
            XmlDocument xout = new XmlDocument();
            XmlDocument xerr = new XmlDocument();

            XPathNavigator nav = xout.CreateNavigator();
            XPathNavigator nav_err = xerr.CreateNavigator();
            try
            {
                ws.Execute(null, nav, nav_err);
                XPathNavigator nav_result = nav.SelectSingleNode("//*[starts-with(local-name(), 'AddAttachmentResult')]");

                string newUri = ws.ServiceUrl.ToString();
                GetSharePointSite(ref newUri);

                // Joins the trimmed site URL and the returned value; when there is no result node,
                // only the site URL is returned.
                string result = newUri + (nav_result != null ? nav_result.Value : "");

                SetResult(result);

                if (ImageAttributesExist(node))
                {
                    // Moves to the field's first child, its base64 content, and deletes it;
                    // DeleteSelf leaves the navigator on the parent field, so the attribute calls
                    // that follow act on the field itself.
                    node.MoveToFirstChild();
                    node.DeleteSelf();
                    // Marks the now empty field with xsi:nil set to SUCCESS_TRUE.
                    node.CreateAttribute("xsi", "nil", XSL_NAMESPACE_URI_NIL, SUCCESS_TRUE);
                    node.SelectSingleNode(QDIMAGE_ATTRIBUTE_XPATH_QRULESFILENAME).SetValue(origAttName);
                    node.SelectSingleNode(QDIMAGE_ATTRIBUTE_XPATH_QRULESLINK).SetValue(result);
                }

                SetSuccess(SUCCESS_TRUE);
            }
            catch
            {
                // A web service fault is reported with its errorstring when the error document has
                // one; otherwise the original exception is rethrown unchanged.
                XPathNavigator error = nav_err.SelectSingleNode("//*[starts-with(local-name(), 'errorstring')]");

                if (error != null)
                {
                    throw new RulesLibraryException(String.Format(ATTACHTOSHAREPOINTLIST_ERROR_FROM_LIST, error.Value));
                }
                throw;
            }
        }

        /// <summary>
        /// True only when both the file name attribute and the link attribute are present.
        /// </summary>
        private static bool ImageAttributesExist(XPathNavigator node)
        {
            if(node.SelectSingleNode(QDIMAGE_ATTRIBUTE_XPATH_QRULESFILENAME) != null
                && node.SelectSingleNode(QDIMAGE_ATTRIBUTE_XPATH_QRULESLINK) != null)
            {
                return true;
            }
            return false;
        }

        private static void GetSharePointSite(ref String url)
        {
            // Cuts a web service URL back to the site URL by keeping everything before "_vti_bin",
            // so ".../site/_vti_bin/lists.asmx" becomes ".../site/". A URL without "_vti_bin", or
            // one that starts with it, is left unchanged.
            int idx = url.IndexOf("_vti_bin");

            if (idx > 0)
            {
                url = url.Substring(0, idx);
            }
        }

        private static void SetQueryFields(String dsname, String guid, String id, String attName, byte[] file)
        {
            // Each field is the first element whose local name starts with the given text, so the
            // connection's data must contain listName, listItemID, fileName and attachment
            // elements.
            XPathNavigator dataSource = FormHost.DataSources[dsname].CreateNavigator();
            XPathNavigator listName = dataSource.SelectSingleNode("//*[starts-with(local-name(), 'listName')]");
            XPathNavigator itemId = dataSource.SelectSingleNode("//*[starts-with(local-name(), 'listItemID')]");
            XPathNavigator fileName = dataSource.SelectSingleNode("//*[starts-with(local-name(), 'fileName')]");
            XPathNavigator attachment = dataSource.SelectSingleNode("//*[starts-with(local-name(), 'attachment')]");

            // Saved before it is overwritten, so the finally block in
            // AttachToSharePointList_Client can restore it.
            origListName = listName.Value;
            
            // The list name is replaced only when guid passes ValidGuid; otherwise the connection
            // keeps its configured list.
            if (ValidGuid(guid))
            {
                listName.SetValue(guid);
            }
            itemId.SetValue(id);
            fileName.SetValue(attName);
            // The attachment field receives the file bytes encoded again as base64.
            attachment.SetValue(Convert.ToBase64String(file));
        }
#endregion
	}
}
