/*
 * Adds a signed amount of time to a start date and returns the new date as text. The start date
 * comes either as a literal `/date` or from a field read through `/xpath` and an optional
 * `/dsname`, and `GetStartDate` rejects any mix of the two. `Execute` parses each amount with
 * `AddComponent` and applies them in a fixed order: seconds, minutes, hours, days, weekdays,
 * weeks, months, years. The weekdays step walks one day at a time, skipping weekend days and any
 * holidays selected by `/xpathhol`. The output keeps a time part only if the raw start value
 * contained a "T".
 */
using System;
using System.Linq;
using System.Xml.XPath;

namespace Norrevik.Tools.RulesLibrary
{
    internal class DateAdd : CommandStarter
    {
        private const string DATEADD_ERROR_FAILED_TO_SELECT_FIELD = "Failed to select the field specified by the XPath.";
        private const string DATEADD_ERROR_NOTHING_TO_DO = "You must specify at least one part to add to the date.";
        private const string DATEADD_ERROR_INVALID_DATE = "The field does not contain a valid Date or DateTime value.";
        private const string DATEADD_ERROR_INVALID_SECONDS = "The value specified for Seconds is not a valid whole number value.";
        private const string DATEADD_ERROR_INVALID_MINUTES = "The value specified for Minutes is not a valid whole number value.";
        private const string DATEADD_ERROR_INVALID_HOURS = "The value specified for Hours is not a valid whole number value.";
        private const string DATEADD_ERROR_INVALID_DAYS = "The value specified for Days is not a valid whole number value.";
        private const string DATEADD_ERROR_INVALID_WEEKDAYS = "The value specified for Days is not a valid whole number value.";
        private const string DATEADD_ERROR_INVALID_WEEKS = "The value specified for Weeks is not a valid whole number value.";
        private const string DATEADD_ERROR_INVALID_MONTHS = "The value specified for Months is not a valid whole number value.";
        private const string DATEADD_ERROR_INVALID_YEARS = "The value specified for Years is not a valid whole number value.";
        private const string DATEADD_ERROR_INVALID_PARAM_COMBINATION = "If /xpathhol is provided, the weekdays parameter must be used.";

        protected override System.Collections.Generic.IEnumerable<QRulesParameter> OptionalParameters
        {
            get
            {
                return new QRulesParameterSet()
                {
                    { "date", "The starting date value. Either this or /xpath must be specified, but not both." },
                    { PARAM_XPATH, "XPath to the starting date or dateTime field. Either this or /date must be specified, but not both." },
                    { PARAM_DSNAME, "Data source same for the date (only valid when using the /xpath parameter)" },
                    { "seconds", "(+/-) Seconds to add" },
                    { "minutes", "(+/-) Minutes to add" },
                    { "hours", "(+/-) Hours to add" },
                    { "days", "(+/-) Days to add" },
                    { "weekdays", "(+/-) Weekdays to add" },
                    { "weeks", "(+/-) Weeks to add" },
                    { "months", "(+/-) Months to add" },
                    { "years", "(+/-) Years to add" },
                    { "xpathhol", "If using /weekdays parameter, can include an xpath with holidays to exclude." },
                    { "dsnamehol", "If using /weekdays /and /xpathhol parameters, can include a secondary data source for holidays to exclude." },
                };
            }
        }

        /// <summary>
        /// Picks the raw start value. An empty `/date` counts as absent, so the code falls through
        /// to `/xpath`. A non-empty `/date` wins but may not be combined with `/xpath` or
        /// `/dsname`. With neither given, it throws.
        /// </summary>
        private string GetStartDate(string date, string xpath, string dsname)
        {
            if (!string.IsNullOrEmpty(date))
            {
                bool dataSourceIsNotSpecified = string.IsNullOrEmpty(xpath) && string.IsNullOrEmpty(dsname);
                if (!dataSourceIsNotSpecified)
                {
                    throw new RulesLibraryException("Cannot specify /date at the same time as /xpath or /dsname");
                }

                return date;
            }

            if (!string.IsNullOrEmpty(xpath))
            {
                // A null or empty `dsname` is passed straight to `GetDataSource`, so that method
                // decides which source an unnamed field is read from.
                XPathNavigator dataSource = GetDataSource(dsname);
                XPathNavigator ret = GetValidNode(dataSource, xpath, DATEADD_ERROR_FAILED_TO_SELECT_FIELD);
                return ret.Value;
            }
            throw new RulesLibraryException("/date or /xpath must be specified.");
        }

        protected override ICommandResult Execute()
        {
            string date = Commands.GetParamValue("date", null);
            string xpath = Commands.GetParamValue(PARAM_XPATH, null);
            string dsname = Commands.GetParamValue(PARAM_DSNAME, null);
            string sec = Commands.GetParamValue("seconds", null);
            string min = Commands.GetParamValue("minutes", null);
            string hr = Commands.GetParamValue("hours", null);
            string dy = Commands.GetParamValue("days", null);
            string wd = Commands.GetParamValue("weekdays", null);
            string wk = Commands.GetParamValue("weeks", null);
            string mon = Commands.GetParamValue("months", null);
            string yr = Commands.GetParamValue("years", null);
            string dsnamehol = Commands.GetParamValue("dsnamehol", null);
            string xpathhol = Commands.GetParamValue("xpathhol", null);

            // The start value is resolved and checked before the amounts, so a bad `/date` or
            // `/xpath` combination is reported even when no amount was given.
            string dt_raw = GetStartDate(date, xpath, dsname);

            // Only null counts as "not given". An empty string passes this check and then fails in
            // `AddComponent`, because `int.TryParse` rejects it.
            if (sec == null && min == null && hr == null && dy == null && wd == null && wk == null && mon == null && yr == null)
            {
                throw new RulesLibraryException(DATEADD_ERROR_NOTHING_TO_DO);
            }

            // Holidays only matter to the weekday walk, so `/xpathhol` without `/weekdays` is
            // rejected. `/dsnamehol` alone is not checked and is simply ignored.
            if (xpathhol != null && wd == null)
            {
                throw new RulesLibraryException(DATEADD_ERROR_INVALID_PARAM_COMBINATION);
            }

            DateTime dt = DateHelper.ParseOrFail(dt_raw, DATEADD_ERROR_INVALID_DATE);

            // Each lambda reads `dt` when `AddComponent` calls it, which is before the next
            // assignment, so every step builds on the previous one. The order changes results. For
            // example, days are added before months, so a day that lands on the 31st and then
            // gains a month is clamped by `AddMonths` to the last day of a shorter month.
            dt = AddComponent(sec, sec_ => dt.AddSeconds(sec_), DATEADD_ERROR_INVALID_SECONDS);
            dt = AddComponent(min, min_ => dt.AddMinutes(min_), DATEADD_ERROR_INVALID_MINUTES);
            dt = AddComponent(hr, hr_ => dt.AddHours(hr_), DATEADD_ERROR_INVALID_HOURS);
            dt = AddComponent(dy, dy_ => dt.AddDays(dy_), DATEADD_ERROR_INVALID_DAYS);
            dt = AddComponent(wd, wd_ => AddWeekDays(dt, wd_, xpathhol, dsnamehol), DATEADD_ERROR_INVALID_WEEKDAYS);
            dt = AddComponent(wk, wk_ => dt.AddDays(wk_ * 7), DATEADD_ERROR_INVALID_WEEKS);
            // The method group binds to the current value of `dt` at this line, which already
            // includes every earlier component.
            dt = AddComponent(mon, dt.AddMonths, DATEADD_ERROR_INVALID_MONTHS);
            dt = AddComponent(yr, dt.AddYears, DATEADD_ERROR_INVALID_YEARS);

            // The sortable "s" format is yyyy-MM-ddTHH:mm:ss, and taking its first 10 characters
            // leaves yyyy-MM-dd. A date-only input such as a value with no "T" plus 30 hours
            // therefore comes back as the next day's date, with the hours dropped from the text.
            var result = (dt_raw.Contains("T")) ? (dt.ToString("s")) : (dt.ToString("s").Substring(0, 10));
            return CommandResult.Succeeded.WithResult(result);
        }

        /// <summary>
        /// Resolves the holiday node set only when `/xpathhol` is given. Otherwise it passes null
        /// to the static overload, leaving `DateHelper.GetHolidayList` to handle the empty case.
        /// </summary>
        private DateTime AddWeekDays(DateTime startDate, int weekdays, string xpathHol, string dsnameHol)
        {
            XPathNodeIterator holidays = string.IsNullOrEmpty(xpathHol)
                                            ? null
                                            : Commands.GetValidNodeSet(GetDataSource(dsnameHol), xpathHol, "Holidays node could not be selected.");
            return AddWeekDays(startDate, weekdays, holidays);
        }

        /// <summary>
        /// An absent value calls the operation with 0, so every component can be chained
        /// unconditionally. Zero weekdays also skips the walk entirely. A present value that is not
        /// a whole `int` throws the component's own error message.
        /// </summary>
        private static DateTime AddComponent(string value, Func<int, DateTime> method, string errorMessage)
        {
            if (value == null)
            {
                return method(0);
            }

            int num;
            if (!int.TryParse(value, out num))
            {
                throw new RulesLibraryException(errorMessage);
            }

            return method(num);
        }

        /// <summary>
        /// Steps one calendar day at a time in the sign's direction, and counts down `weekDays`
        /// only on days that are neither weekend days nor in the holiday list. The start date
        /// itself is never counted. For example, +2 with one skipped day in between takes three
        /// steps and returns the third day. With -1, the increment is -1 and `weekDays -= -1` moves
        /// the counter up to 0.
        /// </summary>
        private static DateTime AddWeekDays(DateTime date, int weekDays, XPathNodeIterator holidays)
        {
            var holidayList = DateHelper.GetHolidayList(holidays);
            var increment = weekDays < 0 ? -1 : 1;
            DateTime result = date;
            while (weekDays != 0)
            {
                result = result.AddDays(increment);
                // Holidays are matched on the date part only, so the time carried in `result` does
                // not stop a match.
                if (!DateHelper.IsWeekendDay(result) && !holidayList.Contains(result.Date))
                {
                    weekDays -= increment;
                }
            }
            return result;
        }
    }
}
