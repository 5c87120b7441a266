/*
 * Supplies date functions for the xdDate XSLT namespace. Each public instance method only forwards
 * to a static Stat counterpart, so other code can call the logic without an instance. Today gives
 * the local date as yyyy-MM-dd, and Now gives the local date and time in the sortable "s" form.
 * AddDays and AddSeconds return an empty string when either input is empty and "ERR?" when either
 * one fails to parse.
 */
using System;
using System.Xml.XPath;
using Microsoft.Office.InfoPath;

namespace Norrevik.Tools.RulesLibrary.XsltExtensions
{
    internal class xdDate
    {
        internal const string xdDateNamespace = "http://schemas.microsoft.com/office/infopath/2003/xslt/Date";
        
        public string Today()
        {
            return TodayStat();
        }

        internal static string TodayStat()
        {
            return DateTime.Today.ToString("yyyy-MM-dd");
        }

        public string Now()
        {
            return NowStat();
        }

        internal static string NowStat()
        {
            return DateTime.Now.ToString("s");
        }

        public string AddDays(string date, string days)
        {
            return AddDaysStat(date, days);
        }

        internal static string AddDaysStat(string date, string days)
        {
            // Only the shorter length matters here, so an empty date or an empty count alone
            // yields an empty result.
            if (Math.Min(date.Length, days.Length) == 0)
            {
                return String.Empty;
            }

            DateTime ddate;
            int numDays;

            // Both parses use the current culture, so a date written for another culture may come
            // back as "ERR?".
            if (!DateTime.TryParse(date, out ddate) || !int.TryParse(days, out numDays))
            {
                return "ERR?";
            }

            DateTime result = ddate.AddDays(numDays);
            // A midnight result is taken as date-only: a plain date plus "2" days returns
            // yyyy-MM-dd, while an input carrying a time of 10:30 keeps 10:30 and comes back in
            // the "s" form.
            if (result.TimeOfDay.TotalSeconds == 0)
            {
                return result.ToString("yyyy-MM-dd");
            }
            else
            {
                return result.ToString("s");
            }
        }

        public string AddSeconds(string date, string seconds)
        {
            return AddSecondsStat(date, seconds);
        }

        internal static string AddSecondsStat(string date, string seconds)
        {
            if (Math.Min(date.Length, seconds.Length) == 0)
            {
                return String.Empty;
            }

            DateTime ddate;
            int numSeconds;

            if (!DateTime.TryParse(date, out ddate) || !int.TryParse(seconds, out numSeconds))
            {
                return "ERR?";
            }

            // Unlike AddDays, this always returns the "s" form, even when the result falls at
            // midnight.
            return ddate.AddSeconds(numSeconds).ToString("s");
        }

    } 
}
