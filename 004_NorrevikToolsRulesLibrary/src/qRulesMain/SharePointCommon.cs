/*
 * Shared helpers for SharePoint work: copying a record of list item ids and modification stamps
 * into the form, resolving lists and fields, opening sites and webs around a delegate, and
 * building file names SharePoint accepts. The Perform helpers nest. A list function is wrapped in
 * a web function, which is wrapped in a site function, so the SPSite and SPWeb are opened and
 * disposed around the caller's delegate. Only calls with an empty userName reach the point where
 * the site is opened.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.XPath;
using Microsoft.SharePoint;
using System.Text.RegularExpressions;
using System.IO;

namespace Norrevik.Tools.RulesLibrary
{
    internal class SharePointCommon
    {
        #region Constants

        /// <summary>
        /// Matches any attribute whose local name starts with qRulesLastModified, whatever its
        /// namespace or suffix.
        /// </summary>
        internal const string SHAREPOINTLISTITEM_ATTRIBUTE_XPATH_QRULESLASTMODIFIED = "@*[starts-with(local-name(), 'qRulesLastModified')]";
        internal const string ERROR_LIST_DOES_NOT_EXIST = "List specified does not exist: {0}";

        #endregion

        #region Utility Functions

        internal static void UpdateFormItemList(IEnumerable<XPathNavigator> nodes, XmlNamespaceManager namespaceManager, string pathToIds, Mapping mapping)
        {
            // With pathToIds my:Id, the query becomes my:Id[. != '' and
            // @*[starts-with(local-name(), 'qRulesLastModified')]], which selects non-empty id
            // nodes that carry a last-modified attribute. The query is lazy and runs only in the
            // loop below, after the old entries are deleted.
            var shpListItems = from n in nodes
                               from XPathNavigator item in n.Select(
                                    string.Format("{0}[. != '' and {1}]", pathToIds, SHAREPOINTLISTITEM_ATTRIBUTE_XPATH_QRULESLASTMODIFIED)
                                    , namespaceManager)
                               select item;

            XPathNavigator shpItemsGroup = GetShpItemsGroup(mapping);
            XPathNodeIterator shpItemsIt = shpItemsGroup.Select("SharePointItem");

            // All existing SharePointItem children are removed first, so the group ends up holding
            // only the ids found in this pass.
            if (shpItemsIt.Count > 0)
            {
                Commands.DeleteNodes(shpItemsIt);
            }

            foreach (XPathNavigator item in shpListItems)
            {
                // An id seen twice updates the entry written for its first occurrence, so the last
                // stamp wins.
                UpdateOrAddShpItem(namespaceManager, shpItemsGroup, item);
            }
        }

        private static void UpdateOrAddShpItem(XmlNamespaceManager namespaceManager, XPathNavigator shpItemsGroup, XPathNavigator item)
        {
            string id = item.Value;
            // The attribute is present here because the filter that selected item requires it.
            string lastModified = item.SelectSingleNode(SHAREPOINTLISTITEM_ATTRIBUTE_XPATH_QRULESLASTMODIFIED, namespaceManager).Value;

            XPathNavigator existingItem = shpItemsGroup.SelectSingleNode("SharePointItem[Id='" + id + "']");

            if (null == existingItem)
            {
                AppendSharePointItem(shpItemsGroup, id, lastModified);
            }
            else
            {
                existingItem.SelectSingleNode("LastModified", namespaceManager).SetValue(lastModified);
            }
        }

        private static XPathNavigator GetShpItemsGroup(Mapping mapping)
        {
            XPathNavigator baseNode = mapping.BaseNode;
            XPathNavigator shpItemsGroup = baseNode.SelectSingleNode("SharePointItems");
            if (shpItemsGroup == null)
            {
                // The group is created on first use, so the selections under it never start from
                // null.
                baseNode.AppendChild("<SharePointItems />");
                shpItemsGroup = baseNode.SelectSingleNode("SharePointItems");
            }

            return shpItemsGroup;
        }

        private static void AppendSharePointItem(XPathNavigator shpItemsGroup, string id, string lastModified)
        {
            using (XmlWriter writer = shpItemsGroup.AppendChild())
            {
                writer.WriteStartElement("SharePointItem");
                writer.WriteElementString("Id", id);
                writer.WriteElementString("LastModified", lastModified);
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// The Guid constructor throws on null or badly formed text, and both cases land in the
        /// catch, giving Guid.Empty and false.
        /// </summary>
        internal static bool TryParseGuid(string sGuid, out Guid guid)
        {
            try
            {
                guid = new Guid(sGuid);
                return true;
            }
            catch
            {
                guid = Guid.Empty;
                return false;
            }
        }

        internal static void SetFieldValue(SPListItem listItem, SPField field, object oValue)
        {
            // Fields without an Id are addressed by StaticName, otherwise by Id. GetFieldValue
            // follows the same rule.
            if (field.Id == Guid.Empty)
            {
                listItem[field.StaticName] = oValue;
            }
            else
            {
                listItem[field.Id] = oValue;
            }
        }

        internal static object GetFieldValue(SPListItem listItem, SPField field)
        {
            if (field.Id == Guid.Empty)
            {
                return listItem[field.StaticName];
            }
            else
            {
                return listItem[field.Id];
            }
        }


        internal static SPList GetList(SPWeb web, string listNameOrGuid)
        {
            Guid guid;
            // Text that parses as a GUID is looked up by id, and anything else by list title.
            if (TryParseGuid(listNameOrGuid, out guid))
            {
                return web.Lists[guid];
            }
            else
            {
                return web.Lists[listNameOrGuid];
            }
        }

        internal static void PerformListAction(string siteUrl, string userName, string listNameOrGuid, Action<SPList> listAction)
        {
            // Reuses the function path with the action converted by ToDummyFunction, and drops the
            // returned value.
            PerformListFunction(siteUrl,userName,listNameOrGuid,listAction.ToDummyFunction());
        }

        internal static T PerformListFunction<T>(string siteUrl, string userName, string listNameOrGuid, Func<SPList, T> listFunction)
        {
            // The list is resolved inside the opened web, so listFunction must finish its work
            // before the web and site are disposed.
            Func<SPWeb, T> webFunction = delegate(SPWeb web)
            {
                SPList list = GetList(web, listNameOrGuid);
                if (list == null)
                {
                    throw new RulesLibraryException(string.Format(ERROR_LIST_DOES_NOT_EXIST, listNameOrGuid));
                }
                else
                {
                        return listFunction(list);
                    }
                };

            return PerformWebFunction(siteUrl, userName, webFunction);
        }

        internal static T PerformWebFunction<T>(string siteUrl, string userName, Func<SPWeb, T> webFunction)
        {
            Func<SPSite, T> siteFunc = delegate(SPSite site)
            {
                // Updates are allowed on both the site and the web before webFunction runs.
                site.AllowUnsafeUpdates = true;
                using (SPWeb web = site.OpenWeb())
                {
                    web.AllowUnsafeUpdates = true;
                    return webFunction(web);
                }
            };

            return PerformSiteFunction(siteUrl, userName, siteFunc);
        }

        internal static void PerformSiteAction(string url, string username, Action<SPSite> siteAct)
        {
             PerformSiteFunction(url, username, siteAct.ToDummyFunction());
        }

        internal static T PerformSiteFunction<T>(string url, string userName, Func<SPSite, T> siteFunc)
        {
            return PerformSiteFunctionOrdinary(url, userName, siteFunc);
        }

        private static T PerformSiteFunctionOrdinary<T>(string url, string userName, Func<SPSite, T> siteFunc)
        {
            // A non-empty userName is rejected with ArgumentException before any site is opened.
            if (!string.IsNullOrEmpty(userName))
            {
                throw new System.ArgumentException("SSAPPID option only supported with Admin deploy");
            }
            using (SPSite site = new SPSite(url))
            {
                return siteFunc(site);
            }
        }
        #endregion

        #region SOAP helper functions

        internal static XmlNamespaceManager GetSoapManager()
        {
            XmlNamespaceManager soapMgr = new XmlNamespaceManager(new NameTable());

            soapMgr.AddNamespace("s", "http://schemas.microsoft.com/sharepoint/soap/");
            return soapMgr;
        }


        /// <summary>
        /// Built once for the type from Path.GetInvalidFileNameChars, as one-character strings so
        /// they can be used with string.Replace.
        /// </summary>
        private static readonly string[] InvalidFileNameCharStrings = GetInvalidCharStrings();

        private static string[] GetInvalidCharStrings()
        {
            char[] invalidChars = Path.GetInvalidFileNameChars();
            string[] invalidCharStrings = new string[invalidChars.Length];
            for (int i = 0; i < invalidChars.Length; i++)
            {
                invalidCharStrings[i] = invalidChars[i].ToString();
            }
            return invalidCharStrings;
        }
        internal static string GetValidFileName(string fileName, string fileExtension)
        {
            // ChangeExtension replaces any existing extension before sanitizing, so report.txt
            // with xml gives report.xml.
            string fileNameAndExtension = Path.ChangeExtension(fileName, fileExtension);
            return MakeSharePointFileName(fileNameAndExtension);
        }

        internal static string MakeSharePointFileName(string fileName)
        {
            // Replaces the listed punctuation, a leading or trailing dot, and leading or trailing
            // whitespace with underscores, then collapses runs of dots. For example, a:b..txt
            // becomes a_b..txt and then a_b.txt.
            fileName = Regex.Replace(fileName, @"[#%&\*:;@<>?\\/{|}~\[\]\t]|^\.|\.$|^\s+|\s+$", "_");
            fileName = Regex.Replace(fileName, @"\.{2,}", ".");
            fileName = InvalidFileNameCharStrings.Aggregate(fileName, (current, invalidChar) => current.Replace(invalidChar, "_"));
            const int maxLength = 128;
            // Above 128 characters, the base name is cut to 127 minus the extension length. A
            // 200-character name ending in .xml becomes 123 + 4 = 127 characters. The recursive
            // call sanitizes the shortened name again.
            if (fileName.Length > maxLength)
            {
                string name = Path.GetFileNameWithoutExtension(fileName);
                string ext = Path.GetExtension(fileName);
                string checkedName = name.Substring(0, maxLength - ext.Length - 1);
                string finalName = string.IsNullOrEmpty(ext)
                    ? checkedName : checkedName + ext;
                return MakeSharePointFileName(finalName);
            }
            else
            {
                return fileName;
            }
        }
        #endregion
    }
}
