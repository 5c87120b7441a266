/*
 * Computes the difference between two parsed dates and returns one chosen part of it as a string.
 * Execute reads and parses both dates and, if a holiday XPath is given, selects a holiday node
 * set. It then calls GetComponent, which subtracts date2 from date1 and either reads a TimeSpan
 * property or, for weekdays, calls GetWeekdays to count working days between the two dates.
 * Holidays only affect the weekdays count. A holiday XPath combined with any other component is
 * rejected before anything is computed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.XPath;

namespace Norrevik.Tools.RulesLibrary
{
    /// <summary>
    /// Rule command that returns the difference between two dates, in various components
    /// </summary>
    class DateDiff : CommandStarter
    {

        #region Private Constants

        /// <summary>
        /// Messages for the four failure cases. The two parse messages go to
        /// DateHelper.ParseOrFail, the component message is thrown by GetComponent's default
        /// branch, and the combination message is thrown by Execute.
        /// </summary>
        private const string DATEDIFF_ERROR_DATE1_INVALID = "The first date is invalid.";
        private const string DATEDIFF_ERROR_DATE2_INVALID = "The second date is invalid.";
        private const string DATEDIFF_ERROR_COMPONENT_INVALID = "The component is invalid.";
        private const string DATEDIFF_ERROR_INVALID_PARAM_COMBINATION = "If /xpathhol is provided, the weekdays component must be used.";

        #endregion

        #region Overrides of CommandStarter

        protected override IEnumerable<QRulesParameter> RequiredParameters
        {
            get
            {
                return new QRulesParameterSet
                           {
                               {"date1", "The start date"},
                               {"date2", "The date to subtract from date1"},
                           };
            }
        }

        /// <summary>
        /// Only xpathhol triggers holiday loading; dsnamehol merely names the data source that
        /// xpathhol is evaluated against.
        /// </summary>
        protected override IEnumerable<QRulesParameter> OptionalParameters
        {
            get
            {
                return new QRulesParameterSet
                {
                    {"component", "(defaults to weekdays) Desired portion of the date difference " +
                        "(days | weekdays | hours | minutes | seconds | milliseconds | totaldays "+
                            "| totalhours | totalminutes | totalseconds | totalmilliseconds)"},
                    {"dsnamehol", "If using /weekdays for component, can include a secondary data source for " +
                        "holidays to exclude. If provided, /component not required."},
                    {"xpathhol", "If using /weekdays for component, can include an xpath with holidays to exclude. " +
                        "If provided /component not required"},
                };
            }
        }

        protected override ICommandResult Execute()
        {
            var rawDate1 = Commands.GetParamValue("date1", null);
            var rawDate2 = Commands.GetParamValue("date2", null);
            // Without /component the weekdays count is returned, so a call with only date1 and
            // date2 counts working days.
            var component = Commands.GetParamValue("component", "weekdays");

            var holShortName = Commands.GetParamValue("dsnamehol", null);
            var holXPath = Commands.GetParamValue("xpathhol", null);

            var dt1 = DateHelper.ParseOrFail(rawDate1, DATEDIFF_ERROR_DATE1_INVALID);
            var dt2 = DateHelper.ParseOrFail(rawDate2, DATEDIFF_ERROR_DATE2_INVALID);

            XPathNodeIterator holList = null;
            // Holidays are loaded only when xpathhol is non-empty, and dsnamehol is otherwise
            // ignored. With no xpathhol, holList stays null and is passed on unchanged to
            // GetComponent.
            if (!string.IsNullOrEmpty(holXPath))
            {
                holList = Commands.GetValidNodeSet(Commands.GetDataSource(holShortName), holXPath,
                                 "Holidays node could not be selected.");
                // This check runs after the node set is selected, so a bad holiday XPath is
                // reported before a wrong component. The comparison ignores case, so 'WeekDays'
                // passes.
                if (component.ToLower() != "weekdays")
                    throw new RulesLibraryException(DATEDIFF_ERROR_INVALID_PARAM_COMBINATION);

            }

            var result = GetComponent(dt1, dt2, holList, component);

            return CommandResult.Succeeded.WithResult(result);
        }

        #endregion

        /// <summary>
        /// Subtracts dt2 from dt1, so the sign is positive when date1 is later. Plain names return
        /// one field of the TimeSpan, and total names return the whole span in that unit. For a
        /// span of 1 day 2 hours 30 minutes, hours gives 2, totalhours gives 26.5 and days gives 1.
        /// The weekdays name has no short alias.
        /// </summary>
        private static string GetComponent(DateTime dt1, DateTime dt2, XPathNodeIterator holidays, string component)
        {
            var difference = dt1.Subtract(dt2);

            switch (component.ToLower())
            {
                case "d":
                case "days":
                    return difference.Days.ToString();
                case "weekdays":
                    return GetWeekdays(dt1, dt2, holidays).ToString();
                case "h":
                case "hours":
                    return difference.Hours.ToString();
                case "m":
                case "minutes":
                    return difference.Minutes.ToString();
                case "s":
                case "seconds":
                    return difference.Seconds.ToString();
                case "ms":
                case "milliseconds":
                    return difference.Milliseconds.ToString();
                case "td":
                case "totaldays":
                    // Fractional totals use the invariant culture, so the decimal separator is a
                    // period whatever the machine's regional settings are.
                    return difference.TotalDays.ToString(CultureInfo.InvariantCulture);
                case "th":
                case "totalhours":
                    return difference.TotalHours.ToString(CultureInfo.InvariantCulture);
                case "tm":
                case "totalminutes":
                    return difference.TotalMinutes.ToString(CultureInfo.InvariantCulture);
                case "ts":
                case "totalseconds":
                    return difference.TotalSeconds.ToString(CultureInfo.InvariantCulture);
                case "tms":
                case "totalmilliseconds":
                    return difference.TotalMilliseconds.ToString(CultureInfo.InvariantCulture);
                default:
                    throw new RulesLibraryException(DATEDIFF_ERROR_COMPONENT_INVALID);
            }
        }

        /// <summary>
        /// Walks one calendar day at a time from dt1 toward dt2, counting each day that is neither
        /// a weekend day nor in the holiday list; the count carries the sign of the difference.
        /// Only whole days are walked, because diff.Days drops any remainder. Trace with dt1 on a
        /// Wednesday and dt2 on the Monday of the same week: days is 2, the loop visits Tuesday
        /// then Monday, and the result is 2. With the dates swapped it visits Tuesday then
        /// Wednesday and gives -2, so dt2 is checked but dt1 is not.
        /// </summary>
        private static int GetWeekdays(DateTime dt1, DateTime dt2, XPathNodeIterator holidays)
        {
            var holidaysList = DateHelper.GetHolidayList(holidays);

            var count = 0;

            var diff = dt1.Subtract(dt2);
            var days = diff.Days;
            var current = dt1;
            var direction = (days < 0) ? -1 : 1;

            while (days != 0)
            {
                current = current.AddDays(-1 * direction);
                // current's time of day is dropped before the lookup, so each visited day is
                // compared as a midnight date.
                if (!(DateHelper.IsWeekendDay(current) || holidaysList.Contains(current.Date)))
                {
                    count += direction;
                }
                days -= direction;
            }
            return count;
        }
    }
}
