/*
 * Reads SharePoint list items from an XML document for the shared refresh logic. Item fields are
 * addressed either as attributes with the @ows_ prefix (owssvr data) or as child elements with the
 * d: prefix. Items are found by ID anywhere in the document, the Modified field gives the change
 * time, and lookup columns are detected from AttributeType entries in the same document.
 */
using System;
using System.Xml;

namespace Norrevik.Tools.RulesLibrary
{
    internal class SharePointRefreshProcessorWebService : SharePointRefreshProcessor<XmlNode, XmlNode>
    {
        internal SharePointRefreshProcessorWebService(XmlDocument listData, XmlNamespaceManager namespaces, bool isOwssvrData)
        {
            ListDataDoc = listData;
            NamespaceManager = namespaces;
            IsOwssvrData = isOwssvrData;
            // The prefix is chosen once here. With owssvr data, field Title selects @ows_Title;
            // otherwise it selects d:Title, which needs the d prefix registered in the supplied
            // namespace manager.
            OwssvrPrefix = IsOwssvrData ? "@ows_" : "d:";
        }

        private XmlDocument ListDataDoc;
        private XmlNamespaceManager NamespaceManager;
        private string OwssvrPrefix;
        private bool IsOwssvrData;

        //---------------------------------------------------------------------

        protected const string ERROR_NO_MODIFIED_NODE = "Unable to find Modified field in data source.";

        //---------------------------------------------------------------------

        public XmlNode GetItem(string shpItemId)
        {
            // Returns the first element anywhere in the document whose prefixed ID equals
            // shpItemId, or null, which ProcessChanges treats as an item no longer present.
            var node = ListDataDoc.SelectSingleNode(
                string.Format("//*[{0}ID= '{1}']", OwssvrPrefix, shpItemId), NamespaceManager);
            return node;
        }

        //---------------------------------------------------------------------

        public DateTime? GetModifiedDateTime(XmlNode item)
        {
            var lastModifiedNode = item.SelectSingleNode(string.Format("{0}Modified", OwssvrPrefix), NamespaceManager);
            // A missing Modified field is an error, while an unparsable value returns null, which
            // ProcessChanges treats as a match.
            if (lastModifiedNode == null)
            {
                throw new RulesLibraryException(ERROR_NO_MODIFIED_NODE);
            }
            DateTime modified;
            if (DateTime.TryParse(lastModifiedNode.InnerText, out modified))
            {
                return modified;
            }
            return null;
        }

        //---------------------------------------------------------------------

        public XmlNode GetField(XmlNode item, string name)
        {
            return item.SelectSingleNode(OwssvrPrefix + name, NamespaceManager);
        }

        //---------------------------------------------------------------------

        public string GetFieldValue(XmlNode item, XmlNode field)
        {
            return field != null ? field.InnerText : null;
        }

        //---------------------------------------------------------------------

        public bool IsLookup(XmlNode field)
        {
            // Compares against the field node's full name, such as ows_Region for owssvr
            // attributes. The query runs without a namespace manager and relies on local-name()
            // tests only.
            string xpath = string.Format("//*[local-name() = 'AttributeType'][@name = '{0}' and *[local-name() = 'datatype']/@*[local-name() = 'lookup'] = 'true']", field.Name);
            return ListDataDoc.SelectSingleNode(xpath) != null;
        }

        //---------------------------------------------------------------------

        public string GetFieldRichTextValue(XmlNode item, XmlNode field)
        {
            if (field == null)
                return null;

            // Element data keeps its inner markup, while owssvr attribute data uses the attribute
            // value as it stands.
            if (!IsOwssvrData)
                return field.InnerXml;

            return field.Value;
        }

        //---------------------------------------------------------------------

        public bool IsBoolean(XmlNode field)
        {
            // No field is treated as boolean, so values are copied without being lowercased.
            return false;
        }
    }
}
