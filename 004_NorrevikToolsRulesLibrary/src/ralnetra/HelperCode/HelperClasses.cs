using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Xml.XPath;
using System.IO;
using Microsoft.Office.InfoPath;
using System.Xml;
using Microsoft.Win32;
using Norrevik.Tools.RulesLibrary;
using System.Xml.Schema;


namespace Norrevik.Tools.RulesLibrary.HelperCode
{
    class qRulesXmlResolver : System.Xml.XmlResolver
    {
        private Commands _commands;

        private Commands CommandsAccess
        {
            get { return this._commands; }
            set { this._commands = value; }
        }

        /// <summary>
        /// Initialize this instance of a XmlResolver.
        /// The constructor is parameterized to provide access to Microsoft.Office.InfoPath functionality.
        /// Using a parameterized constructor is one form of dependency injection.
        /// </summary>
        /// <param name="commands"></param>
        internal qRulesXmlResolver(Commands commands)
        {
            CommandsAccess = commands;
        }

        public override Uri ResolveUri(Uri baseUri, string relativeUri)
        {
            return new Uri("soln:" + relativeUri);
        }

        public override ICredentials Credentials { set { } }

        /// <summary>
        /// Returns the entity indicated by the absolute Uri.
        /// InfoPath calls this for the data source connections, xsl templates, and xsd files
        /// that it encounters in the file. Note that the code will need to be updated if a view
        /// points to its XSLT using a relative path rather than just the file name.
        /// </summary>
        /// <param name="absoluteUri"></param>
        /// <param name="role"></param>
        /// <param name="ofObjectToReturn"></param>
        /// <returns></returns>
        public override object GetEntity(Uri absoluteUri, string role, Type ofObjectToReturn)
        {
            if (absoluteUri == null)
            {
                // Throwing System.ArgumentException is part of the contract for this method
                throw new ArgumentException("absoluteUri cannot be null", "absoluteUri");
            }

            string uriPath = absoluteUri.LocalPath;

            XPathNavigator datasource = Commands.TryGetDataSource(uriPath);
            if (datasource != null)
            {
                // XmlResolver return a stream; we will immediately serialize the
                // XPathNavigator into a MemoryStream (bytes) and return it
                return new MemoryStream(Encoding.UTF8.GetBytes(datasource.OuterXml));
            }
            else
            {
                // Retrieve the template file
                return Commands.GetTemplateFile(uriPath);
            }

        }
    }

    internal static class TemplateUtility
    {
        private const string ViewNamePath = @"/xsf:xDocumentClass/xsf:views/xsf:view[xsf:mainpane/@transform != '']/@name";

        private static XmlNamespaceManager s_manifestNsm;

        /// <summary>
        /// Loads schema info from manifest.xsf.
        /// </summary>
        /// <param name="formHost"></param>
        /// <returns></returns>
        internal static XmlSchemaSet LoadSchema(XmlFormHostItem formHost)
        {
            XmlSchemaSet schemaSet = new XmlSchemaSet();

            XmlDocument manifest = new XmlDocument();
            using (Stream manifestStream = formHost.Template.OpenFileFromPackage("manifest.xsf"))
            {
                manifest.Load(manifestStream);
            }

            Dictionary<string, string> schemaList = TemplateUtility.GetSchemaList(manifest);

            foreach (KeyValuePair<string, string> schemaFile in schemaList)
            {
                using (Stream schemaStream = formHost.Template.OpenFileFromPackage(schemaFile.Value))
                using (XmlReader schemaReader = XmlReader.Create(schemaStream))
                {
                    XmlSchema schema = schemaSet.Add(schemaFile.Key, schemaReader);
                }
            }

            return schemaSet;
        }

        /// <summary>
        /// Excavates the schema ns + file list from the manifest.xsf.
        /// </summary>
        /// <param name="manifest"></param>
        /// <returns></returns>
        private static Dictionary<string, string> GetSchemaList(XmlDocument manifest)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();

            XmlNode rootSchema = manifest.SelectSingleNode(@"/xsf:xDocumentClass/xsf:documentSchemas/xsf:documentSchema[@rootSchema = 'yes']/@location", TemplateUtility.ManifestNsm);
            if (rootSchema == null)
            {
                throw new System.ApplicationException();
            }

            string root_ns; string root_file;
            TemplateUtility.SplitNsFile(rootSchema.InnerText, out root_ns, out root_file);
            result.Add(root_ns, root_file);

            XmlNodeList nestedSchemaNodes = manifest.SelectNodes(@"/xsf:xDocumentClass/xsf:documentSchemas/xsf:documentSchema[not(@rootSchema = 'yes')]/@location", TemplateUtility.ManifestNsm);
            foreach (System.Xml.XmlNode nestedSchema in nestedSchemaNodes)
            {
                string nested_ns; string nested_file;
                TemplateUtility.SplitNsFile(nestedSchema.InnerText, out nested_ns, out nested_file);

                result.Add(nested_ns, nested_file);
            }

            return result;
        }

        /// <summary>
        /// Excavates a upgrade information from the provided manifest.xsf.
        /// </summary>
        /// <param name="manifest"></param>
        /// <returns>Information about a template's upgrade, or null if no information is present in the template manifest.</returns>
        internal static UpgradeInfo GetUpgradeInfo(XPathNavigator manifest)
        {
            XPathNavigator useTransform = manifest.SelectSingleNode(@"/xsf:xDocumentClass/xsf:documentVersionUpgrade/xsf:useTransform", TemplateUtility.ManifestNsm);
            if (useTransform != null)
            {
                string transform = useTransform.SelectSingleNode(@"@transform").Value;
                        
                UpgradeInfo result = new UpgradeInfo();
                result.UpgradeFile = transform;

                return result;
            }

            return null;
        }

        /// <summary>
        /// Cached namespace manager for manifest.xsf.
        /// </summary>
        private static XmlNamespaceManager ManifestNsm
        {
            get
            {
                if (s_manifestNsm == null)
                {
                    XmlNamespaceManager nsManager = new XmlNamespaceManager(new NameTable());
                    nsManager.AddNamespace("xsf", @"http://schemas.microsoft.com/office/infopath/2003/solutionDefinition");

                    s_manifestNsm = nsManager;
                }

                return s_manifestNsm;
            }
        }

        private static void SplitNsFile(string p, out string ns, out string file)
        {
            if (!p.Contains(" "))
            {
                ns = string.Empty;
                file = p;
            }
            else
            {
                string[] splitResult = p.Split(new char[] { ' ' }, 2);
                ns = splitResult[0];
                file = splitResult[1];
            }
        }

        /// <summary>
        /// Searches the manifest for the view with the given name and returns the name of its transform file.
        /// </summary>
        /// <param name="manifest"></param>
        /// <param name="viewName"></param>
        /// <returns></returns>
        internal static string GetViewFileName(XPathNavigator manifest, string viewName)
        {
            foreach (XPathNavigator view in manifest.Select(ViewNamePath, TemplateUtility.ManifestNsm))
            {
                if (view.Value.Equals(viewName, StringComparison.InvariantCulture))
                {
                    return view.SelectSingleNode(@"../xsf:mainpane/@transform", TemplateUtility.ManifestNsm).Value;
                }
            }

            return null;
        }

        internal static string[] GetAllViewNames(XPathNavigator manifest)
        {
            List<string> result = new List<string>();

            foreach (XPathNavigator view in manifest.Select(ViewNamePath, TemplateUtility.ManifestNsm))
            {
                result.Add(view.Value);
            }

            return result.ToArray();
        }
    }
}
