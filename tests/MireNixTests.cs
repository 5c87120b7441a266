/*
 * Tests the MireNix injection window end to end through MireNixDriver, which clicks its buttons
 * and answers its message boxes. Each test instance copies the PlainForm template files into its
 * own temp folder and deletes it afterwards, so tests can inject into and edit the manifest
 * freely. Results come from three places: the window's log and recorded messages, the manifest and
 * sample data XML on disk, and, for packed .xsn files, the contents unpacked again with the gcab
 * tool. Xsf supplies the prefixes that every manifest query relies on.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using Xunit;

namespace Norrevik.Tests
{
    public class MireNixTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets a fresh GUID-named folder.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "mirenix-" + Guid.NewGuid().ToString("N"));

        public MireNixTests()
        {
            Directory.CreateDirectory(folder);
            // Only the top-level files of the template folder are copied, not subfolders.
            foreach (string file in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Forms", "PlainForm")))
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            }
        }

        public void Dispose()
        {
            // The delete is recursive, so it also removes the unpacked subfolder that a test
            // creates.
            Directory.Delete(folder, true);
        }

        private string Manifest { get { return Path.Combine(folder, "manifest.xsf"); } }

        /// <summary>
        /// The same manager also serves sampledata.xml, whose DataConnection elements use the xd
        /// prefix.
        /// </summary>
        private static XmlNamespaceManager Xsf(XmlDocument manifest)
        {
            XmlNamespaceManager namespaces = new XmlNamespaceManager(manifest.NameTable);
            namespaces.AddNamespace("xsf", "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition");
            namespaces.AddNamespace("xsf2", "http://schemas.microsoft.com/office/infopath/2006/solutionDefinition/extensions");
            namespaces.AddNamespace("xd", "http://schemas.microsoft.com/office/infopath/2003");
            return namespaces;
        }

        private static XmlDocument Load(string path)
        {
            XmlDocument document = new XmlDocument();
            document.Load(path);
            return document;
        }

        [Fact]
        public void InjectsAndUninjectsAManifestFolder()
        {
            using (MireNixDriver mireNix = new MireNixDriver(Manifest))
            {
                mireNix.Click("buttonInject");
                Assert.Contains("Injection complete.", mireNix.Log);
                // Messages holds the text of each message box the driver answered.
                Assert.Contains("Injected successfully", mireNix.Messages);

                Assert.True(File.Exists(Path.Combine(folder, "Norrevik.Tools.RulesLibrary.Browser2010.dll")));
                Assert.True(File.Exists(Path.Combine(folder, "NorrevikRules.xml")));
                XmlDocument manifest = Load(Manifest);
                XmlNamespaceManager ns = Xsf(manifest);
                // The injected assembly must be listed as the form's root assembly, and the rules
                // file as a data object loaded from the form's own files.
                Assert.NotNull(manifest.SelectSingleNode("//xsf:file[@name='Norrevik.Tools.RulesLibrary.Browser2010.dll']/xsf:fileProperties/xsf:property[@name='fileType' and @value='rootAssembly']", ns));
                Assert.NotNull(manifest.SelectSingleNode("//xsf:dataObject[@name='NorrevikRules']/xsf:query/xsf:xmlFileAdapter[@fileUrl='x-soln:///NorrevikRules.xml']", ns));
                Assert.NotNull(manifest.SelectSingleNode("//xsf2:solutionDefinition/xsf2:managedCode", ns));
                Assert.NotNull(manifest.SelectSingleNode("//xsf:solutionProperties[@scriptLanguage='managedCode']", ns));
                // Injection must leave no trustLevel attribute on the root element.
                Assert.Null(manifest.SelectSingleNode("/xsf:xDocumentClass/@trustLevel", ns));
                XmlDocument sample = Load(Path.Combine(folder, "sampledata.xml"));
                Assert.NotNull(sample.SelectSingleNode("//xd:DataConnection[@Name='NorrevikRules']", Xsf(sample)));

                // Running the injected folder shows that the form loads and executes a command,
                // not only that its files are listed.
                string output = RunFormHelper.Run(folder, "SetValue /xpath=/my:myFields/my:Name /value=Injected\n", "--dump");
                Assert.Contains("Success: true", output);

                mireNix.Click("buttonUninject");
                Assert.Contains("Uninjected successfully", mireNix.Messages);
                manifest = Load(Manifest);
                // Uninjecting must remove every file entry from the library or the rules data, not
                // only the data object.
                Assert.Null(manifest.SelectSingleNode("//xsf:file[contains(@name,'NorrevikRules') or contains(@name,'Norrevik.Tools.RulesLibrary.')]", Xsf(manifest)));
                Assert.Null(manifest.SelectSingleNode("//xsf:dataObject[@name='NorrevikRules']", Xsf(manifest)));
                Assert.False(File.Exists(Path.Combine(folder, "NorrevikRules.xml")));

                // In the same window, after the injection: a SharePoint list form takes no code
                File.WriteAllText(Manifest, File.ReadAllText(Manifest).Replace("</xsf:extensions>",
                    "<xsf:extension name=\"SolutionPropertiesExtension\"><xsf3:solutionPropertiesExtension2009><xsf3:solutionMode mode=\"list\"/></xsf3:solutionPropertiesExtension2009></xsf:extension></xsf:extensions>"));
                // Emptying the box first makes the next assignment a real text change, so the
                // window reads the edited manifest again at the same path.
                mireNix.Control<System.Windows.Forms.TextBox>("textBoxPath").Text = "";
                mireNix.Control<System.Windows.Forms.TextBox>("textBoxPath").Text = Manifest;
                Assert.Contains("This template appears to be a SharePoint List form and will not be injected.", mireNix.Log);
                // A refused template leaves Inject disabled.
                Assert.False(mireNix.Control<System.Windows.Forms.Button>("buttonInject").Enabled);
            }
        }
    
        /// <summary>
        /// Runs gcab in the given folder and fails the test unless it exits with 0, since later
        /// steps need the cabinet.
        /// </summary>
        private static void Gcab(string arguments, string workingDirectory)
        {
            using (Process gcab = Process.Start(new ProcessStartInfo("gcab", arguments) { WorkingDirectory = workingDirectory, UseShellExecute = false }))
            {
                gcab.WaitForExit();
                Assert.Equal(0, gcab.ExitCode);
            }
        }

        [Fact]
        public void InjectsAnXsnWithTermSetsThenReinjectsIt()
        {
            string xsn = Path.Combine(Path.GetTempPath(), "mirenix-" + Guid.NewGuid().ToString("N") + ".xsn");
            // Packs the folder's files into a compressed cabinet, passing bare names so they are
            // stored without paths. The .xsn is created outside folder, so it is not packed into
            // itself.
            Gcab("-c -z \"" + xsn + "\" " + string.Join(" ", Directory.GetFiles(folder).Select(Path.GetFileName)), folder);
            try
            {
                using (MireNixDriver mireNix = new MireNixDriver(xsn))
                {
                    // The box is checked before injecting, so the term set files and their data
                    // connection are added too.
                    mireNix.Control<System.Windows.Forms.CheckBox>("chkIncludeTermSetAPIs").Checked = true;
                    mireNix.Click("buttonInject");
                    Assert.Contains("Injection complete.", mireNix.Log);

                    string unpacked = Path.Combine(folder, "unpacked");
                    Directory.CreateDirectory(unpacked);
                    // Unpacks the injected .xsn to check what the window wrote back into the
                    // cabinet.
                    Gcab("-x -C \"" + unpacked + "\" \"" + xsn + "\"", unpacked);
                    foreach (string file in new[] { "Norrevik.Tools.RulesLibrary.Browser2010.dll", "NorrevikRules.xsd", "NorrevikRules_TermSets.xml", "NorrevikRules_TermSets.xsd", "NorrevikRules_TermSets_guid.xsd", "NorrevikRules_TermSets_TaxonomyTypes.xsd", "template.xml" })
                    {
                        Assert.True(File.Exists(Path.Combine(unpacked, file)), file);
                    }
                    XmlDocument manifest = Load(Path.Combine(unpacked, "manifest.xsf"));
                    Assert.NotNull(manifest.SelectSingleNode("//xsf:dataObject[@name='NorrevikRules_TermSets']", Xsf(manifest)));
                    Assert.NotNull(manifest.SelectSingleNode("//xsf:file[@name='NorrevikRules_TermSets_guid.xsd']/xsf:fileProperties/xsf:property[@name='namespace' and @value='http://microsoft.com/wsdl/types/']", Xsf(manifest)));
                    XmlDocument sample = Load(Path.Combine(unpacked, "sampledata.xml"));
                    Assert.NotNull(sample.SelectSingleNode("//xd:DataConnection[@Name='NorrevikRules_TermSets']", Xsf(sample)));

                    // A second injection finds the same version already present. The driver's
                    // answers accept the prompt, so re-injection goes ahead.
                    mireNix.Click("buttonInject");
                    Assert.Contains(mireNix.Messages, m => m.StartsWith("This form currently has the same version of qRules injected."));
                    Assert.Contains("Re-injection complete.", mireNix.Log);
                }
            }
            finally
            {
                // The .xsn is outside folder, so Dispose would not remove it.
                File.Delete(xsn);
            }
        }

        [Fact]
        public void RefusesCustomCodeAndUpgradesAnOlderLibrary()
        {
            XmlDocument manifest = Load(Manifest);
            XmlElement files = (XmlElement)manifest.SelectSingleNode("//xsf:files", Xsf(manifest));
            // A second rootAssembly entry makes the form look as if it already carries its own
            // code.
            files.InnerXml += "<xsf:file name='MyCode.dll' xmlns:xsf='http://schemas.microsoft.com/office/infopath/2003/solutionDefinition'><xsf:fileProperties><xsf:property name='fileType' type='string' value='rootAssembly'/></xsf:fileProperties></xsf:file>";
            manifest.Save(Manifest);
            using (MireNixDriver mireNix = new MireNixDriver(Manifest))
            {
                mireNix.Click("buttonInject");
                Assert.Contains(mireNix.Messages, m => m.StartsWith("This form already has custom code in it."));
                // The cancellation happens before any file is written, so no rules XML appears.
                Assert.Contains("Injection operation cancelled.", mireNix.Log);
                Assert.False(File.Exists(Path.Combine(folder, "NorrevikRules.xml")));
            }

            // Removes the entry appended above before the upgrade case.
            files.RemoveChild(files.LastChild);
            manifest.Save(Manifest);
            // A library of an older version (1.0) already in the form
            File.Copy(typeof(Microsoft.Office.InfoPath.FormContext).Assembly.Location, Path.Combine(folder, "Norrevik.Tools.RulesLibrary.Client2007.dll"));
            using (MireNixDriver mireNix = new MireNixDriver(Manifest))
            {
                mireNix.Click("buttonInject");
                Assert.Contains("Upgrade injection complete.", mireNix.Log);
                // The upgrade removes the older library file.
                Assert.False(File.Exists(Path.Combine(folder, "Norrevik.Tools.RulesLibrary.Client2007.dll")));
            }
        }

        [Fact]
        public void DetectsTheTemplateVersionAndEnablesInjecting()
        {
            // With an empty path no template is loaded, so Inject starts disabled.
            using (MireNixDriver mireNix = new MireNixDriver(""))
            {
                Assert.Matches(@"^Version: 8\.1\.\d+\.\d+ \(\d+ \w+ \d{4}\)$", mireNix.Control<System.Windows.Forms.Label>("labelVersion").Text);
                Assert.Equal("Trial expires: 31 Mar 2021", mireNix.Control<System.Windows.Forms.Label>("labelExpiration").Text);
                Assert.False(mireNix.Control<System.Windows.Forms.Button>("buttonInject").Enabled);

                foreach (string version in new[] { "2.0.0.0", "15.0.0.0", "1.0.0.0" })
                {
                    // The pattern matches whatever version the attribute holds, so each pass
                    // overwrites the one before.
                    File.WriteAllText(Manifest, Regex.Replace(File.ReadAllText(Manifest), "solutionFormatVersion=\"[0-9.]+\"", "solutionFormatVersion=\"" + version + "\""));
                    mireNix.Control<System.Windows.Forms.TextBox>("textBoxPath").Text = "";
                    mireNix.Control<System.Windows.Forms.TextBox>("textBoxPath").Text = Manifest;
                    // Lets queued window events run before the controls are read.
                    System.Windows.Forms.Application.DoEvents();
                    bool ip2007 = mireNix.Control<System.Windows.Forms.RadioButton>("radioIP2007").Checked;
                    bool ip2013 = mireNix.Control<System.Windows.Forms.RadioButton>("radioIP2013").Checked;
                    bool enabled = mireNix.Control<System.Windows.Forms.Button>("buttonInject").Enabled;
                    if (version == "2.0.0.0") Assert.True(ip2007 && enabled);
                    if (version == "15.0.0.0") Assert.True(ip2013 && enabled);
                    if (version == "1.0.0.0")
                    {
                        Assert.Contains("qRules is only available for InfoPath 2007 and greater", mireNix.Log);
                        Assert.Equal("", mireNix.Control<System.Windows.Forms.TextBox>("textBoxPath").Text);
                        Assert.False(enabled);
                    }
                }

            }
        }
    }
}
