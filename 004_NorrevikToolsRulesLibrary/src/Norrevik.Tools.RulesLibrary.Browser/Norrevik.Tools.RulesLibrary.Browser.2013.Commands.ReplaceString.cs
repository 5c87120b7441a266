/*
 * Replaces text in values read from a form data source, either literally with string1 or by a
 * regular expression given as pattern, using string2 as the replacement or an empty string when it
 * is absent. Without reldest it transforms one node's value and returns the new text without
 * writing it back. With reldest it walks every node matched by xpathsrc and writes each result to
 * the node at reldest relative to that match, optionally appending. It then returns how many nodes
 * were processed. Regex objects are cached in a static dictionary shared across calls.
 */
namespace Norrevik.Tools.RulesLibrary
{
	using System;
	using System.Collections.Generic;
	using System.Xml.XPath;
	using Microsoft.Office.InfoPath;
	using System.Xml.Xsl;

	using System.Resources;



    using System.Text.RegularExpressions;
	
        internal class ReplaceString : CommandStarter
        {
            private const string REPLACESTRING_ERROR = "Failed to replace string.";
            private const string REPLACESTRING_ERROR_MISSING_PARAMETER = "Either /string1 or /pattern must be provided.";
            /// <summary>
            /// Keyed by the exact pattern string. Entries are never removed, so each distinct
            /// pattern stays for the life of the process, and all access locks the dictionary
            /// itself.
            /// </summary>
            private static Dictionary<string, Regex> s_regexCache = new Dictionary<string, Regex>();

            protected override IEnumerable<QRulesParameter> RequiredParameters
            {
                get
                {
                    return new QRulesParameterSet {
                        { PARAM_XPATHSRC, "XPath for source field" }
                    };
                }
            }

            protected override IEnumerable<QRulesParameter> OptionalParameters
            {
                get
                {
                    return new QRulesParameterSet { 
                        { PARAM_DSNAMESRC, "Data Source Name for source" },
                        { PARAM_STRING1, "Value to be replaced - either /string1 or /pattern must be provided" },
                        { PARAM_STRING2, "Value to replace with. If not supplied, blank char is used for replacement." },
                        { PARAM_PATTERN, "Regular expression pattern" },
                        { PARAM_RELDEST, "XPath relative to the value of the /xpathsrc parameter. When specified, qRules will place results of this command in the field indicated by reldest." },
                        { PARAM_APPEND, "boolean value - when true, the result of the string replacement is appended to the current value of the field indicated by the /reldest parameter rather than replacing it." },
						Commands.PARAM_RESULTDS_GUIDANCE,
						Commands.PARAM_RESULTPATH_GUIDANCE
                    };
                }
            }
            
            protected override ICommandResult Execute()
            {

                string dsnamesrc = Commands.GetParamValue(PARAM_DSNAMESRC);
                string xpathsrc = Commands.GetParamValue(PARAM_XPATHSRC);
                string string1 = Commands.GetParamValue(PARAM_STRING1);
                string string2 = Commands.GetParamValue(PARAM_STRING2);
                string pattern = Commands.GetParamValue(PARAM_PATTERN);
                string reldest = Commands.GetParamValue(PARAM_RELDEST);
                bool append = Commands.GetBoolParamValue(PARAM_APPEND);

                //Note that string1 is not required if pattern is supplied.
                if (String.IsNullOrEmpty(string1) && String.IsNullOrEmpty(pattern))
                    throw new RulesLibraryException(REPLACESTRING_ERROR_MISSING_PARAMETER);
                //Do replacement on single node.
                if (String.IsNullOrEmpty(reldest))
                {
                    return DoSingleReplace(dsnamesrc, xpathsrc, string1, string2, pattern);
                }
                else
                {
                    return DoMultiReplace(dsnamesrc, xpathsrc, string1, string2, pattern, reldest, append);
                }

            }

            private static CommandResult DoMultiReplace(string dsnamesrc, string xpathsrc, string string1, string string2, string pattern, string reldest, bool append)
            {
                // Selection of the source node set happens outside the try block, so its failure
                // keeps its own message instead of the generic replace error.
                XPathNodeIterator nodes = Commands.GetValidNodeSet(Commands.GetDataSource(dsnamesrc), xpathsrc, CommandStarter.ERROR_FAILED_TO_SELECT_SOURCE);
                int cnt = 0;
                try
                {
                    foreach (XPathNavigator xNav in nodes)
                    {
                        string replaceVal = DoReplace(xNav.Value, string1, string2, pattern);
                        // The destination is resolved relative to each source node, so one command
                        // can update a field in every matched row.
                        XPathNavigator selection = Commands.GetValidNode(xNav, reldest, CommandStarter.ERROR_FAILED_TO_SELECT_DESTINATION);
                        if (append)
                        {
                            // Appending concatenates onto the destination's current value, so
                            // running the command twice appends the text twice.
                            selection.SetValue(selection.Value + replaceVal);
                        }
                        else
                        {
                            selection.SetValue(replaceVal);
                        }
                        // If any node fails, the whole command throws with the generic message,
                        // and nodes already written keep their new values.
                        cnt++;
                    }
                    return new CommandResult() { Success = SuccessValue.True, Result = cnt.ToString()};
                }
                catch
                {
                    throw new RulesLibraryException(ReplaceString.REPLACESTRING_ERROR);
                }
            }            

            private static CommandResult DoSingleReplace(string dsnamesrc, string xpathsrc, string string1, string string2, string pattern)
            {
                // The source value is transformed but never written back; callers get the new text
                // only as Result.
                XPathNavigator node = Commands.GetValidNode(Commands.GetDataSource(dsnamesrc), xpathsrc, CommandStarter.ERROR_FAILED_TO_SELECT_SOURCE);
                try
                {
                    string res = DoReplace(node.Value, string1, string2, pattern);
                    return new CommandResult() { Success = SuccessValue.True, Result = res };
                }
                catch 
                {
                    throw new RulesLibraryException(ReplaceString.REPLACESTRING_ERROR);
                }
            }

            private static string DoReplace(string value, string string1, string string2, string pattern)
            {
                string result;
                if (String.IsNullOrEmpty(pattern))
                {
                    // Literal replacement is case-sensitive and replaces every occurrence; for
                    // example, "a-b-c" with string1 "-" and no string2 gives "abc".
                    result = value.Replace(string1, String.IsNullOrEmpty(string2) ? "" : string2);
                }
                else
                {
                    Regex regex = GetRegex(pattern);
                    // string2 is a .NET replacement string, so $1 or $$ inside it refer to a group
                    // or a literal dollar sign. An invalid pattern throws ArgumentException from
                    // the Regex constructor, and callers turn that into the generic replace error.
                    result = regex.Replace(value, String.IsNullOrEmpty(string2) ? "" : string2);
                }
                return result;
            }

            internal static Regex GetRegex(string regexString)
            {
                Regex regex;
                // Lookup and insert happen under one lock, so concurrent callers cannot both add
                // the same key, which would make Dictionary.Add throw.
                lock (s_regexCache)
                {
                    if (!s_regexCache.TryGetValue(regexString, out regex))
                    {
                        regex = new Regex(regexString);
                        s_regexCache.Add(regexString, regex);
                    }
                }
                return regex;
            }
        }
}
