using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Norrevik.Tests
{
    /// <summary>Runs RunForm (the start of the hosted library) on a form template with command lines as its input.</summary>
    internal static class RunFormHelper
    {
        internal static string SampleForm { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SampleForm"); } }

        internal static string Run(string template, string commands, params string[] options)
        {
            TextReader oldIn = Console.In;
            TextWriter oldOut = Console.Out;
            StringWriter output = new StringWriter();
            try
            {
                Console.SetIn(new StringReader(commands));
                Console.SetOut(output);
                Assert.Equal(0, RunForm.Program.Main(new[] { template }.Concat(options).ToArray()));
            }
            finally
            {
                Console.SetIn(oldIn);
                Console.SetOut(oldOut);
                Environment.SetEnvironmentVariable("INFOPATH_ENVIRONMENT", null);
            }
            return output.ToString();
        }

        /// <summary>Result, Success and Error that RunForm printed after each command line.</summary>
        internal static string[][] Results(string output)
        {
            return Regex.Matches(output.Replace("\r\n", "\n"), @"Result: (.*?)\nSuccess: (.*?)\nError: (.*?)(?=\nResult: |\n<|\n?\z)", RegexOptions.Singleline)
                .Cast<Match>().Select(m => new[] { m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value }).ToArray();
        }

        /// <summary>A copy of the sample form in a new temporary folder.</summary>
        internal static string CopyOfSampleForm()
        {
            string folder = Path.Combine(Path.GetTempPath(), "form-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (string file in Directory.GetFiles(SampleForm))
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            }
            return folder;
        }

        /// <summary>Copies a folder's files and subfolders into another (e.g. a seed into a web of the SharePoint store).</summary>
        internal static void CopyFolder(string from, string to)
        {
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(to, file.Substring(from.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
        }

        /// <summary>The main data source RunForm printed with --dump.</summary>
        internal static XmlDocument Dump(string output)
        {
            XmlDocument document = new XmlDocument();
            document.LoadXml(output.Substring(output.IndexOf("<?mso-infoPathSolution", StringComparison.Ordinal)));
            return document;
        }

        internal static XmlNamespaceManager My(XmlDocument document)
        {
            XmlNamespaceManager namespaces = new XmlNamespaceManager(document.NameTable);
            namespaces.AddNamespace("my", document.DocumentElement.NamespaceURI);
            return namespaces;
        }
    }
}
