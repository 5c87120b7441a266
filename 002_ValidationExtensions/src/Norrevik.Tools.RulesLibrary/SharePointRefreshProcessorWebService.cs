/*
 * Reads SharePoint list data held in an XmlDocument for a refresh. Rows can come in owssvr form,
 * where fields are attributes prefixed ows_, or in web service form, where fields are elements in
 * the d: namespace. The prefix is chosen once in the constructor, and every item, field and
 * Modified lookup is built from it.
 */
using System;
using System.Xml;
using System.Xml.XPath;

namespace Norrevik.Tools.RulesLibrary
{
    internal class SharePointRefreshProcessorWebService : SharePointRefreshProcessor<XmlNode, XmlNode>
    {
        /// <summary>
        /// The Web Service data source doesn't live long enough for a query.
        /// So we have to build the document objects ourselves to do the query.
        /// </summary>
        private XmlDocument ListDataDoc;
        /// <summary>
        /// Resolves the prefixes used in every query, so it must define "d" for web service data.
        /// </summary>
        private XmlNamespaceManager NamespaceManager;

        private string OwssvrPrefix;
        private bool IsOwssvrData;

        internal SharePointRefreshProcessorWebService(XmlDocument listData, XmlNamespaceManager namespaces, bool isOwssvrData)
        {
            this.ListDataDoc = listData;
            this.NamespaceManager = namespaces;
            this.IsOwssvrData = isOwssvrData;
            // "@ows_" makes each field lookup select an attribute; "d:" makes it select a child
            // element.
            OwssvrPrefix = (IsOwssvrData ? "@ows_" : "d:");
        }

        protected const string ERROR_NO_MODIFIED_NODE = "Unable to find Modified field in data source.";

        public XmlNode GetItem(string shpItemId)
        {
            // With the owssvr prefix and ID 5, this selects the first element anywhere in the
            // document whose ows_ID attribute equals "5".
            return ListDataDoc.SelectSingleNode(String.Format("//*[{0}ID= '{1}']",
                OwssvrPrefix, shpItemId), NamespaceManager);
        }

        /// <summary>
        /// Throws when the Modified field is missing, but returns null when it is present and not
        /// parseable as a date.
        /// </summary>
        public DateTime? GetModifiedDateTime(XmlNode item)
        {
            XmlNode valueNode = item.SelectSingleNode(String.Format("{0}Modified", OwssvrPrefix), NamespaceManager);
            if (valueNode == null) throw new RulesLibraryException(ERROR_NO_MODIFIED_NODE);

            DateTime valDate;
            if (DateTime.TryParse(valueNode.InnerText, out valDate))
                return valDate;
            else
                return null;
        }

        public XmlNode GetField(XmlNode item, string name)
        {
            return item.SelectSingleNode(OwssvrPrefix + name, NamespaceManager);
        }

        public string GetFieldValue(XmlNode item, XmlNode field)
        {
            if (field != null)
                return field.InnerText;
            else
                return null;
        }

        /// <summary>
        /// Searches the schema for an AttributeType named exactly like the field node, such as
        /// "ows_Title", that is marked lookup "true".
        /// </summary>
        public bool IsLookup(XmlNode field)
        {
            string xpath = string.Format("//*[local-name() = 'AttributeType'][@name = '{0}' and *[local-name() = 'datatype']/@*[local-name() = 'lookup'] = 'true']", field.Name);
            return ListDataDoc.SelectSingleNode(xpath) != null;
        }

        public string GetFieldRichTextValue(XmlNode item, XmlNode field)
        {
            if (field == null)
                return null;

            // An owssvr field is an attribute, so its text value is returned; a web service field
            // is an element, so its inner markup is kept.
            if (IsOwssvrData)
                return field.Value;
            else
            {
                // Internal for Web Service (because we have actual nodes)
                return field.InnerXml;
            }
        }

        #region Interface

        public bool IsBoolean(XmlNode field)
        {
            return false;
        }

        #endregion
    }
}
