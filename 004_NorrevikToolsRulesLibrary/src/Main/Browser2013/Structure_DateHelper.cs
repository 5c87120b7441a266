/*
 * Offers static date helpers: parsing that returns null or throws on bad input, turning a node set
 * of holiday values into a list of day-only dates, and testing for Saturday or Sunday.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.InfoPath;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;

namespace Norrevik.Tools.RulesLibrary
{
	internal class DateHelper
	{
		internal const string DATEDIFF_ERROR_INVALID_HOLIDAY_XPATH = "Holidays node could not be selected.";

		/// <summary>  Parses a date; returns null if the value is not a valid date.</summary>
		internal static System.Nullable<System.DateTime> Parse(string value)
		{
            System.DateTime parsed;
            // TryParse uses the current culture, and a null or unparseable value gives null
            // instead of an exception.
            if (!DateTime.TryParse(value, out parsed)) return null as DateTime?;
            return parsed;
		}

		internal static System.DateTime ParseOrFail(string value, string errorMessage)
		{
            System.Nullable<System.DateTime> parsed = Norrevik.Tools.RulesLibrary.DateHelper.Parse(value);
            if (!parsed.HasValue)
            {
                // The caller supplies the message, so each command can report which of its inputs
                // was not a date.
                throw new Norrevik.Tools.RulesLibrary.RulesLibraryException(errorMessage);
            }
            return parsed.Value;
		}

		internal static System.Collections.Generic.List<System.DateTime> GetHolidayList(System.Xml.XPath.XPathNodeIterator holidays)
		{
		    // A null iterator gives an empty list, so callers can treat a missing holiday source
		    // as having no holidays.
		    if (null == holidays) return new List<DateTime>();
		    // Nodes that do not parse are dropped without error, and .Date removes the time part
		    // so holidays compare by calendar day.
		    return holidays.OfType<XPathNavigator>()
                .Select(node => new {node, date = Parse(node.Value)})
                .Where(a => a.date.HasValue)
                .Select(a => a.date.Value.Date)
                .ToList();
		}

		internal static bool IsWeekendDay(System.DateTime dt)
		{
			return dt.DayOfWeek == System.DayOfWeek.Saturday || dt.DayOfWeek == System.DayOfWeek.Sunday;
		}
	}
}
