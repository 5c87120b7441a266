/*
 * Exposes helper functions to XSLT stylesheets through extension-object classes, each tagged with
 * a namespace constant. The helpers cover date arithmetic, environment flags, option-driven
 * number, date, time and string formatting, image URLs, node-set statistics, the user name and
 * data-source navigation. Values arrive as strings, XPath navigators or node iterators. Bad input
 * mostly yields an empty string, "ERR?" or NaN rather than an exception, though some paths throw.
 * In xdDate and xdMath, the public instance methods forward to internal static "Stat" twins, so
 * code can reuse the logic without an instance. The file also holds a command that checks whether
 * a URL is reachable, plus small enums, settings structs and interfaces shared by the rules
 * library.
 */
namespace Norrevik.Tools.RulesLibrary.XsltExtensions
{
    using System;

    /// <summary>
    /// Date arithmetic and clock readings, returned as strings in either the sortable "s" form or a
    /// date-only year-month-day form.
    /// </summary>
    internal class xdDate
    {
        // Fields
        internal const string xdDateNamespace = "http://schemas.microsoft.com/office/infopath/2003/xslt/Date";

        // Methods
        public string AddDays(string date, string days)
        {
            return AddDaysStat(date, days);
        }

        /// <summary>
        /// An empty date or count returns an empty string before any parsing. An unparsable date or
        /// a non-integer count such as "1.5" returns "ERR?".
        /// </summary>
        internal static string AddDaysStat(string date, string days)
        {
            if (Math.Min(date.Length, days.Length) == 0)
            {
                return string.Empty;
            }
            DateTime time1 = new DateTime();
            int num1 = 0;
            if (!DateTime.TryParse(date, out time1))
            {
                return "ERR?";
            }
            if (!int.TryParse(days, out num1))
            {
                return "ERR?";
            }
            DateTime time2 = time1.AddDays((double) num1);
            // The output form depends on the time of day of the result. A date-only input plus "3"
            // stays at midnight and comes back date-only. An input at 10:30 keeps its time and
            // comes back in the "s" form with a T separator.
            if (time2.TimeOfDay.TotalSeconds != 0)
            {
                return time2.ToString("s");
            }
            // The two literals join into the pattern yyyy-MM-dd.
            return time2.ToString("yyyy-M" + "M-dd");
        }

        public string AddSeconds(string date, string seconds)
        {
            return AddSecondsStat(date, seconds);
        }

        /// <summary>
        /// Uses the same empty and "ERR?" guards as AddDaysStat, but always returns the "s" form,
        /// even when the result lands exactly on midnight.
        /// </summary>
        internal static string AddSecondsStat(string date, string seconds)
        {
            if (Math.Min(date.Length, seconds.Length) == 0)
            {
                return string.Empty;
            }
            DateTime time1 = new DateTime();
            int num1 = 0;
            if (!DateTime.TryParse(date, out time1))
            {
                return "ERR?";
            }
            if (!int.TryParse(seconds, out num1))
            {
                return "ERR?";
            }
            return time1.AddSeconds((double) num1).ToString("s");
        }

        public string Now()
        {
            return NowStat();
        }

        internal static string NowStat()
        {
            // Local clock time, formatted without any offset or zone.
            DateTime time1 = DateTime.Now;
            return time1.ToString("s");
        }

        public string Today()
        {
            return TodayStat();
        }

        internal static string TodayStat()
        {
            // DateTime.Today is midnight of the current local day, so only the date part is
            // written.
            DateTime time1 = DateTime.Today;
            return time1.ToString("yyyy-M" + "M-dd");
        }
    }
}

namespace Norrevik.Tools.RulesLibrary.XsltExtensions
{
    using System;

    /// <summary>
    /// Holds two flags that are fixed when the object is built; no member changes them afterwards.
    /// </summary>
    internal class xdEnvironment
    {
        // Fields
        private bool m_isBrowser;
        private bool m_isMobile;
        internal const string xdEnvironmentNs = "http://schemas.microsoft.com/office/infopath/2006/xslt/environment";

        // Methods
        internal xdEnvironment(bool isBrowser, bool isMobile)
        {
            this.m_isBrowser = isBrowser;
            this.m_isMobile = isMobile;
        }

        public bool IsBrowser()
        {
            return this.m_isBrowser;
        }

        public bool IsMobile()
        {
            return this.m_isMobile;
        }
    }
}

namespace Norrevik.Tools.RulesLibrary.XsltExtensions
{
    using System;
    using System.CodeDom.Compiler;
    using System.Collections.Specialized;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Resources;
    using System.Runtime.CompilerServices;
    using System.Security;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Xml.Serialization;
    using System.Xml.XPath;

    /// <summary>
    /// Formats a node's text by category, driven by an option string of key:value pairs. Each
    /// formatter clones the chosen culture's format info, because cultures from GetCultureInfo are
    /// read-only and setting properties on them would throw.
    /// </summary>
    internal class xdFormattingFunctions
    {
        // Fields
        private const string CurrencyLocaleKey = "currencyLocale";
        private const string LocaleKey = "locale";
        /// <summary>
        /// The alternation tries \r\n first, so a Windows line break becomes one match rather than
        /// two.
        /// </summary>
        private static readonly Regex NewLine = new Regex(@"\r\n|\r|\n");
        private const string NegativeOrderKey = "negativeOrder";
        private const string PositveOrderKey = "positiveOrder";
        internal const string xdFormattingNamespace = "http://schemas.microsoft.com/office/infopath/2003/xslt/formatting";

        // Methods
        public string formatString(object input, string category, string options)
        {
            // When no navigator can be obtained from the input, the method returns an empty string
            // without looking at the category.
            XPathNavigator navigator2 = InfoPathFunctionBase.GetNavigator(input);
            if (navigator2 != null)
            {
                string text1 = navigator2.Value;
                // Options are parsed before the category is checked, so a null options string
                // throws even when the category would have been rejected.
                NameValueCollection collection1 = this.getOptions(options);
                string text2 = category;
                if (text2 != null)
                {
                    if (!(text2 == "number"))
                    {
                        if (text2 == "percentage")
                        {
                            return this.fmtPercentage(text1, collection1);
                        }
                        if (text2 == "currency")
                        {
                            return this.fmtCurrency(text1, collection1);
                        }
                        if (text2 == "date")
                        {
                            return this.fmtDate(text1, collection1);
                        }
                        if (text2 == "time")
                        {
                            return this.fmtTime(text1, collection1);
                        }
                        if (text2 == "datetime")
                        {
                            return this.fmtDateTime(text1, collection1);
                        }
                        if (text2 == "string")
                        {
                            return this.fmtString(text1, collection1);
                        }
                    }
                    else
                    {
                        return this.fmtNumber(text1, collection1);
                    }
                }
                // A null category, or one that matches none of the case-sensitive names, ends
                // here.
                throw new NotSupportedException();
            }
            return string.Empty;
        }

        private string fmtCurrency(string value, NameValueCollection options)
        {
            string text1 = null;
            CultureInfo info1 = null;
            NumberFormatInfo info2 = null;
            // If both keys are present, "locale" wins over "currencyLocale".
            text1 = options["locale"] ?? options["currencyLocale"];
            try
            {
                // The locale is read as an integer culture identifier. Only this currency path
                // falls back to the current UI culture when parsing or lookup fails.
                info1 = ((text1 == null) ? Thread.CurrentThread.CurrentUICulture : CultureInfo.GetCultureInfo(int.Parse(text1)));
            }
            catch
            {
                info1 = Thread.CurrentThread.CurrentUICulture;
            }
            info2 = (NumberFormatInfo) info1.NumberFormat.Clone();
            SetFormattingOptions(options, value, info2);
            return FormatNumber(value, "{0:C}", info2);
        }

        private static string FormatNumber(string value, string format, NumberFormatInfo nfi)
        {
            decimal num1 = 0M;
            // The input is always parsed with en-US rules and NumberStyles.Any, whatever the
            // output culture. For example, "1,234.5" parses to 1234.5 and is then printed with
            // nfi's separators. Text that fails to parse yields an empty string.
            if (!decimal.TryParse(value, NumberStyles.Any, CultureInfo.CreateSpecificCulture("en-US"), out num1))
            {
                return string.Empty;
            }
            return string.Format(nfi, format, new object[] { num1 });
        }

        private string fmtDate(string value, NameValueCollection options)
        {
            string text1 = null;
            CultureInfo info1 = null;
            DateTimeFormatInfo info2 = null;
            // The doubled braces are literal, so formatting this template with "d MMM" produces
            // "{0:d MMM}", which is a composite item carrying that pattern.
            string text2 = "{{0:{0}}}";
            string text3 = "{0}";
            text1 = options["locale"];
            info1 = (text1 == null) ? Thread.CurrentThread.CurrentUICulture : CultureInfo.GetCultureInfo(int.Parse(text1));
            info2 = (DateTimeFormatInfo) info1.DateTimeFormat.Clone();
            // The named styles map to the culture's own patterns. Any other text is used as a
            // custom pattern. "none", or no dateFormat key at all, keeps "{0}", which is the
            // default DateTime text.
            text1 = options["dateFormat"];
            if (text1 != null)
            {
                if (!(text1 == "Short Date"))
                {
                    if (text1 == "Long Date")
                    {
                        text3 = string.Format(text2, info2.LongDatePattern);
                    }
                    else if (text1 == "Year Month")
                    {
                        text3 = string.Format(text2, info2.YearMonthPattern);
                    }
                    else if (text1 == "none")
                    {
                        text3 = "{0}";
                    }
                    else
                    {
                        text3 = string.Format(text2, text1);
                    }
                }
                else
                {
                    text3 = string.Format(text2, info2.ShortDatePattern);
                }
            }
            try
            {
                // DateTime.Parse reads the value with the current culture, not with info2. Any
                // parse or format failure returns an empty string.
                return string.Format(info2, text3, new object[] { DateTime.Parse(value) });
            }
            catch
            {
                return string.Empty;
            }
        }

        private string fmtDateTime(string val, NameValueCollection options)
        {
            string text1 = options["dateFormat"];
            string text2 = options["timeFormat"];
            // A missing key and "none" are treated the same, so that part of the output is
            // skipped.
            bool flag1 = (text1 == null) || text1.Equals("none", StringComparison.InvariantCulture);
            bool flag2 = (text2 == null) || text2.Equals("none", StringComparison.InvariantCulture);
            string text3 = flag1 ? string.Empty : this.fmtDate(val, options);
            string text4 = flag2 ? string.Empty : this.fmtTime(val, options);
            // The space is added only when both parts are non-empty. For example, with only
            // timeFormat set, the result is just the time.
            return (text3 + (((text3.Length > 0) && (text4.Length > 0)) ? " " : string.Empty) + text4);
        }

        private string fmtNumber(string value, NameValueCollection options)
        {
            string text1 = null;
            CultureInfo info1 = null;
            NumberFormatInfo info2 = null;
            text1 = options["locale"];
            // A non-numeric or unknown locale value throws here, because this path has no
            // fallback.
            info1 = (text1 == null) ? Thread.CurrentThread.CurrentUICulture : CultureInfo.GetCultureInfo(int.Parse(text1));
            info2 = (NumberFormatInfo) info1.NumberFormat.Clone();
            SetFormattingOptions(options, value, info2);
            text1 = options["grouping"];
            if (text1 != null)
            {
                int num1 = int.Parse(text1);
                // Values below 10 give one repeating group size; for example, "4" groups 12345678
                // as 1234,5678.
                if (num1 < 10)
                {
                    info2.NumberGroupSizes = new int[] { num1 };
                }
                else
                {
                    // Any value of 10 or more selects sizes {3,2}, which groups 1234567 as
                    // 12,34,567.
                    info2.NumberGroupSizes = new int[] { 3, 2 };
                }
            }
            return FormatNumber(value, "{0:N}", info2);
        }

        private string fmtPercentage(string value, NameValueCollection options)
        {
            string text1 = null;
            CultureInfo info1 = null;
            NumberFormatInfo info2 = null;
            text1 = options["locale"];
            info1 = (text1 == null) ? Thread.CurrentThread.CurrentUICulture : CultureInfo.GetCultureInfo(int.Parse(text1));
            info2 = (NumberFormatInfo) info1.NumberFormat.Clone();
            SetFormattingOptions(options, value, info2);
            text1 = options["grouping"];
            if (text1 != null)
            {
                // Same grouping rule as fmtNumber, applied to the percent group sizes.
                int num1 = int.Parse(text1);
                if (num1 < 10)
                {
                    info2.PercentGroupSizes = new int[] { num1 };
                }
                else
                {
                    info2.PercentGroupSizes = new int[] { 3, 2 };
                }
            }
            // The "P" format multiplies by 100, so an input of "0.25" prints as 25 percent in the
            // culture's pattern.
            return FormatNumber(value, "{0:P}", info2);
        }

        private string fmtString(string value, NameValueCollection options)
        {
            // Only the presence of the key matters; its value is never read.
            string text1 = options["plainMultiline"];
            if (text1 != null)
            {
                if (!string.IsNullOrEmpty(value))
                {
                    // Escaping runs before the replacement, so the inserted <br/> tags are not
                    // escaped themselves.
                    return NewLine.Replace(SecurityElement.Escape(value), "<br/>");
                }
                // A null or empty value still produces one line break.
                return "<br/>";
            }
            return value;
        }

        private string fmtTime(string value, NameValueCollection options)
        {
            DateTime time1 = new DateTime();
            // The value is parsed before the locale is resolved, so unparsable text returns an
            // empty string even when the locale option is invalid.
            if (!DateTime.TryParse(value, out time1))
            {
                return string.Empty;
            }
            string text1 = options["locale"];
            CultureInfo info1 = (text1 == null) ? Thread.CurrentThread.CurrentUICulture : CultureInfo.GetCultureInfo(int.Parse(text1));
            DateTimeFormatInfo info2 = (DateTimeFormatInfo) info1.DateTimeFormat.Clone();
            string text2 = "{{0:{0}}}";
            text1 = options["noSeconds"];
            string text3 = string.Format(text2, info2.LongTimePattern);
            if ((text1 != null) && (int.Parse(text1) == 1))
            {
                text3 = string.Format(text2, info2.ShortTimePattern);
            }
            text1 = options["timeFormat"];
            if (text1 != null)
            {
                text3 = string.Format(text2, text1);
            }
            return string.Format(info2, text3, new object[] { time1 });
        }

        private NameValueCollection getOptions(string options)
        {
            NameValueCollection collection1 = new NameValueCollection();
            // Splitting on both separators produces a flat list that is paired by position. For
            // example, "numDigits:2;grouping:3" becomes numDigits=2 and grouping=3. Empty entries
            // are dropped, so "a::b" pairs a with b.
            string[] textArray1 = options.Split(new char[] { ':', ';' }, StringSplitOptions.RemoveEmptyEntries);
            for (int num1 = 0; num1 < textArray1.Length; num1++)
            {
                // The post-increment here consumes the key, and the loop's own increment then
                // steps past the value.
                string text1 = textArray1[num1++];
                // With an odd number of entries, the last key gets an empty value.
                string text2 = (num1 < textArray1.Length) ? textArray1[num1] : string.Empty;
                // Add keeps duplicates, and the indexer returns them joined with commas. For
                // example, numDigits given as 2 and then 3 reads back as "2,3", which then fails
                // int.TryParse and is ignored.
                collection1.Add(text1, text2);
            }
            return collection1;
        }

        private static string SetDecimalSep(NameValueCollection options, NumberFormatInfo nfi)
        {
            // One separator is applied to number, currency and percent formatting alike.
            string text1 = options["decimalSep"];
            if (text1 != null)
            {
                nfi.PercentDecimalSeparator = text1;
                nfi.CurrencyDecimalSeparator = text1;
                nfi.NumberDecimalSeparator = text1;
            }
            return text1;
        }

        private static int? GetDecimalPlaces(string value)
        {
            // For "12.345", the dot is at index 2 and the length is 6, so the result is 6 - 2 - 1
            // = 3 places. "12" gives 0.
            if (value.IndexOf('.') > 0)
            {
                return new int?((value.Length - value.IndexOf('.')) - 1);
            }
            return 0;
        }

        private static string SetNumDigits(NameValueCollection options, string value, NumberFormatInfo nfi)
        {
            string text1 = options["numDigits"];
            if (text1 != null)
            {
                int? nullable1;
                nullable1 = null;
                // "auto" copies the number of decimal places in the raw input. For example, "3.50"
                // keeps two digits.
                if (text1.Equals("auto", StringComparison.InvariantCulture))
                {
                    nullable1 = GetDecimalPlaces(value);
                }
                else
                {
                    int num1 = 0;
                    // Text that is neither "auto" nor an integer leaves the culture's digit counts
                    // unchanged.
                    if (int.TryParse(text1, out num1))
                    {
                        nullable1 = new int?(num1);
                    }
                }
                if (nullable1.HasValue)
                {
                    nfi.NumberDecimalDigits = nullable1.Value;
                    nfi.PercentDecimalDigits = nullable1.Value;
                    nfi.CurrencyDecimalDigits = nullable1.Value;
                }
            }
            // Returns the raw option text, which SetFormattingOptions does not use.
            return text1;
        }

        private static string SetThousandsSep(NameValueCollection options, NumberFormatInfo nfi)
        {
            string text1 = options["thousandSep"];
            if (text1 != null)
            {
                nfi.PercentGroupSeparator = text1;
                nfi.CurrencyGroupSeparator = text1;
                nfi.NumberGroupSeparator = text1;
            }
            return text1;
        }

        private static void SetFormattingOptions(NameValueCollection options, string value, NumberFormatInfo nfi)
        {
            // The four setters touch separate properties, so their order does not change the
            // result. Only SetNumDigits also reads the raw value.
            SetDecimalSep(options, nfi);
            SetNumDigits(options, value, nfi);
            SetThousandsSep(options, nfi);
            SetNumberOrders(options, nfi);
        }

        private static void SetNumberOrders(NameValueCollection options, NumberFormatInfo nfi)
        {
            int num1;
            // TryParse of a missing key fails, so the culture's defaults stay in place. A number
            // outside a pattern's accepted range makes that property's setter throw.
            if (int.TryParse(options["negativeOrder"], out num1))
            {
                nfi.CurrencyNegativePattern = num1;
                nfi.NumberNegativePattern = num1;
                nfi.PercentNegativePattern = num1;
            }
            // There is no positive pattern for plain numbers, so positiveOrder affects only
            // currency and percent.
            if (int.TryParse(options["positiveOrder"], out num1))
            {
                nfi.CurrencyPositivePattern = num1;
                nfi.PercentPositivePattern = num1;
            }
        }
    }
}

namespace Norrevik.Tools.RulesLibrary.XsltExtensions
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Xml.XPath;

    /// <summary>
    /// Turns base64 image text into a URL, either an inline data URL or a "cid:" reference to a
    /// file written into a temp folder.
    /// </summary>
    internal class xdImageFunctions
    {
        // Fields
        internal Dictionary<string, FileInfo> Files = new Dictionary<string, FileInfo>();
        /// <summary>
        /// An instance built without a factory keeps the default value, Base64Inline.
        /// </summary>
        private Norrevik.Tools.RulesLibrary.XsltExtensions.xdImageFunctions.Mode MyMode;
        internal const string xdImageNs = "http://schemas.microsoft.com/office/infopath/2003/xslt/xImage";
        /// <summary>
        /// Set only by CreateMailImageHandler, and read only in Email mode.
        /// </summary>
        private string TempFolder;

        // Methods
        public string getImageUrl(XPathNavigator node)
        {
            string text1 = "";
            if (node != null)
            {
                string text2 = node.Value;
                // Requiring more than four trimmed characters also ensures that GetExtension's
                // four-character Substring cannot run past the end. Shorter values give an empty
                // string.
                if (text2.Trim().Length > 4)
                {
                    if (this.MyMode == Norrevik.Tools.RulesLibrary.XsltExtensions.xdImageFunctions.Mode.Email)
                    {
                        text1 = this.GetEmailUrl(text2);
                    }
                    else if (this.MyMode == Norrevik.Tools.RulesLibrary.XsltExtensions.xdImageFunctions.Mode.Base64Inline)
                    {
                        text1 = GetBase64InlineUrl(text2);
                    }
                }
            }
            return text1;
        }

        internal static xdImageFunctions CreateBase64InlineHandler()
        {
            return new xdImageFunctions { MyMode = Mode.Base64Inline };
        }

        internal static xdImageFunctions CreateMailImageHandler(string tempFolder)
        {
            return new xdImageFunctions { TempFolder = tempFolder, MyMode = Mode.Email };
        }

        private static string GetBase64InlineUrl(string value)
        {
            // Builds a data URL from the guessed image subtype followed by the original base64
            // text.
            return ("data:image/" + GetExtension(value) + ";base64," + value);
        }

        private static string GetExtension(string value)
        {
            // Only the first four characters are compared against three fixed prefixes. Anything
            // else falls through to "bmp".
            string text1 = value.Substring(0, 4);
            if (text1 != null)
            {
                if (!(text1 == "/9j/"))
                {
                    if (text1 == "R0lG")
                    {
                        return "gif";
                    }
                    if (text1 == "iVBO")
                    {
                        return "png";
                    }
                }
                else
                {
                    return "jpg";
                }
            }
            return "bmp";
        }

        private string GetEmailUrl(string value)
        {
            // A fresh GUID gives each written file a distinct name, so the Add below does not hit
            // a duplicate key.
            string text1 = Guid.NewGuid().ToString();
            string text2 = GetExtension(value);
            string text3 = text1 + "." + text2;
            string text4 = Path.Combine(this.TempFolder, text3);
            // Text that is not valid base64 throws FormatException here, before any file is
            // written.
            byte[] buffer1 = Convert.FromBase64String(value);
            File.WriteAllBytes(text4, buffer1);
            this.Files.Add(text3, null);
            // The returned reference carries the same name that was stored as the key in Files.
            return ("cid:" + text3);
        }

        // Nested Types
        internal enum Mode
        {
            Base64Inline,
            Email
        }
    }
}

namespace Norrevik.Tools.RulesLibrary.XsltExtensions
{
    using System;
    using System.Xml;
    using System.Xml.XPath;

    /// <summary>
    /// Node-set statistics computed in decimal. A node-set argument is required, blank nodes are
    /// skipped, and any non-numeric node makes the whole result NaN.
    /// </summary>
    internal class xdMath
    {
        // Fields
        internal const string xdMathNamespace = "http://schemas.microsoft.com/office/infopath/2003/xslt/Math";

        // Methods
        public object Avg(object param)
        {
            return AvgStat(param);
        }

        internal static object AvgStat(object param)
        {
            // Anything other than a node iterator, such as a plain string or number, is rejected.
            XPathNodeIterator iterator1 = param as XPathNodeIterator;
            if (iterator1 == null)
            {
                throw new ArgumentException("Type mismatch in Avg.");
            }
            decimal num1 = new decimal(0);
            decimal num2 = new decimal(0);
            foreach (XPathNavigator navigator1 in iterator1)
            {
                // Blank or whitespace-only nodes are left out of both the sum and the count.
                if (navigator1.Value.Trim().Length != 0)
                {
                    decimal num3 = new decimal();
                    // Parsing uses the current culture, so the decimal separator depends on the
                    // thread.
                    if (!decimal.TryParse(navigator1.Value, out num3))
                    {
                        return float.NaN;
                    }
                    num1 += num3;
                    num2 += 1M;
                }
            }
            // A node-set with no numeric values yields an empty string rather than a division by
            // zero.
            if (num2 == new decimal(0))
            {
                return string.Empty;
            }
            // For node values "2", " " and "4", the blank is skipped, so the result is 6 / 2 = 3.
            return (num1 / num2);
        }

        internal static object EvalStat(object nodeset, string expression, XmlNamespaceManager manager)
        {
            return null;
        }

        private static object ExtremeStat(object nodes, string type, ExtremeFunc func)
        {
            XPathNodeIterator iterator1 = nodes as XPathNodeIterator;
            if (iterator1 == null)
            {
                throw new ArgumentException("Type mismatch in " + type + ".");
            }
            decimal num1 = new decimal();
            bool flag1 = true;
            // This starting value is always replaced by the first parsed number before it can be
            // returned.
            decimal num2 = -79228162514264337593543950335M;
            foreach (XPathNavigator navigator1 in iterator1)
            {
                if (navigator1.Value.Trim().Length != 0)
                {
                    num1 = new decimal();
                    if (!decimal.TryParse(navigator1.Value, out num1))
                    {
                        return float.NaN;
                    }
                    // The first numeric node seeds the running result, and later nodes are folded
                    // in with func.
                    if (flag1)
                    {
                        flag1 = false;
                        num2 = num1;
                        continue;
                    }
                    // For values 3, 7 and 5 with Math.Max, the running result goes 3, then 7, then
                    // 7.
                    num2 = func(num2, num1);
                }
            }
            // No numeric node was seen, so an empty string is returned, just as Avg does.
            if (flag1)
            {
                return string.Empty;
            }
            return num2;
        }

        public object Eval(object param)
        {
            return null;
        }

        internal static object MaxStat(object nodes)
        {
            return ExtremeStat(nodes, "Max", new ExtremeFunc(Math.Max));
        }

        public object Max(object param)
        {
            return MaxStat(param);
        }

        internal static object MinStat(object nodes)
        {
            return ExtremeStat(nodes, "Min", new ExtremeFunc(Math.Min));
        }

        public object Min(object nodes)
        {
            return MinStat(nodes);
        }

        public object Nz(object value)
        {
            return NzStat(value);
        }

        private object NzStat(object value)
        {
            // Null, an empty node-set and an object whose text is empty all become 0.
            if (value == null)
            {
                return 0;
            }
            XPathNodeIterator iterator1 = value as XPathNodeIterator;
            if (iterator1 != null)
            {
                // A non-empty node-set is returned unchanged, even if all of its nodes are blank.
                if (iterator1.Count == 0)
                {
                    return 0;
                }
            }
            else if (value.ToString().Length == 0)
            {
                return 0;
            }
            return value;
        }

        // Nested Types
        private delegate decimal ExtremeFunc(decimal a, decimal b);
    }
}

namespace Norrevik.Tools.RulesLibrary.XsltExtensions
{
    using System;

    internal class xdUser
    {
        // Fields
        internal const string xdUserNamespace = "http://schemas.microsoft.com/office/infopath/2006/xslt/User";

        // Methods
        public string getUserName()
        {
            // Forwards to Commands.GetUserNameValue.
            return Commands.GetUserNameValue();
        }
    }
}

namespace Norrevik.Tools.RulesLibrary.XsltExtensions
{
    using Microsoft.Office.InfoPath;
    using System;
    using System.Xml.XPath;

    /// <summary>
    /// Gives stylesheets node-set access to the form's data sources through the host item supplied
    /// at construction.
    /// </summary>
    internal class xdXDocument
    {
        // Fields
        private XmlFormHostItem FormHost;
        internal const string xdXDocumentNs = "http://schemas.microsoft.com/office/infopath/2003/xslt/xDocument";

        // Methods
        internal xdXDocument(XmlFormHostItem formHost)
        {
            this.FormHost = formHost;
        }

        public XPathNodeIterator GetDOM(string domName)
        {
            DataSource source1 = this.FormHost.DataSources[domName];
            if (source1 != null)
            {
                // Selecting "." gives an iterator over the source's root, so the stylesheet
                // receives a node-set. When the lookup yields null, the result is null.
                return source1.CreateNavigator().Select(".");
            }
            return null;
        }

        public XPathNodeIterator getDOM()
        {
            // Uses the main data source; no name is involved.
            return this.FormHost.MainDataSource.CreateNavigator().Select(".");
        }
    }
}

namespace Norrevik.Tools.RulesLibrary
{
    using System;
    using System.Xml;

    /// <summary>
    /// Command that checks whether a URL given as a parameter can be reached.
    /// </summary>
    internal class IsDestinationReachable : CommandStarter
    {
        // Fields
        private const string NOT_A_URL = "/url must be a valid URL.";

        // Properties
        protected override string CommandName
        {
            get
            {
                return "IsDestReachable";
            }
        }

        protected override System.Collections.Generic.IEnumerable<QRulesParameter> RequiredParameters
        {
            get
            {
                // Declares the URL as its one required parameter, with a description.
                return new QRulesParameterSet { { PARAM_URL, "URL to try to reach" } };
            }
        }

        // Methods
        protected override ICommandResult Execute()
        {
            return PerformIsDestReachable();
        }

        private static CommandResult PerformIsDestReachable()
        {
            // The check is refused unless the form is open in the client.
            if (!Commands.OpenedInClient())
            {
                throw new RulesLibraryException("IsDestReachable is not available in the browser.");
            }
            try
            {
                // A missing parameter value reaches the Uri constructor as null and throws
                // ArgumentNullException, which the catch clauses below do not handle.
                Uri uri1 = new Uri(Commands.GetParamValue(PARAM_URL, null));
                Commands.VerifyUrlIsAccessible(uri1.ToString());
            }
            catch (UriFormatException)
            {
                // A malformed URL is reported as a library exception with a fixed message.
                throw new RulesLibraryException("/url must be a valid URL.");
            }
            catch (RulesLibraryException)
            {
                throw;
            }
            // Reaching here means the accessibility check returned without throwing, so the
            // command reports success.
            return new CommandResult { Success = SuccessValue.True, Result = IsDestinationReachable.SUCCESS_TRUE };
        }
    }
}

namespace Norrevik
{
    /// <summary>
    /// Lets a caller set a node's value by XPath.
    /// </summary>
    public interface IState
    {
        // Methods
        void SetNodeValue(string xpath, string value);
    }

}

namespace Norrevik.Helpers.Mail
{
    using System;
    using System.Runtime.CompilerServices;

    /// <summary>
    /// Members take implicit values starting at 0, in declaration order.
    /// </summary>
    public enum OlBodyFormat
    {
        OlFormatUnspecified,
        OlFormatPlain,
        OlFormatHtml,
        OlFormatRichText
    }

    /// <summary>
    /// Implicit values run from 0 for mail items through 7 for distribution lists.
    /// </summary>
    public enum OlItemType
    {
        OlMailItem,
        OlAppointmentItem,
        OlContactItem,
        OlTaskItem,
        OlJournalItem,
        OlNoteItem,
        OlPostItem,
        OlDistributionListItem
    }
}

namespace Norrevik.Tools.RulesLibrary
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Options for image changes. The nullable numbers let a missing value be told apart from 0.
    /// </summary>
    internal struct AlterImageSettings
    {
        internal int? Width;
        internal int? Height;
        internal bool MaintainProportions;
        internal int? Quality;
        internal string Format;
        internal string ImageData;
        internal string ImageXPath;
        internal string ImageDataSource;
    }

    internal enum ContentTypeType
    {
        Unspecified,
        DocumentSet,
        Folder
    }

    internal enum DataType
    {
        Array,
        Object,
        String,
        Number,
        Boolean
    }

    /// <summary>
    /// Number, format string and culture name grouped together for number formatting.
    /// </summary>
    internal struct FormatNumberSettings
    {
        internal string Format;
        internal string Culture;
        internal double NumberToFormat;
    }

    /// <summary>
    /// Reads the string values found at a path within a named data source.
    /// </summary>
    internal delegate IEnumerable<string> GetValuesAccessor(string dataSourceName, string path);

    /// <summary>
    /// Outcome of a command: the result text, a success flag and error text.
    /// </summary>
    public interface ICommandResult
    {
        string Result { get; }
        SuccessValue Success { get; }
        string Error { get; }
    }

    /// <summary>
    /// Options grouped for opening a form.
    /// </summary>
    internal struct OpenFormSettings
    {
        internal string Path;
        internal string Data;
        internal string Dsname;
        internal string XPath;
        internal string Mode;
        internal bool New;
    }

    /// <summary>
    /// Abstracts item and field reads over any item and field types, so refresh logic can use one
    /// set of calls.
    /// </summary>
    internal interface SharePointRefreshProcessor<TItem, TField>
    {
        TField GetField(TItem item, string name);
        string GetFieldRichTextValue(TItem item, TField field);
        string GetFieldValue(TItem item, TField field);
        TItem GetItem(string id);
        DateTime? GetModifiedDateTime(TItem item);
        bool IsBoolean(TField field);
        bool IsLookup(TField field);
    }

    /// <summary>
    /// Caption, text, buttons and icon of a dialog, each kept as a string.
    /// </summary>
    internal struct ShowDialogSettings
    {
        internal string Caption;
        internal string Text;
        internal string Buttons;
        internal string Icon;
    }

    /// <summary>
    /// False is 0 and True is 1.
    /// </summary>
    public enum SuccessValue
    {
        False,
        True
    }
}

namespace Norrevik.Tools.RulesLibrary.Plugins
{
    using System;

    /// <summary>
    /// Returns a command for a given name.
    /// </summary>
    public interface qRulesPlugin
    {
        // Methods
        Norrevik.Tools.RulesLibrary.Command GetCommand(string name);
    }
}

namespace Norrevik.Tools.RulesLibrary.SharePoint
{
    using System;
    using System.Runtime.InteropServices;
    using System.Xml.XPath;

    /// <summary>
    /// Pairs an ID string with an XPath navigator to a node.
    /// </summary>
    internal interface INodeWithId
    {
        // Properties
        string ID { get; }
        XPathNavigator Node { get; }
    }
}
