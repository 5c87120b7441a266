using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.XPath;
using Norrevik.Tools.RulesLibrary;
using Norrevik.Tools.RulesLibrary.SharePoint;

namespace Norrevik
{
    /// <summary>
    /// Functions for creating CAML update batches out of SharePoint Documents 
    /// and SharePoint Data Grid data.
    /// </summary>
    /// <remarks>
    /// Check <a href="http://msdn.microsoft.com/en-us/library/ms453425.aspx">
    /// this article</a> for batch command structure.
    /// </remarks>
    public static class GenerateBatch
    {
        private const string WRONG_XSN_ERROR = "The attached XML is not the instance of the source XSN file. Please attach the correct XML file.";
        private const string NO_MAPPING_ERROR = "Mapping is missing. Please check the mapping.";

        private const string GENERATE_BATCH_ERROR = "Error occurred generating the batch element \n Details: ";

        /// <summary>
        /// Creates CAML batch from document collection and data according to 
        /// the mapping attached.
        /// </summary>
        /// <param name="nodes">Document nodes to be inserted</param>
        /// <param name="docsNsMgr">The namespace manager, if available</param>
        /// <param name="mapping">Mapping class</param>
        /// <param name="qRulesListId">XPath location of the unique identifier that is used to determine whether or not a record is brand new or
        /// already exists, and should be updated instead of added. If the value in qRulesListId is not empty, an <b>Update</b> operation
        /// will be added to the batch</param>
        /// <param name="folder">
        /// Folder path, URL portion only after the web URL, that the containing list resides. 
        /// </param>
        /// <exception>
        /// Exception is thrown if an error occurs while building the batch.
        /// </exception>
        /// <returns>
        /// Generated <see cref="XmlElement"/>. It represents a CAML Batch, or null if the batch is empty.
        /// </returns>
        internal static System.Xml.XmlElement GenerateBatchElement(IEnumerable<ToMapNode> nodes, 
            System.Xml.XmlNamespaceManager docsNsMgr, Mapping mapping, 
            string qRulesListId, string folder)
        {

            XmlDocument mappingDoc = new XmlDocument();
            mappingDoc.LoadXml(mapping.BaseNode.OuterXml);
            return GenerateBatchElement(nodes, docsNsMgr, mappingDoc, mapping, qRulesListId, folder);
        }

        internal static System.Xml.XmlElement GenerateBatchElement(IEnumerable<ToMapNode> nodes,
            System.Xml.XmlNamespaceManager docsNsMgr, XmlDocument mappingDoc, Mapping mapping,
            string qRulesListId, string folder)
        {

            XmlDocument resultDoc = new XmlDocument();
            XmlElement batchNode = resultDoc.CreateElement("Batch");
            batchNode.SetAttribute("OnError", "Continue");
            if(!string.IsNullOrEmpty(folder))
            {
                batchNode.SetAttribute("RootFolder", folder);
            }
            try
            {
                // Build up the batch element
                BuildBatch(mappingDoc, mapping, nodes, docsNsMgr, qRulesListId, 
                    batchNode);
            }
            catch (Exception e)
            {
                throw new Exception(GENERATE_BATCH_ERROR + e.Message);
            }

            // Return null if there is nothing in the CAML
            return (string.IsNullOrEmpty(batchNode.InnerXml)) ? null : batchNode;
        }

        // 
        // Builds a batch element using data from itemsToMap node. The commands are 'Update' or 'New'. 
        // 
        // ItemsToMap can be both repeating data and/or multiple documents.
        // 
        // Mapping is missing any of the attributes in a field (xpath, 
        // sharepointcolumn), that field will be skipped in a batch.
        // 
        internal static void BuildBatch(XmlDocument mappingDoc, Mapping mapping, 
            IEnumerable<ToMapNode> itemsToMap,
            XmlNamespaceManager docsNsMgr, string qRulesListIdXPath,
            XmlNode batchNode)
        {
            IEnumerable<MappingField> mappingFields = mapping.GetFields();
            string cmd = "New";
            int id = 0;
            int counter = 1;

            // Build XML of Batch element
            foreach (var item in itemsToMap)
            {
                id = 0;
                cmd = "New";

                // See if this is an update
                CheckForUpdate(item.Node, docsNsMgr, qRulesListIdXPath, ref cmd, 
                    ref id);

                using (System.Xml.XmlWriter xWriter = batchNode.CreateNavigator().AppendChild())
                {
                    xWriter.WriteStartElement("Method");
                    xWriter.WriteAttributeString("ID", counter.ToString());
                    xWriter.WriteAttributeString("Cmd", cmd);

                    if (cmd.Equals("Update")) // Add ID column to find the item to Update
                    {
                        WriteCamlField(xWriter, "ID", id.ToString());
                    }

                    // Add fields
                    foreach (MappingField itemField in mappingFields)
                    {
                        AddFieldToBatch(docsNsMgr, item.Node, xWriter, itemField, item.ParentId);
                    }
                    xWriter.WriteEndElement();
                }
                counter++;
            }

            return;
        }
        private static void CheckForUpdate(XPathNavigator item,
            XmlNamespaceManager docsNsMgr, string qRulesListIdXPath,
            ref string cmd, ref int id)
        {
            XPathNavigator Idnode = null;

            if (docsNsMgr != null && !string.IsNullOrEmpty(qRulesListIdXPath))
            {
                Idnode = item.SelectSingleNode(qRulesListIdXPath, docsNsMgr);
                if (Idnode != null && int.TryParse(Idnode.Value, out id) && id != 0)
                {
                    cmd = "Update";
                }
            }
        }

        private static void AddFieldToBatch(XmlNamespaceManager docsNsMgr, XPathNavigator group, XmlWriter xWriter, MappingField field, string parentId)
        {
            bool skip = string.IsNullOrEmpty(field.XPath) || string.IsNullOrEmpty(field.SharePointColumn);
            if (field.IsParentId)
            {
                if (!string.IsNullOrEmpty(field.SharePointColumn) && !string.IsNullOrEmpty(parentId))
                    WriteCamlField(xWriter, field.SharePointColumn, parentId);
            }
            else if (!skip)
            {
                XPathNavigator tgtField = group.SelectSingleNode(field.XPath, docsNsMgr);
                if (tgtField != null)
                {
                    WriteCamlField(xWriter, field.SharePointColumn,
                       GetFieldValue(field, tgtField), field.IsRichText);
                }
            }
        }

        private static string GetFieldValue(MappingField field, XPathNavigator targetField)
        {
            string value = field.IsRichText ? targetField.InnerXml : targetField.Value;

            return value;
        }

        private static void WriteCamlField(XmlWriter xWriter, string column, 
            string value, bool isRichText = false)
        {

            xWriter.WriteStartElement("Field");
            xWriter.WriteAttributeString("Name", column);
            xWriter.WriteAttributeString("RichText", Convert.ToString(isRichText));
            xWriter.WriteValue(value);
            xWriter.WriteEndElement();
        }

    }
}
