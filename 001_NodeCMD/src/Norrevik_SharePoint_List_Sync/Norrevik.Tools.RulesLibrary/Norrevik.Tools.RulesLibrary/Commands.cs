using System;
using System.Xml;
using System.Web;
using System.Text;
using System.Collections;
using System.Security.Cryptography;
using System.IO;
using System.Text.RegularExpressions;

using System.Collections.Generic;
using System.Xml.XPath;

using Microsoft.Office.InfoPath;

namespace Norrevik.Tools.RulesLibrary
{
    /// <summary>
    /// This class contains all the commands in the Rules Library.
    /// </summary>
    partial class Commands
    {

        private static void UpdateFormItemList_Client(string fullIdPath, XmlDocument mapping, XPathNavigator mappingNav)
        {
            //Retrieves all items in current repeating collection which are not empty and carry a last modified attribute
            XPathNodeIterator formItems = FormHost.CreateNavigator().Select(fullIdPath + "[. != '' and @*[starts-with(local-name(), 'qRulesLastModified')]]"
                                                                , FormHost.NamespaceManager);

            //This navigator is used to verify whether the SharePointItems node has been created in the mapping.
            XPathNavigator mappingNavigator = mapping.CreateNavigator().SelectSingleNode("//SharePointItems");
            if (mappingNavigator == null)
            {
                //If the SharePointItems node was not found, it is created and then it is retrieved by the navigator.
                XmlElement sharePointItems = mapping.CreateElement("SharePointItems");
                mapping.DocumentElement.AppendChild(sharePointItems);
                mappingNavigator = mapping.CreateNavigator().SelectSingleNode("//SharePointItems");
            }

            XPathNodeIterator sharePointItems1 = mappingNavigator.Select("//SharePointItem");
            //Removes the stored SharePointItems/SharePointItem entries; they are rebuilt below from the items of the repeating element.
            if (sharePointItems1.Count > 0)
            {
                DeleteNodes(sharePointItems1);
            }

            //Loops through every form Item and validates with the mapping file to maintain values unique/same
            foreach (XPathNavigator item in formItems)
            {
                string itemId = item.Value;
                string lastModified = item.SelectSingleNode(SHAREPOINTLISTITEM_ATTRIBUTE_XPATH_QRULESLASTMODIFIED, FormHost.NamespaceManager).Value;
                //this navigator uses the itemId to verify whether it has been stored in the mapping file.
                XPathNavigator sharePointItem = mappingNavigator.SelectSingleNode("SharePointItem[Id='" + itemId + "']");

                if (sharePointItem == null)
                {//If it has not been stored, creating the variables and adding the nodes to the mapping file.
                    XmlElement sharePointItemElement = mapping.CreateElement("SharePointItem");
                    XmlElement sharePointItemId = mapping.CreateElement("Id");
                    XmlElement sharePointItemLastModified = mapping.CreateElement("LastModified");
                    sharePointItemElement.AppendChild(sharePointItemId);
                    sharePointItemElement.LastChild.AppendChild(mapping.CreateTextNode(itemId));
                    sharePointItemElement.AppendChild(sharePointItemLastModified);
                    sharePointItemElement.LastChild.AppendChild(mapping.CreateTextNode(lastModified));
                    mapping.SelectSingleNode("//SharePointItems").AppendChild(sharePointItemElement);
                }
                else
                {//Else, if it has been stored, it replaces the values in every element using the mapping navigator.
                    sharePointItem.SelectSingleNode("LastModified", FormHost.NamespaceManager).SetValue(lastModified);
                }
            }
            DeleteNodes(mappingNav, "//SharePointItems");
            mappingNav.SelectSingleNode("//*[starts-with(local-name(), 'myFields')]").AppendChild(mappingNavigator);
        }
        private static void ProcessChanges_Client(string id, XmlDocument mapping, XmlDocument listDataDoc)
        {
            //Variable creation
            StringBuilder result = new StringBuilder();
            XmlNamespaceManager ns = new XmlNamespaceManager(mapping.NameTable);
            ns.AddNamespace("my", mapping.DocumentElement.NamespaceURI);
            XmlNode mappings = mapping.SelectSingleNode("my:myFields/my:Mappings", ns);
            IEnumerable currentMapping = mappings.SelectNodes("my:Mapping", ns);
            XmlNodeList sharePointItemNode = mapping.SelectNodes("//SharePointItem");
            foreach (XmlNode item in sharePointItemNode)
            {//Loops through every item in the mapping
                string itemId = item.SelectSingleNode("Id").InnerText;
                string lastModified = item.SelectSingleNode("LastModified").InnerText;

                XmlNode currentListItem = listDataDoc.SelectSingleNode("//*[@ows_ID= '" + itemId + "']");
                //Verifies whether the item exists in the SharePoint List.
                if (currentListItem != null)
                {//If it does, it is verified
                    #region Get and Parse Last Modified Date
                    XmlNode ows_Modified = currentListItem.SelectSingleNode("@ows_Modified");
                    DateTime.TryParse(ows_Modified == null ? "" : ows_Modified.Value, out DateTime siteLastModified);
                    DateTime.TryParse(lastModified, out DateTime formLastModified);
                    #endregion
                    if (formLastModified < siteLastModified)
                    {//If the item modified in the mapping is older than the item in the SharePointList then the new item is updated/deleted
                        //Item ID is added to result
                        result.Append("Item " + itemId + " does not match. ");
                        if (isUpdate)
                        {
                            XPathNavigator nav = null;
                            if (isRepeatingRefresh)
                            {
                                nav = FormHost.MainDataSource.CreateNavigator().SelectSingleNode(string.Format("{0}[{1} = '{2}']", repeatingGroupPathRefresh, id, itemId), FormHost.NamespaceManager);
                            }
                            else
                            {
                                nav = FormHost.MainDataSource.CreateNavigator();
                            }
                            if (nav != null)
                            {//If the nav is not null it selects the node of the mapping being modified in the form.
                                foreach (XmlNode map in currentMapping)
                                {//Loops through every mapping
                                    //Gets the values of formField and SharePoint Column in the map
                                    string formField = map.SelectSingleNode("my:FormField", ns).InnerText;
                                    string sPField = map.SelectSingleNode("my:SharePointColumn", ns).InnerText;
                                    //Gets the node of the attribute IsRichText in the map
                                    XmlNode richText = map.SelectSingleNode("my:FormField", ns).Attributes.GetNamedItem("my:IsRichText");
                                    if (!formField.Equals(string.Empty) && !sPField.Equals(string.Empty))
                                    {
                                        //Defines primary variables
                                        XPathNavigator sharePointNav = null;
                                        XmlNode nextItem = null;
                                        //Defines the variables from the list data that will be updated in the form
                                        //sharepointnav is the xpathNavigator made from the form node which will be updated
                                        //nextitem is the xmlnode which will be taken from the list fields for the new data.
                                        if ((sharePointNav = nav.SelectSingleNode(formField, FormHost.NamespaceManager)) != null)
                                        {
                                            if ((nextItem = currentListItem.SelectSingleNode("@ows_" + sPField)) != null)
                                            {
                                                if (richText != null && richText.InnerText.ToLower().Equals(SUCCESS_TRUE))
                                                {
                                                    //If its selected as rich text, the form field is updated using the list data as xhtml
                                                    //Quotes all attribute values so the markup can be parsed
                                                    Regex p = new Regex("(?<=<(?:[^<>\"]*\"[^\"]*\")*[^<>\"]*\\w+\\s*=\\s*)(?!\")[^\\s>]*(?=[^<>]*>)");
                                                    string input = nextItem.Value;
                                                    input = p.Replace(input, "\"$0\"");
                                                    input = input.Replace("&nbsp;", "&#xA0;");
                                                    try
                                                    {
                                                        XPathNodeIterator selectedNode = sharePointNav.SelectChildren(XPathNodeType.All);
                                                        DeleteNodes(selectedNode);
                                                        if (!string.IsNullOrEmpty(input))
                                                        {
                                                            sharePointNav.AppendChild("<div xmlns=\"http://www.w3.org/1999/xhtml\">" + input + "</div>");
                                                        }
                                                    }
                                                    catch (Exception)
                                                    {
                                                        result.Append(string.Format(REFRESHSHAREPOINTLISTITEMS_UNABLE_TO_UPDATE_RT_NODE, itemId) + " ");
                                                    }
                                                }
                                                else
                                                {//If no richtext is found, the form value is replaced with the list data using innertext
                                                    sharePointNav.SetValue(nextItem.InnerText);
                                                }
                                            }
                                        }
                                    }
                                }
                                //After replacing, the last modified is replaced in the form field of the node being modified.
                                XPathNavigator lastModifiedNode = nav.SelectSingleNode(id + "/@*[starts-with(local-name(), 'qRulesLastModified')]", FormHost.NamespaceManager);
                                if (lastModifiedNode != null)
                                {//If modified is found, the value is saved.
                                    lastModifiedNode.SetValue(siteLastModified.ToString("yyyy-MM-dd HH:mm:ss"));
                                }
                                else
                                {
                                    //If the lastModified node could not be found the item is not saved
                                    SetResult(REFRESHSHAREPOINTLISTITEMS_UNABLE_TO_FIND_LASTMODIFIED_ATT);
                                    SetSuccess(SUCCESS_FALSE);
                                }
                            }
                        }
                    }
                }
                else
                {//If the item has been deleted in the SharePointList, the item is deleted in the form.
                    result.Append("Item " + itemId + " is no longer present in SharePoint List. ");
                    if (isUpdate)
                    {
                        XPathNavigator nav = null;
                        if (isRepeatingRefresh)
                        {
                            nav = FormHost.MainDataSource.CreateNavigator().SelectSingleNode(string.Format("{0}[{1} = '{2}']", repeatingGroupPathRefresh, id, itemId), FormHost.NamespaceManager);
                            if (nav != null)
                            {
                                nav.DeleteSelf();
                            }
                        }
                        else
                        {
                            nav = FormHost.MainDataSource.CreateNavigator();
                            nav.SelectSingleNode(id, FormHost.NamespaceManager).SetValue("");
                            result.Append("Delete not available for non-repeating items. Id field has been cleared. ");
                        }
                    }
                }
            }
            SetResult(result.ToString());
        }
        private static XmlDocument GenerateSharePointListData_Client(string dsname, XmlDocument mapping)
        {
            //This function loads the list data from the secondary data source and applies a filter to retrieve those items which have ID = itemId
            XmlDocument returnDoc = new XmlDocument();

            returnDoc.LoadXml("<data></data>");
            XmlNode root = returnDoc.DocumentElement;
            FileQueryConnection queryConnection = (FileQueryConnection)FormHost.DataConnections[dsname];
            string orginalFileLocation = queryConnection.FileLocation;

            string listGuid = GetValueFromMapping(mapping, "//*[starts-with(local-name(), 'ListCollection')]");
            string url = GetValueFromMapping(mapping, "/my:myFields/my:SharePointListURL");

            string FileLocation = UpdateFileLocation_Client(orginalFileLocation, listGuid, url);
            XmlNodeList mappedIds = mapping.SelectNodes("//SharePointItem/Id");

            try
            {
                foreach (XmlNode node in mappedIds)
                {
                    //Generates the list data based on the ids stored in the mapping
                    string itemId = node.InnerText;
                    string filter = "&FilterField1=ID&FilterValue1=" + itemId;
                    queryConnection.FileLocation = FileLocation + filter;
                    queryConnection.Execute();

                    XPathNavigator navigateList = FormHost.DataSources[dsname].CreateNavigator().SelectSingleNode("/xml/rs:data/z:row", FormHost.NamespaceManager);
                    if (navigateList != null)
                    {
                        XmlElement dataRow = returnDoc.CreateElement("dataRow");
                        dataRow.InnerXml = navigateList.OuterXml;
                        root.AppendChild(dataRow);
                    }
                }
            }
            finally
            {
                queryConnection.FileLocation = orginalFileLocation;
            }
            return returnDoc;
        }
        private static string UpdateFileLocation_Client(string fileLocation, string listGuid, string url)
        {
            //This function builds the fileLocation from the list data connection
            string currentInXml = System.Web.HttpUtility.UrlDecode(fileLocation);

            if (!string.IsNullOrEmpty(listGuid) && !string.IsNullOrEmpty(url))
            {
                listGuid = "List=" + listGuid + "&Query=*";
                //These regex are used to replace the url and the guid
                string regexURl = ".+?(?=/_vti_bin)";
                string regexListGuid = "List={.+?(?=&)";

                //Builds the new location
                currentInXml = Regex.Replace(Regex.Replace(currentInXml, regexListGuid, listGuid), regexURl, url);
            }
            return currentInXml;
        }

        /// <summary>
        /// The ClearErrors command clears all errors in the Errors collection.
        /// </summary>
        public static void ClearErrors()
        {
            //This command takes no parameters.
            string[] paramNames = null;
            //Validates the arguments passed in.
            ValidateParameters(paramNames, CLEARERRORS_ERROR_USAGE);
            //Clears all errors
            FormHost.Errors.DeleteAll();
            //Set command as success.
            SetSuccess(SUCCESS_TRUE);
        }

        /// <summary>
        /// The DelimitedList command converts a repeating data-bound control into a delimited 
        /// string and returns it as the return value of the rule.
        /// </summary>
        public static void DelimitedList()
        {
            //Store the arguments in an array.
            string[] paramNames =
            {
                /* 0 */     "?dsname",
                /* 1 */     "xpath",
                /* 2 */     "?separator",
                /* 3 */     "?space"
            };
            //Validates the arguments passed in.
            ValidateParameters(paramNames, DELIMITEDLIST_ERROR_USAGE);
            //Get the main parameters
            string dsname = GetParamValue(PARAM_DSNAME);
            string xpath = GetParamValue("xpath");
            string separator = GetParamValue("separator", ";");
            string includeSpace = GetParamValue("space");
            //The separator cannot be empty -- however, it will only get
            //into this scenario if the user explicitly sets it as "".
            //Most probably, the user will not specify this parameter at all,
            //    which will mean that it will default to the separator by default.
            if (string.IsNullOrEmpty(separator))
            {
                throw new RulesLibraryException(DELIMITEDLIST_ERROR_USAGE);
            }
            else if (!string.IsNullOrEmpty(includeSpace))
            {
                //The includeSpace parameter can only be: "before", "after" or "both". 
                //Any other variable will cause an error.
                switch (includeSpace.ToLower())
                {
                    case "before":
                        separator = " " + separator;
                        break;
                    case "after":
                        separator += " ";
                        break;
                    case "both":
                        separator = " " + separator + " ";
                        break;
                    default:
                        throw new RulesLibraryException(DELIMITEDLIST_ERROR_USAGE);
                }
            }
            //Store the repeating control's nodes
            XPathNodeIterator nodes = GetValidNodeSet(
                                            GetDataSource(dsname),
                                            xpath,
                                            ERROR_INVALID_XPATH
                                        );
            //Convert the nodes into a list of strings.
            List<string> nodeList = new List<string>();
            try
            {
                foreach (XPathNavigator nav in nodes)
                {
                    //Add the node value to the string list
                    nodeList.Add(nav.Value);
                }
                //The result becomes a delimited string separated using the separator.
                SetResult(string.Join(separator, nodeList.ToArray()));
                SetSuccess(SUCCESS_TRUE);
            }
            catch
            {
                throw new RulesLibraryException(DELIMITEDLIST_ERROR);
            }
        }

        /// <summary>
        /// The CopyRichText command copies rich text from the source node and places it in the destination node.
        /// </summary>
        public static void CopyRichText()
        {
            //Store the arguments in an array.
            string[] paramNames =
            {
                /* 0 */     "?dsnamesrc",
                /* 1 */     "xpathsrc",
                /* 2 */     "?dsnamedest",
                /* 3 */     "xpathdest"
            };
            //Validates the arguments passed in.
            ValidateParameters(paramNames, COPYRICHTEXT_ERROR_USAGE);
            //Stores and return data sources, validating dsnames
            string dsNameSrc = GetParamValue("dsnamesrc");
            string xpathSrc = GetParamValue("xpathsrc");
            string dsNameDest = GetParamValue("dsnamedest");
            string xpathDest = GetParamValue("xpathdest");
            XPathNavigator sourceData = GetDataSource(dsNameSrc);
            XPathNavigator destData = GetDataSource(dsNameDest);
            XPathNavigator sourceNode = GetValidNode(sourceData, xpathSrc, COPYRICHTEXT_ERROR_FAILED_TO_SELECT_SOURCE_NODE);
            XPathNavigator destNode = GetValidNode(destData, xpathDest, COPYRICHTEXT_ERROR_FAILED_TO_SELECT_DESTINATION_NODE);
            try
            {
                //When copying empty values from rich text controls to the repeating table of the 
                //secondary data source, if we just copy the string as is it creates an empty
                //span element in the returned data connection result that causes old values to 
                //persist in the table. To fix this, we make span element empty
                if (sourceNode.InnerXml == string.Empty)
                {
                    destNode.SetValue(string.Empty);
                }
                else
                {
                    destNode.InnerXml = sourceNode.InnerXml;
                    MakeNonEmptySpanNodes(destNode);
                }

            }
            catch (Exception ex)
            {
                throw new RulesLibraryException(COPYRICHTEXT_ERROR_FAILED_TO_COPY, ex);
            }

            SetSuccess(SUCCESS_TRUE);

        }
        /// <summary>
        /// Is used in CopyRichText -- sets a value on empty span nodes in the event that the data set using innerxml
        /// contains empty span elements that will cause values to persist in a for-each control.
        /// </summary>
        /// <param name="nav">The destination node that was modified by the CopyRichText command</param>
        private static void MakeNonEmptySpanNodes(XPathNavigator nav)
        {
            XPathNodeIterator spans = nav.SelectDescendants("span", "http://www.w3.org/1999/xhtml", false);


            while (spans.MoveNext())
            {
                XPathNavigator file = spans.Current;
                if (file.IsEmptyElement)
                {
                    file.SetValue("");
                }
            }
        }


        /// <summary>
        /// The DateDiff command finds the difference between two dates in the component of 
        /// days, h, m, s or ms.
        /// </summary>
        public static void DateDiff()
        {
            //Store the arguments in an array.
            string[] paramNames =
            {
                /* 0 */     "date1",
                /* 1 */     "date2",
                /* 2 */     "component"
            };
            //Validates the arguments passed in.
            ValidateParameters(paramNames, DATEDIFF_ERROR_USAGE);
            string date1 = GetParamValue("date1");
            string date2 = GetParamValue("date2");
            string component = GetParamValue("component");
            //attempts to parse the dates
            DateTime dt1;
            try
            {
                dt1 = DateTime.Parse(date1);
            }
            catch
            {
                throw new RulesLibraryException(DATEDIFF_ERROR_DATE1_INVALID);
            }
            DateTime dt2;
            try
            {
                dt2 = DateTime.Parse(date2);
            }
            catch
            {
                throw new RulesLibraryException(DATEDIFF_ERROR_DATE2_INVALID);
            }
            try
            {
                TimeSpan result = dt1.Subtract(dt2);

                switch (component.ToLower())
                {
                    case "days":
                    case "d":
                        int d = result.Days;
                        SetResult(d.ToString());
                        SetSuccess(SUCCESS_TRUE);
                        break;
                    case "weekdays":
                        int wd = GetWeekdays(dt1, dt2);
                        SetResult(wd.ToString());
                        SetSuccess(SUCCESS_TRUE);
                        break;
                    case "h":
                    case "hours":
                        int h = result.Hours;
                        SetResult(h.ToString());
                        SetSuccess(SUCCESS_TRUE);
                        break;
                    case "m":
                    case "minutes":
                        int m = result.Minutes;
                        SetResult(m.ToString());
                        SetSuccess(SUCCESS_TRUE);
                        break;
                    case "s":
                    case "seconds":
                        int s = result.Seconds;
                        SetResult(s.ToString());
                        SetSuccess(SUCCESS_TRUE);
                        break;
                    case "ms":
                    case "milliseconds":
                        int ms = result.Milliseconds;
                        SetResult(ms.ToString());
                        SetSuccess(SUCCESS_TRUE);
                        break;
                    case "td":
                    case "totaldays":
                        double tDays = result.TotalDays;
                        SetResult(tDays.ToString());
                        SetSuccess(SUCCESS_TRUE);
                        break;
                    case "th":
                    case "totalhours":
                        double tHours = result.TotalHours;
                        SetResult(tHours.ToString());
                        SetSuccess(SUCCESS_TRUE);
                        break;
                    case "tm":
                    case "totalminutes":
                        double tMinutes = result.TotalMinutes;
                        SetResult(tMinutes.ToString());
                        SetSuccess(SUCCESS_TRUE);
                        break;
                    case "ts":
                    case "totalseconds":
                        double tSeconds = result.TotalSeconds;
                        SetResult(tSeconds.ToString());
                        SetSuccess(SUCCESS_TRUE);
                        break;
                    case "tms":
                    case "totalmilliseconds":
                        double tMilliseconds = result.TotalMilliseconds;
                        SetResult(tMilliseconds.ToString());
                        SetSuccess(SUCCESS_TRUE);
                        break;
                    default:
                        throw new RulesLibraryException(DATEDIFF_ERROR_COMPONENT_INVALID);
                }
            }
            catch
            {
                //Catches the rest of the errors that do not have their own error messages
                //So it assumes the the current error was the Invalid Component
                SetResult(string.Empty);
                SetSuccess(SUCCESS_FALSE);
                SetError(DATEDIFF_ERROR_COMPONENT_INVALID);
            }
        }
        /// <summary>
        /// Calculates the weekday difference between two dates.
        /// </summary>
        /// <param name="dt1">Latest date</param>
        /// <param name="dt2">Earliest date</param>
        /// <returns>An integer of the distance between them.</returns>
        private static int GetWeekdays(DateTime dt1, DateTime dt2)
        {
            //Retrieves the weekday count
            int weekdayCounter = 0;
            TimeSpan totalCount = dt1.Subtract(dt2);
            int diffDays = totalCount.Days;

            DateTime endLoopDate = dt1;
            int multiplier = diffDays < 0 ? -1 : 1;

            while (diffDays != 0)
            {
                endLoopDate = endLoopDate.AddDays(-1 * multiplier);
                if (!IsWeekendDay(endLoopDate))
                {
                    weekdayCounter += multiplier;
                }
                diffDays -= multiplier;
            }

            return weekdayCounter;
        }
        /// <summary>
        /// Checks if a date passed in is a Saturday or Sunday.
        /// </summary>
        /// <param name="dt">The date to check</param>
        /// <returns>True or false depending on whether it is a weekend day.</returns>
        private static bool IsWeekendDay(DateTime dt)
        {
            return dt.DayOfWeek == DayOfWeek.Saturday ||
                        dt.DayOfWeek == DayOfWeek.Sunday;
        }

        /// <summary>
        /// The Decrypt command allows the decryption of data using a stored or submitted 
        /// password.
        /// </summary>
        public static void Decrypt()
        {
            //Store the arguments in an array.
            string[] paramNames =
            {
                /* 0 */     "xpath",
                /* 1 */     "?dsnamepass",
                /* 2 */     "pass",
                /* 3 */     "?clear",
            };
            //Validates the arguments passed in.
            ValidateParameters(paramNames, DECRYPT_ERROR_USAGE);
            //Initialize the actual parameters
            string xpath = GetParamValue("xpath");
            string dsnamepass = GetParamValue("dsnamepass", null);
            string pass = GetParamValue("pass");
            string clear = GetParamValue("clear", "yes");
            //Retrieve the password for the decryption
            XPathNavigator passNav = GetPassword(dsnamepass, 
                pass, 
                "Cannot locate password. Please check command and retry."
            );
            XPathNodeIterator targetDataToDecrypt = GetValidNodeSet(
                FormHost.CreateNavigator(),
                xpath,
                ERROR_INVALID_XPATH
            );
            #region Decryption Process
            foreach (XPathNavigator target in targetDataToDecrypt)
            {
                if (ValidToDecrypt(target, passNav.Value))
                {
                    try
                    {
                        //Some node values cannot be encoded or decoded in Base64 format due to illegal
                        //Base64 encoding. To circumvent this, when we encrypt the data the first time,
                        //we pad it appropriately with equal signs. Then when we decrypt it, we start
                        //by getting rid of the padding from the back, so that no illegal characters are
                        //appended and Base64 encoding is not an issue.
                        string encryptedData = target.Value;
                        if (encryptedData.StartsWith(ENCRYPTED_PREFIX))
                        {
                            //Remove the Padding from the Encrypted Data
                            encryptedData = RemovePrefix(encryptedData, true);
                            encryptedData = UnpadData(encryptedData);
                        }
                        //Decrypt the data using the current password for the decryption.
                        string decrypted = DecryptString(encryptedData, passNav.Value);

                        if (Decrypted(decrypted))
                        {
                            //After decryption, remove the prefix that was added before encryption.
                            target.InnerXml = RemovePrefix(decrypted, false);
                            //Set the success if message data decrypted.
                            SetSuccess(SUCCESS_TRUE);
                        }
                        else
                        {
                            throw new RulesLibraryException(DECRYPT_ERROR_FAILED_TO_DECRYPT);
                        }
                    }
                    catch
                    {
                        //Catches the rest of the errors that do not have their own error messages
                        throw new RulesLibraryException(DECRYPT_ERROR_FAILED_TO_DECRYPT);
                    }
                }
                else
                {
                    SetSuccess(SUCCESS_FALSE);
                    SetError(ENCRYPT_ERROR_NOT_VALID);
                }
            }
            #endregion
            if (!clear.ToLower().Equals("no"))
            {
                passNav.SetValue(string.Empty);
            }
        }
        /// <summary>
        /// Validates whether data has been decrypted and is valid or if it failed to decrypt.
        /// </summary>
        /// <param name="decryptedData">Data which has been decrypted.</param>
        /// <returns>True if it has been decrypted, else false.</returns>
        private static bool Decrypted(string decryptedData)
        {
            bool decrypted = false;
            if (decryptedData.StartsWith(DECRYPTED_PREFIX))
            {
                decrypted = true;
            }
            return decrypted;
        }
        /// <summary>
        /// Removes the prefix from encrypted or decrypted nodes.
        /// </summary>
        /// <param name="data">The value of the node being removed encryption to.</param>
        /// <param name="encrypted">Whether it needs to remove the encrypted prefix or the decrypted prefix.</param>
        /// <returns>Unprefixed string</returns>
        private static string RemovePrefix(string data, bool encrypted)
        {
            if (encrypted && data.StartsWith(ENCRYPTED_PREFIX))
            {
                data = data.Remove(0, ENCRYPTED_PREFIX.Length);
            }
            if (!encrypted && data.StartsWith(DECRYPTED_PREFIX))
            {
                data = data.Remove(0, DECRYPTED_PREFIX.Length);
            }
            return data;
        }
        /// <summary>
        /// Trims the data to a length that is a multiple of four, removing the trailing characters.
        /// </summary>
        /// <param name="decryptedData">Data from which the trailing characters are removed.</param>
        /// <returns>The trimmed data.</returns>
        private static string UnpadData(string decryptedData)
        {
            int mod = decryptedData.Length % 4;
            if (mod > 0)
            {
                decryptedData = decryptedData.Substring(0, decryptedData.Length - mod);
            }
            return decryptedData;
        }
        /// <summary>
        /// Validates whether the data can be decrypted, i.e. the node exists and the password is not empty.
        /// </summary>
        /// <param name="target">The node being decrypted.</param>
        /// <param name="password">The password used to decrypt the data.</param>
        /// <returns>True if valid, else false.</returns>
        private static bool ValidToDecrypt(XPathNavigator target, string password)
        {
            bool valid = false;
            if (target != null && !password.Equals(string.Empty) && !target.Value.Equals(string.Empty))
            {
                valid = true;
            }
            return valid;
        }
        /// <summary>
        /// Decrypts the string by using the Rijndael Manaaged algorithm given a password and a text.
        /// </summary>
        /// <param name="InputText">Text to decrypt</param>
        /// <param name="Password">Password which will be used to decrypt the text.</param>
        /// <returns>Decrypted text.</returns>
        private static string DecryptString(string InputText, string Password)
        {
            RijndaelManaged RijndaelCipher = new RijndaelManaged();
            byte[] EncryptedData = Convert.FromBase64String(InputText);
            byte[] Salt = Encoding.ASCII.GetBytes(Password.Length.ToString());
            PasswordDeriveBytes SecretKey = new PasswordDeriveBytes(Password, Salt);
            ICryptoTransform Decryptor = RijndaelCipher.CreateDecryptor(SecretKey.GetBytes(32), SecretKey.GetBytes(16));
            System.IO.MemoryStream memoryStream = new System.IO.MemoryStream(EncryptedData);
            CryptoStream cryptoStream = new CryptoStream(memoryStream,
                                                                Decryptor,
                                                                CryptoStreamMode.Read);
            byte[] PlainText = new byte[EncryptedData.Length];
            int DecryptedCount = cryptoStream.Read(PlainText, 0, PlainText.Length);
            memoryStream.Close();
            cryptoStream.Close();
            cryptoStream.Clear();
            string DecryptedData = Encoding.Unicode.GetString(PlainText, 0, DecryptedCount);
            return DecryptedData;
        }

        /// <summary>
        /// The Encrypt command allows encryption using the Rijndael Manaaged algorithm given a 
        /// password on the form.
        /// </summary>
        public static void Encrypt()
        {
            //Store the arguments in an array.
            string[] paramNames =
            {
                /* 0 */     "xpath",
                /* 1 */     "?dsnamepass",
                /* 2 */     "pass",
                /* 3 */     "?clear",
                /* 4 */     "?pad",
            };
            //Validates the arguments passed in.
            ValidateParameters(paramNames, ENCRYPT_ERROR_USAGE);
            //Stores variable creation and parameter initialization
            string xpath = GetParamValue("xpath");
            string dsnamepass = GetParamValue("dsnamepass", null);
            string pass = GetParamValue("pass");
            string clear = GetParamValue("clear", "yes");
            string pad = GetParamValue("pad", "no");
            //Retrieve the password used for encryption.
            XPathNavigator passNav = GetPassword(dsnamepass, 
                            pass, 
                            "Cannot locate password. Please check command and retry.");
            XPathNodeIterator targetDataToEncrypt = GetValidNodeSet(
                FormHost.CreateNavigator(),
                xpath,
                ERROR_INVALID_XPATH
            );
            #region Encryption Process
            foreach (XPathNavigator target in targetDataToEncrypt)
            {
                //Validates if it can be encrypted: the node is not null, the data has not already been encrypted and neither it nor the password is empty.
                if (ValidToEncrypt(target, passNav.Value))
                {
                    try
                    {
                        //Encrypts the target node using its InnerXml 
                        string encrypted = EncryptString(AddPrefix(target.InnerXml, false), passNav.Value);

                        if (pad.Equals("yes"))
                        {
                            //If padding is on, adds the prefix and the padding to the encrypted data
                            encrypted = AddPrefix(encrypted, true);
                            encrypted = PadData(encrypted);
                        }
                        target.SetValue(encrypted);
                        SetSuccess(SUCCESS_TRUE);
                    }
                    catch
                    {
                        //Catches the rest of the errors that do not have their own error messages
                        throw new RulesLibraryException(ENCRYPT_ERROR_FAILED_TO_ENCRYPT);
                    }
                }
                else
                {
                    SetSuccess(SUCCESS_FALSE);
                    SetError(ENCRYPT_ERROR_NOT_VALID);
                }
            }
            #endregion
            if (!clear.ToLower().Equals("no"))
            {
                passNav.SetValue(string.Empty);
            }
        }
        /// <summary>
        /// Checks whether the current data can be encrypted, i.e. the current data is not already encrypted, the password is not blank and the data is not empty.
        /// </summary>
        /// <param name="target">Nodeinfo to encrypt.</param>
        /// <param name="password">Password which will be retrieved from the password xpath or value.</param>
        /// <returns>True if valid, else false.</returns>
        private static bool ValidToEncrypt(XPathNavigator target, string password)
        {
            bool valid = false;
            if (target != null && !target.Value.StartsWith(ENCRYPTED_PREFIX) && !password.Equals(string.Empty) && !target.Value.Equals(string.Empty))
            {
                valid = true;
            }
            return valid;
        }
        /// <summary>
        /// Adds an encrypted or decrypted prefix to indicate whether the data is encrypted or not.
        /// </summary>
        /// <param name="data">Data to add the prefix to.</param>
        /// <param name="encrypted">Whether the data was encrypted or not.</param>
        /// <returns>Prefixed string</returns>
        private static string AddPrefix(string data, bool encrypted)
        {
            if (encrypted && !data.StartsWith(ENCRYPTED_PREFIX))
            {
                data = ENCRYPTED_PREFIX + data;
            }
            if (!encrypted && !data.StartsWith(DECRYPTED_PREFIX))
            {
                data = DECRYPTED_PREFIX + data;
            }
            return data;
        }
        /// <summary>
        /// Pads base 64 strings with the equals sign for encryption to remain constant and encoding does not cause problems.
        /// </summary>
        /// <param name="encryptedData">Data being encrypted using the Rijndael managed method.</param>
        /// <returns>The data with padding of equals sign so that the string length modulo 4 = 0.</returns>
        private static string PadData(string encryptedData)
        {
            int mod = encryptedData.Length % 4;
            if (mod > 0)
            {
                encryptedData = encryptedData.PadRight(encryptedData.Length + 4 - mod, '=');
            }
            return encryptedData;
        }
        /// <summary>
        /// Encrypts a string providing an input text and an encryption password in Rijndael mananged algorithm format.
        /// </summary>
        /// <param name="InputText">Text being encrypted.</param>
        /// <param name="Password">Password used for encryption.</param>
        /// <returns>The encrypted string.</returns>
        private static string EncryptString(string InputText, string Password)
        {
            RijndaelManaged RijndaelCipher = new RijndaelManaged();
            byte[] PlainText = System.Text.Encoding.Unicode.GetBytes(InputText);
            byte[] Salt = Encoding.ASCII.GetBytes(Password.Length.ToString());

            PasswordDeriveBytes SecretKey = new PasswordDeriveBytes(Password, Salt);
            ICryptoTransform Encryptor = RijndaelCipher.CreateEncryptor(SecretKey.GetBytes(32), SecretKey.GetBytes(16));
            System.IO.MemoryStream memoryStream = new System.IO.MemoryStream();
            CryptoStream cryptoStream = new CryptoStream(memoryStream,
                                                                Encryptor,
                                                                CryptoStreamMode.Write);
            cryptoStream.Write(PlainText, 0, PlainText.Length);
            cryptoStream.FlushFinalBlock();
            byte[] CipherBytes = memoryStream.ToArray();
            memoryStream.Close();
            cryptoStream.Close();

            string EncryptedData = Convert.ToBase64String(CipherBytes);
            cryptoStream.Clear();
            return EncryptedData;
        }

        /// <summary>
        /// The FilterOwssvr command changes a Data Connection of the "Receive data" type to 
        /// one that can receive arbitrary SharePoint data using OWSSVR.
        /// </summary>
        public static void FilterOwssvr()
        {
            //Store the arguments in an array.
            string[] paramNames =
            {
                /* 0 */     PARAM_DSNAME,
                /* 1 */     "filter",
                /* 2 */     "value",
                /* 3 */     "?delimiter"
            };
            //Validates the arguments passed in.
            ValidateParameters(paramNames, FILTEROWSSVR_ERROR_USAGE);
            //Parameter initialization
            string dsname = GetParamValue(PARAM_DSNAME);
            string filterList = GetParamValue("filter");
            string valueList = GetParamValue("value");
            string delimiter = GetParamValue("delimiter", ",");

            VerifyDataConnectionExists(dsname);

            FilterOwssvr(dsname, filterList, valueList, delimiter);
        }
        /// <summary>
        /// Method which filters the Owssvr data connection's fileLocation LinkCreator with specific items.
        /// </summary>
        /// <param name="dsname">The Data Connection's name which will be filtered.</param>
        /// <param name="filterList">String split by a delimiter which contains a list of filters to apply to SharePoint</param>
        /// <param name="valueList">String split by a delimiter, correlated to the number of filters which contains a list of the values of these filters</param>
        /// <param name="delimiter">The delimiter by which to split the strings.</param>
        private static void FilterOwssvr(string dsname, string filterList, string valueList, string delimiter)
        {
            //Validates the delimiter
            if (delimiter.Length > 1)
            {
                throw new RulesLibraryException(FILTEROWSSVR_ERROR_DELIMITER);
            }
            char delim = delimiter[0];
            //converts the filter list and value list to a string array split by the user defined delimiter.
            string[] filters = filterList.Split(delim);
            string[] values = valueList.Split(delim);
            //Validates that the number of filters and the number of values are the same
            if (filters.Length == values.Length)
            {
                //filterCount is used to calculate the number of filters applied and how many values are used in each filter
                #region LinkCreator

                int filterCount = 1;
                string newLink = "";
                FileQueryConnection queryConnection = (FileQueryConnection)FormHost.DataConnections[dsname];
                foreach (string filter in filters)
                {
                    //For each filter loop, it appends the filter field and filter value pair to the link, e.g. &FilterField1=field&FilterValue1=value
                    string fValue = System.Web.HttpUtility.UrlEncode(values[filterCount - 1].Trim());
                    newLink += "&FilterField" + filterCount + "=" + filter.Trim() + "&FilterValue" + filterCount + "=" + fValue;
                    filterCount++;
                }

                #endregion

                string originalCrudeLink = queryConnection.FileLocation;
                queryConnection.FileLocation = queryConnection.FileLocation + newLink;
                try
                {
                    #region Validation
                    try
                    {
                        //Validates that the new file link is working and executable and sets success true plus the new file link as the result
                        queryConnection.Execute();
                        SetResult(queryConnection.FileLocation);
                        SetSuccess(SUCCESS_TRUE);
                    }
                    catch (Exception ex)
                    {
                        //If the filters are not able to execute it throws an execution message.
                        string executionMessage = string.Format(FILTEROWSSVR_ERROR_EXECUTE, queryConnection.FileLocation, ex.Message);
                        if (ex.InnerException != null) executionMessage += "\r\n\r\nInner exception: " + ex.InnerException.Message;

                        throw new RulesLibraryException(executionMessage);
                    }
                    #endregion
                }
                finally
                {
                    queryConnection.FileLocation = originalCrudeLink;
                }
            }
            else
            {
                throw new RulesLibraryException(FILTEROWSSVR_ERROR_FILTER_FIELD_COUNT_MISMATCH);
            }
        }

        /// <summary>
        /// The FormatDate command formats a date using the .Net format using C#'s DateTime.ToString(formatPattern)
        /// </summary>
        public static void FormatDate()
        {
            //Store the arguments in an array.
            string[] paramNames =
            {
                /* 0 */     "date",
                /* 1 */     "?format"
            };
            //Validates the arguments passed in.
            ValidateParameters(paramNames, FORMATDATE_ERROR_USAGE);
            // The various input parameters
            string date = GetParamValue("date");
            string format = GetParamValue("format", "d");

            try
            {
                //If valid date, it is formatted and set as true
                if (ValidDate(date))
                {
                    DateTime.TryParse(date, out DateTime dt);

                    SetResult(dt.ToString(format));
                    SetSuccess(SUCCESS_TRUE);
                }
                else
                {
                    SetSuccess(SUCCESS_FALSE);
                    SetError(FORMATDATE_ERROR_USAGE);
                }
            }
            catch
            {
                //Catches the rest of the errors that do not have their own error messages
                throw new RulesLibraryException("Failed to format date.");
            }
        }

        /// <summary>
        /// The GetAttachmentAttribute command retrieves the size, filename or file extension 
        /// of an attachment data-bound control.
        /// </summary>
        public static void GetAttachmentAttribute()
        {
            //Store the arguments in an array.
            string[] paramNames =
            {
                /* 0 */     "?dsname",
                /* 1 */     "xpath",
                /* 2 */     "attr"
            };
            //Validates the arguments passed in.
            ValidateParameters(paramNames, GETATTACHMENTATTRIBUTE_ERROR_USAGE);
            //Stores the parameters
            string dsname = GetParamValue(PARAM_DSNAME);
            string xpath = GetParamValue("xpath");
            string attribute = GetParamValue("attr").ToLower();

            //Validates that the attribute is a valid one, else returns an error.
            string[] validAttributes = { INFOPATH_URN_ATTRIBUTE, "ext", "size", "file" };
            if (!((IList)validAttributes).Contains(attribute))
            {
                SetSuccess(SUCCESS_FALSE);
                SetError(GETATTACHMENTATTRIBUTE_ERROR_INVALID_ATTRIBUTE);
                return;
            }

            XPathNavigator data = GetDataSource(dsname);
            XPathNavigator nodeBeingModified = GetValidNode(
                                            data, 
                                            xpath, 
                                            GETATTACHMENTATTRIBUTE_ERROR_FAILED_TO_SELECT_ATTACHMENT
                                        );

            //Checks whether the node being changed is null or its value is blank
            //If it is null or blank, an error message is shown.
            if (nodeBeingModified == null || nodeBeingModified.Value == string.Empty)
            {
                SetSuccess(SUCCESS_FALSE);
                SetError(GETATTACHMENTATTRIBUTE_ERROR_BLANK_ATTACHMENT);
                return;
            }
            //Sets the required variables
            string value = nodeBeingModified.Value;

            GetBase64Values(value, out string temp_urn, out string temp_ext, out int temp_size, out byte[] temp_bytes);
            //Returns the result depending on which attribute was selected.
            switch (attribute)
            {
                case INFOPATH_URN_ATTRIBUTE:
                    SetResult(temp_urn);
                    break;
                case "ext":
                    SetResult(temp_ext);
                    break;
                case "size":
                    SetResult(temp_size.ToString());
                    break;
                case "file":
                    SetResult(Convert.ToBase64String(temp_bytes));
                    break;
            }
            SetSuccess(SUCCESS_TRUE);
        }

        /// <summary>
        /// The GetEnvironment command returns the environment that InfoPath form is 
        /// currently open in (Browser, Mobile or Client).
        /// </summary>
        public static void GetEnvironment()
        {
            //This command takes no parameters.
            string[] paramNames = null;
            //Validates the arguments passed in.
            ValidateParameters(paramNames, GETENVIRONMENT_ERROR_USAGE);
            try
            {
                if (Application.Environment.IsBrowser)
                {
                    SetResult(GETENVIRONMENT_BROWSER);
                    SetSuccess(SUCCESS_TRUE);
                }
                else if (Application.Environment.IsMobile)
                {
                    SetResult(GETENVIRONMENT_MOBILE);
                    SetSuccess(SUCCESS_TRUE);
                }
                else
                {
                    SetResult(GETENVIRONMENT_CLIENT);
                    SetSuccess(SUCCESS_TRUE);
                }
            }
            catch (Exception)
            {
                throw new RulesLibraryException(GETENVIRONMENT_ERROR_FAILED_TO_GET_ENVIRONMENT);
            }
        }

        /// <summary>
        /// The GetErrorCount command returns the number of errors in the Errors collection.
        /// </summary>
        public static void GetErrorCount()
        {
            //This command takes no parameters.
            string[] paramNames = null;
            //Validates the arguments passed in.
            ValidateParameters(paramNames, GETERRORCOUNT_ERROR_USAGE);
            //Loads how many errors the form currently has
            SetResult(FormHost.Errors.Count.ToString());
            //Sets as success true
            SetSuccess(SUCCESS_TRUE);
        }

        /// <summary>
        /// This command returns the current date and time of the machine running the form code.
        /// </summary>
        public static void GetFullDateTime()
        {
            try
            {

                //Store the arguments in an array.
                string[] paramNames =
                {
                    /* 0 */     "?format"
                };

                //Validates the arguments passed in.
                ValidateParameters(paramNames, FORMATDATE_ERROR_USAGE);

                string format = GetParamValue("format", "o");
                string now = DateTime.Now.ToString(format);
                SetResult(now);
                SetSuccess(SUCCESS_TRUE);
            }
            catch (Exception e)
            {
                throw new RulesLibraryException("Failed to format date.", new string[] { e.Message });
            }
        }
    }
}
