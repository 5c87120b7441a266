using System.IO;
using System.Xml;

namespace MireNix
{
    public class XmlDocumentWrapper
    {
        public XmlDocument Document;
        public XmlNamespaceManager NamespaceManager;

        public XmlDocumentWrapper(string path)
        {
            Document = new XmlDocument();
            Document.Load(path);
            NamespaceManager = new XmlNamespaceManager(Document.NameTable);
        }

        /// <summary>
        /// Used to add namespace to internal NamespaceManager for use with xpath queries
        /// </summary>
        /// <param name="prefix"></param>
        /// <param name="uri"></param>
        public void AddNamespace(string prefix, string uri)
        {
            NamespaceManager.AddNamespace(prefix, uri);
        }

        /// <summary>
        /// Deletes a node by xpath
        /// </summary>
        /// <param name="xpath"></param>
        /// <returns></returns>
        public bool DeleteNode(string xpath)
        {
            XmlNode node = Document.SelectSingleNode(xpath, NamespaceManager);
            if (null != node)
            {
                node.CreateNavigator().DeleteSelf();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sets a node value by xpath
        /// </summary>
        /// <param name="xpath"></param>
        /// <param name="value"></param>
        public void SetNodeValue(string xpath, string value)
        {
            XmlNode node = Document.SelectSingleNode(xpath, NamespaceManager);
            if (null != node)
            {
                switch (node.NodeType)
                {
                    case XmlNodeType.Element:
                        node.InnerText = value;
                        break;
                    case XmlNodeType.Attribute:
                        node.Value = value;
                        break;
                    default:
                        node.Value = value;
                        break;
                }
            }
        }

        /// <summary>
        /// Gets a node by xpath starting from a given root note
        /// </summary>
        /// <param name="rootNode"></param>
        /// <param name="xpath"></param>
        /// <returns></returns>
        public XmlNode GetNode(XmlNode rootNode, string xpath)
        {
            return rootNode.SelectSingleNode(xpath, NamespaceManager);
        }

        /// <summary>
        /// Gets a node by xpath searching from the root of the document
        /// </summary>
        /// <param name="xpath"></param>
        /// <returns></returns>
        public XmlNode GetNode(string xpath)
        {
            return Document.SelectSingleNode(xpath, NamespaceManager);
        }

        /// <summary>
        /// Gets a list of nodes matching an xpath query starting from a specific node
        /// </summary>
        /// <param name="rootNode"></param>
        /// <param name="xpath"></param>
        /// <returns></returns>
        public XmlNodeList GetNodes(XmlNode rootNode, string xpath)
        {
            return rootNode.SelectNodes(xpath, NamespaceManager);
        }

        /// <summary>
        /// returns a list of ndoes matching an xpath query starting from the root of the document
        /// </summary>
        /// <param name="xpath"></param>
        /// <returns></returns>
        public XmlNodeList GetNodes(string xpath)
        {
            return Document.SelectNodes(xpath, NamespaceManager);
        }

        /// <summary>
        /// saves the xml document to the specified path, does not overwrite namespace attributes
        /// </summary>
        /// <param name="path"></param>
        /// <param name="omitDeclaration"></param>
        public void Save(string path, bool omitDeclaration)
        {
            var settings = new XmlWriterSettings()
            {
                Indent = true,
                IndentChars = "\t",
                OmitXmlDeclaration = omitDeclaration
            };

            using (var writer = XmlWriter.Create(path, settings))
            {
                Document.Save(writer);
            }
        }
    }
}
