/*
 * Replaces text in form field values, either literally or with a regular expression. Without
 * reldest, one source node is read and the replaced string is returned without changing the form.
 * With reldest, every node matched by xpathsrc is processed and its result is written to a
 * destination found relative to that node. In that mode the number of processed nodes is returned.
 * Compiled Regex objects are cached per pattern string in a static dictionary used across calls.
 */
using System;
using System.Collections.Generic;
using System.Web.Services;
using System.Xml.XPath;
using Microsoft.Office.InfoPath;
using System.Collections;
using System.Text.RegularExpressions;

namespace Norrevik.Tools.RulesLibrary
{
    class ReplaceString : CommandStarter
    {
        private const string REPLACESTRING_ERROR = "Failed to replace string.";
        private const string REPLACESTRING_ERROR_MISSING_PARAMETER = "Either /string1 or /pattern must be provided.";

        /// <summary>
        /// This dictionary is shared by all instances and accessed only under the lock in GetRegex,
        /// because Dictionary does not support concurrent writers.
        /// </summary>
        private static Dictionary<string, Regex> s_regexCache = new Dictionary<string, Regex>();
        
        internal static Regex GetRegex(string regexString)
        {
            Regex regex;
            lock (s_regexCache)
            {
                // A pattern that fails to compile throws from the Regex constructor before Add
                // runs, so invalid patterns are never stored.
                if (!s_regexCache.TryGetValue(regexString, out regex))
                {
                    regex = new Regex(regexString);
                    s_regexCache.Add(regexString, regex);
                }
            }
            return regex;
        }

        protected override IEnumerable<QRulesParameter> RequiredParameters
        {
            get
            {
                return new QRulesParameterSet()
                {
                    { "xpathsrc", "XPath for source field" },
                };
            }
        }
 
        protected override IEnumerable<QRulesParameter> OptionalParameters
        {
            get
            {
                return new QRulesParameterSet()
                {
                    { "dsnamesrc", "Data Source Name for source" },
                    { "string1", "Value to be replaced - either /string1 or /pattern must be provided" },
                    { "string2", "Value to replace with. If not supplied, blank char is used for replacement." },
                    { "pattern", "Regular expression pattern" },

                    { PARAM_RELDEST, "XPath relative to the value of the /xpathsrc parameter. When specified, qRules will place results of this command in the field indicated by reldest." },
                    { "append", "boolean value - when true, the result of the string replacement is appended to the current value of the field indicated by the /reldest parameter rather than replacing it." },
                    
                    Commands.PARAM_RESULTDS_GUIDANCE,
                    Commands.PARAM_RESULTPATH_GUIDANCE,
                };
            }
        }

        protected override ICommandResult Execute()
        {
            string dsnamesrc = Commands.GetParamValue("dsnamesrc", null);
            string xpathsrc = Commands.GetParamValue("xpathsrc", null);
            string string1 = Commands.GetParamValue("string1", null);
            string string2 = Commands.GetParamValue("string2", null);
            string pattern = Commands.GetParamValue("pattern", null);
            string reldest = Commands.GetParamValue(PARAM_RELDEST, null);
            bool append = Commands.GetBoolParamValue("append", false);

            // At least one of string1 and pattern must be non-empty. When both are given, pattern
            // is used and string1 is ignored.
            if (string.IsNullOrEmpty(string1) && string.IsNullOrEmpty(pattern))
                throw new RulesLibraryException(REPLACESTRING_ERROR_MISSING_PARAMETER);

            if (string.IsNullOrEmpty(reldest))
                return DoSingleReplace(dsnamesrc, xpathsrc, string1, string2, pattern);
            else
                return DoMultiReplace(dsnamesrc, xpathsrc, string1, string2, pattern, reldest, append);
        }

        private static CommandResult DoMultiReplace(string dsnamesrc, string xpathsrc, string string1, string string2, string pattern, string reldest, bool append)
        {
            XPathNodeIterator source = Commands.GetValidNodeSet(Commands.GetDataSource(dsnamesrc), xpathsrc, ERROR_FAILED_TO_SELECT_SOURCE);
            // count ends up as the number of source nodes whose destination was written.
            int count = 0;

            try
            {
                foreach (XPathNavigator node in source)
                {
                    string result = DoReplace(node.Value, string1, string2, pattern);
                    // reldest is evaluated from each source node, so every match writes to its own
                    // related field.
                    XPathNavigator dest = Commands.GetValidNode(node, reldest, ERROR_FAILED_TO_SELECT_DESTINATION);
                    // With append, a destination holding "ab" and a result of "cd" becomes "abcd".
                    // Otherwise the destination is overwritten.
                    if (append)
                        dest.SetValue(dest.Value + result);
                    else
                        dest.SetValue(result);
                    count++;
                }
                return new CommandResult() { Success = SuccessValue.True, Result = count.ToString() };

            }
            catch
            {
                // Any exception inside the loop becomes the generic message. Nodes written before
                // the failure keep their new values.
                throw new RulesLibraryException(REPLACESTRING_ERROR);
            }
        }
  
        private static CommandResult DoSingleReplace(string dsnamesrc, string xpathsrc, string string1, string string2, string pattern)
        {
            XPathNavigator source = Commands.GetValidNode(Commands.GetDataSource(dsnamesrc), xpathsrc, ERROR_FAILED_TO_SELECT_SOURCE);
            try
            {
                string result = DoReplace(source.Value, string1, string2, pattern);
                return new CommandResult() { Success = SuccessValue.True, Result = result };
            }
            catch
            {
                throw new RulesLibraryException(REPLACESTRING_ERROR);
            }
        }

        private static string DoReplace(string value, string string1, string string2, string pattern)
        {
            string result;
            if (string.IsNullOrEmpty(pattern))
            {
                // Literal replacement affects every occurrence: "a-b-c" with string1 "-" and no
                // string2 becomes "abc".
                result = value.Replace(string1, string2 == null ? "" : string2);
            }
            else
            {
                Regex rx = GetRegex(pattern);
                // A missing string2 removes each match. string2 is used as a Regex replacement
                // string, so sequences such as $1 refer to capture groups.
                result = rx.Replace(value, string2 == null ? "" : string2);
            }
            return result;
        }
    }

}
