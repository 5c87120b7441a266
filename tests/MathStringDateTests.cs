/*
 * Runs the rules library's math, trigonometry, financial, string, encoding, encryption, GUID and
 * date commands through RunFormHelper against the sample form, with many command lines in one run.
 * Run sends the lines with --dump, turns each result row into an Answer in command order and
 * parses the dumped main data source. A test can then check both what each command returned and
 * what it wrote into fields. All lines of one run share that form, so later lines see values set
 * by earlier ones, and the assertions pick answers by position. Number and Fails turn a success or
 * failure check into a single call.
 */
using System;
using System.Linq;
using System.Xml;
using Xunit;

namespace Norrevik.Tests
{
    /// <summary>Math, trigonometry, financial, string, encoding and date commands, run through RunForm on the sample form.</summary>
    public class MathStringDateTests
    {
        /// <summary>
        /// The second row's Item field. The string tests show it starts as "Apples", and their
        /// expected trimmed, padded and replaced values are built from that text.
        /// </summary>
        private const string Row2Item = "/my:myFields/my:Rows/my:Row[2]/my:Item";
        /// <summary>
        /// Every command that rejects a non-numeric argument reports this text, in the math,
        /// trigonometry and financial tests alike.
        /// </summary>
        private const string NotANumber = "Value provided cannot be converted to a number.";

        /// <summary>
        /// One command's outcome, filled from a three-element row of the output: element 0 is
        /// Result, 1 is Success and 2 is Error, all kept as text.
        /// </summary>
        private class Answer
        {
            /// <summary>
            /// Success holds "true" or "false" as text, which is why the checks compare strings
            /// rather than booleans.
            /// </summary>
            public string Result, Success, Error;
        }

        /// <summary>Runs the command lines on the sample form; one Answer per line, and the --dump of the main data source.</summary>
        private static Answer[] Run(string commands, out XmlDocument form)
        {
            // --dump makes the run print the main data source after all commands, so Dump reads
            // the final form state from the same output.
            string output = RunFormHelper.Run(RunFormHelper.SampleForm, commands, "--dump");
            form = RunFormHelper.Dump(output);
            // Answers keep the order of the command lines, so a[i] belongs to the i-th line. An
            // extra or missing line would shift every index the tests use.
            return RunFormHelper.Results(output).Select(r => new Answer { Result = r[0], Success = r[1], Error = r[2] }).ToArray();
        }

        private static Answer[] Run(string commands)
        {
            XmlDocument form;
            return Run(commands, out form);
        }

        private static string Field(XmlDocument form, string xpath)
        {
            // RunFormHelper.My supplies the namespace manager for the my prefix. A path that
            // matches nothing makes SelectSingleNode return null, so InnerText throws and the test
            // fails.
            return form.SelectSingleNode(xpath, RunFormHelper.My(form)).InnerText;
        }

        /// <summary>
        /// Uses xUnit's precision overload, which rounds both values to the given number of
        /// decimals before comparing. For example, 256.198 and 256.2 agree at 2 digits.
        /// </summary>
        private static void Number(double expected, Answer answer, int digits = 2)
        {
            Assert.Equal("true", answer.Success);
            Assert.Equal(expected, double.Parse(answer.Result), digits);
        }

        /// <summary>
        /// Checks only the start of the error text, so a message may carry further detail after the
        /// fixed part.
        /// </summary>
        private static void Fails(string error, Answer answer)
        {
            Assert.Equal("false", answer.Success);
            Assert.StartsWith(error, answer.Error);
        }

        [Fact]
        public void MathCommandsComputeAndWriteToTheResultDestination()
        {
            XmlDocument form;
            // Pow and Sqrt also name a /resultxpath, so their results go into Total and Customer
            // as well as into the answer. Sqrt reads its input from Row[3]'s Amount, which holds
            // 7.
            Answer[] a = Run(
                "Pow /value=2 /power=10 /resultxpath=/my:myFields/my:Total\n" +
                "Sqrt /value-xpath=/my:myFields/my:Rows/my:Row[3]/my:Amount /resultxpath=/my:myFields/my:Customer\n" +
                "Abs /value=-3.50\nCeiling /value=-2.1\nFloor /value=-2.1\nExp /value=0\nLog /value=8 /newBase=2\n" +
                "BigMul /value1=2147483647 /value2=2\nDivRem /value1=-17 /value2=5\nSinh /value=0\nCosh /value=0\nTanh /value=0\n" +
                "GenerateRandomNumber /min=5 /max=6\nFormatNumber /value=1234.5 /format=#,##0.00 /culture=de-DE\n", out form);

            // Worked values: 2^10 is 1024. Ceiling(-2.1) is -2 and Floor(-2.1) is -3. Log base 2
            // of 8 is 3. 2147483647 * 2 is 4294967294, past the int range. DivRem(-17, 5) gives -3
            // with remainder -2, which takes the dividend's sign. A random number with min 5 and
            // max 6 is 5, so the upper bound is never returned. de-DE groups thousands with a dot
            // and uses a comma for decimals.
            Assert.Equal(new[] { "1024", Math.Sqrt(7).ToString(), "3.50", "-2", "-3", "1", "3", "4294967294", "-3, -2", "0", "1", "0", "5", "1.234,50" },
                a.Select(x => x.Result));
            Assert.All(a, x => Assert.Equal("true", x.Success));
            Assert.Equal("1024", Field(form, "/my:myFields/my:Total"));
            Assert.Equal(Math.Sqrt(7).ToString(), Field(form, "/my:myFields/my:Customer"));
        }

        [Fact]
        public void NumberRulesRoundingDefaultsAndErrorTexts()
        {
            // Each line tests one rule, and the checks below follow the same order.
            Answer[] a = Run(
                "Round /value=2.5\nRound /value=2.5 /mode=AwayFromZero\nRound /value=2.675 /scale=2\n" +
                "Round /value=2.5 /mode=Up\nRound /value=2.5 /scale=29\nRound /value=two\nPow /value=2\n" +
                "DivRem /value1=1 /value2=0\nBigMul /value1=3000000000 /value2=2\nFormatNumber /value=abc /format=N2\n" +
                "FormatNumber /value=1 /format=N2 /culture=xx-nowhere\nGenerateRandomNumber /min=5\nGenerateRandomNumber /min=9 /max=3\n" +
                "Sqrt /value=4 /resultxpath=/my:myFields/my:Nowhere\nSqrt /value=4 /resultdestds=NorrevikRules\n");

            // Default rounding sends 2.5 to the even 2, AwayFromZero sends it to 3, and 2.675 at
            // scale 2 is expected to give 2.68.
            Assert.Equal(new[] { "2", "3", "2.68" }, a.Take(3).Select(x => x.Result));
            // Only ToEven and AwayFromZero are accepted, so Up is refused.
            Fails("If specified, /mode must be either ToEven or AwayFromZero.", a[3]);
            // 29 is one past the accepted range of 0 to 28.
            Fails("If specified, /scale must be between 0 and 28.", a[4]);
            Fails(NotANumber, a[5]);
            Fails("Required parameter unspecified: power.", a[6]);
            Fails("/value2 cannot be zero", a[7]);
            // 3000000000 is above the int maximum of 2147483647, so no product is returned and the
            // command fails.
            Fails("Failed to get product.", a[8]);
            Fails("Value 'abc' for parameter 'value' is not a valid number.", a[9]);
            Fails("xx-nowhere is not a valid culture name", a[10]);
            // A minimum without a maximum is rejected instead of being taken as an open range.
            Fails("Must have a maximum to use a minimum.", a[11]);
            Fails("Minimum value must be less than or equal to maximum value.", a[12]);
            // The destination path matches no node. The square root 2 still comes back as the
            // result, while Success is false.
            Assert.Equal("2", a[13].Result);
            Fails("Failed to select the destination node. Result has been returned to the result node.", a[13]);
            // /resultdestds names a data source, but no XPath is given for the node in it.
            Fails("An XPath must be provided for the destination node.", a[14]);
        }

        [Fact]
        public void TrigonometryTakesAndGivesDegreesOrRadians()
        {
            // The Sin line with pi/6 has no /input. The "R" format writes the double so it parses
            // back to the same value.
            Answer[] a = Run(
                "Sin /value=30 /input=deg\nCos /value=60 /input=deg\nTan /value=45 /input=deg\nSin /value=" + (Math.PI / 6).ToString("R") + "\n" +
                "Asin /value=0.5 /output=deg\nAcos /value=0.5 /output=deg\nAtan /value=1\nAtan2 /value1=1 /value2=1 /output=deg\n" +
                "Sin /value=30 /input=grad\nAsin /value=1 /output=turns\nCos /value=thirty\n");

            // Ten decimals allow floating-point noise but not a mix-up between degrees and
            // radians.
            Number(0.5, a[0], 10);
            Number(0.5, a[1], 10);
            Number(1, a[2], 10);
            Number(0.5, a[3], 10);
            Number(30, a[4], 10);
            Number(60, a[5], 10);
            // Atan has no /output, so its result is in radians: atan(1) is pi/4.
            Number(Math.PI / 4, a[6], 10);
            // Atan2(1, 1) in degrees is 45.
            Number(45, a[7], 10);
            // grad is refused as an input unit.
            Fails("Input parameter can only be rad (for radians) or deg (for degrees).", a[8]);
            // turns is refused for output, which reports its own message.
            Fails("Output parameter can only be rad (for radians) or deg (for degrees).", a[9]);
            Fails(NotANumber, a[10]);
        }

        [Fact]
        public void FinancialFunctionsMatchPublishedWorkedExamples()
        {
            // The signs follow the inputs. A positive pv gives a negative payment, and a negative
            // pmt and pv give a positive future value.
            Answer[] a = Run(
                "Pmt /rate=0.005 /nper=360 /pv=200000\nIpmt /rate=0.1 /per=3 /nper=3 /pv=8000\nPpmt /rate=0.08 /per=10 /nper=10 /pv=200000\n" +
                "Fv /rate=0.005 /nper=10 /pmt=-200 /pv=-500 /due=beg\nPv /rate=0.0066666666666667 /nper=240 /pmt=500\n" +
                "Nper /rate=0.01 /pmt=-100 /pv=-1000 /fv=10000 /due=beg\nNpv /rate=0.1 /values=-10000,3000,4200,6800\n" +
                "Rate /nper=48 /pmt=-200 /pv=8000\nIrr /values=-70000,12000,15000,18000,21000,26000\n" +
                "Mirr /values=-120000,39000,30000,21000,37000,46000 /frate=0.1 /rrate=0.12\n" +
                "Ddb /cost=2400 /salvage=300 /life=10 /period=2 /factor=1.5\nSln /cost=30000 /salvage=7500 /life=10\n" +
                "Syd /cost=30000 /salvage=7500 /life=10 /period=1\n");

            // The values are in command order. Sln is (30000 - 7500) / 10 = 2250. Syd for period 1
            // is 22500 * 10 / 55 = 4090.91. Ddb at factor 1.5 over 10 years takes 15% a year: 360
            // of 2400 in period 1, then 15% of 2040, which is 306, in period 2.
            double[] expected = { -1199.10, -292.45, -27598.05, 2581.40, -59777.15, 59.67, 1188.44, 0.0077, 0.0866, 0.1261, 306, 2250, 4090.91 };
            for (int i = 0; i < expected.Length; i++)
            {
                // Indexes 7 to 9 are Rate, Irr and Mirr, whose results are small fractions, so
                // they are checked to 4 decimals.
                Number(expected[i], a[i], i == 7 || i == 8 || i == 9 ? 4 : 2);
            }
        }

        [Fact]
        public void FinancialRulesDueDatePeriodsAndCashFlows()
        {
            Answer[] a = Run(
                "Pmt /rate=0.005 /nper=360 /pv=200000 /due=beg\nPmt /rate=0.005 /nper=360 /pv=200000 /due=mid\n" +
                "Ipmt /rate=0.1 /per=4 /nper=3 /pv=8000\nPpmt /rate=0.1 /per=0 /nper=3 /pv=8000\n" +
                "Npv /rate=0.1 /values=100,200\nIrr /values=-100\nIrr /values=-100,x\nSyd /cost=1 /salvage=0 /life=10 /period=11\n" +
                "Pv /rate=0.1 /nper=5\nFv /rate=ten /nper=5 /pmt=1\n");

            // Paying at the start of each period lowers the payment by one period's interest:
            // -1199.10 / 1.005 is about -1193.14.
            Number(-1193.14, a[0]);
            // mid is neither beg nor end.
            Fails("/due must be beg or end", a[1]);
            // per 4 exceeds nper 3. The per 0 line on the next check fails under the same rule.
            Fails("/per must be greater than 0 and less than or equal to /nper.", a[2]);
            Fails("/per must be greater than 0 and less than or equal to /nper.", a[3]);
            // The first value is discounted by one period: 100 / 1.1 + 200 / 1.21 = 90.91 + 165.29
            // = 256.20.
            Number(256.2, a[4]);
            // -100 alone has no inflow to balance it.
            Fails("Values must contain at least one positive and one negative number.", a[5]);
            Fails(NotANumber, a[6]);
            // Period 11 lies beyond a life of 10.
            Fails("Failed to get depreciation.", a[7]);
            Fails("Required parameter unspecified: pmt.", a[8]);
            Fails(NotANumber, a[9]);
        }

        [Fact]
        public void StringCommandsWorkOnFieldsAndCheckTheirParameters()
        {
            XmlDocument form;
            // Customer is first set with spaces on both sides. The trim commands return trimmed
            // text without writing it back, as the later Title-case result, which still has the
            // spaces, shows.
            Answer[] a = Run(
                "SetValue /xpath=/my:myFields/my:Customer /value=  mary ann  \n" +
                "TrimString /xpathsrc=/my:myFields/my:Customer\nTrimString /xpathsrc=/my:myFields/my:Customer /side=Right\n" +
                "TrimString /xpathsrc=" + Row2Item + " /chars=As\n" +
                "PadString /xpathsrc=/my:myFields/my:Rows/my:Row[3]/my:Amount /width=4 /pad=0\nPadString /xpathsrc=" + Row2Item + " /width=8 /pad=* /side=Right\n" +
                "RemoveFromString /xpathsrc=" + Row2Item + " /start=1 /count=3\nRemoveFromString /xpathsrc=" + Row2Item + " /start=4\n" +
                "SetCase /xpathsrc=" + Row2Item + "\nSetCase /xpathsrc=/my:myFields/my:Customer /case=Title\n" +
                "CompareStrings /xpath1=" + Row2Item + " /xpath2=/my:myFields/my:Rows/my:Row[1]/my:Item\n" +
                "ReplaceString /xpathsrc=" + Row2Item + " /pattern=[aeiou] /string2=_\n" +
                "ReplaceString /xpathsrc=/my:myFields/my:Rows/my:Row/my:Item /string1=s /reldest=../my:Amount\n" +
                "CompareStrings /xpath1=" + Row2Item + " /xpath2=" + Row2Item + " /compType=Fuzzy\nPadString /xpathsrc=" + Row2Item + " /width=8 /pad=ab\n" +
                "PadString /xpathsrc=" + Row2Item + " /width=0\nRemoveFromString /xpathsrc=" + Row2Item + " /start=7\n" +
                "TrimString /xpathsrc=" + Row2Item + " /side=Middle\nSetCase /xpathsrc=/my:myFields/my:Nowhere\nReplaceString /xpathsrc=" + Row2Item + "\n", out form);

            // Worked from "Apples": trimming the characters A and s gives "pple". Removing 3
            // characters from zero-based index 1 leaves "Aes", and removing from index 4 onward
            // leaves "Appl". The vowel pattern matches only the lower-case e, giving "Appl_s".
            // Padding Row[3]'s 7 with zeros to width 4 gives "0007". Comparing with Row[1]'s item
            // gives -1.
            Assert.Equal(new[] { "", "mary ann", "  mary ann", "pple", "0007", "Apples**", "Aes", "Appl", "APPLES", "  Mary Ann  ", "-1", "Appl_s", "3" },
                a.Take(13).Select(x => x.Result));
            // With no /string2, the s is removed from each row's Item and the text goes to that
            // row's Amount through the relative /reldest. Pears becomes Pear and Figs becomes Fig.
            Assert.Equal("Pear", Field(form, "/my:myFields/my:Rows/my:Row[1]/my:Amount"));
            Assert.Equal("Fig", Field(form, "/my:myFields/my:Rows/my:Row[3]/my:Amount"));
            Fails("Invalid comparison type provided.", a[13]);
            // "ab" is two characters.
            Fails("Pad parameter must be a single character.", a[14]);
            Fails("Width parameter must be a number and should be greater than 0.", a[15]);
            // 7 is past the six characters of Apples.
            Fails("The start parameter cannot be greater than the number of characters", a[16]);
            Fails("Side parameter must be Right, Left, or Both", a[17]);
            // The source path matches no node.
            Fails("Failed to select the source node.", a[18]);
            Fails("Either /string1 or /pattern must be provided.", a[19]);
        }

        [Fact]
        public void EncodingEncryptionAndGuidsRoundTrip()
        {
            XmlDocument form;
            // The order matters: EncodeBase64 fills Customer and DecodeBase64 reads it back. The
            // SetValue lines put the passwords for Encrypt and Decrypt into Total and OrderDate.
            Answer[] a = Run(
                "Encode /text=a b/é\nEncode /text=a%20b%2Fc /decode=true\nEncode /text=<b>Tom & \"Jerry\"</b> /type=html\n" +
                "Encode /text=&lt;b&gt;&amp;&#39; /type=html /decode=true\nEncode /text=a b/c /type=uriComponent\nEncode /text=x /type=rot13\n" +
                "EncodeBase64 /path=/my:myFields/my:Rows/my:Row[1] /resultxpath=/my:myFields/my:Customer\n" +
                "DecodeBase64 /sourcepath=/my:myFields/my:Customer /destpath=/my:myFields/my:Archive\n" +
                "DecodeBase64 /sourcepath=" + Row2Item + " /asxml=false\n" +
                "SetValue /xpath=/my:myFields/my:Total /value=s3cret\nSetValue /xpath=/my:myFields/my:OrderDate /value=2024-01-01\n" +
                "Encrypt /xpath=" + Row2Item + " /pass=/my:myFields/my:Total /clear=false\n" +
                "Decrypt /xpath=" + Row2Item + " /pass=/my:myFields/my:OrderDate\n" +
                "Decrypt /xpath=" + Row2Item + " /pass=/my:myFields/my:Total\n" +
                "Encrypt /xpath=" + Row2Item + " /pass=/my:myFields/my:Total\n" +
                "GenerateGuid /format=N\nGenerateGuid /format=X\nEncode /text=http://x/a b /type=uri\n" +
                "Encode /text=v1.2" + new string('x', 130) + ".txt /type=sharePointFilename\n" +
                "SetValue /xpath=/my:myFields/my:Rows/my:Row[1]/my:Item /value=\nSetValue /xpath=/my:myFields/my:Total /value=k\n" +
                "Encrypt /xpath=/my:myFields/my:Rows/my:Row/my:Item /pass=/my:myFields/my:Total /clear=false\n" +
                "Decrypt /xpath=/my:myFields/my:Rows/my:Row/my:Item /pass=/my:myFields/my:Total\n", out form);

            // The default type escapes the space and the é, as UTF-8 bytes in lower-case hex, but
            // keeps the slash. uriComponent also escapes the slash, as %2F. html escapes angle
            // brackets, ampersand and double quote, and decoding also turns &#39; back into an
            // apostrophe.
            Assert.Equal(new[] { "a%20b/%c3%a9", "a b/c", "&lt;b&gt;Tom &amp; &quot;Jerry&quot;&lt;/b&gt;", "<b>&'", "a%20b%2Fc" }, a.Take(5).Select(x => x.Result));
            Fails("Could not encode text. Message Unknown value for /type parameter: rot13", a[5]);
            Assert.StartsWith("x0lG", a[6].Result);
            // Decoding as XML writes the copy of Row[1] under Archive, so its Item reads Pears
            // again.
            Assert.Equal("Pears", Field(form, "/my:myFields/my:Archive/my:Item"));
            Fails("The source value does not appear to be a valid Base64 value.", a[8]);
            // /clear=false leaves the password in Total for the following lines.
            Assert.Equal("true", a[11].Success);
            // OrderDate holds a different text from the password used to encrypt, so decryption
            // fails.
            Fails("Failed to decrypt.", a[12]);
            Assert.Equal("true", a[13].Success);
            // This Encrypt fails and leaves the field as Apples, as the next check shows.
            Fails("Not valid for qRules encryption.", a[14]);
            Assert.Equal("Apples", Field(form, Row2Item));
            // Total was set to k before the last Decrypt, which runs without /clear=false. Total
            // ends empty, so Decrypt clears the password field by default.
            Assert.Equal("", Field(form, "/my:myFields/my:Total"));
            // Format N gives 32 hex digits with no hyphens or braces.
            Assert.Matches("^[0-9a-f]{32}$", a[15].Result);
            Fails("GenerateGuid Format must be one of the following: N, D, B or P", a[16]);
            Assert.Equal("http://x/a%20b", a[17].Result);
            // The 138-character name comes back as 127 characters: the run of x drops from 130 to
            // 119 and the .txt ending is kept.
            Assert.Equal("v1.2" + new string('x', 119) + ".txt", a[18].Result);
            // Encrypting and then decrypting every row restores Apples and Figs, and the row
            // emptied before encryption stays empty.
            Assert.Equal(new[] { "", "Apples", "Figs" }, new[] { 1, 2, 3 }.Select(i => Field(form, "/my:myFields/my:Rows/my:Row[" + i + "]/my:Item")));
        }

        [Fact]
        public void DateCommandsAddCompareFormatAndConvert()
        {
            XmlDocument form;
            // The DateAdd with /xpath reads the OrderDate that the first line has just set to 31
            // January.
            Answer[] a = Run(
                "SetValue /xpath=/my:myFields/my:OrderDate /value=2024-01-31\n" +
                "DateAdd /xpath=/my:myFields/my:OrderDate /months=1 /resultxpath=/my:myFields/my:Total\n" +
                "DateAdd /date=2024-12-27T08:30:00 /weekdays=2 /hours=-10\n" +
                "DateDiff /date1=2024-03-15 /date2=2024-03-01\nDateDiff /date1=2024-03-15T10:30:00 /date2=2024-03-14T08:00:00 /component=totalhours\n" +
                "FormatDate /date=2024-03-05T14:07:09 /format=yyyyMMdd HH:mm\nGetDayOfYear /date=2024-12-31\n" +
                "GetWeekDay /date=2024-03-07 /day=mo\nGetFullDateTime /format=yyyy\n" +
                "ConvertTimeZone /datetime=2024-07-01 12:00 /tzsource=UTC /tzresult=America/New_York /format=yyyy-MM-dd HH:mm\n" +
                "ConvertTimeZone /datetime=2024-07-01 12:00 /tzresult=" + TimeZoneInfo.Local.Id + " /format=HH:mm\nGetTimeZone\n" +
                "DateAdd /date=2024-01-01\nDateAdd /date=2024-01-01 /days=one\nDateDiff /date1=2024-01-01 /date2=later\n" +
                "DateDiff /date1=2024-01-01 /date2=2024-01-02 /component=fortnights\nGetWeekDay /day=funday\n" +
                "ConvertTimeZone /datetime=2024-07-01 /tzresult=Mars/Olympus\nFormatDate /date=someday\n" +
                "DateDiff /date1=2024-03-15 /date2=2024-03-01 /component=WeekDays /xpathhol=/my:myFields/my:OrderDate\n", out form);

            // 31 January plus a month is clamped to 29 February of leap year 2024. Friday 27
            // December plus two weekdays skips the weekend to Tuesday the 31st, and minus 10 hours
            // gives 22:30 on the 30th. 1 and 15 March are 10 weekdays apart, even with date1 the
            // later one. The hour gap is 26.5. Day 366 marks the leap year. Thursday 7 March with
            // mo gives Monday the 4th. 12:00 UTC in July is 08:00 in New York. Without /tzsource,
            // converting to the local zone leaves 12:00 unchanged.
            Assert.Equal(new[] { "", "2024-02-29", "2024-12-30T22:30:00", "10", "26.5", "20240305 14:07", "366", "2024-03-04",
                DateTime.Now.Year.ToString(), "2024-07-01 08:00", "12:00", TimeZoneInfo.Local.Id }, a.Take(12).Select(x => x.Result));
            Assert.Equal("2024-02-29", Field(form, "/my:myFields/my:Total"));
            // A date with nothing to add is refused.
            Fails("You must specify at least one part to add to the date.", a[12]);
            Fails("The value specified for Days is not a valid whole number value.", a[13]);
            Fails("The second date is invalid.", a[14]);
            Fails("The component is invalid.", a[15]);
            Fails("Invalid day parameter", a[16]);
            Fails("An error occurred trying to get information for a time zone.", a[17]);
            // An unreadable date returns the usage text, and only its start is checked.
            Fails("Usage is:", a[18]);
            // The holiday path points at OrderDate, 31 January, which is outside 1 to 15 March, so
            // the count stays 10.
            Assert.Equal("10", a[19].Result);
        }
    }
}
