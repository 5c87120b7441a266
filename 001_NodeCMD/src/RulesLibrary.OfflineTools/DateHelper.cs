/*
 * Date helpers for rule commands. Parse turns text into a nullable DateTime, ParseOrFail raises a
 * RulesLibraryException with the caller's message instead, and GetHolidayList and IsWeekendDay
 * supply holiday dates and weekend tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;

namespace Norrevik.Tools.RulesLibrary
{
    class DateHelper
    {
        internal const string DATEDIFF_ERROR_INVALID_HOLIDAY_XPATH = "Holidays node could not be selected.";

        internal static DateTime? Parse(string value)
        {
            DateTime result;
            // TryParse uses the current culture, so the same text can parse differently under
            // other regional settings.
            if (DateTime.TryParse(value, out result))
                return result;
            else
                return null;
        }

        internal static DateTime ParseOrFail(string value, string errorMessage)
        {
            var parsed = Parse(value);
            if (parsed == null)
                throw new RulesLibraryException(errorMessage);
            else
                return parsed.Value;
        }
        

        internal static List<DateTime> GetHolidayList(XPathNodeIterator holidays)
        {
            if (holidays == null)
                return (new List<DateTime>());

            // Nodes whose text does not parse are dropped, and .Date cuts each time to midnight.
            // Duplicate dates are kept.
            return holidays.OfType<XPathNavigator>().Select(node => new { node = node, date = Parse(node.Value) }).Where(a => a.date != null).Select(a => a.date.Value.Date).ToList();
        }

        internal static bool IsWeekendDay(DateTime dt)
        {
            return (dt.DayOfWeek == DayOfWeek.Saturday || dt.DayOfWeek == DayOfWeek.Sunday);
        }
    }
}
