/*
 * Runs command blocks through RunForm on the sample form or on edited copies of it, and checks
 * each printed answer. Answers pulls rows of { Success, Result, Error } straight out of the raw
 * output, an order unlike RunFormHelper.Results. SampleFormWith copies the form with one text
 * replaced and records the folder so Dispose can delete it. FormLoadingWith builds on it to plant
 * a command in the loading rules, and SavedForm turns the template into a saved document beside a
 * copy of its template folder. Most tests run in the default browser mode and repeat with --client
 * where the two differ.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Microsoft.Deployment.Compression.Cab;
using Xunit;

namespace Norrevik.Tests
{
    /// <summary>Form, view, state and environment commands through RunForm, in the browser and the client.</summary>
    public class FormStateTests : IDisposable
    {
        /// <summary>
        /// Holds the copies made during one test; xUnit builds a new instance for each test, so
        /// Dispose removes only that test's folders.
        /// </summary>
        private readonly List<string> folders = new List<string>();

        public void Dispose()
        {
            foreach (string folder in folders) Directory.Delete(folder, true);
        }

        /// <summary>Each answer RunForm printed: { Success, Result, Error without its extended details }.</summary>
        private static List<string[]> Answers(string output)
        {
            List<string[]> answers = new List<string[]>();
            // Multiline anchors ^ at the start of each Result line, and Singleline lets the lazy
            // groups cross newlines, so a multi-line Result such as a GetErrors list stays whole.
            // The Error group ends at the first of these: an Extended Details suffix, the next
            // Result line, the start of the dumped form's XML, or a newline at the very end of the
            // output.
            foreach (Match m in Regex.Matches(output, @"^Result: (.*?)\nSuccess: (.*?)\nError: (.*?)(?= Extended Details:|\nResult: |\n<\?mso-|\n\z)", RegexOptions.Singleline | RegexOptions.Multiline))
            {
                // Reorders the groups to Success, Result, Error and trims trailing whitespace from
                // Error; "Result: 2\nSuccess: true\nError: \n" gives { "true", "2", "" }.
                answers.Add(new[] { m.Groups[2].Value, m.Groups[1].Value, m.Groups[3].Value.TrimEnd() });
            }
            return answers;
        }

        /// <summary>A copy of the sample form with one text replaced in one of its files.</summary>
        private string SampleFormWith(string file, string oldText, string newText)
        {
            string folder = RunFormHelper.CopyOfSampleForm();
            // The folder is recorded before it is edited, so it is deleted even if the edit or the
            // test fails.
            folders.Add(folder);
            string target = Path.Combine(folder, file);
            // Replace changes every occurrence, and if oldText is absent the file is written back
            // unchanged.
            File.WriteAllText(target, File.ReadAllText(target).Replace(oldText, newText));
            return folder;
        }

        private string FormLoadingWith(string command)
        {
            // Fills the empty Command element of NorrevikRules.xml, and the tests below read that
            // command as run while the form loads; every occurrence of the text
            // <Command></Command> is filled.
            return SampleFormWith("NorrevikRules.xml", "<Command></Command>", "<Command>" + command + "</Command>");
        }

        /// <summary>A saved form of the sample form, "order 7.xml" in a folder of its own, beside the template folder
        /// "Sample Form" that its escaped relative href names.</summary>
        private string SavedForm()
        {
            // Points the template's href at a Sample Form subfolder, with the space written as
            // %20, then copies the whole sample form there so that the href resolves.
            string folder = SampleFormWith("template.xml", "href=\"manifest.xsf\"", "href=\"Sample%20Form/manifest.xsf\"");
            RunFormHelper.CopyFolder(RunFormHelper.SampleForm, Path.Combine(folder, "Sample Form"));
            string saved = Path.Combine(folder, "order 7.xml");
            // Moving template.xml to order 7.xml gives the saved document its own name, which
            // GetFileName later reports.
            File.Move(Path.Combine(folder, "template.xml"), saved);
            return saved;
        }

        [Fact]
        public void DefaultViewIsSetOnlyWhileTheFormLoads()
        {
            // An empty line prints what the command run while loading left behind.
            List<string[]> a = Answers(RunFormHelper.Run(FormLoadingWith("SetDefaultView /view=Details"),
                "\nGetViewInfo\nGetViewInfo /property=caption\nGetViewInfo /property=size\nSetDefaultView /view=Main\nGetViewInfo\n"));
            // a[0] is the SetDefaultView that ran during load: it succeeded with no result, and
            // a[1] shows that the form opened in Details.
            Assert.Equal(new[] { "true", "", "" }, a[0]);
            Assert.Equal(new[] { "true", "Details", "" }, a[1]);
            Assert.Equal(new[] { "true", "Order details", "" }, a[2]);
            // Only some property names are accepted, and size is refused with the name echoed
            // back.
            Assert.Equal(new[] { "false", "", "Invalid property name: size" }, a[3]);
            // After load the same command fails, and the later GetViewInfo still reads Details, so
            // the failed call changed nothing.
            Assert.Equal("false", a[4][0]);
            Assert.StartsWith("Unable to set default view at this time.", a[4][2]);
            Assert.Equal("Details", a[5][1]);

            // A view name the form lacks fails during load, and the form then opens in Main.
            a = Answers(RunFormHelper.Run(FormLoadingWith("SetDefaultView /view=Summary"), "\nGetViewInfo\n"));
            Assert.Equal(new[] { "false", "", "View could not be found in form." }, a[0]);
            Assert.Equal(new[] { "true", "Main", "" }, a[1]);
        }

        [Fact]
        public void GetFormPropertyAnswersTheFormsAddresses()
        {
            // The SharePoint site address comes from this variable, and the finally block clears
            // it so that later runs in the same process don't see it.
            Environment.SetEnvironmentVariable("INFOPATH_SHAREPOINT_SITE_URL", "http://intranet.example/sites/sales");
            List<string[]> a;
            try
            {
                a = Answers(RunFormHelper.Run(RunFormHelper.SampleForm, "GetFormProperty /key=SharePointSiteUrl\nGetFormProperty /key=SharePointServerRootUrl\nGetFormProperty /key=CurrentUri\nGetFormProperty /key=Colour\n"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("INFOPATH_SHAREPOINT_SITE_URL", null);
            }
            Assert.Equal(new[] { "true", "http://intranet.example/sites/sales", "" }, a[0]);
            Assert.Equal(new[] { "true", "http://intranet.example/", "" }, a[1]);
            // A template opened in browser mode has an empty CurrentUri, unlike the saved form
            // below, whose CurrentUri is its own path.
            Assert.Equal(new[] { "true", "", "" }, a[2]);
            Assert.Equal(new[] { "false", "", "GetFormProperty: The specified key is invalid: Colour" }, a[3]);
        }

        [Fact]
        public void DirtyNewAndReadOnlyFollowTheForm()
        {
            // Answers match the command lines one for one. a[0], a[2], a[4] and a[6] are the
            // IsDirty reads around a SetValue and two SetDirty calls, a[7] is SetDirty without
            // /dirty, and a[8] and a[9] are IsNew and IsReadOnly.
            List<string[]> a = Answers(RunFormHelper.Run(RunFormHelper.SampleForm,
                "IsDirty\nSetValue /xpath=/my:myFields/my:Customer /value=Ann\nIsDirty\nSetDirty /dirty=no\nIsDirty\nSetDirty /dirty=yes\nIsDirty\nSetDirty\nIsNew\nIsReadOnly\n"));
            // A new form starts clean, a SetValue makes it dirty, and SetDirty sets the flag
            // either way, no then yes.
            Assert.Equal(new[] { "false", "true", "false", "true" }, new[] { a[0][1], a[2][1], a[4][1], a[6][1] });
            Assert.Equal("false", a[7][0]);
            Assert.StartsWith("Usage is:", a[7][2]);
            Assert.Equal(new[] { "true", "true", "" }, a[8]);
            Assert.Equal(new[] { "true", "false", "" }, a[9]);

            // A saved form of the template opens as not new and not dirty, under its own name and address
            string saved = SavedForm();
            a = Answers(RunFormHelper.Run(saved, "IsNew\nIsDirty\nGetFileName\nGetFormProperty /key=CurrentUri\n", "--client"));
            // GetFormProperty CurrentUri gives the saved file's full path, the same string
            // SavedForm returned.
            Assert.Equal(new[] { "false", "false", "order 7.xml", saved }, new[] { a[0][1], a[1][1], a[2][1], a[3][1] });
        }

        [Fact]
        public void ASavedFormWhoseFileIsReadOnlyOpensReadOnly()
        {
            string saved = SavedForm();
            // Marking the saved XML read-only on disk is enough for both IsReadOnly and the
            // isReadOnly node to report true.
            File.SetAttributes(saved, FileAttributes.ReadOnly);
            List<string[]> a = Answers(RunFormHelper.Run(saved, "IsReadOnly\nGetValue /dsname=NorrevikRules /xpath=/NorrevikRules/Form/@isReadOnly\n"));
            Assert.Equal(new[] { "true", "true" }, new[] { a[0][1], a[1][1] });
        }

        [Fact]
        public void AnXsnTemplateIsKnownByItsOwnUri()
        {
            // The copy only serves as a scratch folder: the .xsn is packed from the original
            // sample form and written inside the copy so that Dispose removes it.
            string folder = RunFormHelper.CopyOfSampleForm();
            folders.Add(folder);
            string xsn = Path.Combine(folder, "orders.xsn");
            new CabInfo(xsn).Pack(RunFormHelper.SampleForm);
            Assert.Equal("file://" + xsn, Answers(RunFormHelper.Run(xsn, "GetValue /dsname=NorrevikRules /xpath=/NorrevikRules/Form/@uri\n"))[0][1]);
        }

        [Fact]
        public void SchemaErrorsAreCountedListedAndCleared()
        {
            // Turning Amount from xsd:string into xsd:integer makes a non-numeric Amount a schema
            // error.
            string form = SampleFormWith("myschema.xsd", "name=\"Amount\" type=\"xsd:string\"", "name=\"Amount\" type=\"xsd:integer\"");
            // The thirteen command lines give a[0] to a[12]. a[1] and a[2] are the invalid values,
            // a[4] to a[6] are GetErrors in three formats, a[7] is ClearErrors and a[9] is
            // ClearErrors /all=yes. a[10] sets a valid date, and a[11] and a[12] are the count and
            // list that follow.
            List<string[]> a = Answers(RunFormHelper.Run(form,
                "GetErrorCount\nSetValue /xpath=/my:myFields/my:Rows/my:Row[2]/my:Amount /value=many\nSetValue /xpath=/my:myFields/my:OrderDate /value=tomorrow\n" +
                "GetErrorCount\nGetErrors\nGetErrors /format=fieldAndMessage\nGetErrors /format=xml\nClearErrors\nGetErrorCount\nClearErrors /all=yes\n" +
                "SetValue /xpath=/my:myFields/my:OrderDate /value=2024-05-01\nGetErrorCount\nGetErrors /format=fieldAndMessage\n"));
            Assert.Equal("0", a[0][1]);
            Assert.Equal("2", a[3][1]);
            // Errors are listed one per line, the OrderDate one first although Amount was set
            // first.
            string[] messages = a[4][1].Split('\n');
            Assert.Equal(2, messages.Length);
            Assert.Contains("'tomorrow'", messages[0]);
            Assert.Contains("'many'", messages[1]);
            // fieldAndMessage puts the field's local name and " - " before each message.
            Assert.Equal(new[] { "OrderDate - " + messages[0], "Amount - " + messages[1] }, a[5][1].Split('\n'));
            Assert.Equal(new[] { "false", "", "Invalid format value: xml" }, a[6]);
            // Plain ClearErrors succeeds, and the next count reads 0.
            Assert.Equal(new[] { "true", "0", "" }, new[] { a[7][0], a[8][1], a[8][2] });
            // /all=yes is refused with the usage text.
            Assert.Equal("false", a[9][0]);
            Assert.StartsWith("Usage is:", a[9][2]);
            // After a valid OrderDate the count is 1 and only the Amount error is listed, although
            // the count had read 0 after ClearErrors.
            Assert.Equal("1", a[11][1]);
            Assert.Equal("Amount - " + messages[1], a[12][1]);
        }

        [Fact]
        public void InputParametersComeFromTheLoadingEvent()
        {
            // ListInputParameters runs once while loading and once after; each --param pair
            // becomes an input parameter, and note's value is URL-encoded.
            List<string[]> a = Answers(RunFormHelper.Run(FormLoadingWith("ListInputParameters"),
                "\nListInputParameters\nGetInputParameter /key=region\nGetInputParameter /key=NOTE\nGetInputParameter /key=owner\nGetInputParameter\n",
                "--param", "region=north", "--param", "note=two%20words"));
            // During load the parameters are not available yet, so the loading run fails with this
            // message.
            Assert.Equal(new[] { "false", "", "Input parameters have not been loaded. Ensure that you are accessing them after qRules has finished loading." }, a[0]);
            // Keys are listed in the order given and joined by commas.
            Assert.Equal(new[] { "true", "region,note", "" }, a[1]);
            Assert.Equal(new[] { "true", "north", "" }, a[2]);
            // The lookup ignores case, NOTE finding note, and %20 comes back as a space.
            Assert.Equal(new[] { "true", "two words", "" }, a[3]);
            Assert.Equal(new[] { "false", "", "The requested key owner was not specified in the input parameters" }, a[4]);
            // Without /key the command answers with its usage.
            Assert.StartsWith("Usage is:", a[5][2]);
        }

        [Fact]
        public void GetFileNameReadsTheLocationInTheBrowserAndTheCaptionInTheClient()
        {
            // In the browser the name comes from the XmlLocation parameter's last segment,
            // URL-decoded, so order%2042.xml gives order 42.xml.
            List<string[]> a = Answers(RunFormHelper.Run(RunFormHelper.SampleForm, "GetFileName\n", "--param", "XmlLocation=/sites/sales/Orders/order%2042.xml"));
            Assert.Equal(new[] { "true", "order 42.xml", "" }, a[0]);
            a = Answers(RunFormHelper.Run(RunFormHelper.SampleForm, "GetFileName\n"));
            // Without XmlLocation the browser finds no file name, and the error carries the
            // failure's message.
            Assert.Equal(new[] { "false", "", "An error occurred trying to get the filename: Value does not fall within the expected range." }, a[0]);
            a = Answers(RunFormHelper.Run(RunFormHelper.SampleForm, "GetFileName\n", "--client"));
            // In the client the caption is used, which for the sample form is SampleForm.
            Assert.Equal(new[] { "true", "SampleForm", "" }, a[0]);
        }

        [Fact]
        public void ASavedFormInTheBrowserHasItsLocationAsXmlLocation()
        {
            string saved = SavedForm();
            // A saved form in the browser uses its own location, but an XmlLocation parameter
            // takes precedence over it.
            Assert.Equal(new[] { "true", "order 7.xml", "" }, Answers(RunFormHelper.Run(saved, "GetFileName\n"))[0]);
            Assert.Equal("order 42.xml", Answers(RunFormHelper.Run(saved, "GetFileName\n", "--param", "XmlLocation=/sites/sales/Orders/order%2042.xml"))[0][1]);
        }

        [Fact]
        public void EnvironmentAndUserNameComeFromTheHost()
        {
            // Without options RunForm hosts the form as a browser form, and --client switches it
            // to the client.
            Assert.Equal("Browser", Answers(RunFormHelper.Run(RunFormHelper.SampleForm, "GetEnvironment\n"))[0][1]);
            Assert.Equal("Client", Answers(RunFormHelper.Run(RunFormHelper.SampleForm, "GetEnvironment\n", "--client"))[0][1]);
            // INFOPATH_ENVIRONMENT replaces the reported environment, capitalised so that mobile
            // gives Mobile; INFOPATH_USERNAME supplies the user name, domain included.
            Environment.SetEnvironmentVariable("INFOPATH_ENVIRONMENT", "mobile");
            Environment.SetEnvironmentVariable("INFOPATH_USERNAME", @"SALES\ann");
            List<string[]> a;
            try
            {
                a = Answers(RunFormHelper.Run(RunFormHelper.SampleForm, "GetEnvironment\nGetUserName\nGetUserName /domain=yes\n"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("INFOPATH_USERNAME", null);
            }
            Assert.Equal(new[] { "true", "Mobile", "" }, a[0]);
            Assert.Equal(new[] { "true", @"SALES\ann", "" }, a[1]);
            // GetUserName takes no /domain parameter, and its result already holds the domain as
            // given.
            Assert.StartsWith("Usage is:", a[2][2]);
        }

        [Fact]
        public void IsDestReachableConnectsOnlyInTheClient()
        {
            // Both listeners take free loopback ports through port 0, and the second is stopped at
            // once, so its port is very likely closed when the command connects.
            TcpListener open = new TcpListener(IPAddress.Loopback, 0);
            TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
            open.Start();
            closed.Start();
            int closedPort = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            // Three URLs to check: one port that is listening, one that is closed, and a host name
            // that is not a URL.
            string lines = string.Format("IsDestReachable /url=http://localhost:{0}/\nIsDestReachable /url=http://localhost:{1}/\nIsDestReachable /url=localhost\n",
                ((IPEndPoint)open.LocalEndpoint).Port, closedPort);
            List<string[]> client, browser;
            try
            {
                client = Answers(RunFormHelper.Run(RunFormHelper.SampleForm, lines, "--client"));
                browser = Answers(RunFormHelper.Run(RunFormHelper.SampleForm, lines));
            }
            finally
            {
                // The open listener must keep listening until both runs finish, so it stops only
                // in the finally block.
                open.Stop();
            }
            Assert.Equal(new[] { "true", "true", "" }, client[0]);
            // A closed port fails with the URL echoed back.
            Assert.Equal(new[] { "false", "", string.Format("Error: Cannot access URL 'http://localhost:{0}/'.", closedPort) }, client[1]);
            Assert.Equal(new[] { "false", "", "/url must be a valid URL." }, client[2]);
            // In the browser the command is refused outright, and only its first answer is
            // checked.
            Assert.Equal(new[] { "false", "", "IsDestReachable is not available in the browser." }, browser[0]);
        }

        [Fact]
        public void CommandsThisEditionRefusesAnswerSoAndLeaveTheData()
        {
            // { command line, its own error, a mistake its code checks for (null: it checks none), the start of that error }
            string[][] commands =
            {
                new[] { "Save", "Save is not available for browser forms.", "Save /path=a.xml", "Usage is:" },
                new[] { "GetFile", "GetFile is not available for browser forms.", "GetFile /path=a.txt", "Usage is:" },
                new[] { "SaveToPath", "SaveToPath is not available for browser forms.", "SaveToPath /path=a.xml", "Usage is:" },
                new[] { "CreateDirectory", "CreateDirectory is not available for browser forms.", "CreateDirectory /path=a", "Usage is:" },
                new[] { "ListDirectory", "ListDirectory is not available for browser forms.", null, null },
                new[] { "DeleteFile", "DeleteFile is not available for browser forms.", null, null },
                new[] { "ExportView", "ExportView is not available for browser forms.", "ExportView /format=pdf", "Usage is:" },
                new[] { "ShowDialog /text=Saved /buttons=OK", "ShowDialog is not available for browser forms.", "ShowDialog /text=Saved", "Required parameter unspecified: buttons." },
                new[] { "RenderForm /views=Main", "RenderForm is not available for sandboxed browser forms. Please re-inject with the Admin Deploy or Rich Client option selected in the Injector.", null, null },
                new[] { "LoadPlugin /filename=Extra.dll /type=Extra.Plugin", "LoadPlugin is not available for sandbox-deployed forms.", "LoadPlugin /filename=Extra.dll", "Required parameter unspecified: type." },
                new[] { "RegisterPluginAssembly /filename=Extra.dll /type=Extra.Plugin", "LoadPlugin is not available for sandbox-deployed forms.", null, null },
                new[] { "SetAutoUpdate /enabled=false", "SetAutoUpdate is not available for browser forms.", "SetAutoUpdate /enable=false", "Unexpected parameter(s): enable." },
                new[] { "ExecuteAction /action=XCollectionInsert", "ExecuteAction is not available for browser forms.", null, null },
                new[] { "SetCaption /caption=Order", "SetCaption is not available for browser forms.", null, null },
                new[] { "SetFocus /xpath=/my:myFields/my:Customer", "SetFocus is not available for browser forms.", null, null },
                new[] { "SetSave /save=no", "SetSave is not available for browser forms.", null, null },
                new[] { "Print", "Print is not available for browser forms.", null, null },
                new[] { "ValidateUser", "ValidateUser is not available for Browser forms", null, null },
                new[] { "OpenUrlInBrowser /url=http://intranet.example/", "OpenUrlInBrowser is not available for browser forms.", null, null },
                new[] { "OpenForm /path=Other.xsn", "OpenForm is not available for browser forms.", "OpenForm /uri=Other.xsn", "Unexpected parameter(s): uri." },
            };
            // Each command line is followed, where one is given, by its mistaken variant, so the
            // answers come in the order the loop below reads them.
            string lines = "";
            foreach (string[] command in commands) lines += command[0] + "\n" + (command[2] == null ? "" : command[2] + "\n");
            // An empty run gives the form data as loaded, and each real run must dump the same
            // XML, which shows that no refused command changed the data.
            string untouched = RunFormHelper.Dump(RunFormHelper.Run(RunFormHelper.SampleForm, "", "--dump")).OuterXml;

            // The same refusals are expected in browser mode and with --client, including the
            // messages that speak of browser forms.
            foreach (string[] options in new[] { new[] { "--dump" }, new[] { "--dump", "--client" } })
            {
                string output = RunFormHelper.Run(RunFormHelper.SampleForm, lines, options);
                List<string[]> a = Answers(output);
                int i = 0;
                foreach (string[] command in commands)
                {
                    // i advances once for each command and once more for its variant. Each variant
                    // fails with a usage or parameter error rather than the refusal, so parameters
                    // are checked before the refusal.
                    Assert.Equal(new[] { "false", "", command[1] }, a[i++]);
                    if (command[2] == null) continue;
                    Assert.Equal("false", a[i][0]);
                    Assert.StartsWith(command[3], a[i++][2]);
                }
                Assert.Equal(untouched, RunFormHelper.Dump(output).OuterXml);
            }
        }
    }
}
