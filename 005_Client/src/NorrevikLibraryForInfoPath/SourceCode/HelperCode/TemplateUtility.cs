/*
 * Reads an InfoPath form template's manifest.xsf to find its schemas, its version-upgrade
 * transform and its views. LoadSchema opens the manifest from the template package, gets a
 * namespace-to-file map from GetSchemaList, and loads each listed schema file into one schema set.
 * The other queries take a manifest navigator the caller has already opened. Every XPath here uses
 * the xsf prefix, which is bound by the shared ManifestNsm manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Xml.XPath;
using System.Resources;
using Microsoft.Office.InfoPath;

namespace Norrevik.Tools.RulesLibrary.HelperCode
{
    static class TemplateUtility
    {
        /// <summary>
        /// Selects the name attribute of each view whose main pane has a non-empty transform; a
        /// view without that attribute doesn't match, because comparing a missing attribute with ''
        /// is false.
        /// </summary>
        private const string ViewNamePath =
            "/xsf:xDocumentClass/xsf:views/xsf:view[xsf:mainpane/@transform != '']/@name";

        private static XmlNamespaceManager s_manifestNsm;

        internal static XmlSchemaSet LoadSchema(XmlFormHostItem formHost)
        {
            XmlSchemaSet result = new XmlSchemaSet();

            XmlDocument manifest = new XmlDocument();
            // With no resolver, loading the manifest fetches no external resources it references.
            manifest.XmlResolver = null;
            using (Stream manifestStream = formHost.Template.OpenFileFromPackage("manifest.xsf"))
            {
                manifest.Load(manifestStream);
            }

            Dictionary<string, string> schemaList = GetSchemaList(manifest);

            foreach (KeyValuePair<string, string> entry in schemaList)
            {
                using (Stream schemaStream = formHost.Template.OpenFileFromPackage(entry.Value))
                using (XmlReader schema = XmlReader.Create(schemaStream))
                {
                    result.Add(entry.Key, schema);
                }
            }

            return result;
        }

        private static Dictionary<string, string> GetSchemaList(XmlDocument manifest)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();

            XmlNode rootSchema = manifest.SelectSingleNode(
                "/xsf:xDocumentClass/xsf:documentSchemas/xsf:documentSchema[@rootSchema = 'yes']/@location",
                ManifestNsm);

            // A manifest with no schema marked rootSchema='yes' can't be loaded and raises an
            // exception with no message.
            if (rootSchema == null)
            {
                throw new ApplicationException();
            }

            string ns;
            string file;
            SplitNsFile(rootSchema.InnerText, out ns, out file);
            // Dictionary.Add throws on a repeated key, so two file-only locations (both keyed by
            // the empty string) or two schemas for one namespace make this fail.
            result.Add(ns, file);

            XmlNodeList nonRootSchemas = manifest.SelectNodes(
                "/xsf:xDocumentClass/xsf:documentSchemas/xsf:documentSchema[not(@rootSchema = 'yes')]/@location",
                ManifestNsm);
            foreach (XmlNode node in nonRootSchemas)
            {
                SplitNsFile(node.InnerText, out ns, out file);
                result.Add(ns, file);
            }

            return result;
        }

        internal static UpgradeInfo GetUpgradeInfo(XPathNavigator manifest)
        {
            XPathNavigator upgradeTransform =
                manifest.SelectSingleNode("/xsf:xDocumentClass/xsf:documentVersionUpgrade/xsf:useTransform",
                    ManifestNsm);
            // Returns null when the manifest declares no upgrade transform; otherwise only the
            // transform's file name goes into the result.
            if (upgradeTransform != null)
            {
                string transformFileName = upgradeTransform.SelectSingleNode("@transform").Value;

                return new UpgradeInfo
                {
                    UpgradeFile = transformFileName
                };
            }
            return null;
        }

        static XmlNamespaceManager ManifestNsm
        {
            get
            {
                // Built on first use and kept for every later query.
                if (s_manifestNsm == null)
                {
                    XmlNamespaceManager nsm = new XmlNamespaceManager(new NameTable());
                    nsm.AddNamespace("xsf", "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition");
                    s_manifestNsm = nsm;
                }

                return s_manifestNsm;
            }
        }

        /// <summary>
        /// Example: "urn:x schema1.xsd" gives ns "urn:x" and file "schema1.xsd"; "schema1.xsd"
        /// alone gives an empty ns. Splitting into at most two parts keeps any later spaces in the
        /// file part.
        /// </summary>
        private static void SplitNsFile(string p, out string ns, out string file)
        {
            // File only format
            if (!p.Contains(' '))
            {
                ns = string.Empty;
                file = p;
                return;
            }

            // NS File format
            string[] splitValue = p.Split(new char[] { ' ' }, 2);
            ns = splitValue[0];
            file = splitValue[1];
        }

        internal static string GetViewFileName(XPathNavigator manifest, string viewName)
        {
            foreach (XPathNavigator view in manifest.Select(ViewNamePath, ManifestNsm))
            {
                // Names match case-sensitively, the first matching view wins, and null is returned
                // when none matches.
                if (view.Value.Equals(viewName, StringComparison.InvariantCulture))
                {
                    // The context node is the view's name attribute, so '..' steps up to the view
                    // element to read its main pane transform.
                    return view.SelectSingleNode("../xsf:mainpane/@transform", ManifestNsm).Value;
                }
            }

            return null;
        }
        
        internal static string[] GetAllViewNames(XPathNavigator manifest)
        {
            List<string> returnArray = new List<string>();
            foreach (XPathNavigator view in manifest.Select(ViewNamePath, ManifestNsm))
            {
                // Names come back in document order; a manifest with no matching views yields an
                // empty array.
                returnArray.Add(view.Value);               
            }

            return returnArray.ToArray();
        }
    }
}
