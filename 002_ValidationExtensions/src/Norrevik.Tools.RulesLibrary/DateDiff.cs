/*
 * Computes the difference between two dates for a rules command and returns it as a text result.
 * Execute reads the parameters, parses both dates and, only when a holiday XPath is given, selects
 * the holiday nodes. GetComponent then chooses either one part of the TimeSpan or a weekday count.
 * GetWeekdays walks one day at a time from date1 toward date2 and skips weekend days and listed
 * holidays. Unknown components and invalid parameter combinations raise RulesLibraryException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.XPath;

namespace Norrevik.Tools.RulesLibrary
{
    internal class DateDiff : CommandStarter
    {
        private const string DATEDIFF_ERROR_DATE1_INVALID = "The first date is invalid.";
        private const string DATEDIFF_ERROR_DATE2_INVALID = "The second date is invalid.";
        private const string DATEDIFF_ERROR_COMPONENT_INVALID = "The component is invalid.";
        /// <summary>
        /// Raised when holiday nodes were selected but the component is not "weekdays", since only
        /// the weekday count uses holidays.
        /// </summary>
        private const string DATEDIFF_ERROR_INVALID_PARAM_COMBINATION = "If /xpathhol is provided, the weekdays component must be used.";

        protected override IEnumerable<QRulesParameter> RequiredParameters
        {
            get
            {
                return new QRulesParameterSet
                   {
                       { "date1", "The start date" },
                       { "date2", "The date to subtract from date1" },
                   };
            }
        }

        protected override IEnumerable<QRulesParameter> OptionalParameters
        {
            get
            {
                return new QRulesParameterSet
                   {
                       { "component", "(defaults to weekdays) Desired portion of the date difference (days | weekdays | hours | minutes | seconds | milliseconds | totaldays | totalhours | totalminutes | totalseconds | totalmilliseconds)" },
                       { "dsnamehol", "If using /weekdays for component, can include a secondary data source for holidays to exclude. If provided, /component not required."},
                       { "xpathhol", "If using /weekdays for component, can include an xpath with holidays to exclude. If provided /component not required" }
                   };
            }
        }

        protected override ICommandResult Execute()
        {
            string date1 = Commands.GetParamValue("date1");
            string date2 = Commands.GetParamValue("date2");
            // With no component given, the result is a weekday count.
            string component = Commands.GetParamValue("component", "weekdays");
            string dataSourceName = Commands.GetParamValue("dsnamehol");
            string holidayXPath = Commands.GetParamValue("xpathhol");

            DateTime d1 = DateHelper.ParseOrFail(date1, DATEDIFF_ERROR_DATE1_INVALID);
            DateTime d2 = DateHelper.ParseOrFail(date2, DATEDIFF_ERROR_DATE2_INVALID);

            XPathNodeIterator holidays = null;
            // Holidays are loaded only when xpathhol is set; a dsnamehol given alone has no
            // effect.
            if (!String.IsNullOrEmpty(holidayXPath))
            {
                // The holiday nodes are selected before the component is checked, so a bad holiday
                // XPath is reported ahead of the parameter-combination error.
                holidays = Commands.GetValidNodeSet(Commands.GetDataSource(dataSourceName), holidayXPath,
                    "Holidays node could not be selected.");

                if (!String.Equals(component, "weekdays", StringComparison.OrdinalIgnoreCase))
                    throw new RulesLibraryException(DATEDIFF_ERROR_INVALID_PARAM_COMBINATION);
            }
            string result = GetComponent(d1, d2, holidays, component);

            return CommandResult.Succeeded.WithResult(result);
        }

        /// <summary>
        /// The result is dt1 minus dt2, so it is negative when dt1 is earlier. Component names are
        /// matched case-insensitively and also accept short aliases.
        /// </summary>
        private static string GetComponent(DateTime dt1, DateTime dt2, XPathNodeIterator holidays, string component)
        {
            TimeSpan diff = dt1.Subtract(dt2);

            switch (component.ToLower())
            {
                case "d": //Days
                case "days":
                    // Days, Hours, Minutes, Seconds and Milliseconds are parts of the span, not
                    // totals. For 1 day 2 hours 30 minutes, "hours" gives 2 while "totalhours"
                    // gives 26.5.
                    return diff.Days.ToString();

                case "weekdays":
                    int weekdays = GetWeekdays(dt1, dt2, holidays);
                    return weekdays.ToString();

                case "h":
                case "hours":
                    return diff.Hours.ToString();

                case "m":
                case "minutes":
                    return diff.Minutes.ToString();

                case "s":
                case "seconds":
                    return diff.Seconds.ToString();

                case "ms":
                case "milliseconds":
                    return diff.Milliseconds.ToString();

                case "td":
                case "totaldays":
                    // Total values are fractional, so the invariant culture keeps '.' as the
                    // decimal separator whatever the current culture is.
                    return diff.TotalDays.ToString(CultureInfo.InvariantCulture);

                case "th":
                case "totalhours":
                    return diff.TotalHours.ToString(CultureInfo.InvariantCulture);

                case "tm":
                case "totalminutes":
                    return diff.TotalMinutes.ToString(CultureInfo.InvariantCulture);

                case "ts":
                case "totalseconds":
                    return diff.TotalSeconds.ToString(CultureInfo.InvariantCulture);

                case "tms":
                case "totalmilliseconds":
                    return diff.TotalMilliseconds.ToString(CultureInfo.InvariantCulture);

                default:
                    throw new RulesLibraryException(DATEDIFF_ERROR_COMPONENT_INVALID);
            }
        }

        /// <summary>
        /// Counts working days between the dates with the same sign as dt1 minus dt2. Each step
        /// counts the day it lands on, so dt2 is included and dt1 is not. Wednesday to the Monday
        /// before gives 2 (Tuesday and Monday). Monday to the Friday before gives 1, because Sunday
        /// and Saturday are skipped.
        /// </summary>
        private static int GetWeekdays(DateTime dt1, DateTime dt2, XPathNodeIterator holidays)
        {
            List<DateTime> holidayDates = DateHelper.GetHolidayList(holidays);

            int diff = 0;
            TimeSpan timeDiff = dt1.Subtract(dt2);
            // Days truncates toward zero, so a gap of 1.5 days takes only one step.
            int days = timeDiff.Days;

            DateTime current = dt1;

            // Direction makes each step move toward dt2 and sets the sign of every counted day.
            int direction = days < 0 ? -1 : 1;

            ////Need to select every day in the interval, check if it's a weekend
            //// or a holiday, while the current date isn't dt2
            while (days != 0)
            {
                current = current.AddDays(-1 * direction);
                // Holidays are compared by date only, so a time of day on dt1 does not stop a
                // match.
                if (!DateHelper.IsWeekendDay(current) && !holidayDates.Contains(current.Date))
                {
                    diff += direction;
                }
                days -= direction;
            }
            return diff;
        }
    }
}
