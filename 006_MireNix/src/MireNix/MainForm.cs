/*
 * Adds a rules library to an InfoPath form template, or removes it, by editing the template's
 * manifest.xsf and sampledata.xml and its set of files. The path box, whose text is persisted
 * through settings, and the version and compatibility radio buttons feed UpdateEnabledState, while
 * SetTemplateVersion reads solutionFormatVersion from the manifest to preselect the InfoPath
 * version. Inject and Uninject each run on their own BackgroundWorker. Packaged .xsn, .xtp and
 * .xtp2 files go through ProcessXsn, which unpacks the cabinet to a temp folder, runs
 * ProcessSolution or UninjectSolution on the extracted manifest, then repacks the cabinet and
 * copies it over the original. ExtractTemplate has to run before the repack, because it sets the
 * shared CabLocation field, and the Injecting flag keeps both buttons disabled while a worker
 * runs.
 */
namespace MireNix {
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Data;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Reflection;
    using System.Windows.Forms;
    using System.Xml;
    using System.Xml.XPath;

    using Microsoft.Deployment.Compression;
    using Microsoft.Deployment.Compression.Cab;

    public partial class MainForm : Form {
        /// <summary>
        /// Bound to the xsf and xsf2 prefixes for every manifest XPath query, and used as the
        /// element namespaces when new manifest nodes are written.
        /// </summary>
        private const string XsfNamespace = @"http://schemas.microsoft.com/office/infopath/2003/solutionDefinition";
        private const string Xsf2Namespace = @"http://schemas.microsoft.com/office/infopath/2006/solutionDefinition/extensions";
        /// <summary>
        /// Bound to the xsf3 prefix only inside SetTemplateVersion, for the SharePoint list-form
        /// check.
        /// </summary>
        private const string Xsf3Namespace = @"http://schemas.microsoft.com/office/infopath/2009/solutionDefinition/extensions";
        /// <summary>
        /// These three values go into the namespace property of the file entries for the
        /// TaxonomyTypes schema, the guid schema and the main term set schema in ProcessSolution.
        /// </summary>
        private const string SHAREPOINT_TAXONOMY_NAMESPACE = @"http://schemas.microsoft.com/sharepoint/taxonomy/soap/";
        private const string WSDL_TYPES_NAMESPACE = @"http://microsoft.com/wsdl/types/";
        private const string QDABRARULES_TERMSETS_NAMESPACE = @"http://norrevik.com/schemas/qrules/taxonomy/";
        /// <summary>
        /// Prefix shared by every library DLL name. DetermineDllName appends a flavor suffix to it,
        /// GetQRulesVersion and RemoveQRulesReference use it as a file-name pattern, and
        /// HasCustomCode treats a root assembly whose name starts with it as the library rather
        /// than as custom code.
        /// </summary>
        private const string QDABRARULES_DLL_BASE = @"Norrevik.Tools.RulesLibrary.";

        /// <summary>
        /// Flavor suffixes that DetermineDllName appends to the prefix. CLIENT2007 also names the
        /// DLL whose header and version feed the version label.
        /// </summary>
        private const string CLIENT2007 = "Client2007";
        private const string BROWSER2007 = "Browser2007";
        private const string CLIENT2010 = "Client2010";
        private const string BROWSER2010 = "Browser2010";
        private const string ADMINDEPLOY2010 = "Browser2010Admin";
        private const string ADMINDEPLOY2013 = "Browser2013Admin";
        private const string CLIENT2013 = "Client2013";
        private const string BROWSER2013 = "Browser2013";
        /// <summary>
        /// Subfolder beside the executable that holds the library DLLs. The XML and XSD resources
        /// are read from the executable's own folder instead.
        /// </summary>
        private const string DLLFOLDER = "DLLs";

        /// <summary>
        /// Logged by SetTemplateVersion when the major part of the manifest's solutionFormatVersion
        /// is 1.
        /// </summary>
        private const string InvalidVersion = "qRules is only available for InfoPath 2007 and greater -- the attached template "
                   + "appears to be a different version. Please save the template as InfoPath 2007 or greater compatible and try injecting again.";

        /// <summary>
        /// Logged by SetTemplateVersion when the manifest marks the form as list mode.
        /// </summary>
        private const string InvalidFormType = "SharePoint List forms do not permit custom code - this includes qRules. "
                   + "This template appears to be a SharePoint List form and will not be injected.";

        /// <summary>
        /// NLNL separates the paragraphs of the custom-code dialog.
        /// </summary>
        private static readonly string NL = Environment.NewLine;
        private static readonly string NLNL = NL + NL;

        /// <summary>
        /// Path of the cabinet copy made by ExtractTemplate. ProcessXsn later repacks into this
        /// same file, so no other extraction may run between those two steps.
        /// </summary>
        private string CabLocation = "";
        /// <summary>
        /// Set from the Inject or Uninject click until that worker completes. While it is set,
        /// UpdateEnabledState keeps both buttons disabled.
        /// </summary>
        private bool Injecting = false;

        /// <summary>
        /// The path is assigned after InitializeComponent, so it raises TextChanged. A non-empty
        /// command-line path therefore overrides the one restored from settings, and triggers
        /// version detection when the file exists.
        /// </summary>
        public MainForm(string path) {
            this.InitializeComponent();

            if(!string.IsNullOrEmpty(path)) {
                this.textBoxPath.Text = path;
            }
        }

        /// <summary>
        /// The dialog filter offers .xsn and .xtp files and files named manifest.xsf. Assigning the
        /// text triggers the same detection as typing.
        /// </summary>
        private void buttonBrowse_Click(object sender, EventArgs e) {
            if(this.openFileDialog.ShowDialog() == DialogResult.OK) {
                this.textBoxPath.Text = this.openFileDialog.FileName;
            }
        }

        /// <summary>
        /// Only the first dropped file is used. ValidExtension shows a message and returns false
        /// for a wrong extension, and in that case the current path stays in place.
        /// </summary>
        private void MainForm_DragDrop(object sender, DragEventArgs e) {
            if(e.Data.GetDataPresent(DataFormats.FileDrop)) {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                if(files.Length > 0 && ValidExtension(files[0])) {
                    this.textBoxPath.Text = files[0];
                }
            }
        }

        /// <summary>
        /// When the data is not a file drop, the effect stays at none, so other data is refused
        /// before DragDrop runs.
        /// </summary>
        private void MainForm_DragEnter(object sender, DragEventArgs e) {
            if(e.Data.GetDataPresent(DataFormats.FileDrop)) {
                e.Effect = DragDropEffects.Copy;
            }
        }

        /// <summary>
        /// textBoxPath is bound to the Path setting with OnPropertyChanged, so saving here keeps
        /// the last path for the next start.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e) {
            MireNix.Properties.Settings.Default.Save();
        }

        /// <summary>
        /// The DLL name is fixed from the radio buttons at click time. If the user cancels the
        /// backup prompt, nothing changes. The log is cleared and both buttons are disabled before
        /// the worker starts, and its RunWorkerCompleted handler enables them again.
        /// </summary>
        private void buttonInject_Click(object sender, EventArgs e) {
            string dllName = this.DetermineDllName();
            InjectionParameters parameters = new InjectionParameters { SolutionPath = this.textBoxPath.Text, DllName = dllName };
            if(MessageBox.Show("Please back up your form, as qRules injects data connections and a compiled dll.", "qRules", MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk) == DialogResult.OK) {
                this.Injecting = true;
                this.buttonInject.Enabled = false;
                this.buttonUninject.Enabled = false;
                this.textBoxLog.Text = string.Empty;
                this.backgroundWorker.RunWorkerAsync(parameters);
            }
        }

        /// <summary>
        /// Returns the prefix plus one flavor suffix plus .dll. With 2007 the name is Client or
        /// Browser. Otherwise Admin Deploy takes priority over the compatibility choice, and the
        /// year is 2010 only when 2010 is checked; anything else gives 2013. Example: 2010 with
        /// Browser and Admin Deploy gives Norrevik.Tools.RulesLibrary.Browser2010Admin.dll, and
        /// 2013 with Rich Client gives Norrevik.Tools.RulesLibrary.Client2013.dll.
        /// </summary>
        private string DetermineDllName() {
            string dllName = QDABRARULES_DLL_BASE;
            if(this.radioIP2007.Checked) {
                dllName += this.radioClientOnly.Checked ? CLIENT2007 : BROWSER2007;
            } else if(this.radioAdminDeploy.Checked) {
                dllName += this.radioIP2010.Checked ? ADMINDEPLOY2010 : ADMINDEPLOY2013;
            } else if(this.radioClientOnly.Checked) {
                dllName += this.radioIP2010.Checked ? CLIENT2010 : CLIENT2013;
            } else {
                dllName += this.radioIP2010.Checked ? BROWSER2010 : BROWSER2013;
            }
            dllName += ".dll";
            return dllName;
        }

        /// <summary>
        /// While the inject worker runs, the text is routed through ReportProgress, whose handler
        /// appends it on the UI thread; otherwise it is appended directly. Only the inject worker
        /// is checked, so uninject code uses the overload that takes its own worker.
        /// </summary>
        private void LogLine(string line) {
            if(this.backgroundWorker.IsBusy) {
                this.backgroundWorker.ReportProgress(0, line + Environment.NewLine);
            } else {
                this.textBoxLog.AppendText(line + Environment.NewLine);
            }
        }

        /// <summary>
        /// Always reports through the given worker, so it belongs only on that worker's DoWork
        /// path.
        /// </summary>
        private void LogLine(string line, BackgroundWorker bw) {
            bw.ReportProgress(0, line + Environment.NewLine);
        }

        /// <summary>
        /// The existence check matches the exact name attribute, so repeated runs add no duplicate
        /// entry. An entry under a different name, such as another DLL flavor, has to be removed
        /// first with RemoveQRulesReference.
        /// </summary>
        private void AddFileReference(XmlDocumentWrapper manifestDocument, string fileName, XsfFileProperty[] properties) {
            if(manifestDocument.GetNode(string.Format("/xsf:xDocumentClass/xsf:package/xsf:files/xsf:file[@name='{0}']", fileName)) != null) {
                this.LogLine(string.Format("File reference to {0} already exists, skipping", fileName));
                return;
            }

            this.LogLine(string.Format("Adding a file reference to {0}", fileName));
            // Writes an xsf:file element with a name and an xsf:fileProperties child. That child
            // holds one xsf:property per entry, with name, type and value taken from the
            // XsfFileProperty. The XmlWriter commits the new nodes under xsf:files when it is
            // closed at the end of the using block.
            using(XmlWriter writer = manifestDocument.GetNode("/xsf:xDocumentClass/xsf:package/xsf:files").CreateNavigator().AppendChild()) {
                // write the dll file reference
                writer.WriteStartElement("file", XsfNamespace); {
                    writer.WriteAttributeString("name", fileName);
                    writer.WriteStartElement("fileProperties", XsfNamespace); {
                        foreach(XsfFileProperty property in properties) {
                            writer.WriteStartElement("property", XsfNamespace);
                            writer.WriteAttributeString("name", property.PropertyName);
                            writer.WriteAttributeString("type", property.PropertyType);
                            writer.WriteAttributeString("value", property.PropertyValue);
                            writer.WriteEndElement();
                        }
                    } writer.WriteEndElement();
                } writer.WriteEndElement();
            }
        }

        private void CopyFileToSolutionFolder(string filename, string solutionFolder) {
            // Only the file name is kept, so a source such as DLLs/X.dll lands directly in the
            // solution folder. An existing file there is overwritten.
            string destPath = Path.Combine(solutionFolder, Path.GetFileName(filename));
            if(File.Exists(destPath)) {
                this.LogLine("Info: file " + destPath + " already exists, overwriting");
            }
            this.LogLine("Copying " + filename + " to " + destPath);
            File.Copy(filename, destPath, true);
        }

        //Copy the contents to a temp folder and change the solution path
        //to the manifest.xsf in the temp folder, then inject and finaly 
        //delete the temp folder
        private InjectionResult ProcessXsn(InjectionParameters parameters, InjectionType type) {
            // Stays empty if extraction fails; the cleanup in the finally block then fails, and
            // that failure is swallowed.
            string tempFolder = "";
            try {
                try {
                    // Besides unpacking, extraction sets CabLocation, which the repack step below
                    // writes into.
                    tempFolder = this.ExtractTemplate(parameters.SolutionPath);
                } catch(Exception e) {
                    throw new ApplicationException("Failed to extract template files: " + Environment.NewLine + e.Message);
                }

                // Sends the work to the extracted manifest.xsf, while the original package path is
                // kept for the final copy.
                InjectionParameters newParameters = new InjectionParameters {
                    SolutionPath = Path.Combine(tempFolder, "manifest.xsf"),
                    DllName = parameters.DllName
                };

                // A package goes to UninjectSolution for an uninject and to ProcessSolution for
                // every other type.
                InjectionResult result = InjectionResult.Cancelled;
                if(type == InjectionType.Uninject) {
                    result = this.UninjectSolution(newParameters);
                } else {
                    result = this.ProcessSolution(newParameters);
                }

                // Repacks the extracted folder into the cabinet copy, then overwrites the original
                // package. This happens only after processing returns, so an exception during
                // processing leaves the original untouched. A Cancelled result still repacks and
                // copies.
                CabInfo archive = new CabInfo(this.CabLocation);
                archive.Pack(tempFolder);
                archive.CopyTo(parameters.SolutionPath, true);

                return result;
            } finally {
                //Cleanup
                try {
                    // Deletes the outer temp folder, which holds both the cabinet copy and the
                    // extracted files. Failures are ignored, so cleanup never replaces the result
                    // or the original exception.
                    Directory.Delete(Path.GetDirectoryName(tempFolder), true);
                } catch(Exception) { }
            }
        }

        /// <summary>
        /// Edits an unpacked solution in place. It checks prerequisites, strips old library
        /// references and adds the new file references, code settings and data objects to the
        /// manifest. It then copies the library files in, saves the manifest, and finally adds the
        /// sample data entries. Exceptions propagate to the worker, which logs their message.
        /// </summary>
        private InjectionResult ProcessSolution(InjectionParameters parameters) {
            string solutionFolder = Path.GetDirectoryName(parameters.SolutionPath);
            XmlDocumentWrapper manifestDocument = MakeManifestDocument(parameters.SolutionPath);

            // May show dialogs and return Cancel for custom code, a newer library already
            // injected, or a declined re-injection. Otherwise it returns New, Reinject or Upgrade.
            InjectionType type = this.CheckPrerequisites(parameters.SolutionPath, manifestDocument);
            if(type == InjectionType.Cancel) {
                this.LogLine("Injection operation cancelled.");
                return InjectionResult.Cancelled;
            }

            // Deletes every library DLL of any flavor and all NorrevikRules*xsd files, the term
            // set schemas included, along with their manifest entries. These removals have to come
            // before the copy step further down, which puts fresh files with the same names into
            // this folder.
            this.RemoveQRulesReference(manifestDocument, solutionFolder, QDABRARULES_DLL_BASE, "dll");
            this.RemoveQRulesReference(manifestDocument, solutionFolder, "NorrevikRules", "xsd");
            // Each of these two removals is logged only when the attribute existed.
            if(manifestDocument.DeleteNode("/xsf:xDocumentClass/@trustLevel")) {
                this.LogLine("Removed the trustLevel attribute");
            }
            if(manifestDocument.DeleteNode("/xsf:xDocumentClass/@trustSetting")) {
                this.LogLine("Removed the trustSetting attribute");
            }

            // The chosen DLL is registered as the root assembly. NorrevikRules.xml was not removed
            // above, so on re-injection its entry already exists and is skipped.
            this.AddFileReference(manifestDocument, parameters.DllName, new XsfFileProperty[] { new XsfFileProperty("fileType", "rootAssembly") });
            this.AddFileReference(manifestDocument, "NorrevikRules.xml", new XsfFileProperty[] { new XsfFileProperty("fileType", "resource") });
            this.AddFileReference(manifestDocument, "NorrevikRules.xsd", new XsfFileProperty[] { new XsfFileProperty("dataObject", "NorrevikRules"),
                                                                         new XsfFileProperty("rootElement", "NorrevikRules"),
                                                                         new XsfFileProperty("useOnDemandAlgorithm", "yes") });

            /*
             * This only works on *new* injections - so if we need to 
             * remove the term set APIs when doing a re-injection or an upgrade, 
             * we should call RemoveTermSetAPIs as part of the already
             * exsting workflow.
          */
            if(!this.chkIncludeTermSetAPIs.Checked && (type != InjectionType.New)) {
                // On a Reinject or Upgrade without term sets, removes the term set entries, files
                // and data object left by an earlier injection.
                this.RemoveTermSetAPIs(manifestDocument, solutionFolder);
            }

            // All three term set schemas name the NorrevikRules_TermSets data object. Only the
            // main schema names a root element, and each one carries its own namespace property.
            if(this.chkIncludeTermSetAPIs.Checked) {
                this.AddFileReference(manifestDocument, "NorrevikRules_TermSets.xml", new XsfFileProperty[] { new XsfFileProperty("fileType", "resource") });
                this.AddFileReference(manifestDocument, "NorrevikRules_TermSets.xsd", new XsfFileProperty[] { new XsfFileProperty("dataObject", "NorrevikRules_TermSets"),
                                                                             new XsfFileProperty("rootElement", "NorrevikRulesTermSets"),
                                                                             new XsfFileProperty("namespace", QDABRARULES_TERMSETS_NAMESPACE),
                                                                             new XsfFileProperty("useOnDemandAlgorithm", "yes") });

                this.AddFileReference(manifestDocument, "NorrevikRules_TermSets_guid.xsd", new XsfFileProperty[] { new XsfFileProperty("dataObject", "NorrevikRules_TermSets"),
                                                                                  new XsfFileProperty("namespace", WSDL_TYPES_NAMESPACE),
                                                                                  new XsfFileProperty("useOnDemandAlgorithm", "yes") });

                this.AddFileReference(manifestDocument, "NorrevikRules_TermSets_TaxonomyTypes.xsd", new XsfFileProperty[] { new XsfFileProperty("dataObject", "NorrevikRules_TermSets"),
                                                                                          new XsfFileProperty("namespace", SHAREPOINT_TAXONOMY_NAMESPACE),
                                                                                          new XsfFileProperty("useOnDemandAlgorithm", "yes") });
            }

            // if this is a client-only injection
            if(this.radioClientOnly.Checked && manifestDocument.GetNode("/xsf:xDocumentClass/xsf:save") == null) {
                // A Rich Client form gets an xsf:save element with an empty useScriptHandler
                // child, and only when no xsf:save exists yet.
                this.LogLine("Adding xsf:save node");

                using(XmlWriter writer = manifestDocument.GetNode("/xsf:xDocumentClass").CreateNavigator().AppendChild()) {
                    writer.WriteStartElement("save", XsfNamespace); {
                        writer.WriteStartElement("useScriptHandler", XsfNamespace);
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                }
            }

            // Browser and Admin Deploy targets have any xsf:save removed, so switching a form from
            // Rich Client to Browser undoes the step above.
            if(this.radioBrowserAndClient.Checked || this.radioAdminDeploy.Checked) {
                if(manifestDocument.DeleteNode("/xsf:xDocumentClass/xsf:save")) {
                    this.LogLine("Removing xsf:save node");
                }
            }

            // A manifest without this extension is rejected with an exception. By then the file
            // deletions above have already happened in the solution folder.
            XmlNode solutionDefinitionNode = manifestDocument.GetNode("/xsf:xDocumentClass/xsf:extensions/xsf:extension[@name='SolutionDefinitionExtensions']/xsf2:solutionDefinition");
            if(solutionDefinitionNode == null) {
                throw new ApplicationException("xsf2:solutionDefinition not found, are you injecting into an InfoPath solution?");
            }

            // managedCode is written with enabled set to no and without a projectPath.
            // HasCustomCode requires both, so the form still passes that check on the next
            // injection.
            if(manifestDocument.GetNode(solutionDefinitionNode, "xsf2:managedCode") == null) {
                this.LogLine("Adding xsf2:managedCode node");

                using(XmlWriter writer = solutionDefinitionNode.CreateNavigator().AppendChild()) {
                    writer.WriteStartElement("managedCode", Xsf2Namespace); {
                        writer.WriteAttributeString("language", "CSharp");
                        writer.WriteAttributeString("version", "2.0");
                        writer.WriteAttributeString("enabled", "no");
                    }
                    writer.WriteEndElement();
                }
            } else {
                this.LogLine("xsf2:managedCode node already exists, skipping");
            }

            // The exception text is only the missing node's name.
            XmlNode solutionPropertiesNode = manifestDocument.GetNode("/xsf:xDocumentClass/xsf:applicationParameters/xsf:solutionProperties");
            if(solutionPropertiesNode == null) {
                throw new ApplicationException("xsf:solutionProperties");
            }

            // The attribute is added only when it is absent; an existing scriptLanguage value is
            // left as it is.
            if(manifestDocument.GetNode(solutionPropertiesNode, "@scriptLanguage") == null) {
                this.LogLine("Adding the missing scriptLanguage attribute on the xsf:solutionsProperties node");
                solutionPropertiesNode.CreateNavigator().CreateAttribute(string.Empty, "scriptLanguage", string.Empty, "managedCode");
            } else {
                this.LogLine("scriptLanguage attribute already present, skipping");
            }

            // Add the DataObject
            XmlNode dataObjectsNode = EnsureDataObjectsNode(manifestDocument);
            // AddDataObject replaces any data object of the same name, so a re-injection ends with
            // one fresh entry.
            this.AddDataObject(manifestDocument, dataObjectsNode, "NorrevikRules", "NorrevikRules.xsd", "NorrevikRules.xml", true);
            if(this.chkIncludeTermSetAPIs.Checked) {
                this.AddDataObject(manifestDocument, dataObjectsNode, "NorrevikRules_TermSets", "NorrevikRules_TermSets.xsd", "NorrevikRules_TermSets.xml", true);
            }

            // Copy the files to the solution folder
            string sourceFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            // Paths are relative to the executable folder; only the DLL comes from the DLLs
            // subfolder.
            List<string> filesToCopy = new List<string> { Path.Combine(DLLFOLDER, parameters.DllName), "NorrevikRules.xml", "NorrevikRules.xsd" };

            if(this.chkIncludeTermSetAPIs.Checked) {
                filesToCopy.AddRange(new string[] { "NorrevikRules_TermSets.xml",
                                                "NorrevikRules_TermSets.xsd",
                                                "NorrevikRules_TermSets_guid.xsd",
                                                "NorrevikRules_TermSets_TaxonomyTypes.xsd" });
            }

            // Each copy overwrites its target. A missing source file throws and ends the run
            // before the manifest is saved.
            foreach(string filename in filesToCopy) {
                this.CopyFileToSolutionFolder(Path.Combine(sourceFolder, filename), solutionFolder);
            }

            // Fix up names which end in dots.  Should not be an issue any more but just in case...            
            foreach(XmlNode fileNameNode in manifestDocument.GetNodes("xsf:xDocumentClass/xsf:package/xsf:files/xsf:file/@name")) {
                // Example: a name attribute of NorrevikRules.xml. becomes NorrevikRules.xml. Empty
                // names are skipped.
                string filename = fileNameNode.Value;
                if(!string.IsNullOrEmpty(filename) && filename.EndsWith(".")) {
                    fileNameNode.InnerText = filename.Substring(0, filename.Length - 1);
                }
            }

            // Save the manifest
            manifestDocument.Save(parameters.SolutionPath, false);

            // Handle the sampledata.xml
            string sampleDataPath = Path.Combine(solutionFolder, "sampledata.xml");
            // Sample data is edited only after the manifest is saved. Each data connection is
            // added only when no xd:DataConnection with that Name exists, and the file is saved
            // right after each addition.
            XmlDocumentWrapper sampleDataDocument = new XmlDocumentWrapper(sampleDataPath);
            sampleDataDocument.AddNamespace("xd", @"http://schemas.microsoft.com/office/infopath/2003");
            if(this.chkIncludeTermSetAPIs.Checked) {
                if(sampleDataDocument.GetNode("//xd:DataConnection[@Name = 'NorrevikRules_TermSets']") == null) {
                    this.LogLine("Adding an entry for the NorrevikRules_TermSets data connection to sample data");
                    // The term set connection XML comes from an embedded resource, while the main
                    // connection below is written inline.
                    string xml = LoadEmbeddedResource("NorrevikRules_TermSets_DataConnection.xml");
                    sampleDataDocument.Document.DocumentElement.CreateNavigator().AppendChild(xml);
                    sampleDataDocument.Save(sampleDataPath, true);
                }
            }

            if(sampleDataDocument.GetNode("//xd:DataConnection[@Name = 'NorrevikRules']") == null) {
                this.LogLine("Adding an entry for the NorrevikRules data connection to sample data");
                sampleDataDocument.Document.DocumentElement.CreateNavigator().AppendChild("<xd:DataConnection Name='NorrevikRules' xmlns:xd='http://schemas.microsoft.com/office/infopath/2003'>"
                + "<NorrevikRules><xd:SchemaInfo LocalName='NorrevikRules' NamespaceURI=''><xd:Namespaces><xd:Namespace LocalName='NorrevikRules' NamespaceURI=''/></xd:Namespaces>"
                + "</xd:SchemaInfo></NorrevikRules></xd:DataConnection>");
                sampleDataDocument.Save(sampleDataPath, true);
            } else {
                this.LogLine("Sample data already has an entry for the NorrevikRules data connection, skipping");
            }

            // Cancel returns earlier, and CheckQRulesVersion turns Downgrade into Cancel, so only
            // these three values can arrive here.
            switch(type) {
                case InjectionType.New: this.LogLine("Injection complete."); break;
                case InjectionType.Reinject: this.LogLine("Re-injection complete."); break;
                case InjectionType.Upgrade: this.LogLine("Upgrade injection complete."); break;
            }

            return InjectionResult.Success;
        }

        /// <summary>
        /// Removes Term Set API specific resource, data object, 
        /// and schema objects from the manifest.
        /// </summary>
        /// <param name="manifestDocument">Document to be modified.</param>
        /// <param name="solutionFolder">Folder where the manifest
        /// is located.</param>
        /// <returns>True if anything was removed; false otherwise.</returns>
        private bool RemoveTermSetAPIs(XmlDocumentWrapper manifestDocument, string solutionFolder) {
            // The NorrevikRules_TermSets*xsd pattern also matches the _guid and _TaxonomyTypes
            // schema files, so the two later calls may find no files left to delete.
            this.RemoveQRulesReference(manifestDocument, solutionFolder, "NorrevikRules_TermSets", "xml");
            this.RemoveQRulesReference(manifestDocument, solutionFolder, "NorrevikRules_TermSets", "xsd");
            this.RemoveQRulesReference(manifestDocument, solutionFolder, "NorrevikRules_TermSets_guid", "xsd");
            this.RemoveQRulesReference(manifestDocument, solutionFolder, "NorrevikRules_TermSets_TaxonomyTypes", "xsd");

            // Only this result is returned; the file and entry removals above have no effect on
            // it.
            return this.RemoveDataObject(manifestDocument, "NorrevikRules_TermSets");
        }

        private bool RemoveDataObject(XmlDocumentWrapper manifestDocument, string name) {
            // The name is placed inside an apostrophe-quoted XPath literal, so it must not contain
            // an apostrophe.
            return manifestDocument.DeleteNode("/xsf:xDocumentClass/xsf:dataObjects/xsf:dataObject[@name='" + name + "']");
        }

        /// <summary>
        /// Makes an XmlDocumentWrapper from an InfoPath manifest file.
        /// </summary>
        /// <param name="solutionPath">Path to the manifest.</param>
        /// <returns>An XmlDocumentWrapper constructed from the given
        /// manifest path with the correct namespaces registered.</returns>
        private static XmlDocumentWrapper MakeManifestDocument(string solutionPath) {
            // Registers the xsf and xsf2 prefixes that the manifest XPath queries in this class
            // rely on. xsf3 is added only where it is needed.
            XmlDocumentWrapper manifestDocument = new XmlDocumentWrapper(solutionPath);
            manifestDocument.AddNamespace("xsf", XsfNamespace);
            manifestDocument.AddNamespace("xsf2", Xsf2Namespace);
            return manifestDocument;
        }


        private InjectionType CheckPrerequisites(string solutionPath, XmlDocumentWrapper manifestDocument) {
            // Custom code ends the run before any file is touched; the version check runs only
            // after this passes.
            if(this.HasCustomCode(manifestDocument)) {
                MessageBox.Show("This form already has custom code in it." + NLNL +
                                "If the code is not in use, please consult the \"Accidentally added code?\" section of the qRules user's guide." + NLNL +
                                "To use qRules alongside custom code, please consult the \"Does your form have custom code?\" section of the user's guide.",
                                "Custom code detected.", MessageBoxButtons.OK, MessageBoxIcon.Stop);
                return InjectionType.Cancel;
            }

            return this.CheckQRulesVersion(solutionPath);
        }

        /// <summary>
        /// Detects custom code in a manifest chiefly to abort
        /// an injection as qRules does not mix with custom code.
        /// </summary>
        /// <param name="manifest">Manifest.</param>
        /// <returns>True if custom code is detected, false otherwise.</returns>
        private bool HasCustomCode(XmlDocumentWrapper manifest) {
            // Matches managed code that is enabled and has a non-blank projectPath.
            XmlNode projectPathNode = manifest.GetNode("/*/xsf:extensions/xsf:extension/xsf2:solutionDefinition/xsf2:managedCode[@enabled = 'yes']/@projectPath[normalize-space()]");
            // A root assembly whose name does not start with the library prefix counts as custom
            // code, while the library's own DLL is excluded. Example: a file entry named Form1.dll
            // with fileType rootAssembly matches.
            string xpath =
                string.Format(
                "/*/xsf:package/xsf:files/xsf:file[not(starts-with(@name, '{0}'))]/xsf:fileProperties/xsf:property[@name = 'fileType' and @value = 'rootAssembly']",
                QDABRARULES_DLL_BASE);
            XmlNode rootAssemblyNode = manifest.GetNode(xpath);

            // Either match alone is enough to report custom code.
            return (projectPathNode != null) || (rootAssemblyNode != null);
        }

        /// <summary>
        /// Returns the DataObjects node from an InfoPath manifest,
        /// creating it if it does not exist.
        /// </summary>
        /// <param name="manifestDocument">XmlDocumentWrapper from which
        /// the DataObjects node is to be obtained.</param>
        /// <returns>The element that has the DataObjects node from the
        /// given XmlDocumentWrapper.</returns>
        static XmlNode EnsureDataObjectsNode(XmlDocumentWrapper manifestDocument) {
            // When xsf:dataObjects is missing, appends an empty one under the root and queries
            // again, so the caller gets the node that is now in the document.
            XmlNode dataObjectsNode = manifestDocument.GetNode("/xsf:xDocumentClass/xsf:dataObjects");
            if(dataObjectsNode == null) {
                manifestDocument.GetNode("/xsf:xDocumentClass").CreateNavigator().AppendChild("<xsf:dataObjects/>");
                dataObjectsNode = manifestDocument.GetNode("/xsf:xDocumentClass/xsf:dataObjects");
            }

            return dataObjectsNode;
        }

        /// <summary>
        /// Removes any existing data object with this name, then appends a new one under
        /// dataObjectsNode through the writer overload. initOnLoad decides whether the data loads
        /// when the form opens.
        /// </summary>
        private void AddDataObject(XmlDocumentWrapper manifestDocument, XmlNode dataObjectsNode, string name, string xsdFile, string fileName, bool initOnLoad) {
            // If the node exists, remove it.
            XmlNode dataObject = GetDataObject(manifestDocument, dataObjectsNode, name);
            if(dataObject != null) {
                this.LogLine(name + " data object found. Removing.");
                dataObject.ParentNode.RemoveChild(dataObject);
            }

            this.LogLine(string.Format("Creating the {0} data object", name));
            using(XmlWriter writer = dataObjectsNode.CreateNavigator().AppendChild()) {
                AddDataObject(writer, name, xsdFile, initOnLoad, fileName);
            }
        }

        /// <summary>
        /// Compares the name attribute with an ordinal, case-sensitive match, and returns the first
        /// matching node or null.
        /// </summary>
        private XmlNode GetDataObject(XmlDocumentWrapper manifestDocument, XmlNode dataObjectsNode, string name) {
            XmlNodeList nodes = manifestDocument.GetNodes(dataObjectsNode, "xsf:dataObject");
            foreach(XmlNode node in nodes) {
                if(node.Attributes["name"].Value.Equals(name)) {
                    return node;
                }
            }
            return null;
        }

        private bool RemoveQRulesReference(XmlDocumentWrapper manifestDocument, string solutionFolder, string reference, string extension) {
            // The pattern is the reference, a wildcard, then the extension. Example:
            // Norrevik.Tools.RulesLibrary.*dll matches every flavor DLL, and NorrevikRules*xsd
            // also matches the term set schemas.
            string[] list = Directory.GetFiles(solutionFolder, reference + "*" + extension);
            if(list.Length > 0) {
                foreach(string toDelete in list) {
                    File.Delete(toDelete);
                }
            }

            // Deletes manifest file entries whose name contains both strings, and returns what
            // DeleteNode reports; the deleted files have no effect on the result.
            return manifestDocument.DeleteNode(string.Format("/xsf:xDocumentClass/xsf:package/xsf:files/xsf:file[contains(@name,'{0}') and contains(@name,'{1}')]",
                                             reference, extension));
        }

        /// <summary>
        /// Reads the whole resource as text. A missing resource makes GetManifestResourceStream
        /// return null, and then the StreamReader constructor throws.
        /// </summary>
        internal static string LoadEmbeddedResource(string resourceFileName) {
            string retval;
            using(StreamReader reader = new StreamReader(LoadEmbeddedResourceStream(resourceFileName))) {
                retval = reader.ReadToEnd();
            }
            return retval;
        }

        /// <summary>
        /// Looks the resource up in this tool's own assembly.
        /// </summary>
        internal static Stream LoadEmbeddedResourceStream(string resourceFileName) {
            return LoadEmbeddedResourceStream(Assembly.GetExecutingAssembly(), resourceFileName);
        }

        public static Stream LoadEmbeddedResourceStream(Assembly assembly, string resourceFileName) {
            // The resource name is the assembly's simple name, a dot, then the file name. Example:
            // for an assembly named X, NorrevikRules_TermSets_DataConnection.xml is looked up as
            // X.NorrevikRules_TermSets_DataConnection.xml.
            string resource = string.Format("{0}.{1}", assembly.GetName().Name, resourceFileName);
            return assembly.GetManifestResourceStream(resource);
        }

        /// <summary>
        /// Writes an xsf:dataObject with name, schema and initOnLoad attributes. Inside it goes an
        /// xsf:query holding one xsf:xmlFileAdapter, which names the same data object.
        /// </summary>
        private void AddDataObject(XmlWriter writer, string name, string schemaFileName, bool initOnLoad, string fileUrl) {

            writer.WriteStartElement("dataObject", XsfNamespace); {
                writer.WriteAttributeString("name", name);
                writer.WriteAttributeString("schema", schemaFileName);
                writer.WriteAttributeString("initOnLoad", (initOnLoad) ? "yes" : "no");
                writer.WriteStartElement("query", XsfNamespace); {
                    writer.WriteStartElement("xmlFileAdapter", XsfNamespace);
                    if(!this.radioIP2007.Checked)
                        fileUrl = "x-soln:///" + fileUrl;
                    writer.WriteAttributeString("fileUrl", fileUrl);
                    writer.WriteAttributeString("name", name);
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        private InjectionResult Inject(InjectionParameters parameters) {
            // GetSolutionPath checks that the file exists and is not locked before dispatch. The
            // extension is lowered before matching, so .XSN is accepted too.
            string extension = Path.GetExtension(this.GetSolutionPath(parameters));
            switch(extension.ToLower()) {
                case ".xsf": return this.ProcessSolution(parameters);
                case ".xsn": return this.ProcessXsn(parameters, InjectionType.New);
                case ".xtp": return this.ProcessXsn(parameters, InjectionType.New);
                case ".xtp2": return this.ProcessXsn(parameters, InjectionType.New);
                default: throw new ApplicationException("Extension " + extension + " is not a valid InfoPath solution extension");
            }
        }

        /// <summary>
        /// A folder path is taken to mean the manifest.xsf inside it.
        /// </summary>
        private string GetSolutionPath(InjectionParameters parameters) {
            string solutionPath = parameters.SolutionPath;
            if(Directory.Exists(solutionPath)) {
                solutionPath = Path.Combine(solutionPath, "manifest.xsf");
            }

            if(!File.Exists(solutionPath)) {
                throw new ApplicationException("Error: Path [" + solutionPath + "] does not exist");
            }

            // Read-only files and files that cannot be opened exclusively are refused here, before
            // any extraction or edit.
            if(this.IsFileLocked(solutionPath)) {
                throw new ApplicationException("Error: File [" + solutionPath + "] is read only or in use");
            }

            return solutionPath;
        }

        /// <summary>
        /// Any exception from injection becomes a log line and a Failed result, so
        /// RunWorkerCompleted always receives an InjectionResult.
        /// </summary>
        private void backgroundWorker_DoWork(object sender, DoWorkEventArgs e) {
            try {
                e.Result = this.Inject((InjectionParameters)e.Argument);
            } catch(Exception ex) {
                this.backgroundWorker.ReportProgress(0, ex.Message);
                e.Result = InjectionResult.Failed;
            }
        }

        /// <summary>
        /// Runs on the UI thread, so appending to the text box is allowed here.
        /// </summary>
        private void backgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e) {
            this.textBoxLog.AppendText((string)e.UserState);
        }

        /// <summary>
        /// Clears the flag and enables both buttons whatever the outcome. Only Success and Failed
        /// produce a message box; Cancelled shows none.
        /// </summary>
        private void backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {
            this.Injecting = false;
            this.buttonInject.Enabled = true;
            this.buttonUninject.Enabled = true;
            InjectionResult? result = e.Result as InjectionResult?;
            if(result == InjectionResult.Success || result == InjectionResult.Failed) {
                MessageBox.Show((result == InjectionResult.Success) ? "Injected successfully" : "An error occurred during the injection", "qRules");
            }
        }


        /// <summary>
        /// Day zero for the Build number that GetAssemblyVersion computes and GetVersionText
        /// reverses.
        /// </summary>
        private static DateTime AssemblyReferenceDate {
            get { return new DateTime(2000, 1, 1); }
        }

        /// <summary>
        /// Keeps Major.Minor from the Client2007 DLL. Build becomes the whole days from the
        /// reference date to the linker timestamp, and Revision becomes the seconds of that day,
        /// halved. Example: a timestamp 10 days and 12 hours after the reference date gives Build
        /// 10 and Revision 43200 &gt;&gt; 1 = 21600.
        /// </summary>
        private static Version GetAssemblyVersion(string dllFolder) {
            string filename = Path.Combine(dllFolder, QDABRARULES_DLL_BASE + CLIENT2007 + ".dll");
            DateTime date = RetrieveLinkerTimestamp(filename);
            Version version = Assembly.LoadFile(filename).GetName().Version;
            TimeSpan timeSpanDiff = date - AssemblyReferenceDate;
            return new Version(version.Major, version.Minor, (int)timeSpanDiff.TotalDays, (int)(date.TimeOfDay.TotalSeconds) >> 1);
        }

        /// <summary>
        /// Reads the first 2048 bytes of the PE file. The 32-bit value at offset 60 gives the
        /// position of the PE header, and the 32-bit value 8 bytes past it is the linker timestamp,
        /// in seconds since the Unix epoch. A null path falls back to the calling assembly's file.
        /// </summary>
        private static DateTime RetrieveLinkerTimestamp(string path) {
            string filePath = path ?? Assembly.GetCallingAssembly().Location;
            const int PeHeaderOffset = 60;
            const int LinkerTimestampOffset = 8;
            byte[] array = new byte[2048];
            Stream stream = null;
            try {
                stream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
                stream.Read(array, 0, 2048);
            } finally {
                if(stream != null) {
                    stream.Close();
                }
            }

            int iPeHeaderOffsetAddress = BitConverter.ToInt32(array, PeHeaderOffset);
            int iLinkerTimestampAddress = BitConverter.ToInt32(array, iPeHeaderOffsetAddress + LinkerTimestampOffset);
            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0);
            epoch = epoch.AddSeconds(iLinkerTimestampAddress);
            // Only whole hours of the local UTC offset are added, so in a half-hour zone the extra
            // minutes are dropped.
            epoch = epoch.AddHours(TimeZone.CurrentTimeZone.GetUtcOffset(epoch).Hours);
            return epoch;
        }

        private static string GetVersionText(string dllFolder) {
            Version iVersion = GetAssemblyVersion(dllFolder);
            string dateformat = "d MMM yyyy";
            // Reverses GetAssemblyVersion. Build 10 and Revision 21600 give the reference date
            // plus 10 days plus 43200 seconds.
            DateTime dtBuild = ((DateTime)(AssemblyReferenceDate.AddDays(iVersion.Build))).AddSeconds(iVersion.Revision << 1);
            return string.Format(CultureInfo.InvariantCulture.DateTimeFormat, "Version: {0} ({1})", iVersion, dtBuild.ToString(dateformat));
        }

        private void MainForm_Load(object sender, EventArgs e) {
            // The version text depends on the Client2007 DLL being present in this folder.
            string dllFolderPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), DLLFOLDER);

            // Set the text of the label here so we won't have to go through the resource file.
            this.Text = "MireNix";
            this.labelVersion.Text = GetVersionText(dllFolderPath);

            // The trial text assigned two lines below replaces this value, so the label ends up
            // showing the trial date.
            labelExpiration.Text = GetExiprationDateText();
            this.Text = this.Text + " - Trial Version";
            // update trial expiration date.
            labelExpiration.Text = GetTrialExiprationDateText();

            // A saved path that no longer exists is cleared; for an existing one the version is
            // detected.
            if(File.Exists(this.textBoxPath.Text)) {
                this.SetTemplateVersion(this.textBoxPath.Text);
            } else {
                this.textBoxPath.Text = string.Empty;
            }

            // Runs last, so the button and panel states reflect whatever detection selected.
            this.UpdateEnabledState();
        }

        private string GetExiprationDateText()
        {
            Properties.Settings settings = new Properties.Settings();
            string injectorExpiration = settings.InjectorExpiration;

            // An empty setting gives empty label text.
            if (injectorExpiration == "")
            {
                return "";
            }

            DateTime injectorExpirationDate = new DateTime();
            // An unparsable value leaves TryParse's DateTime.MinValue, and that value is what gets
            // formatted.
            DateTime.TryParse(injectorExpiration, out injectorExpirationDate);

            return string.Format("Injector expires: {0}", injectorExpirationDate.ToString("d MMM yyyy"));            
        }

        private string GetTrialExiprationDateText()
        {
            // Reads ExpirationDate from the rules library's own settings class rather than from
            // this tool's settings.
            Norrevik.Tools.RulesLibrary.Properties.Settings settings = new Norrevik.Tools.RulesLibrary.Properties.Settings();
            DateTime trialRulesExpiration = settings.ExpirationDate;

            return string.Format("Trial expires: {0}", trialRulesExpiration.ToString("d MMM yyyy"));
        }

        /// <summary>
        /// Called from every radio and path handler. Setting Checked on a version or compatibility
        /// radio raises its CheckedChanged handler, which calls this method again before the
        /// current call finishes.
        /// </summary>
        private void UpdateEnabledState() {
            // the Admin Deploy option is only enabled if the InfoPath Compatibility is not 2007 and the chosen compatability is Browser
            if(this.AdminDeployAllowed()) {
                this.panelDeployType.Visible = true;
            } else {
                this.panelDeployType.Visible = false;
            }

            // The deploy type is reset on every call, and for 2010 or 2013 with Browser it returns
            // to Sandbox. Admin Deploy therefore has to be chosen again after any other selection
            // change.
            this.radioSandbox.Checked = false;
            this.radioAdminDeploy.Checked = false;
            // For 2007, a compatibility left unchosen defaults to Browser.
            if(this.radioIP2007.Checked && !this.radioClientOnly.Checked) {
                this.radioBrowserAndClient.Checked = true;
            }

            if((this.radioIP2010.Checked || this.radioIP2013.Checked) && (!this.radioClientOnly.Checked)) {
                this.radioBrowserAndClient.Checked = true;
                this.radioSandbox.Checked = true;
            }

            // Enabling either button needs a path, no running worker, one version and one
            // compatibility selected.
            if(this.textBoxPath.Text.Length > 0 && !this.Injecting && this.VersionSelected() && this.CompatibilitySelected()) {
                this.buttonInject.Enabled = true;
                this.buttonUninject.Enabled = true;
            } else {
                this.buttonInject.Enabled = false;
                this.buttonUninject.Enabled = false;
            }
        }

        /// <summary>
        /// False for 2007, and for Rich Client with 2010 or 2013. True otherwise, including when no
        /// version is selected.
        /// </summary>
        private bool AdminDeployAllowed() {
            if(this.radioIP2007.Checked || (this.radioIP2010.Checked && this.radioClientOnly.Checked) || (this.radioIP2013.Checked && this.radioClientOnly.Checked)) {
                return false;
            }
            return true;
        }

        private bool CompatibilitySelected() {
            if(this.radioBrowserAndClient.Checked || this.radioClientOnly.Checked) {
                return true;
            }
            return false;
        }

        private bool VersionSelected() {
            if(this.radioIP2007.Checked || this.radioIP2010.Checked || this.radioIP2013.Checked) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Runs on every keystroke and on every programmatic assignment. It clears the 2007 and
        /// 2010 radios, and detection only happens once the text names an existing file.
        /// </summary>
        private void textBoxPath_TextChanged(object sender, EventArgs e) {
            this.radioIP2007.Checked = false;
            this.radioIP2010.Checked = false;
            if(File.Exists(this.textBoxPath.Text)) {
                this.SetTemplateVersion(this.textBoxPath.Text);
                this.UpdateEnabledState();
            }
        }

        /// <summary>
        /// Leaving the box validates the text. A bad extension clears it after ValidExtension's
        /// message, a missing file clears it after a File Not Found message, and an empty box
        /// passes without a message.
        /// </summary>
        private void textBoxPath_Leave(object sender, EventArgs e) {
            this.radioIP2007.Checked = false;
            this.radioIP2010.Checked = false;
            string fileName = this.textBoxPath.Text;
            if(!this.ValidExtension(fileName)) {
                this.textBoxPath.Text = string.Empty;
                fileName = string.Empty;
            }

            if(File.Exists(fileName)) {
                this.SetTemplateVersion(fileName);
            } else if(!string.IsNullOrEmpty(fileName)) {
                MessageBox.Show(
                    "File does not exist. Please check your path or browse to correct file.",
                    "File Not Found",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Stop);
                this.textBoxPath.Text = string.Empty;
            }

            this.UpdateEnabledState();
        }

        private void radioIP2007_CheckedChanged(object sender, EventArgs e) {
            this.UpdateEnabledState();
        }

        private void radioIP2010_CheckedChanged(object sender, EventArgs e) {
            this.UpdateEnabledState();
        }

        private void radioIP2013_CheckedChanged(object sender, EventArgs e) {
            this.UpdateEnabledState();
        }

        private void radioClientOnly_CheckedChanged(object sender, EventArgs e) {
            this.UpdateEnabledState();
        }

        private void radioBrowserAndClient_CheckedChanged(object sender, EventArgs e) {
            this.UpdateEnabledState();
        }

        private void SetTemplateVersion(string solutionPath) {
            string tempFolder = null;
            try {
                // The comparison is case-sensitive, so every other extension, including .xsf
                // written in another case, is treated as a cabinet and extracted.
                if(Path.GetExtension(solutionPath) != ".xsf") { //If its an XSN then extract and use manifest, otherwise just use the manifest
                    try {
                        tempFolder = this.ExtractTemplate(solutionPath);
                    } catch(Exception e) {
                        throw new ApplicationException("Failed to extract template files: " + Environment.NewLine + e.Message);
                    }
                }

                string manifestPath = solutionPath;
                if(tempFolder != null) {
                    manifestPath = Path.Combine(tempFolder, "manifest.xsf");
                }

                XmlDocumentWrapper manifestWrapper = new XmlDocumentWrapper(manifestPath);
                manifestWrapper.AddNamespace("xsf", XsfNamespace);
                manifestWrapper.AddNamespace("xsf2", Xsf2Namespace);

                XmlNode solutionVersion = manifestWrapper.GetNode("/xsf:xDocumentClass/@solutionFormatVersion");
                if(solutionVersion != null) {
                    string major = solutionVersion.InnerText.Substring(0, solutionVersion.InnerText.IndexOf("."));
                    switch(major) {
                        // Major 1 is rejected by logging the message and clearing the path. Majors
                        // not listed here leave the radios unchanged.
                        case "1":
                            this.LogLine(InvalidVersion);
                            this.textBoxPath.Text = string.Empty;
                            this.UpdateEnabledState();
                            break;
                        case "2":
                            this.radioIP2007.Checked = true;
                            this.radioIP2010.Checked = false;
                            this.radioIP2013.Checked = false;
                            break;
                        case "3":
                            this.radioIP2007.Checked = false;
                            this.radioIP2010.Checked = true;
                            this.radioIP2013.Checked = false;
                            break;
                        case "15":
                            this.radioIP2007.Checked = false;
                            this.radioIP2010.Checked = false;
                            this.radioIP2013.Checked = true;
                            break;
                        default:
                            break;
                    }
                }

                /* The following query will determine if the form is a SharePoint List form,
                   which customization is not available for. If the query matches, inform the
                   user that they cannot inject this template, and disable inejction. */
                manifestWrapper.AddNamespace("xsf3", Xsf3Namespace);
                // A list-mode form is logged and its path cleared, so the buttons stay disabled.
                if(manifestWrapper.GetNode("/xsf:xDocumentClass/xsf:extensions/xsf:extension/xsf3:solutionPropertiesExtension2009/xsf3:solutionMode[@mode = 'list']") != null) {
                    this.LogLine(InvalidFormType);
                    this.textBoxPath.Text = string.Empty;
                    this.UpdateEnabledState();
                }
            } catch(Exception) {
                // Every failure, extraction included, is reported as one generic message box.
                MessageBox.Show(
                    "Error getting solution version.",
                    "qRules",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Stop);
            } finally {
                //Cleanup
                try {
                    // For an .xsf file tempFolder stays null, so this delete fails and the
                    // exception is swallowed. Otherwise the outer folder, with the cabinet copy,
                    // is removed.
                    Directory.Delete(Path.GetDirectoryName(tempFolder), true);
                } catch(Exception) { }
            }
        }

        private string ExtractTemplate(string solutionPath) {
            //Create a random temp folder
            string tempFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(tempFolder);

            //Copy the .xsn locally because the expand only works locally
            string cabFileName = Path.GetRandomFileName() + ".cab";
            this.CabLocation = Path.Combine(tempFolder, cabFileName);
            File.Copy(solutionPath, this.CabLocation);
            CabInfo archive = new CabInfo(this.CabLocation);

            //Extract the manifest
            string tempFolder2 = Path.Combine(tempFolder, Path.GetRandomFileName());
            Directory.CreateDirectory(tempFolder2);
            archive.Unpack(tempFolder2);
            return tempFolder2;
        }

        private bool ValidExtension(string fileName) {
            // An empty name returns false without a message. Any other name needs one of the four
            // extensions, compared after lowering, and a wrong one shows a message box.
            bool valid = false;
            if(!fileName.Equals("")) {
                string extension = Path.GetExtension(fileName).ToLower();
                if(extension.Equals(".xsn") || extension.Equals(".xsf") || extension.Equals(".xtp") || extension.Equals(".xtp2")) {
                    valid = true;
                } else {
                    MessageBox.Show("Extension " + extension + " is not a valid InfoPath solution extension", "Invalid Extension", MessageBoxButtons.OK, MessageBoxIcon.Stop);
                }
            }
            return valid;
        }

        /// <summary>
        /// New and Upgrade pass through without a prompt, Reinject needs a Yes, and Downgrade is
        /// refused with a warning. Any other value becomes Cancel.
        /// </summary>
        private InjectionType CheckQRulesVersion(string solutionPath) {
            InjectionType result = this.CompareQRulesVersions(solutionPath);
            switch(result) {
                case InjectionType.New: break;
                case InjectionType.Reinject:
                    if(MessageBox.Show(
                            "This form currently has the same version of qRules injected." + Environment.NewLine +
                            "Are you sure you want to re-inject this form? ",
                            "Current Version Present",
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Question) != DialogResult.Yes)
                        return InjectionType.Cancel;
                    break;
                case InjectionType.Upgrade:
                    break;
                case InjectionType.Downgrade:
                    MessageBox.Show(
                        "You cannot inject an older version of qRules into a form with a newer version already injected.",
                        "Newer qRules Present",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return InjectionType.Cancel;
                default:
                    MessageBox.Show(
                        "Unexpected error: Unknown result from qRules version comparison.",
                        "Error",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Stop);
                    return InjectionType.Cancel;
            }
            return result;
        }

        private InjectionType CompareQRulesVersions(string solutionPath) {
            // The existing version comes from a library DLL in the solution folder; if none is
            // found, the result is New.
            FileInfo file = new FileInfo(solutionPath);

            //Get the qRules library FileVersion already in the template
            string solutionFolder = file.Directory.ToString();
            string currentQRulesVersion = this.GetQRulesVersion(solutionFolder);

            //If the current qRules version is the empty, there is no reference.
            if(String.IsNullOrEmpty(currentQRulesVersion)) 
                return InjectionType.New;

            //Get the qRules library FileVersion shipped with the injector
            string injectorFolder = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), DLLFOLDER);
            // The DLLs folder holds every flavor, and the first file returned supplies the
            // injector's version.
            string injectorQRulesVersion = this.GetQRulesVersion(injectorFolder);

            //Only the first 2 levels of the version (major, minor) are compared.
            string[] currentQRulesVersionArray = currentQRulesVersion.Split('.');
            string[] injectorQRulesVersionArray = injectorQRulesVersion.Split('.');
            int arrayTrim = Math.Min(currentQRulesVersionArray.Length, Math.Min(injectorQRulesVersionArray.Length, 2));
            for(int i = 0; i < arrayTrim; i++) {
                int currentQRulesVersionNumber = 0;
                Int32.TryParse(currentQRulesVersionArray[i], out currentQRulesVersionNumber);
                int injectorQRulesVersionNumber = 0;
                Int32.TryParse(injectorQRulesVersionArray[i], out injectorQRulesVersionNumber);
                if(currentQRulesVersionNumber < injectorQRulesVersionNumber)
                    return InjectionType.Upgrade;
                else if(currentQRulesVersionNumber > injectorQRulesVersionNumber)
                    return InjectionType.Downgrade;
            }
            return InjectionType.Reinject;
        }

        private string GetQRulesVersion(string folderPath) {
            string fileVersion = string.Empty;

            // Returns the FileVersion of the first DLL that Directory.GetFiles returns, or an
            // empty string when none matches.
            string[] files = Directory.GetFiles(folderPath, QDABRARULES_DLL_BASE + "*dll");
            if(files.Length > 0) {
                fileVersion = FileVersionInfo.GetVersionInfo(files[0]).FileVersion.ToString();
            }
            return fileVersion;
        }

        private bool IsFileLocked(string solutionPath) {
            FileInfo file = new FileInfo(solutionPath);
            // A read-only file counts as locked. Otherwise the file is opened read-write with no
            // sharing, and an IOException, such as another process holding the file, also means
            // locked. Other exception types propagate to the caller.
            if(file.IsReadOnly) {
                return true;
            }

            FileStream stream = null;
            try {
                stream = file.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            } catch(IOException) {
                return true;
            } finally {
                if(stream != null) {
                    stream.Close();
                }
            }
            return false;
        }

        private void buttonUninject_click(object sender, EventArgs e) {
            // No DLL name is set, because uninjection removes every flavor by pattern.
            InjectionParameters parameters = new InjectionParameters { SolutionPath = this.textBoxPath.Text };
            if(MessageBox.Show("This action will remove the qRules code DLL, data connection and resource files from your form. Save a backup first, "
                            + "and be sure you have removed all qRules dependent logic.", "qRules", MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk) == DialogResult.OK) {
                this.Injecting = true;
                this.buttonInject.Enabled = false;
                this.buttonUninject.Enabled = false;
                this.textBoxLog.Text = string.Empty;
                this.backgroundWorkerUninject.RunWorkerAsync(parameters);
            }
        }

        private void backgroundWorkerUninject_DoWork(object sender, DoWorkEventArgs e) {
            try {
                // Any exception becomes a log line and a Failed result, as with the inject worker.
                e.Result = Uninject((InjectionParameters)e.Argument);
            } catch(Exception ex) {
                this.backgroundWorkerUninject.ReportProgress(0, ex.Message);
                e.Result = InjectionResult.Failed;
            }
        }

        private InjectionResult Uninject(InjectionParameters parameters) {
            // Uses the same validation and extension routing as Inject, sending packages through
            // ProcessXsn with the Uninject type.
            string extension = Path.GetExtension(this.GetSolutionPath(parameters));
            switch(extension.ToLower()) {
                case ".xsf": return this.UninjectSolution(parameters);
                case ".xsn": return this.ProcessXsn(parameters, InjectionType.Uninject);
                case ".xtp": return this.ProcessXsn(parameters, InjectionType.Uninject);
                case ".xtp2": return this.ProcessXsn(parameters, InjectionType.Uninject);
                default: throw new ApplicationException("Extension " + extension + " is not a valid InfoPath solution extension");
            }
        }

        /// <summary>
        /// Removes the term set items first, then the library DLL, the NorrevikRules xsd and xml
        /// files and entries, and the NorrevikRules data object, and finally saves the manifest.
        /// Sample data entries and managed code settings are left as they are.
        /// </summary>
        private InjectionResult UninjectSolution(InjectionParameters parameters) {
            string solutionFolder = Path.GetDirectoryName(parameters.SolutionPath);
            XmlDocumentWrapper manifestDocument = MakeManifestDocument(parameters.SolutionPath);
            // Term set removal runs first so it gets its own log line; otherwise the broader
            // NorrevikRules patterns below would also match the term set files.
            if(this.RemoveTermSetAPIs(manifestDocument, solutionFolder)) {
                this.LogLine("Removed the Term Set APIs", this.backgroundWorkerUninject);
            }

            if(this.RemoveQRulesReference(manifestDocument, solutionFolder, QDABRARULES_DLL_BASE, "dll")) {
                this.LogLine("Removed the NorrevikRules DLL", this.backgroundWorkerUninject);
            }

            if(this.RemoveQRulesReference(manifestDocument, solutionFolder, "NorrevikRules", "xsd")) {
                this.LogLine("Removed the NorrevikRules Schema", this.backgroundWorkerUninject);
            }

            if(this.RemoveQRulesReference(manifestDocument, solutionFolder, "NorrevikRules", "xml")) {
                this.LogLine("Removed the NorrevikRules XML Resource File", this.backgroundWorkerUninject);
            }

            if(this.RemoveDataObject(manifestDocument, "NorrevikRules")) {
                this.LogLine("Removed the NorrevikRules Data Connection", this.backgroundWorkerUninject);
            }

            // Saving once at the end writes all the manifest removals together.
            manifestDocument.Save(parameters.SolutionPath, false);
            return InjectionResult.Success;
        }

        private void backgroundWorkerUninject_ProgressChanged(object sender, ProgressChangedEventArgs e) {
            this.textBoxLog.AppendText((string)e.UserState);
        }

        /// <summary>
        /// Follows the same completion rules as the inject worker, with uninjection wording in the
        /// message.
        /// </summary>
        private void backgroundWorkerUninject_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {
            this.Injecting = false;
            this.buttonUninject.Enabled = true;
            this.buttonInject.Enabled = true;
            InjectionResult? result = e.Result as InjectionResult?;
            if(result == InjectionResult.Success || result == InjectionResult.Failed) {
                MessageBox.Show((result == InjectionResult.Success) ? "Uninjected successfully" : "An error occurred during the uninjection", "qRules");
            }
        }
    }
}
