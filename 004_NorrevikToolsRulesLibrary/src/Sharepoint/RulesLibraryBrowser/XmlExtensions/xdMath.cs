/*
 * Supplies aggregate math functions for the xdMath XSLT namespace. Avg, Max and Min take a node
 * set, skip blank nodes and parse the others as decimal. They return Single.NaN as soon as a value
 * does not parse and an empty string when no non-blank value remains. Max and Min share
 * ExtremeStat and differ only in the comparison delegate they pass. Nz turns null, an empty node
 * set or an empty string into 0 and returns anything else unchanged.
 */
using System;
using System.Xml;
using System.Xml.XPath;

namespace Norrevik.Tools.RulesLibrary.XsltExtensions
{
    internal class xdMath
    {
        internal const string xdMathNamespace = "http://schemas.microsoft.com/office/infopath/2003/xslt/Math";
        
        public object Avg(object param)
        {
            return AvgStat(param);
        }

        public object Eval(object param)
        {
            return null;
        }

        public object Max(object param)
        {
            return MaxStat(param);
        }

        public object Min(object nodes)
        {
            return MinStat(nodes);
        }

        public object Nz(object value)
        {
            return NzStat(value);
        }

        /// <summary>
        /// A node set with at least one node is returned as is, even if its nodes are blank.
        /// </summary>
        private object NzStat(object value)
        {
            if (value == null)
            {
                return 0;
            }

            XPathNodeIterator iter = value as XPathNodeIterator;

            if (iter != null)
            {
                if (iter.Count == 0)
                {
                    return 0;
                }
                else
                {
                    return value;
                }
            }
            else
            {
                // Values that are not node sets are judged by their string form.
                if (value.ToString().Length == 0)
                {
                    return 0;
                }

                return value;
            }
        }


        /// <summary>
        /// For example, nodes "2", " " and "4" skip the blank, total 6 over 2 items, and return 3
        /// as a decimal.
        /// </summary>
        internal static object AvgStat(object param)
        {
            XPathNodeIterator iter = param as XPathNodeIterator;

            // Any argument that is not a node set throws ArgumentException.
            if (iter == null)
            {
                throw new ArgumentException("Type mismatch in Avg.");
            }

            decimal itemValue;
            decimal total = 0;
            decimal numItems = 0;

            foreach (XPathNavigator item in iter)
            {
                if (item.Value.Trim().Length == 0)
                {
                    continue;
                }

                // One unparsable node ends the whole call with NaN, discarding the total built so
                // far.
                if (!decimal.TryParse(item.Value, out itemValue))
                {
                    //return error
                    return Single.NaN;
                }

                total += itemValue;
                ++numItems;
            }

            // Checking for zero items avoids a division by zero when every node is blank.
            if (numItems == 0)
            {
                return String.Empty;
            }

            return total / numItems;
        }

        internal static object EvalStat(object nodeset, string expression, XmlNamespaceManager manager)
        {
            return null;
        }

        /// <summary>
        /// Combines the running extreme with the next value, for example through decimal Math.Max
        /// or Math.Min.
        /// </summary>
        private delegate decimal ExtremeFunc(decimal a, decimal b);

        private static object ExtremeStat(object nodes, string type, ExtremeFunc func)
        {
            XPathNodeIterator iter = nodes as XPathNodeIterator;

            if (iter == null)
            {
                throw new ArgumentException("Type mismatch in " + type + ".");
            }

            decimal itemValue;
            // The first flag seeds tot from the first parsed value, so the initial
            // Decimal.MaxValue is never compared; for Min of "5", "3", "8", tot goes 5, then 3,
            // then stays 3.
            bool first = true;
            decimal tot = Decimal.MaxValue;

            foreach (XPathNavigator item in iter)
            {
                if (item.Value.Trim().Length == 0)
                {
                    continue;
                }

                if (!decimal.TryParse(item.Value, out itemValue))
                {
                    //return error
                    return Single.NaN;
                }

                if (first)
                {
                    first = false;
                    tot = itemValue;
                }
                else
                {
                    tot = func(tot, itemValue);
                }
            }

            // first is still true only when every node was blank or the set was empty.
            if (first)
            {
                return String.Empty;
            }

            return tot;
        }

        internal static object MaxStat(object nodes)
        {
            return ExtremeStat(nodes, "Max", new ExtremeFunc(Math.Max));
        }

        internal static object MinStat(object nodes)
        {
            return ExtremeStat(nodes, "Min", new ExtremeFunc(Math.Min));
        }
    }
}
