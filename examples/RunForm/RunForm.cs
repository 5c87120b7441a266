// The start of the hosted library: does InfoPath's part of opening a form and no more. It opens the form template (or a
// saved form of it) with the InfoPath stand-in, creates FormCode, starts it and raises Loading, then writes each command
// line read from standard input into /NorrevikRules/Command and prints Result, Success and Error.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.XPath;
using Microsoft.Office.InfoPath;
using Norrevik.Tools.RulesLibrary;

namespace RunForm
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0 || args[0].StartsWith("--"))
            {
                Console.Error.WriteLine("Usage: RunForm <form-template-folder | manifest.xsf | .xsn | saved form .xml> [--client] [--dump] [--param name=value]...");
                return 2;
            }
            if (args.Contains("--client")) Environment.SetEnvironmentVariable("INFOPATH_ENVIRONMENT", "client");

            string template = args[0], document = null;
            if (template.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
            {
                // A saved form: its mso-infoPathSolution instruction names its template, as InfoPath finds it.
                document = template;
                XmlDocument saved = new XmlDocument();
                saved.Load(document);
                string solution = saved.SelectSingleNode("/processing-instruction('mso-infoPathSolution')").Value;
                template = Uri.UnescapeDataString(new Uri(new Uri(Path.GetFullPath(document)), Regex.Match(solution, "href=\"([^\"]*)\"").Groups[1].Value).LocalPath);
            }
            FormContext context = FormContext.Open(template, document);
            for (int i = 1; i < args.Length - 1; i++)
            {
                if (args[i] != "--param") continue;
                string[] pair = args[i + 1].Split(new[] { '=' }, 2);
                context.InputParameters[pair[0]] = pair.Length > 1 ? pair[1] : "";
            }
            FormCode form = new FormCode(context);
            context.Start(form);

            XPathNavigator rules = form.DataSources["NorrevikRules"].CreateNavigator();
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                rules.SelectSingleNode("/NorrevikRules/Command").SetValue(line);
                Console.WriteLine("Result: " + rules.SelectSingleNode("/NorrevikRules/Result").Value);
                Console.WriteLine("Success: " + rules.SelectSingleNode("/NorrevikRules/Success").Value);
                Console.WriteLine("Error: " + rules.SelectSingleNode("/NorrevikRules/Error").Value);
            }
            if (args.Contains("--dump")) Console.WriteLine(form.MainDataSource.CreateNavigator().OuterXml);
            return 0;
        }
    }
}
