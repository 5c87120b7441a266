/*
 * Shifts a starting date, given literally or read from a form field, by signed counts of seconds
 * through years and returns it as text. Execute reads every parameter and resolves the start value
 * through GetStartDate. It then checks that at least one part was given, parses the date, and
 * applies each part in a fixed order through AddComponent, so later parts act on the result of
 * earlier ones. Weekday shifts go through AddWeekDays, which can load a holiday node set and steps
 * one calendar day at a time. The output keeps the time of day only when the input text had one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;

namespace Norrevik.Tools.RulesLibrary
{
	class DateAdd : CommandStarter
	{

		/// <summary>
		/// Messages for the validation failures; each one becomes the text of the exception raised
		/// for its check.
		/// </summary>
		const string DATEADD_ERROR_FAILED_TO_SELECT_FIELD = "Failed to select the field specified by the XPath.";
		const string DATEADD_ERROR_INVALID_DATE = "The field does not contain a valid Date or DateTime value.";
		const string DATEADD_ERROR_INVALID_SECONDS = "The value specified for Seconds is not a valid whole number value.";
		const string DATEADD_ERROR_INVALID_MINUTES = "The value specified for Minutes is not a valid whole number value.";
		const string DATEADD_ERROR_INVALID_HOURS = "The value specified for Hours is not a valid whole number value.";
		const string DATEADD_ERROR_INVALID_DAYS = "The value specified for Days is not a valid whole number value.";
		const string DATEADD_ERROR_INVALID_WEEKDAYS = "The value specified for Days is not a valid whole number value.";
		const string DATEADD_ERROR_INVALID_WEEKS = "The value specified for Weeks is not a valid whole number value.";
		const string DATEADD_ERROR_INVALID_MONTHS = "The value specified for Months is not a valid whole number value.";
		const string DATEADD_ERROR_INVALID_YEARS = "The value specified for Years is not a valid whole number value.";
		const string DATEADD_ERROR_NOTHING_TO_DO = "You must specify at least one part to add to the date.";
		const string DATEADD_ERROR_INVALID_PARAM_COMBINATION = "If /xpathhol is provided, the weekdays parameter must be used.";

		/// <summary>
		/// Every parameter is optional here; the rules linking /date, /xpath and the holiday
		/// options are enforced in GetStartDate and Execute instead.
		/// </summary>
		protected override IEnumerable<QRulesParameter> OptionalParameters
		{
			get
			{
				return new QRulesParameterSet
				{
			  { "date", "The starting date value. Either this or /xpath must be specified, but not both." },
			  { PARAM_XPATH, "XPath to the starting date or dateTime field. Either this or /date must be specified, but not both." },
			  { PARAM_DSNAME, "Data source same for the date (only valid when using the /xpath parameter)" },
			  { "seconds", "(+/-) Seconds to add" } ,
			  { "minutes", "(+/-) Minutes to add" } ,
			  { "hours", "(+/-) Hours to add" } ,
			  { "days", "(+/-) Days to add" } ,
			  { "weekdays", "(+/-) Weekdays to add" } ,
			  { "weeks", "(+/-) Weeks to add" } ,
			  { "months", "(+/-) Months to add" } ,
			  { "years", "(+/-) Years to add" },
			  { "xpathhol", "If using /weekdays parameter, can include an xpath with holidays to exclude." },
			  { "dsnamehol", "If using /weekdays /and /xpathhol parameters, can include a secondary data source for holidays to exclude." }
				};
			}
		}

		/// <summary>
		/// Chooses the start text. A literal /date wins but must come alone; otherwise /xpath names
		/// a field whose value is read; with neither, the command fails.
		/// </summary>
		string GetStartDate(string date, string xpath, string dsname)
		{
			if (!string.IsNullOrEmpty(date))
			{

				var paramsWithDate = string.IsNullOrEmpty(xpath) && string.IsNullOrEmpty(dsname);
				if (!paramsWithDate)
				{
					throw new RulesLibraryException("Cannot specify /date at the same time as /xpath or /dsname");
				}

				return date;
			}
			else if (!string.IsNullOrEmpty(xpath))
			{
				var ds = GetDataSource(dsname);
				var node = GetValidNode(ds, xpath, DATEADD_ERROR_FAILED_TO_SELECT_FIELD);
				// The field's text is returned unparsed; ParseOrFail in Execute is what checks
				// that it holds a date.
				return node.Value;
			}
			else
				throw new RulesLibraryException("/date or /xpath must be specified.");
		}

		protected override ICommandResult Execute()
		{
			var date = GetParamValue("date", null);
			var xpath = GetParamValue(PARAM_XPATH, null);
			var dsname = GetParamValue(PARAM_DSNAME, null);

			var seconds = GetParamValue("seconds", null);
			var minutes = GetParamValue("minutes", null);
			var hours = GetParamValue("hours", null);
			var days = GetParamValue("days", null);
			var weekdays = GetParamValue("weekdays", null);
			var weeks = GetParamValue("weeks", null);
			var months = GetParamValue("months", null);
			var years = GetParamValue("years", null);
			var dsnamehol = GetParamValue("dsnamehol", null);
			var xpathhol = GetParamValue("xpathhol", null);
			var hasSeconds = seconds != null;
			var hasMinutes = minutes != null;
			var hasHours = hours != null;
			var hasDays = days != null;
			var hasWeekdays = weekdays != null;
			var hasWeeks = weeks != null;
			var hasMonths = months != null;
			var hasYears = years != null;

			// This runs before the nothing-to-do check, so a missing or conflicting start value is
			// reported first.
			var startDate = GetStartDate(date, xpath, dsname);

			if (!hasSeconds && !hasMinutes && !hasHours && !hasDays && !hasWeekdays && !hasWeeks && !hasMonths && !hasYears)
			{
				throw new RulesLibraryException(DATEADD_ERROR_NOTHING_TO_DO);
			}

			// Holidays only matter when stepping over weekdays; /dsnamehol given on its own is not
			// checked.
			if (xpathhol != null && !hasWeekdays)
			{
				throw new RulesLibraryException(DATEADD_ERROR_INVALID_PARAM_COMBINATION);
			}

			// Parts are applied smallest first: seconds, minutes, hours, days, weekdays, weeks,
			// months, years. Each lambda reads dt when it is called, so it sees the value produced
			// by the line before. An absent part calls the method with 0, which leaves dt
			// unchanged.
			var dt = DateHelper.ParseOrFail(startDate, DATEADD_ERROR_INVALID_DATE);
			dt = AddComponent(seconds, sec => dt.AddSeconds(sec), DATEADD_ERROR_INVALID_SECONDS);
			dt = AddComponent(minutes, min => dt.AddMinutes(min), DATEADD_ERROR_INVALID_MINUTES);
			dt = AddComponent(hours, hr => dt.AddHours(hr), DATEADD_ERROR_INVALID_HOURS);
			dt = AddComponent(days, dy => dt.AddDays(dy), DATEADD_ERROR_INVALID_DAYS);
			dt = AddComponent(weekdays, wd => AddWeekDays(dt, wd, xpathhol, dsnamehol), DATEADD_ERROR_INVALID_WEEKDAYS);
			// A week is seven calendar days, so /weeks=2 adds 14 days whatever weekends or
			// holidays fall in between.
			dt = AddComponent(weeks, wk => dt.AddDays(wk * 7), DATEADD_ERROR_INVALID_WEEKS);
			// AddMonths and AddYears keep the day of month where possible and clamp it to the last
			// day of a shorter month.
			dt = AddComponent(months, dt.AddMonths, DATEADD_ERROR_INVALID_MONTHS);
			dt = AddComponent(years, dt.AddYears, DATEADD_ERROR_INVALID_YEARS);

			// The "s" format yields yyyy-MM-ddTHH:mm:ss. When the input text had no "T", only the
			// first ten characters (the yyyy-MM-dd part) are kept, so a date-only field gets a
			// date-only value back.
			var result = startDate.Contains("T") ? dt.ToString("s") : dt.ToString("s").Substring(0, 10);

			return CommandResult.Succeeded.WithResult(result);

		}

		/// <summary>
		/// Loads holiday nodes only when /xpathhol is set, from the data source named by
		/// /dsnamehol, then hands the node set, or null, to the static overload.
		/// </summary>
		private DateTime AddWeekDays(DateTime startDate, int weekdays, string xpathHol, string dsnameHol)
		{
			var holidayNodes = string.IsNullOrEmpty(xpathHol) ? null :
				GetValidNodeSet(GetDataSource(dsnameHol), xpathHol, "Holidays node could not be selected.");

			return AddWeekDays(startDate, weekdays, holidayNodes);

		}

		/// <summary>
		/// Turns an optional text count into a call on method. Null means 0, and text that
		/// int.TryParse rejects, such as "1.5", raises errorMessage. Anything else is passed
		/// through, including a leading sign as in "-3".
		/// </summary>
		static DateTime AddComponent(string value, Func<int, DateTime> method, string errorMessage)
		{
			if (value == null)
			{
				return method(0);
			}
			else
			{
				int number;
				if (!int.TryParse(value, out number))
				{
					throw new RulesLibraryException(errorMessage);
				}

				return method(number);
			}
		}

		/// <summary>
		/// Steps one calendar day at a time in the direction of weekDays' sign, counting only days
		/// that are neither weekend days nor in the holiday list. For example, weekDays 1 from a
		/// Friday, with Saturday and Sunday as weekend days, passes Saturday and Sunday without
		/// counting and stops on Monday. Zero returns the date unchanged, and the time of day is
		/// always kept.
		/// </summary>
		static DateTime AddWeekDays(DateTime date, int weekDays, XPathNodeIterator holidays)
		{
			var holidayList = DateHelper.GetHolidayList(holidays);
			var increment = (weekDays < 0) ? -1 : 1;
			var result = date;

			while (weekDays != 0)
			{
				result = result.AddDays(increment);
				// Holidays are compared by Date, so the time part of result does not affect the
				// match.
				if (!DateHelper.IsWeekendDay(result) && !holidayList.Contains(result.Date))
				{
					weekDays -= increment;
				}
			}

			return result;

		}

	}
}
