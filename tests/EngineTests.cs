/*
 * Runs the form engine end to end through RunFormHelper, which runs RunForm on a form folder with
 * a block of command lines and returns the printed output. RunFormHelper.Results splits that
 * output into one row per command, and these tests read each row as { Result, Success, Error }.
 * One test also drives FormContext and FormCode directly so it can switch views after load.
 * Another registers a plugin through reflection before running, and the last edits a copy of
 * NorrevikRules.xml to check that a version mismatch stops every command.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.XPath;
using Microsoft.Office.InfoPath;
using Norrevik.Tools.RulesLibrary;
using Norrevik.Tools.RulesLibrary.Plugins;
using Xunit;

namespace Norrevik.Tests
{
    /// <summary>The form events and the command engine (ExecuteCommand and its parameter rules), through RunForm.</summary>
    public class EngineTests
    {
        private static string Rules(string xpath)
        {
            return "GetValue /dsname=NorrevikRules /xpath=" + xpath + "\n";
        }

        [Fact]
        public void LoadingAndViewSwitchedFillTheNorrevikRulesNodes()
        {
            // The default run with --dump and the client run must fill the same nodes, so the same
            // five reads run once per option.
            foreach (string environment in new[] { "--dump", "--client" })
            {
                // The five answers come back in the order read: finishedLoading, isNew,
                // isReadOnly, uri and the current view, and only each row's Result column is
                // checked.
                string[][] results = RunFormHelper.Results(RunFormHelper.Run(RunFormHelper.SampleForm,
                    Rules("/NorrevikRules/@finishedLoading") + Rules("/NorrevikRules/Form/@isNew") + Rules("/NorrevikRules/Form/@isReadOnly")
                    + Rules("/NorrevikRules/Form/@uri") + Rules("/NorrevikRules/View/@current"), environment));

                Assert.Equal(new[] { "true", "true", "false" }, results.Take(3).Select(r => r[0]));
                // The uri is an absolute address, so only its end, the sample form's manifest, is
                // compared.
                Assert.EndsWith("/SampleForm/manifest.xsf", results[3][0]);
                Assert.Equal("Main", results[4][0]);
            }

            // A view switch after load (a user's action, which RunForm has none of): the host raises ViewSwitched again.
            FormContext context = FormContext.Open(RunFormHelper.SampleForm);
            // The form is started before the switch so that the ViewSwitched raised by SwitchView
            // comes after load, as it would after a user's action.
            FormCode form = new FormCode(context);
            context.Start(form);
            context.SwitchView("Details");
            // The View node keeps both the new view and the one it replaced, so after Main to
            // Details, current is Details and previous is Main.
            XPathNavigator view = form.DataSources["NorrevikRules"].CreateNavigator().SelectSingleNode("/NorrevikRules/View");
            Assert.Equal("Details", view.GetAttribute("current", ""));
            Assert.Equal("Main", view.GetAttribute("previous", ""));
        }

        /// <summary>
        /// Maps the name Magnitude to a fresh instance of the library's Abs command and answers
        /// null for any other name. Abs is looked up by its full name in the Commands assembly and
        /// created with non-public constructors allowed.
        /// </summary>
        private class PluginWithAbs : qRulesPlugin
        {
            public Command GetCommand(string name)
            {
                Type abs = typeof(Commands).Assembly.GetType("Norrevik.Tools.RulesLibrary.Abs");
                return name == "Magnitude" ? (Command)Activator.CreateInstance(abs, true) : null;
            }
        }

        [Fact]
        public void ARegisteredPluginsCommandsRun()
        {
            // RegisterPlugin is static and non-public, so it is called through reflection, and it
            // must run before the form so that the engine can resolve Magnitude.
            typeof(Commands).GetMethod("RegisterPlugin", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { new PluginWithAbs() });

            string[][] results = RunFormHelper.Results(RunFormHelper.Run(RunFormHelper.SampleForm, "Magnitude /value=-4.5\n"));

            // Abs of -4.5 gives 4.5, with success true and an empty error.
            Assert.Equal(new[] { "4.5", "true", "" }, results[0]);
        }

        [Fact]
        public void TheEngineAnswersEachKindOfCommandLine()
        {
            // Each command line yields one answer row in order. The lines are a working SetValue,
            // a commented-out copy, an unknown command, a missing required parameter, a misspelt
            // parameter, a malformed XPath, an XPath with no match, a GetValue into Total, a
            // GetValue into a missing NorrevikRules node, a History read and a dash-prefixed line.
            string output = RunFormHelper.Run(RunFormHelper.SampleForm,
                "SetValue /xpath=/my:myFields/my:Customer /value=Ann Lee\n" +
                "# SetValue /xpath=/my:myFields/my:Customer /value=commented out\n" +
                "NoSuchCommand /x=1\n" +
                "SetValue /value=1\n" +
                "SetValue /xpath=/my:myFields/my:Customer /valu=1\n" +
                "SetValue /xpath=/my:myFields/my:[ /value=1\n" +
                "SetValue /xpath=/my:myFields/my:Nothing /value=1\n" +
                "GetValue /xpath=/my:myFields/my:Customer /resultxpath=/my:myFields/my:Total\n" +
                "GetValue /xpath=/my:myFields/my:Customer /resultdestds=NorrevikRules /resultxpath=/NorrevikRules/Missing\n" +
                Rules("/NorrevikRules/ExecutionHistory/History[8]/Command") +
                "-SetValue /xpath=/my:myFields/my:Customer /value=1\n", "--dump");
            // The commented line adds no History entry, so History[8] is the ninth command line,
            // the GetValue aimed at the missing node.
            string[][] results = RunFormHelper.Results(output);

            Assert.Equal("true", results[0][1]);
            Assert.Equal(results[0], results[1]); // the comment runs nothing
            Assert.StartsWith("Invalid command specified: NoSuchCommand", results[2][2]);
            Assert.StartsWith("Required parameter unspecified: xpath. Usage is:", results[3][2]);
            Assert.StartsWith("Unexpected parameter(s): valu. Usage is:", results[4][2]);
            Assert.Contains("has an invalid qualified name", results[5][2]);
            Assert.StartsWith("Error: No nodes were found using the specified XPath.", results[6][2]);
            // Skip(2).Take(5) covers rows 2 to 6, from the unknown command through the XPath with
            // no match.
            Assert.True(results.Skip(2).Take(5).All(r => r[1] == "false"));
            // The GetValue with /resultxpath both returns Customer as its Result and writes it
            // into Total, which is checked in the dump below.
            Assert.Equal(new[] { "Ann Lee", "true", "" }, results[7]);
            // A missing destination node makes the command fail, although its message says the
            // value went to the result node instead.
            Assert.Equal("false", results[8][1]);
            Assert.StartsWith("Failed to select the destination node. Result has been returned to the result node.", results[8][2]);
            // every command line but the comment leaves a History entry
            Assert.Equal("GetValue /xpath=/my:myFields/my:Customer /resultdestds=NorrevikRules /resultxpath=/NorrevikRules/Missing", results[9][0]);
            // A leading dash does not disable a line the way # does, and the engine answers it as
            // an unrecognised command.
            Assert.StartsWith("Command not recognized.", results[10][2]);

            // Dump parses the form XML that --dump prints after the answers, so the data the
            // commands wrote can be checked.
            XmlDocument form = RunFormHelper.Dump(output);
            Assert.Equal("Ann Lee", form.SelectSingleNode("/my:myFields/my:Total", RunFormHelper.My(form)).InnerText);
        }

        [Fact]
        public void AFormWithAnotherVersionOfNorrevikRulesRunsNoCommand()
        {
            // A copy is used because its NorrevikRules.xml has its version attribute rewritten
            // from 8.01 to 7.2.
            string form = RunFormHelper.CopyOfSampleForm();
            string rules = Path.Combine(form, "NorrevikRules.xml");
            File.WriteAllText(rules, File.ReadAllText(rules).Replace("version=\"8.01\"", "version=\"7.2\""));

            string output = RunFormHelper.Run(form, "SetValue /xpath=/my:myFields/my:Customer /value=1\n", "--dump");

            // its Error node is not this version's /NorrevikRules[@version = '8.01']/Error, so nothing is written
            Assert.Equal(new[] { "", "", "" }, RunFormHelper.Results(output)[0]);
            XmlDocument dump = RunFormHelper.Dump(output);
            // Customer is still empty, so the SetValue did not run either.
            Assert.Equal("", dump.SelectSingleNode("/my:myFields/my:Customer", RunFormHelper.My(dump)).InnerText);
            Directory.Delete(form, true);
        }
    }
}
