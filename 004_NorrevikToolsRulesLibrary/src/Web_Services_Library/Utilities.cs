using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Office.InfoPath;
using System.Xml;
using System.Xml.XPath;
using Norrevik.Tools.RulesLibrary.SharedCode;
using System.Xml.Schema;
using System.Diagnostics;

namespace Norrevik {
    /// <summary>
    /// A set of static functions that are useful to data connections.  Also acts 
    /// as a container class for various constants and constant values.
    /// </summary>
    class Utilities {

        public const string DbxlProcessingInstructionName = "NorrevikDBXL";
        public static XPathNavigator Clone(XPathNavigator node) {
            if (node == null)
                return null;

            XmlDocument doc = new XmlDocument(node.NameTable);
            doc.LoadXml(node.OuterXml);
            return doc.CreateNavigator().SelectSingleNode("/*");
        }

        /// <summary>
        /// Returns a string containing all error messages from the entire 
        /// inner exception stack.
        /// </summary>
        public static string GetError(Exception topException, bool showDetails) {
            StringBuilder builder = new StringBuilder();

            Exception exc = topException;
            while (exc != null) {
                builder.AppendLine(exc.Message);

                if (showDetails) {
                    builder.AppendLine(exc.StackTrace);
                }
                
                exc = exc.InnerException;
            }

            return builder.ToString();
        }

        public static string GetError(Exception topException) {
            return GetError(topException, false);
        }

        public static XPathNavigator GetDbxlPIFromNavigator(XPathNavigator navigator) {
            return navigator.SelectSingleNode("/processing-instruction()[local-name() = 'NorrevikDBXL']");
        }

        public static XPathNavigator GetOrAddDbxlPIFromNavigator(XPathNavigator navigator) {
            XPathNavigator pi = GetDbxlPIFromNavigator(navigator);
            
            // Add the processing instruction if it doesn't exist
            if (pi == null) {
                XmlDocument doc = new XmlDocument();
                XmlProcessingInstruction instruction = doc.CreateProcessingInstruction(DbxlProcessingInstructionName, "docid='-1'");
                XPathNavigator root = navigator.SelectSingleNode("/*");
                root.InsertBefore(instruction.CreateNavigator());

                pi = GetDbxlPIFromNavigator(navigator);
            }

            return pi;
        }

        public static void SetDocumentIDToDbxlPI(XPathNavigator navigator, int docId, string docType, string name, string author, string description) {
            XPathNavigator pi = GetOrAddDbxlPIFromNavigator(navigator);
            
            XmlDocument xdoc = new XmlDocument();
            xdoc.LoadXml("<root docid='' doctype='' name='' author='' description=''/>");
            XmlNode node = xdoc.SelectSingleNode("/root");
            node.SelectSingleNode("@docid").Value = docId.ToString();
            if (string.IsNullOrEmpty(docType)) {
                node.Attributes.Remove(node.Attributes["doctype"]);
            } else {
                node.SelectSingleNode("@doctype").Value = docType;
            }
            node.SelectSingleNode("@name").Value = name;
            node.SelectSingleNode("@author").Value = author;
            node.SelectSingleNode("@description").Value = description;
            string xml = xdoc.InnerXml;
            if (xml.StartsWith("<root ") && xml.EndsWith("/>")) {
                // Need our leading space back -- don't trim.
                xml = xml.Substring(6);
                // remove trailing "/>"
                xml = xml.Substring(0, xml.Length - 2);
                pi.SetValue(xml);
            } else {
                pi.SetValue(string.Format("docid='{0}'", docId)); // the old string
            }
        }

        public static void GetMetaDataFromDbxlPI(XPathNavigator navigator, out string docTypeName, out int docId, out string name, out string author, out string description) {
            name = author = description = docTypeName = string.Empty;
            docId = -1;
            XPathNavigator pi = GetDbxlPIFromNavigator(navigator);
            if (pi == null) {
                // No ID -- no name and namespace either.
                return;
            }

            XmlDocument xdoc = new XmlDocument();
            xdoc.LoadXml(string.Format("<root {0}/>", pi.Value));
            XmlNode node = xdoc.SelectSingleNode("/root/@docid");
            if (node != null) {
                docId = Convert.ToInt32(node.Value);
            }
            node = xdoc.SelectSingleNode("/root/@doctype");
            if (node != null) {
                docTypeName = node.Value.Trim();
            }
            node = xdoc.SelectSingleNode("/root/@name");
            if (node != null) {
                name = node.Value;
            }
            node = xdoc.SelectSingleNode("/root/@author");
            if (node != null) {
                author = node.Value;
            }
            node = xdoc.SelectSingleNode("/root/@description");
            if (node != null) {
                description = node.Value;
            }
        }

        public static string SubmitDocument(string docType, string name, string author, string description, SubmitDocument submitDocument, XPathNavigator xml, out string docId, out string refId) {
            bool success = submitDocument.QuerySubmitDocument(docType, xml.OuterXml, name, author, description, out docId, out refId);

            if (success) {
                SetDocumentIDToDbxlPI(xml, int.Parse(docId), docType, name, author, description);
            } else {
                throw new ApplicationException(submitDocument.GetError());
            }

            return null;
        }

        public static string SubmitDocumentAsUser(string docType, string user, string name, string author, string description, SubmitDocumentAsUser submitDocumentAsUser, XPathNavigator xml, out string docId, out string refId) {
            bool success = submitDocumentAsUser.QuerySubmitDocumentAsUser(docType, user, xml.OuterXml, name, author, description, out docId, out refId);

            if (success) {
                SetDocumentIDToDbxlPI(xml, int.Parse(docId), docType, name, author, description);
            } else {
                throw new ApplicationException(submitDocumentAsUser.GetError());
            }

            return null;
        }

        public static string SubmitDocumentWithKey(string docType, string name, string author, string description, SubmitDocumentWithKey submitDocumentWithKey, XPathNavigator xml, string key, out string docId, out string refId) {
            bool success = submitDocumentWithKey.QuerySubmitDocumentWithKey(docType, xml.OuterXml, name, author, description, key, out docId, out refId);

            if (success) {
                SetDocumentIDToDbxlPI(xml, int.Parse(docId), docType, name, author, description);
            } else {
                throw new ApplicationException(submitDocumentWithKey.GetError());
            }

            return null;
        }

        public static XmlNamespaceManager GetNamespaceManger(XPathNavigator navigator) {
            XPathNavigator docElement = navigator.SelectSingleNode("//*");

            if (!docElement.MoveToFirstNamespace()) {
                return null;
            }

            XmlNamespaceManager namespaceManager = new XmlNamespaceManager(navigator.NameTable);

            do {
                namespaceManager.AddNamespace(docElement.LocalName, docElement.Value);
            } while (docElement.MoveToNextNamespace());

            return namespaceManager;
        }

        public static string GetFilteredValue(GetColumnsForRowsBase dataSource, string filteredPath, string filterValue) {
            XPathNavigator rowsRoot = dataSource.GetRowsNavigator();

            if (rowsRoot != null) {
                XPathNavigator targetNode = rowsRoot.SelectSingleNode(string.Format(filteredPath, filterValue));
                
                if (targetNode != null) {
                    return targetNode.Value;
                }
            }

            return null;
        }



        /// <summary>
        /// Sets nils (signalling nulls to WCF consumers and from InfoPath forms) on all nodes in the given navigator
        /// that are both nillable according to the given schemas and have no element or text children.  This is 
        /// so that nodes are interpreted as nulls when consumed by custom WCF clients from .NET using the given
        /// schemas.
        /// </summary>
        internal static void AddNils(XPathNavigator node, XmlSchemaSet schemaSet)
        {
            XPathNodeIterator it = node.Select(".//*[not(* | text())]"); //all elements that do not have text nodes or element nodes as children
            foreach (XPathNavigator n in it) {
                if (n.NodeType == XPathNodeType.Element) {
                    XmlSchemaElement nodeDef = FindNodeDef(n, schemaSet);
                    if (nodeDef != null && nodeDef.IsNillable) {
                        SetNil(n);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the schema element/node definition for the navigator in the given schema if it exists, otherwise null.
        /// </summary>
        /// <returns>Schema node definition for given node if it exists, otherwise null</returns>
        private static XmlSchemaElement FindNodeDef(XPathNavigator node, XmlSchemaSet schemaSet) {
            XmlSchemaElement nodeDef = null;
            foreach (XmlSchema schema in schemaSet.Schemas(node.NamespaceURI)) {
                nodeDef = schema.Elements[new XmlQualifiedName(node.LocalName, node.NamespaceURI)] as XmlSchemaElement;
                if (nodeDef != null) {
                    break;
                }
            }
            return nodeDef;
        }

        /// <summary>
        /// Sets the given navigator (removing the nodes under it) to <code>xsi:nil="true"</code> by adding an
        /// <code>xsi:nil</code> attribute that has value "true" in namespace <code>http://www.w3.org/2001/XMLSchema-instance</code>.
        /// </summary>
        internal static void SetNil(XPathNavigator node)
        {
            if (node == null || !node.IsNode) return;

            XPathNavigator attr = node.SelectSingleNode(string.Format(
                "@*[namespace-uri() = '{0}']", "http://www.w3.org/2001/XMLSchema-instance"));
            if (attr == null || !attr.IsNode) {
              //remove all folks under this node...
                while (node.MoveToFirstChild()) {
                    node.DeleteSelf();
                }

                try {
                    node.CreateAttribute("xsi", "nil", "http://www.w3.org/2001/XMLSchema-instance", "true");
                } catch {
                  //this may fail if both our attr and another are nil attrs.  This catch keeps it from propogating up.
                }
            }
        }

        public static void SetFilteredValue(IState iState, GetColumnsForRowsBase dataSource, string filteredPath, string filterValue, string targetPath) {
            string sourceValue = GetFilteredValue(dataSource, filteredPath, filterValue);

            if (sourceValue != null) {
                iState.SetNodeValue(targetPath, sourceValue);
            }
        }

        /// <summary>
        /// Dumps the datasources in Debug.WriteLine for later viewing in Visual Studio.
        /// </summary>
        /// <param name="formHost">XmlFormHost item for the code being executed.</param>
        public static void DumpDataConnections(XmlFormHostItem formHost) {
            Debug.WriteLine("<DataSources>");
            foreach (DataSource src in formHost.DataSources) {
                if (string.IsNullOrEmpty(src.Name)) {
                    continue;
                }
                Debug.WriteLine(string.Format("<{0}/>", src.Name));
                Debug.WriteLine(src.CreateNavigator().OuterXml);
            }
            Debug.WriteLine("</DataSources>");
        }

        /// <summary>
        /// Determines whether the exception is or has an ancestor type T.
        /// </summary>
        /// <typeparam name="T">The type of exception to explore for.</typeparam>
        /// <param name="e">The exception to check.</param>
        /// <returns>True if the given exception is or has an ancestor T.  False otherwise.</returns>
        internal static bool HasExceptionAncestorOrSelf<T>(Exception e) {
            return e != null && ((e is T) || HasExceptionAncestorOrSelf<T>(e.InnerException));
        }

        /// <summary>
        /// Ensures that <code>url</code> ends with a forward slash
        /// </summary>
        /// <returns><code>url</code> with a forward slash appended if necessary.</returns>
        internal static string EnsureSlash(string url) {
            if (url.EndsWith("/"))
                return url;
            else
                return url + "/";
        }

        internal static bool IsNullOrWhitespace(string value) {
            return value == null || value.Trim().Length == 0;
        }

    }
}
