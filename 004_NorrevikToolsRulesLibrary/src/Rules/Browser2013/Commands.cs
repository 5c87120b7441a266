/*
 * Declares the constants and static state of the abstract partial Commands class. This includes
 * the usage and failure texts each command reports, the parameter names commands read, and XPath
 * strings into the rules library's own status document. It also holds fields that carry the
 * current command, its parameters and the hosting form. Concrete commands derive from the class
 * and supply Run. All texts and paths here are compile-time constants, so a change reaches every
 * reference in the same build. Some mutable fields are ThreadStatic, giving each thread its own
 * copy. The async upload fields, counters and flags near the end are ordinary statics that every
 * thread shares.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Security.Permissions;
using System.Linq;
using CDO = Microsoft.Office.DocumentManagement.DocumentSets;
using Microsoft.Office.InfoPath;
using Microsoft.SharePoint;
using SmtpMail = System.Web.Mail.SmtpMail;
using xml = System.Xml;
using xslt = System.Xml.Xsl;
using xpath = System.Xml.XPath;
using System.Xml.XPath;
using dict = System.Collections.Generic.Dictionary<string, string>;
using System.Windows.Threading;
using System.IO;

namespace Norrevik.Tools.RulesLibrary
{
    public abstract partial class Commands
    {
        #region (protected and private) Config consts

        /// <summary>
        /// ThreadStatic gives each thread its own copy of this field and the two below. A thread
        /// that has not assigned them reads null, because a ThreadStatic field starts at its type's
        /// default on every thread.
        /// </summary>
        [ThreadStatic]
        private static Uri origUri;
        [ThreadStatic]
        private static string origListName;
        [ThreadStatic]
        private static string origAttName;

        /// <summary>
        /// Each of these four constants holds its own identifier as text. They are key names, not
        /// URLs, so renaming the string changes the key while the identifier stays the same.
        /// </summary>
        protected const string SharePointListUrl = "SharePointListUrl";

        protected const string SharePointServerRootUrl = "SharePointServerRootUrl";

        protected const string SharePointSiteCollectionUrl = "SharePointSiteCollectionUrl";

        protected const string SharePointSiteUrl = "SharePointSiteUrl"; 

        #endregion

        #region NonSemiTrust error messages

        /// <summary>
        /// Usage text shown when Mirr is called wrongly. In a verbatim string, the line breaks and
        /// tabs are part of the value, and the breaks follow the source file's own line endings.
        /// Re-indenting or re-saving the file therefore changes what the user sees, and these
        /// breaks can differ from the explicit "\r\n" used in PARAM_RESULTDS_USAGE.
        /// </summary>
        private const string MIRR_ERROR_USAGE = 
            @"Usage is: 

Mirr 
	/values=Comma delimited list of cash flow values - must contain at least one negative value and at least one positive value
	/frate=Finance Rate - the interest rate paid as the cost of financing
	/rrate=Reinvest Rate - the interest rate received on gains from cash reinvestment
	[/resultdestds]=Data Source Name for result destination.
	[/resultxpath]=XPath for result destination field - if no destination is provided, result is returned to Result node only.
	";

        /// <summary>
        /// Short failure text, kept apart from the usage text so a runtime failure can be told
        /// apart from a malformed call.
        /// </summary>
        private const string MIRR_ERROR_FAILED = "Failed to get modified internal rate of return."; 

        /// <summary>
        /// Unlike Mirr, Irr takes no finance or reinvest rates. It takes only the cash flows and an
        /// optional guess that seeds the estimate; per the text, the guess defaults to 0.1, meaning
        /// 10 percent.
        /// </summary>
        private const string IRR_ERROR_USAGE = 
            @"Usage is: 

Irr 
	/values=Comma delimited list of cash flow values - must contain at least one negative value and at least one positive value
	[/guess]=Value you estimate is returned by Rate. Defaults to 0.1 (10 percent).[/resultdestds]=Data Source Name for result destination.
	[/resultxpath]=XPath for result destination field - if no destination is provided, result is returned to Result node only.
	";

        private const string IRR_ERROR_FAILED = "Failed to get internal rate of return.";

		/// <summary>
		/// A rate of return is the rate at which the discounted flows sum to zero, so the flows
		/// must change sign. For -1000,300,400,500 such a rate exists. For 300,400,500 every term
		/// stays positive at any rate, so no root exists.
		/// </summary>
		private const string VALUES_RANGE_ERROR = "Values must contain at least one positive and one negative number. Values must be provided as a comma delimited list.";

        /// <summary>
        /// Npv lists /rate before /values, while Irr and Mirr start with /values. The texts
        /// document each command's own parameter set rather than one shared order.
        /// </summary>
        private const string NPV_ERROR_USAGE = 
            @"Usage is: 

Npv 
	/rate=Discount rate over the length of the period
	/values=Comma delimited list of cash flow values - must contain at least one negative value and at least one positive value
	[/resultdestds]=Data Source Name for result destination.
	[/resultxpath]=XPath for result destination field - if no destination is provided, result is returned to Result node only.
	";

        private const string NPV_ERROR_FAILED = "Failed to get net present value.";

        /// <summary>
        /// Syd, Sln and Ddb all use the same failure sentence "Failed to get depreciation.". A
        /// caller cannot tell from the message alone which of the three failed.
        /// </summary>
        private const string SYD_ERROR_USAGE = 
            @"Usage is: 

Syd 
	/cost=Initial cost of the asset
	/salvage=Value of the asset at the end of its useful life
	/life=Length of useful life of the asset
	/period=Period for which asset depreciation is calculated
	[/resultdestds]=Data Source Name for result destination.
	[/resultxpath]=XPath for result destination field - if no destination is provided, result is returned to Result node only.
	";

        private const string SYD_ERROR_FAILED = "Failed to get depreciation.";

        /// <summary>
        /// Sln takes the same inputs as Syd except /period.
        /// </summary>
        private const string SLN_ERROR_USAGE = 
            @"Usage is: 

Sln 
	/cost=Initial cost of the asset
	/salvage=Value of the asset at the end of its useful life
	/life=Length of useful life of the asset
	[/resultdestds]=Data Source Name for result destination.
	[/resultxpath]=XPath for result destination field - if no destination is provided, result is returned to Result node only.
	";

        private const string SLN_ERROR_FAILED = "Failed to get depreciation.";

        /// <summary>
        /// Rate is solved from nper, pmt and pv, so it takes a /guess starting value like Irr. The
        /// optional /fv defaults to zero, and /due defaults to end.
        /// </summary>
        private const string RATE_ERROR_USAGE = 
            @"Usage is: 

Rate 
	/nper=Total number of payment periods in the annuity
	/pmt=Payment to be made each period
	/pv=Present value, or value today, of a series of future payments or receipts
	[/fv]=Optional. Future value or cash balance you want after you've made the final payment. Defaults to zero.
	[/due]=(end|beg) Optional. Either end, for End Of Period, or beg for Beginning of Period. Defaults to end.
	[/guess]=Value you estimate is returned by Rate. Defaults to 0.1 (10 percent).[/resultdestds]=Data Source Name for result destination.
	[/resultxpath]=XPath for result destination field - if no destination is provided, result is returned to Result node only.
	";

        private const string RATE_ERROR_FAILED = "Failed to get interest rate.";

        /// <summary>
        /// Among the annuity commands (Pv, Pmt, Fv, Nper, Rate, Ppmt, Ipmt), each takes the three
        /// inputs besides its own result. Two optional ones, /fv and /due, have the defaults stated
        /// in the text.
        /// </summary>
        private const string PV_ERROR_USAGE = 
            @"Usage is: 

Pv 
	/rate=Interest rate per period
	/nper=Total number of payment periods in the annuity
	/pmt=Payment to be made each period
	[/fv]=Optional. Future value or cash balance you want after you've made the final payment. Defaults to zero.
	[/due]=(end|beg) Optional. Either end, for End Of Period, or beg for Beginning of Period. Defaults to end.
	[/resultdestds]=Data Source Name for result destination.
	[/resultxpath]=XPath for result destination field - if no destination is provided, result is returned to Result node only.
	";

        private const string PV_ERROR_FAILED = "Failed to get present value.";

        /// <summary>
        /// Ppmt and Ipmt are the two annuity commands with a /per parameter, which selects one
        /// period out of /nper.
        /// </summary>
        private const string PPMT_ERROR_USAGE = 
            @"Usage is: 

Ppmt 
	/rate=Interest rate per period
	/per=Payment period in the range 1 through nper
	/nper=Total number of payment periods in the annuity
	/pv=Present value, or value today, of a series of future payments or receipts
	[/fv]=Optional. Future value or cash balance you want after you've made the final payment. Defaults to zero.
	[/due]=(end|beg) Optional. Either end, for End Of Period, or beg for Beginning of Period. Defaults to end.
	[/resultdestds]=Data Source Name for result destination.
	[/resultxpath]=XPath for result destination field - if no destination is provided, result is returned to Result node only.
	";

        private const string PPMT_ERROR_FAILED = "Failed to get principal payment";

        /// <summary>
        /// Pmt needs rate, nper and pv.
        /// </summary>
        private const string PMT_ERROR_USAGE = 
            @"Usage is: 

Pmt 
	/rate=Interest rate per period
	/nper=Total number of payment periods in the annuity
	/pv=Present value, or value today, of a series of future payments or receipts
	[/fv]=Optional. Future value or cash balance you want after you've made the final payment. Defaults to zero.
	[/due]=(end|beg) Optional. Either end, for End Of Period, or beg for Beginning of Period. Defaults to end.
	[/resultdestds]=Data Source Name for result destination.
	[/resultxpath]=XPath for result destination field - if no destination is provided, result is returned to Result node only.
	";

        private const string PMT_ERROR_FAILED = "Failed to get payment.";

        /// <summary>
        /// Nper needs rate, pmt and pv.
        /// </summary>
        private const string NPER_ERROR_USAGE = 
            @"Usage is: 

Nper 
	/rate=Interest rate per period
	/pmt=Payment to be made each period
	/pv=Present value, or value today, of a series of future payments or receipts
	[/fv]=Optional. Future value or cash balance you want after you've made the final payment. Defaults to zero.
	[/due]=(end|beg) Optional. Either end, for End Of Period, or beg for Beginning of Period. Defaults to end.
	[/resultdestds]=Data Source Name for result destination.
	[/resultxpath]=XPath for result destination field - if no destination is provided, result is returned to Result node only.
	";

        private const string NPER_ERROR_FAILED = "Failed to get number of periods.";

        /// <summary>
        /// Ipmt takes the same parameters as Ppmt.
        /// </summary>
        private const string IPMT_ERROR_USAGE = 
            @"Usage is: 

Ipmt 
	/rate=Interest rate per period
	/per=Payment period in the range 1 through nper
	/nper=Total number of payment periods in the annuity
	/pv=Present value, or value today, of a series of future payments or receipts
	[/fv]=Optional. Future value or cash balance you want after you've made the final payment. Defaults to zero.
	[/due]=(end|beg) Optional. Either end, for End Of Period, or beg for Beginning of Period. Defaults to end.
	[/resultdestds]=Data Source Name for result destination.
	[/resultxpath]=XPath for result destination field - if no destination is provided, result is returned to Result node only.
	";

        private const string IPMT_ERROR_FAILED = "Failed to get interest payment.";

        /// <summary>
        /// Message for the per range check. With /nper=12, any /per from 1 to 12 is in range, while
        /// 0 or 13 draws this message.
        /// </summary>
        private const string IPMT_ERROR_INVALID_PER = "/per must be greater than 0 and less than or equal to /nper.";

        /// <summary>
        /// In Fv, /pv is optional and assumed to be 0. In Pmt, Ppmt, Ipmt and Nper, /pv is
        /// required.
        /// </summary>
        private const string FV_ERROR_USAGE = 
            @"Usage is: 

Fv 
	/rate=Interest rate per period
	/nper=Total number of payment periods in the annuity
	/pmt=Payment to be made each period
	[/pv]=Optional. Present value (or lump sum) of a series of future payments. Assumes 0 if not included.
	[/due]=(end|beg) Optional. Either end, for End Of Period, or beg for Beginning of Period. Defaults to end.
	[/resultdestds]=Data Source Name for result destination.
	[/resultxpath]=XPath for result destination field - if no destination is provided, result is returned to Result node only.
	";

        private const string FV_ERROR_FAILED = "Failed to get future value.";

        /// <summary>
        /// One shared message for every command that accepts /due. Per the text, any value other
        /// than beg or end draws it.
        /// </summary>
        private const string INVALID_DUE = "/due must be beg or end - defaults to end if not provided.";

        /// <summary>
        /// Per the text, /factor sets how fast the balance declines and defaults to 2. A factor of
        /// 1.5, for example, gives a slower decline than the default.
        /// </summary>
        private const string DDB_ERROR_USAGE = 
            @"Usage is: 

Ddb 
	/cost=Initial cost of the asset
	/salvage=Value of the asset at the end of its useful life
	/life=Length of useful life of the asset
	/period=Period for which asset depreciation is calculated
	[/factor]=Optional. Rate at which the balance declines. Defaults to 2 (double-declining method).
	[/resultdestds]=Data Source Name for result destination.
	[/resultxpath]=XPath for result destination field - if no destination is provided, result is returned to Result node only.
	";

        private const string DDB_ERROR_FAILED = "Failed to get depreciation.";

        /// <summary>
        /// Per the text, /overwrite defaults to false, so an existing file is kept unless true is
        /// passed explicitly.
        /// </summary>
        private const string SUBMITASUSER_ERROR_USAGE =
            @"Usage is: 

SubmitAsUser 
	/dsname=SharePoint Submit Data Source Name 
	/username=User to impersonate for submit 
	[/overwrite=true|false. Overwrite existing file if it exists.  Default is false.]
	";

        /// <summary>
        /// Reported when the target file exists and overwrite is false.
        /// </summary>
        private const string SUBMITASUSER_FILE_EXISTS = "File already exists and overwrite is set to false.";

        /// <summary>
        /// /dsname1 and /dsname2 are optional and independent. The two fields may come from
        /// different data sources, or both from the main source. Per the text, /compType defaults
        /// to CurrentCultureIgnoreCase.
        /// </summary>
        private const string COMPARESTRINGS_ERROR_USAGE =
	        @"Usage is: 

CompareStrings 
	[/dsname1]=Data Source Name for first field
	/xpath1=XPath for first field 
	[/dsname2]=Data Source Name for second field 
	/xpath2=XPath for second field 
	[/compType]=String comparison type, defaults to CurrentCultureIgnoreCase (http://msdn.microsoft.com/en-us/library/system.stringcomparison(v=vs.90.aspx) for more info)";

        private const string COMPARESTRINGS_ERROR = "Failed to compare strings.";

        private const string COMPARESTRINGS_ERROR_FAILED_TO_SELECT_FIRST_NODE = "Failed to select the first node for the comparison.";

        private const string COMPARESTRINGS_ERROR_FAILED_TO_SELECT_SECOND_NODE = "Failed to select the second node for the comparison.";

        /// <summary>
        /// The six names listed are exactly the members of System.StringComparison. Any other
        /// spelling is rejected with this text.
        /// </summary>
        private const string COMPARESTRINGS_ERROR_INVALID_COMPARISON_TYPE = "Invalid comparison type provided. Valid comparison types are CurrentCulture, CurrentCultureIgnoreCase, InvariantCulture, InvariantCultureIgnoreCase, Ordinal, OrdinalIgnoreCase. For more information, please see: http://msdn.microsoft.com/en-us/library/system.stringcomparison(v=vs.90).aspx";
        
        /// <summary>
        /// /value1 is y and /value2 is x, the same order as Math.Atan2(y, x). For (1, 1) the angle
        /// is about 0.785 radians, or 45 degrees when /output=deg.
        /// </summary>
        private const string ATAN2_ERROR_USAGE = 
            @"Usage is: 

Atan2  
	/value1=First number for quotient (the y coordinate of a point)
	/value2=Second number for quotient (the x coordinate of a point)
	[/output]=(rad|deg) Optional - return in radians or degrees. Default is radians.
	[/resultdestds]=Data Source Name for result destination.
	[/resultxpath]=XPath for result destination field - if no destination is provided, result is returned to Result node only.
	";

        private const string ATAN2_ERROR_FAILED = "Failed to get angle.";

        private const string BIGMUL_ERROR_USAGE = 
            @"Usage is: 

BigMul  
	/value1=First number to multiply
	/value2=Second number to multiply
	[/resultdestds]=Data Source Name for result destination.
	[/resultxpath]=XPath for result destination field - if no destination is provided, result is returned to Result node only.
	";

        private const string BIGMUL_ERROR_FAILED = "Failed to get angle.";

        /// <summary>
        /// Ceiling rounds toward positive infinity, so 2.1 becomes 3 and -2.1 becomes -2.
        /// </summary>
        private const string CEILING_ERROR_USAGE = 
            @"Usage is: 

Ceiling 
	/value=Number to return ceiling for
	[/resultdestds]=Data Source Name for result destination.
	[/resultxpath]=XPath for result destination field - if no destination is provided, result is returned to Result node only.
	";

        private const string CEILING_ERROR_FAILED = "Failed to get ceiling.";

        private const string TANH_ERROR_USAGE = 
            @"Usage is: 

Tanh 
	/value=A hyperbolic angle
	[/resultdestds]=Data Source Name for result destination.
	[/resultxpath]=XPath for result destination field - if no destination is provided, result is returned to Result node only.
	";

        private const string TANH_ERROR_FAILED = "Failed to get hyperbolic tangent.";

        private const string SQRT_ERROR_USAGE = 
            @"Usage is: 

Sqrt 
	/value=The number to return the square root of
	[/resultdestds]=Data Source Name for result destination.
	[/resultxpath]=XPath for result destination field - if no destination is provided, result is returned to Result node only.
	";

        private const string SQRT_ERROR_FAILED = "Failed to get square root.";

        private const string SINH_ERROR_USAGE = 
            @"Usage is: 

Sinh 
	/value=A hyperbolic angle
	[/resultdestds]=Data Source Name for result destination.
	[/resultxpath]=XPath for result destination field - if no destination is provided, result is returned to Result node only.
	";

        private const string SINH_ERROR_FAILED = "Failed to get hyperbolic sine.";

        /// <summary>
        /// The /scale range 0 to 28 matches the largest scale System.Decimal supports. /mode picks
        /// how a midpoint is rounded: ToEven turns 2.5 into 2, and AwayFromZero turns it into 3.
        /// </summary>
        private const string ROUND_ERROR_USAGE = 
            @"Usage is: 

Round 
	/value=The number to round
	[/scale]=The fractional digits to the right of the decimal - integer between 0 & 28
	[/mode]=Midpoint rounding - ToEven or AwayFromZero - http://msdn.microsoft.com/en-us/library/system.midpointrounding.aspx for more information
	[/resultdestds]=Data Source Name for result destination.
	[/resultxpath]=XPath for result destination field - if no destination is provided, result is returned to Result node only.
	";

        private const string ROUND_ERROR_FAILED = "Failed to round the number.";

        /// <summary>
        /// Only the two MidpointRounding names given here are accepted.
        /// </summary>
        private const string ROUND_ERROR_INVALID_MODE = "If specified, /mode must be either ToEven or AwayFromZero. For more information, please see http://msdn.microsoft.com/en-us/library/ms131274.aspx.";

        /// <summary>
        /// Any /scale below 0 or above 28 draws this message.
        /// </summary>
        private const string ROUND_ERROR_SCALE_OUT_OF_RANGE = "If specified, /scale must be between 0 and 28.";

        /// <summary>
        /// /value is the base and /power the exponent, so /value=2 /power=10 gives 1024.
        /// </summary>
        private const string POW_ERROR_USAGE = 
            @"Usage is: 

Pow 
	/value=The number to be raised to a power
	/power=The power to raise the number to
	[/resultdestds]=Data Source Name for result destination.
	[/resultxpath]=XPath for result destination field - if no destination is provided, result is returned to Result node only.
	";

        private const string POW_ERROR_FAILED = "Failed to return value raised to the specified power.";

        /// <summary>
        /// /newBase is optional. With /value=8 and /newBase=2, the logarithm is 3.
        /// </summary>
        private const string LOG_ERROR_USAGE = 
            @"Usage is: 

Log  
	/value=The number whose logarithm is to be found
	[/newBase]=Optional: The base of the logarithm
	[/resultdestds]=Data Source Name for result destination.
	[/resultxpath]=XPath for result destination field - if no destination is provided, result is returned to Result node only.
	";

        private const string LOG_ERROR_FAILED = "Failed to get logarithm.";

        /// <summary>
        /// Floor rounds toward negative infinity, so 2.9 becomes 2 and -2.1 becomes -3.
        /// </summary>
        private const string FLOOR_ERROR_USAGE = 
            @"Usage is: 

Floor 
	/value=Number to return floor for
	[/resultdestds]=Data Source Name for result destination.
	[/resultxpath]=XPath for result destination field - if no destination is provided, result is returned to Result node only.
	";

        private const string FLOOR_ERROR_FAILED = "Failed to get floor.";

        /// <summary>
        /// /value is the exponent applied to e, so 1 gives about 2.718 and 0 gives 1.
        /// </summary>
        private const string EXP_ERROR_USAGE = 
            @"Usage is: 

Exp 
	/value=Power to raise e to
	[/resultdestds]=Data Source Name for result destination.
	[/resultxpath]=XPath for result destination field - if no destination is provided, result is returned to Result node only.
	";

        private const string EXP_ERROR_FAILED = "Failed to get a result.";

        /// <summary>
        /// DivRem yields a quotient and a remainder. Dividing 7 by 2 gives quotient 3 and remainder
        /// 1. Per the text, a zero divisor is reported as an error.
        /// </summary>
        private const string DIVREM_ERROR_USAGE = 
            @"Usage is: 

DivRem  
	/value1=The dividend
	/value2=The divisor (returns error if zero)
	[/resultdestds]=Data Source Name for result destination.
	[/resultxpath]=XPath for result destination field - if no destination is provided, result is returned to Result node only.
	";

        private const string DIVREM_ERROR_FAILED = "Failed to get quotient.";

        /// <summary>
        /// Reported for a zero divisor.
        /// </summary>
        private const string DIVREM_ERROR_FAILED_ZERO = "/value2 cannot be zero";

        private const string COSH_ERROR_USAGE = 
            @"Usage is: 

Cosh 
	/value=A hyperbolic angle 
	[/resultdestds]=Data Source Name for result destination.
	[/resultxpath]=XPath for result destination field - if no destination is provided, result is returned to Result node only.
	";

        private const string COSH_ERROR_FAILED = "Failed to get hyperbolic cosine.";

        /// <summary>
        /// Per the text, /pos picks the first or last occurrence and defaults to First. For source
        /// "a-b-c" and /string "-", the two choices give different positions.
        /// </summary>
        private const string GETINDEX_ERROR_USAGE =
            @"Usage is: 

GetIndex 
	[/dsnamesrc]=Data Source Name for source
	/xpathsrc=XPath for source field 
	/string=Value to find  
	[/pos]=First|Last (default is First) First or Last occurence of string 
	";

        /// <summary>
        /// General failure for GetIndex, separate from the invalid /pos message below.
        /// </summary>
        private const string GETINDEX_ERROR = "Failed to get index of string.";

        private const string GETINDEX_ERROR_INVALID_POS = "Pos parameter must be First or Last. If not provided, default is First.";

        /// <summary>
        /// Per the text, /start is zero-based and /count is optional. For "abcdef" with start 2 and
        /// count 3, "cde" is removed, leaving "abf". Without /count everything from position 2
        /// goes, leaving "ab".
        /// </summary>
        private const string REMOVEFROMSTRING_ERROR_USAGE =
            @"Usage is: 

RemoveFromString 
	[/dsnamesrc]=Data Source Name for source
	/xpathsrc=XPath for source field 
	/start=Zero-based position to begin deleting characters 
	[/count]=Number of characters to remove - if not provided, removes to end of string from start param 
	[/resultdestds]=Data Source Name for result destination.
	[/resultxpath]=XPath for result destination field - if no destination is provided, result is returned to Result node only.
	";

        private const string REMOVEFROMSTRING_ERROR = "Failed to remove from string.";

        private const string REMOVEFROMSTRING_ERROR_INVALID_START = "Start parameter must be a number and should be greater than 0";

        /// <summary>
        /// Per this message, a /count past the end of the string is not an error: removal simply
        /// stops at the last character.
        /// </summary>
        private const string REMOVEFROMSTRING_INVALID_COUNT = "Count parameter must be a number and should be greater than 0. If not provided, characters will be removed from the start parameter through the length of the string. If count is greater than the length of the string, characters will be removed through the length of the string.";

        /// <summary>
        /// Reported when /start lies beyond the source text's length.
        /// </summary>
        private const string REMOVEFROMSTRING_INVALID_LENGTH = "The start parameter cannot be greater than the number of characters in the source node string.";

        /// <summary>
        /// Per the text, /chars defaults to white space and /side defaults to Both, so an unadorned
        /// call trims both ends.
        /// </summary>
        private const string TRIMSTRING_ERROR_USAGE =
            @"Usage is: 

TrimString 
	[/dsnamesrc]=Data Source Name for source
	/xpathsrc=XPath for source field 
	[/chars]=Characters to trim, default is white space 
	[/side]=Right|Left|Both (defaults to Both) side to trim 
	[/resultdestds]=Data Source Name for result destination.
	[/resultxpath]=XPath for result destination field - if no destination is provided, result is returned to Result node only.
	";

        private const string TRIMSTRING_ERROR = "Failed to trim string.";

        private const string TRIMSTRING_ERROR_INVALID_SIDE = "Side parameter must be Right, Left, or Both - default is Both";

        /// <summary>
        /// Per the text, /side defaults to Left, so padding goes in front, and /pad defaults to
        /// white space. /width is the total length of the result, not the number of characters
        /// added.
        /// </summary>
        private const string PADSTRING_ERROR_USAGE =
            @"Usage is: 

PadString 
	[/dsnamesrc]=Data Source Name for source
	/xpathsrc=XPath for source field 
	[/pad]=character to pad with - defaults to whitespace 
	/width=total width for padded result 
	[/side]=Right|Left (defaults to Left) side to pad 
	[/resultdestds]=Data Source Name for result destination.
	[/resultxpath]=XPath for result destination field - if no destination is provided, result is returned to Result node only.
	";

        private const string PADSTRING_ERROR = "Failed to pad string.";

        private const string PADSTRING_ERROR_INVALID_WIDTH = "Width parameter must be a number and should be greater than 0.";

        /// <summary>
        /// /pad must be exactly one character, because each pad position takes a single character.
        /// </summary>
        private const string PADSTRING_ERROR_INVALID_PAD = "Pad parameter must be a single character.";

        /// <summary>
        /// PadString accepts only Left or Right, while TrimString also allows Both.
        /// </summary>
        private const string PADSTRING_ERROR_INVALID_SIDE = "Side parameter must be Left or Right - default is Left";

        /// <summary>
        /// Per the text, /case defaults to Upper, with Lower and Title as the alternatives.
        /// </summary>
        private const string SETCASE_ERROR_USAGE =
            @"Usage is: 

SetCase 
	[/dsnamesrc]=Data Source Name for source
	/xpathsrc=XPath for source field 
	[/case]=Upper|Lower|Title (default is Upper)[/resultdestds]=Data Source Name for result destination.
	[/resultxpath]=XPath for result destination field - if no destination is provided, result is returned to Result node only.
	";

        /// <summary>
        /// {0} is filled with the requested case name, so the message reads, for example, "Failed
        /// to set to Title case.".
        /// </summary>
        private const string SETCASE_ERROR = "Failed to set to {0} case.";

        /// <summary>
        /// /sql is a complete statement; the text gives a stored-procedure call as its example.
        /// </summary>
        private const string EXECUTESQLQUERY_ERROR_USAGE =
            @"Usage is: 

ExecuteSqlQuery 
	/dsname=SQL Data Source Name 
	/sql=SQL to execute[i.e. 'Exec AdventureWorks.dbo.GetCustomer @customerId = 12345']
	";

        private const string EXECUTESQLQUERY_DATASOURCE_NOT_FOUND_ERROR = "Data Source not found.";

        /// <summary>
        /// ExecuteSqlQuery accepts only SQL data connections.
        /// </summary>
        private const string EXECUTESQLQUERY_UNSUPPORTED_CONNECTION_TYPE_ERROR = "ExecuteSqlQuery is only for use with SQL data connections";

        private const string EXECUTESQLQUERY_ERROR = "ExecuteSqlQuery error: {0}";

        /// <summary>
        /// {0} is replaced with a prefix in front of the command name when the text is formatted.
        /// All four bracketed parameters are optional.
        /// </summary>
        private const string GETTERMSETIDS_ERROR_USAGE =
            @"Usage is: 

{0}GetTermSetIds 
	[/list=Name of list to containing managed metadata columns]
	[/dsnamesrc=GetList data connection]
	[/dsnamedest=GetTermSet data connection]
	[/timeout=connection timeout]
	";

        private const string GETTERMSETIDS_ERROR = "General error";

        /// <summary>
        /// Reported when GetTermSetIds is used on SharePoint 2007.
        /// </summary>
        private const string GETTERMSETIDS_ERROR_NOTSUPPORTED = "GetTermSetIds is not supported on SharePoint 2007";

        /// <summary>
        /// GetUserProfileByName keeps its whole usage text on one line after the heading, with both
        /// parameters optional.
        /// </summary>
        private const string GETUSERPROFILE_ERROR_USAGE = @"Usage is: 

GetUserProfileByName [/dsname=GetUserProfileByName data source] [/user=useralias]";

        private const string GETUSERPROFILE_ERROR_NOTSUPPORTED = "GetUserProfileByName not supported on SharePoint 2007";

        /// <summary>
        /// Reported when the data source's schema does not fit GetUserProfileByName.
        /// </summary>
        private const string GETUSERPROFILE_ERROR_DSERROR = "The data source schema is invalid for use with GetUserProfileByName";

        /// <summary>
        /// {0} receives the user name that was looked up.
        /// </summary>
        private const string GETUSERPROFILE_ERROR_USERNOTFOUND0 = "Username '{0}' not found";

        /// <summary>
        /// XML template for a single PropertyData element in the user profile web service
        /// namespace. Its Name, Privacy, both change flags and one Value are all left empty. Single
        /// quotes delimit the namespace attribute so the text can sit inside a C# verbatim string
        /// without escaping.
        /// </summary>
        private const string emptyXml = @"<tns:PropertyData xmlns:tns='http://microsoft.com/webservices/SharePointPortalServer/UserProfileService'><tns:IsPrivacyChanged/><tns:IsValueChanged/><tns:Name/><tns:Privacy/><tns:Values><tns:ValueData><tns:Value/></tns:ValueData></tns:Values></tns:PropertyData>";

        private const string GETTERMPATH_ERROR_USAGE =
            @"Usage is: 

GetTermPath /termId=GUID for term Id [/pathsep=Indicate an optional path separator instead of the default semi-colon]
	";

        private const string GETTERMPATH_ERROR = "General error";

        /// <summary>
        /// Namespace URIs compared against or written into XML by name. A trailing slash is part of
        /// each URI, so a lookup must match it exactly.
        /// </summary>
        private const string SHAREPOINT_TAXONOMY_NAMESPACE = "http://schemas.microsoft.com/sharepoint/taxonomy/soap/";

        /// <summary>
        /// Internal rather than private, so other types in this assembly can use the same
        /// SharePoint SOAP namespace string.
        /// </summary>
        internal const string SHAREPOINT_SOAP_NAMESPACE = "http://schemas.microsoft.com/sharepoint/soap/";

        /// <summary>
        /// The library's own taxonomy namespace, kept apart from the SharePoint taxonomy namespace
        /// just above.
        /// </summary>
        private const string QRULES_TAXONOMY_NAMESPACE = "http://norrevik.com/schemas/qrules/taxonomy/";

        /// <summary>
        /// The InfoPath data form solution namespace, referenced here by constant.
        /// </summary>
        private const string DFS_NAMESPACE = "http://schemas.microsoft.com/office/infopath/2003/dataFormSolution";

        /// <summary>
        /// {0} is a name prefix, as in the GetTermSetIds and GetTermSets texts.
        /// </summary>
        private const string GETTERMSBYLABEL_ERROR_USAGE =
            @"Usage is: 

{0}GetTermsByLabel 
	";

        private const string GETTERMSBYLABEL_ERROR = "General error";

        /// <summary>
        /// Every bracketed parameter is optional.
        /// </summary>
        private const string GETTERMSETS_ERROR_USAGE =
            @"Usage is: 

{0}GetTermSets 
	[/dsnamesrc=GetTermSet data connection]
	[/dsnamedest=destination source]
	[/timeout=connection timeout]
	";

        private const string GETTERMSETS_ERROR = "General error";

        private const string GETTERMSETS_ERROR_NOTSUPPORTED = "GetTermSets is not supported on SharePoint 2007";

        /// <summary>
        /// Reported when GetTermSets returns nothing.
        /// </summary>
        private const string GETTERMSETS_ERROR_NORESULTS = "GetTermSets returned no result";

        /// <summary>
        /// Per the text, /version may be left out, in which case the reset leaves the version
        /// blank.
        /// </summary>
        private const string RESETDBXLVERSION_ERROR_USAGE =
            @"Usage is: 

ResetDbxlVersion 
	[/version=Version to reset to, blank if not specified][/dsname=Data source to insert the processing instruction]";

        /// <summary>
        /// Reported when the XML has no processing instruction named by the constant below.
        /// </summary>
        private const string RESETDBXLVERSION_ERROR_NO_DBXL_PI = "The XML has no DBXL Processing Instructions";

        /// <summary>
        /// Name of the processing instruction that this message and the PI commands refer to.
        /// </summary>
        private const string NORREVIK_DBXL_PI_NAME = "NorrevikDBXL";

        /// <summary>
        /// Per the text, this command needs full trust and a client form.
        /// </summary>
        private const string OPENURLINBROWSER_ERROR_USAGE =
            @"Usage is: 

OpenUrlInBrowser 
	/url=URL to open in default browser (requires full trust, client forms only)";

        private const string OPENURLINBROWSER_ERROR = "OpenUrlInBrowser error: {0}";

        /// <summary>
        /// Browser and mobile forms get this message instead of a generic failure.
        /// </summary>
        private const string OPENURLINBROWSER_ERROR_ENVIRONMENT = "OpenUrlInBrowser is only available in client forms.";

        /// <summary>
        /// Per the text, /where holds the whole WHERE clause, including the keyword.
        /// </summary>
        private const string MODIFYSQLQUERY_ERROR_USAGE =
            @"Usage is: 

ModifySqlQuery 
	/dsname=SQL Data Source Name 
	/where=Where clause for SQL Command[i.e. 'Where Sales >= 12345']
	";

        /// <summary>
        /// ExecuteSqlQuery and ModifySqlQuery share the same "Data Source not found." text but keep
        /// separate constants.
        /// </summary>
        private const string MODIFYSQLQUERY_DATASOURCE_NOT_FOUND_ERROR = "Data Source not found.";

        private const string MODIFYSQLQUERY_UNSUPPORTED_CONNECTION_TYPE_ERROR = "ModifySQLQuery is only for use with SQL data connections";

        private const string MODIFYSQLQUERY_ERROR = "ModifySqlQuery error: {0}";

        /// <summary>
        /// /date is optional.
        /// </summary>
        private const string GETDAYOFYEAR_ERROR_USAGE = @"Usage is: 

GetDayOfYear 
	[/date=date to return day of year for] ";

        private const string GETDAYOFYEAR_ERROR_FAILED_TO_GET_DAY = "Failed to get day of year for date.";

        /// <summary>
        /// Per the text, either /dsname or /url must locate the lists service, and /guid may be a
        /// list name or a GUID. /name gets its file extension added automatically, and /clear
        /// defaults to yes, emptying the field after a successful upload.
        /// </summary>
        private const string ATTACHTOSHAREPOINTLIST_ERROR_USAGE =
            @"Usage is: 

AttachToSharePointList 
	/dsname=Data Source For AddAttachment Method (SharePoint Lists Web Service) [/url=SharePoint Lists Web Service URL] [/guid=Name or GUID for SharePoint List] /id=ID of list item to attach to /xpath=XPath to attachment field [/name=Name for file (extension will be added by qRules)][/namexpath=Relative XPath for name field][/uniqueName=Prepend date and time information to the file name to provide a unique name (yes | no)][/clear=(yes | no)- indicates whether to clear the attachment field on successful upload. Default is yes.]";

        private const string ATTACHTOSHAREPOINTLIST_ERROR_FAILED_TO_ATTACH = "Failed to attach to list item.";

        private const string ATTACHTOSHAREPOINTLIST_ERROR_FAILED_TO_SELECT_NODE = "Failed to select attachment node.";

        private const string ATTACHTOSHAREPOINTLIST_ERROR_INVALID_GUID = "GUID provided is invalid.";

        /// <summary>
        /// {0} receives the error text returned by the list, so the message shows why the
        /// attachment was refused.
        /// </summary>
        private const string ATTACHTOSHAREPOINTLIST_ERROR_FROM_LIST = "An error occurred adding the attachment: {0}";

        /// <summary>
        /// {0} is the item ID, for a list item that no longer exists when the attachment is added.
        /// </summary>
        private const string ATTACHTOSHAREPOINTLIST_ERROR_ID_DOES_NOT_EXIST = "An error occurred adding the attachment: Item '{0}' does not exist. It may have been deleted by another user.";

        private const string ATTACHTOSHAREPOINTLIST_BLANK_FIELD = "The attachment field is blank.";

        /// <summary>
        /// Reported when the given URL does not look like the SharePoint lists web service.
        /// </summary>
        private const string ATTACHTOSHAREPOINTLIST_INCORRECT_URL = "The provided url does not appear to be to the SharePoint lists web service.";

        /// <summary>
        /// For IP2007 forms, one of /dsname or /url has to be given.
        /// </summary>
        private const string ATTACHTOSHAREPOINTLIST_URL_NOT_SPECIFIED = "The dsname or url parameter must be provided with IP2007 forms.";

        /// <summary>
        /// {0} takes a DateTime: 4 year, 2 month, 2 day, 2 hour, 2 minute, 2 second and 5
        /// fraction-of-second digits, 19 digits in all. An underscore and the name in {1} follow.
        /// String.Format ignores an unused argument, so this and the default format below take the
        /// same two arguments.
        /// </summary>
        internal const string ATTACHTOSHAREPOINTLIST_FORMAT = "{0:yyyyMMddHHmmssfffff}_{1}";

        /// <summary>
        /// Drops the time-stamp prefix and keeps only the name from argument {1}.
        /// </summary>
        internal const string ATTACHTOSHAREPOINTLIST_FORMAT_DEFAULT = "{1}";

        /// <summary>
        /// Reported when /id cannot be read as a number.
        /// </summary>
        private const string ATTACHTOSHAREPOINTLIST_ERROR_INVALID_ID = "ID provided is not a valid numeric value";

        /// <summary>
        /// Per the text, /url is optional; without it, the URL is built from the form, and
        /// CHANGESUBMITURL_ERROR_CREATING_URL reports a failure to do so.
        /// </summary>
        private const string CHANGESUBMITURL_ERROR_USAGE =
            @"Usage is: 

ChangeSubmitUrl 
	/submit=Submit Adapter Name 
	[/url=Path to Submit to]";

        private const string CHANGESUBMITURL_ERROR_CREATING_URL = "Error occurred trying to get SharePoint Library URL from form";

        private const string DELETEFROMSHAREPOINT_ERROR_USAGE =
            @"Usage is: 

DeleteFromSharePoint 
	/url=Item URL";

        /// <summary>
        /// {0} is the item URL, so a failed delete names what it tried to remove.
        /// </summary>
        private const string DELETEFROMSHAREPOINT_ERROR = "Error deleting from Sharepoint. URL = '{0}'.";

        /// <summary>
        /// Reported when /url is blank.
        /// </summary>
        private const string DELETEFROMSHAREPOINT_ERROR_BLANK_URL = "URL cannot be blank";

        private const string GETFILENAME_ERROR_USAGE =
            @"Usage is: 

GetFileName";

        /// <summary>
        /// {0} receives the detail of the underlying failure.
        /// </summary>
        private const string GETFILENAME_ERROR = "An error occurred trying to get the filename: {0}";

        private const string XMLLOCATION = "XmlLocation";

        /// <summary>
        /// The InfoPath processing instruction at the top of a form's XML, and the three attributes
        /// on it that point at its template: href, solutionVersion and name.
        /// </summary>
        private const string INFOPATH_PI_NAME = "mso-infoPathSolution";

        private const string INFOPATH_HREF_ATTRIBUTE = "href";

        private const string INFOPATH_SOLUTIONVER_ATTRIBUTE = "solutionVersion";

        private const string INFOPATH_URN_ATTRIBUTE = "name";

        #region RELINK

        /// <summary>
        /// Relink names its parameters href, version and urn. They correspond to the three
        /// solution-PI attributes above, but the third parameter, urn, is spelled differently from
        /// its attribute, name.
        /// </summary>
        private const string RELINK_COMMAND_NAME = "Relink";

        private const string RELINK_PARAMETER_HREF = "href";

        private const string RELINK_PARAMETER_VERSION = "version";

        private const string RELINK_PARAMETER_URN = "urn";

        /// <summary>
        /// Reported when the XML has no mso-infoPathSolution processing instruction to relink.
        /// </summary>
        private const string RELINK_ERROR_PINOTFOUND = "The mso-infoPathSolution processing instruction could not be found";

        /// <summary>
        /// {0} echoes the version text that could not be parsed as a version number.
        /// </summary>
        private const string RELINK_ERROR_INVALIDVERSION_FORMAT = "Invalid version number: '{0}'";

        #endregion

        #region CHANGECONNECTIONURL

        private const string CHANGECONNECTIONURL_USAGE =
            @"ChangeConnectionUrl 
	/dsname=Name of data connection where URL should be changed
	/url=New URL for the data connection[/listguid=GUID for the SharePoint List - required if data connection is to a SharePoint List. Only available for InfoPath 2010 and later.";

        /// <summary>
        /// Reported for connection types this command cannot retarget.
        /// </summary>
        private const string CHANGECONNECTIONURL_UNKNOWNCONNECTIONTYPE = "ChangeConnectionUrl is not supported for this connection type";

        /// <summary>
        /// A plain prefix with no placeholder and a trailing space, so detail text can be appended
        /// after it.
        /// </summary>
        private const string CHANGECONNECTIONURL_ERROR = "An error occurred trying to change the connection URL: ";

        /// <summary>
        /// A SharePoint List connection also needs /listguid, spelled as PARAM_LIST_GUID below.
        /// </summary>
        private const string CHANGECONNECTIONURL_LISTGUIDNEEDED = "You must provide the listguid parameter if changing the URL for a SharePoint List data connection.";

        private const string PARAM_LIST_GUID = "listguid";

        #endregion

        /// <summary>
        /// A shorter SaveToSharePoint usage text than the one in the SaveToSharePoint region
        /// further down. It omits /dsname, /namexpath, /async, the progress parameters, /dsnamews,
        /// /dsurl, /uniquename and /timeout.
        /// </summary>
        private const string SAVETOSHAREPOINT_IPFS_ERROR_USAGE =
                @"Usage is: 

SaveToSharePoint 
	/url=SharePoint Library URL 
	/xpath=XPath to Picture(s) or Attachment(s)[/name=Name for file (extension will be added by qRules)][/overwrite=Overwrite existing file if name is specified (yes | no) -- default is no. Not available if /dsnamews is specified.][/clear=(yes | no)- indicates whether to clear the attachment field on successful upload. Default is yes.]";

        private const string SAVETOSHAREPOINT_IPFS_ERROR_FAILED_TO_SAVE = "Failed to save to SharePoint. URL = '{0}'.";

        /// <summary>
        /// {0} is the error code and {1} the error message returned by the copy web service. The
        /// unknown-error text below has no placeholders.
        /// </summary>
        private const string SAVETOSHAREPOINT_IPFS_ERROR_FAILED_TO_COPY = "Failed to save to SharePoint. The copy web service returned an error. Error code \"{0}\".  Error message \"{1}\".";

        private const string SAVETOSHAREPOINT_IPFS_ERROR_FAILED_TO_COPY_UNKNOWN_ERROR = "Failed to save to SharePoint. The copy web service failed for unknown reasons.";

        private const string SAVETOSHAREPOINT_IPFS_ERROR_FAILED_TO_CLEAR_NODE = "Failed to clear node: {0}.";

        private const string SAVETOSHAREPOINT_IPFS_FILE_EXISTS = "File already exists and overwrite is set to no.";

        /// <summary>
        /// Reported when a folder, not a file, already has the target name.
        /// </summary>
        private const string SAVETOSHAREPOINT_IPFS_FILE_IS_FOLDER = "Folder already exists by that name.";

        /// <summary>
        /// {0} receives the detail of the failed existence check.
        /// </summary>
        private const string SAVETOSHAREPOINT_IPFS_ERROR_FAILED_CHECK = "Failed while checking for existing file: {0}";

        #endregion //NonSemiTrust error messages

        #region SemiTrust error messages
        /// <summary>
        /// /dsname is optional, so /xpath is taken against the main data source unless another is
        /// named.
        /// </summary>
        private const string SETFOCUS_ERROR_USAGE =
                @"Usage is: 

SetFocus 
	[/dsname=Data Source Name] 
	/xpath=XPath to field to set focus";

        private const string SETFOCUS_ERROR_FAILED_TO_SELECT_TARGET = "Failed to select target field.";

        private const string SETFOCUS_ERROR_FAILED_TO_SET_FOCUS = "Failed to set focus.";

        /// <summary>
        /// Per the text, printing works only from full-trust forms; /dialog=no suppresses the print
        /// dialog.
        /// </summary>
        private const string PRINT_ERROR_USAGE =
                @"Usage is: 

Print (Works with Full Trust forms only) 
	[/dialog=(no). Show print dialog box]";

        private const string PRINT_ERROR_FAILED_TO_PRINT = "Failed to print. If your form template is already Full Trust, please check for printer issues.";

        /// <summary>
        /// Per the text, /url, /timeout in seconds and /ssappid may each be supplied alongside the
        /// required /dsname.
        /// </summary>
        private const string QUERYDATA_ERROR_USAGE =
                @"Usage is: 

QueryData 
	/dsname=Data Source Name 
	[/url=Service or Resource Url 
	[/timeout=Number of Seconds] 
	[/ssappid=Secure Store Application ID
";

        private const string QUERYDATA_DATASOURCE_NOT_FOUND_ERROR = "Data Source not found.";

        /// <summary>
        /// Reported for connection types QueryData does not handle.
        /// </summary>
        private const string QUERYDATA_UNSUPPORTED_CONNECTION_TYPE_ERROR = "QueryData not supported for this connection type";

        private const string CLEARERRORS_ERROR_USAGE =
                @"Usage is: 

ClearErrors";

        /// <summary>
        /// /space places a space before the separator, after it, or on both sides. With separator
        /// "," and After, values a, b, c would read "a, b, c".
        /// </summary>
        private const string DELIMITEDLIST_ERROR_USAGE =
                @"Usage is: 

DelimitedList 
	[/dsname]=Data Source Name 
	/xpath=XPath for field with values 
	[/separator=List separator][/space=Before|After|Both]";

        private const string DELIMITEDLIST_ERROR = "Failed to generate list.";

        /// <summary>
        /// Source and destination each take an optional data source name and a required XPath, so
        /// rich text can move between data sources.
        /// </summary>
        private const string COPYRICHTEXT_ERROR_USAGE =
                @"Usage is: 

CopyRichText 
	[/dsnamesrc=Data Source Name (Source)] 
	/xpathsrc=XPath to Node (Source) 
	[/dsnamedest=Data Source Name (Destination)] 
	/xpathdest=XPath to Node (Destination)";

        private const string COPYRICHTEXT_ERROR_FAILED_TO_SELECT_SOURCE_NODE = "Failed to select the source node to copy from.";

        private const string COPYRICHTEXT_ERROR_FAILED_TO_SELECT_DESTINATION_NODE = "Failed to select the destination node to copy to.";

        /// <summary>
        /// The destination node must be a rich-text field.
        /// </summary>
        private const string COPYRICHTEXT_ERROR_FAILED_TO_COPY = "Failed to copy from source to destination. Ensure destination node is rich text.";

        /// <summary>
        /// The password comes from another field, located by /pass and optionally /dsnamepass.
        /// /clear empties that field afterward when set to yes.
        /// </summary>
        private const string DECRYPT_ERROR_USAGE =
                @"Usage is: 

Decrypt 
	/xpath=XPath to field to Decrypt 
	[/dsnamepass=Data Source Name for Password field] 
	/pass=XPath to password field 
	[/clear=Clear password after decryption (yes | no)]";

        /// <summary>
        /// Per the message, a wrong password and a field not encrypted by this library are both
        /// possible causes.
        /// </summary>
        private const string DECRYPT_ERROR_FAILED_TO_DECRYPT = "Failed to decrypt. Please check password, ensure field was encrypted by qRules and retry.";

        private const string DECRYPT_ERROR_INCORRECT_PASSWORD_XPATH = "Cannot locate password. Please check command and retry.";

        private const string DECRYPT_ERROR_NOT_VALID = "Not valid for qRules decryption. Ensure field was encrypted by qRules and that you have entered a password.";

        /// <summary>
        /// /pad=yes marks the returned string with the encrypted prefix below, so form formatting
        /// can detect it.
        /// </summary>
        private const string ENCRYPT_ERROR_USAGE =
                @"Usage is: 

Encrypt 
	/xpath=XPath to field to Encrypt 
	[/dsnamepass=Data Source Name for Password field] 
	/pass=XPath to password field 
	[/clear=Clear password after encryption (yes | no)] 
	[/pad=Add qdEncrypted to returned string for use in conditional formatting (yes | no)]";

        private const string ENCRYPT_ERROR_FAILED_TO_ENCRYPT = "Failed to encrypt. Verify you have entered a password and retry.";

        private const string ENCRYPT_ERROR_INCORRECT_PASSWORD_XPATH = "Cannot locate password. Please check command and retry.";

        /// <summary>
        /// Reported for a blank field, an already-encrypted field, or a missing password.
        /// </summary>
        private const string ENCRYPT_ERROR_NOT_VALID = "Not valid for qRules encryption. Ensure field is not blank, is not already encrypted and that you have entered a password.";

        /// <summary>
        /// Marker strings for encrypted and decrypted text.
        /// </summary>
        private const string ENCRYPTED_PREFIX = "qdEncrypted";

        private const string DECRYPTED_PREFIX = "qdDecrypted";

        /// <summary>
        /// '=' is the base64 padding character.
        /// </summary>
        private const char PADDING = '=';

        /// <summary>
        /// /filter and /value are lists split on the delimiter, comma by default, and paired by
        /// position.
        /// </summary>
        private const string FILTEROWSSVR_ERROR_USAGE =
                @"Usage is: 

FilterOwssvr 
	/dsname=Data Source Name 
	/filter=SharePoint field to filter on /value=Form field with filter value [/delimiter]=Optional single character delimiter for filters and values -- default is comma";

        /// <summary>
        /// /filter=Title,Status with /value=a,b pairs Title with a and Status with b. /value=a
        /// alone leaves Status unpaired and draws this message.
        /// </summary>
        private const string FILTEROWSSVR_ERROR_FILTER_FIELD_COUNT_MISMATCH = "Parameter count mismatch for filter and value.\nPlease verify each parameter has the same number of comma-separated values.";

        /// <summary>
        /// {0} is the query URL and {1} the failure detail.
        /// </summary>
        private const string FILTEROWSSVR_ERROR_EXECUTE = "Failed to execute query to url {0}: {1}";

        /// <summary>
        /// The delimiter must be a single character, because the lists are split on one character.
        /// </summary>
        private const string FILTEROWSSVR_ERROR_DELIMITER = "Delimiter value must be a single character";

        /// <summary>
        /// /format is optional.
        /// </summary>
        private const string FORMATDATE_ERROR_USAGE =
                @"Usage is: 

FormatDate 
	/date=Date to format 
	[/format=Format code for date] ";

        private const string FORMATDATE_ERROR_FAILED_TO_FORMAT_DATE = "Failed to format date.";

        /// <summary>
        /// /attr picks one of four attributes: Name, Ext, Size or File.
        /// </summary>
        private const string GETATTACHMENTATTRIBUTE_ERROR_USAGE =
                @"Usage is: 

GetAttachmentAttribute 
	[/dsname=Data Source Name] 
	/xpath=XPath to field to attachment 
	/attr=Specific attribute value to get (Name | Ext | Size | File)]";

        private const string GETATTACHMENTATTRIBUTE_ERROR_FAILED_TO_SELECT_ATTACHMENT = "Failed to select the attachment node.";

        private const string GETATTACHMENTATTRIBUTE_ERROR_INVALID_ATTRIBUTE = "An invalid attribute was specified.";

        /// <summary>
        /// Reported when the attachment field holds no data.
        /// </summary>
        private const string GETATTACHMENTATTRIBUTE_ERROR_BLANK_ATTACHMENT = "The attachment node is blank.";

        private const string GETENVIRONMENT_ERROR_USAGE =
                @"Usage is: 

GetEnvironment 
	";

        /// <summary>
        /// The three values GetEnvironment can report: browser, mobile or client.
        /// </summary>
        private const string GETENVIRONMENT_BROWSER = "Browser";

        private const string GETENVIRONMENT_MOBILE = "Mobile";

        private const string GETENVIRONMENT_CLIENT = "Client";

        private const string GETENVIRONMENT_ERROR_FAILED_TO_GET_ENVIRONMENT = "Failed to get environment.";

        private const string GETERRORCOUNT_ERROR_USAGE =
                @"Usage is: 

GetErrorCount";

        private const string GETFULLDATETIME_ERROR_USAGE =
                @"Usage is: 

GetFullDateTime 
	[/format=Format code for date] ";

        private const string GETFULLDATETIME_ERROR_FAILED_TO_FORMAT_DATE = "Failed to format date.";

        /// <summary>
        /// The asterisk after "no" marks it as the default for /update, so an existing PI causes
        /// the error below unless /update=yes is passed.
        /// </summary>
        private const string INSERTPI_ERROR_USAGE =
                @"Usage is: 

InsertPi 
	/name=Name of processing-instruction to insert 
	/data=Data content of the processing-instruction 
	[/update]=Update the processing-instruction if it already exists (yes | no*)]
	[/dsname=Data source to insert the processing instruction]";
        private const string INSERTPI_ERROR_PI_EXISTS = "The specified PI already exists";

        /// <summary>
        /// Per the text, max is exclusive and min inclusive. With min 1 and max 10, results run
        /// from 1 to 9.
        /// </summary>
        private const string GENERATERANDOMNUMBER_ERROR_USAGE =
                @"Usage is: 

GenerateRandomNumber 
	[max=exclusive upper bound][min=inclusive lower bound, must have a max to use]";

        private const string GENERATERANDOMNUMBER_ERROR_FAILED = "Failed to generate random number.";

        private const string GENERATERANDOMNUMBER_ERROR_MIN_NOT_NUMBER = "Minimum number supplied not a number.";

        private const string GENERATERANDOMNUMBER_ERROR_MAX_NOT_NUMBER = "Maximum number supplied not a number.";

        /// <summary>
        /// The four rule messages below encode the constraints: min only with max, a negative max
        /// needs a min, and min must not exceed max. For example, max -5 alone fails, while min -10
        /// with max -5 is allowed.
        /// </summary>
        private const string GENERATERANDOMNUMBER_ERROR_MIN_WITHOUT_MAX = "Must have a maximum to use a minimum.";

        private const string GENERATERANDOMNUMBER_ERROR_NEGATIVE_MAX_WITHOUT_MIN = "To have a negative maximum value, you must provide a minimum.";

        private const string GENERATERANDOMNUMBER_ERROR_MIN_GREATER_THAN_MAX = "Minimum value must be less than or equal to maximum value.";

        /// <summary>
        /// /name is the only parameter.
        /// </summary>
        private const string REMOVEPI_ERROR_USAGE =
                @"Usage is: 

RemovePi 
	/name=Name of processing-instruction to remove";

        private const string REMOVEPI_ERROR_PI_NOT_FOUND = "The specified processing-instruction was not found.";

        private const string SETCAPTION_ERROR_USAGE =
                @"Usage is: 

SetCaption 
	/caption=The caption for the form window";

        /// <summary>
        /// {0} receives the reason the caption could not be set.
        /// </summary>
        private const string SETCAPTION_ERROR_COULD_NOT_SET_CAPTION = "Unable to set caption: {0}";

        /// <summary>
        /// Public constants are copied into the calling assembly at compile time. Changing the text
        /// here reaches code in other assemblies only after those assemblies are rebuilt.
        /// </summary>
        public const string BLOCK_SAVE_GENERIC_MESSAGE = "Save has been disabled.";

        public const string BLOCK_SAVE_GENERIC_LOCATION_MESSAGE = "Save has been disabled for this location.";

        public const string BLOCK_SAVEAS_GENERIC_MESSAGE = "Save As has been disabled.";

        /// <summary>
        /// Every parameter is optional, and a "*" value clears the stored setting instead of
        /// setting it. /save and /saveas accept only allow or block.
        /// </summary>
        private const string SETSAVE_ERROR_USAGE =
                @"Usage is: 

SetSave 
	[/save=Allow or prevent the Save action (allow | block)]
	[/savemsg=Message to display if Save is blocked (* to clear)]
	[/saveloc=Block Save if location starts with this (* to clear)]
	[/saveas=Allow or prevent the Save As action (allow | block)]
	[/saveasmsg=Message to display if Save As is blocked (* to clear)]
	[/saveasloc=Suggested location in Save As dialog (* to clear)]
	[/saveasfile=Suggested filename in Save As dialog (* to clear)]";

        /// <summary>
        /// Reported when none of the parameters was given. {0} receives extra text appended after
        /// the fixed sentence.
        /// </summary>
        private const string SETSAVE_ERROR_NO_ACTION = "Command could not complete because no action was taken. All parameters are optional, but at least one parameter must be provided. {0}";

        /// <summary>
        /// Reported when /save or /saveas is anything other than Allow or Block.
        /// </summary>
        private const string SETSAVE_ERROR_INVALID_VALUE = @"Value can only be ""Allow"" or ""Block""";

        private const string SETSAVE_ERROR_UNKNOWN_ERROR = "An unknown error occurred.";

        /// <summary>
        /// /date is optional; /day names the weekday to return for that week.
        /// </summary>
        private const string GETWEEKDAY_ERROR_USAGE =
                @"Usage is: 

GetWeekDay 
	[/date=Date for the week] 
	/day=Day to get week for 
	";

        private const string GETWEEKDAY_ERROR_FAILED_TO_GET_DATE = "Failed to get date.";

        /// <summary>
        /// Per the message, /day must be a complete day name like Monday or a two-letter
        /// abbreviation like Mo.
        /// </summary>
        private const string GETWEEKDAY_ERROR_INVALID_DAY = "Invalid day parameter -- please use either complete day name or two letter abbreviation";

        /// <summary>
        /// Parameter name for firstparentonly, referred to by name in the Insert usage text.
        /// </summary>
        private const string INSERT_PARAM_FIRSTPARENTONLY = "firstparentonly";

        /// <summary>
        /// /child is ignored when /xpathsrc is given, and /before is ignored when /posn is given.
        /// Per the text, an unmatched /before just inserts as usual, and firstparentonly defaults
        /// to true.
        /// </summary>
        private const string INSERT_ERROR_USAGE =
                @"Usage is: 

Insert 
	[/dsname=Data Source Name] 
	/parent=XPath to Parent Node 
	[/child=Relative XPath from Parent Node to Child Node Being Inserted (Ignored When Using /xpathsrc)] 
	[/before=Relative XPath from Parent Node to Sibling Node that Child Node should be inserted before (Ignored When Using /posn, if node cannot be selected, simply inserts as usual] 
	[/xpathsrc=Full Unfiltered XPath to Node Being Inserted (Used When Parent Contains Filters)] 
	[/posn=Position to Insert New Nodes (last | 1 - n)
	[/count=Number of Occurences to Insert] 
	[/firstparentonly=Only add nodes to the first match for the parent parameter (true by default)]";

        private const string INSERT_ERROR_FAILED_TO_SELECT_PARENT = "Failed to select the parent node.";

        private const string INSERT_ERROR_FAILED_TO_SELECT_SOURCE = "Failed to select the source node.";

        private const string INSERT_ERROR_MUST_SPECIFY_NODE = "You must include either /child or /xpathsrc.";

        /// <summary>
        /// /posn accepts "last" or a positive integer, so 0 and negative numbers are rejected.
        /// </summary>
        private const string INSERT_ERROR_INVALID_POSITION = @"Position must be ""last"" or a positive integer.";

        private const string INSERT_ERROR_INVALID_COUNT = "Count must be a positive integer.";

        private const string INSERT_ERROR_FAILED_TO_INSERT = "Failed to insert the child node.";

        /// <summary>
        /// /child is relative to the parent: "my:row" is accepted, while "/my:row" draws this
        /// message.
        /// </summary>
        private const string INSERT_ERROR_CHILD_SLASH = "The child parameter value should not start with a slash.";

        /// <summary>
        /// Usage texts for commands that take no parameters.
        /// </summary>
        private const string ISDIRTY_ERROR_USAGE =
                @"Usage is: 

IsDirty";

        private const string ISNEW_ERROR_USAGE =
				@"Usage is: 

IsNew";


        private const string ISREADONLY_ERROR_USAGE =
				@"Usage is: 

IsReadOnly";

        /// <summary>
        /// /nsredef is a semicolon-separated list of prefix|namespace pairs, for example
        /// "a|urn:x;b|urn:y", which redefines two prefixes.
        /// </summary>
        private const string REPLACE_ERROR_USAGE =
                @"Usage is: 

Replace 
	[/dsnamesrc=Data Source Name (Source)] 
	/xpathsrc=XPath to Replacement Node (Source) 
	[/dsnamedest=Data Source Name (Destination)] 
	/xpathdest=XPath to Node Being Replaced (Destination) 
	[/nsredef=Semi-colon delimited list of namespaces to rename (format: prefix1|new_definition1;prefix2|new_definition2)]";

        private const string REPLACE_ERROR_FAILED_TO_SELECT_SOURCE_NODE = "Failed to select the source node.";

        private const string REPLACE_ERROR_FAILED_TO_SELECT_DESTINATION_NODE = "Failed to select the destination node.";

        private const string REPLACE_ERROR_FAILED_TO_REPLACE_NAMESPACES = "Failed to replace the specified namespaces.";

        private const string REPLACE_ERROR_FAILED_TO_REPLACE_DESTINATION_NODE = "Failed to replace the destination node.";

        /// <summary>
        /// /dirty takes yes or no.
        /// </summary>
        private const string SETDIRTY_ERROR_USAGE =
                @"Usage is: 

SetDirty/dirty=Sets the form dirty flag (yes | no)";

        /// <summary>
        /// /blank and /nil both take precedence over /value. Per the text, /nil is for non-string
        /// types.
        /// </summary>
        private const string SETVALUE_ERROR_USAGE =
                @"Usage is: 

SetValue 
	[/dsname=Data Source Name] 
	/xpath=XPath to field to set 
	[/value=New value for the field] 
	[/blank=Sets the field to blank (yes). Overrides /value] 
	[/nil=Nils the field (yes). Use on non-string data types, overrides /value]";

        private const string SETVALUE_ERROR_FAILED_TO_SELECT_TARGET = "Failed to select target field.";

        private const string SETVALUE_ERROR_FAILED_TO_SET_VALUE = "Failed to set value of target field.";

        /// <summary>
        /// Reported when neither /blank nor /nil is set and no /value is given.
        /// </summary>
        private const string SETVALUE_ERROR_NO_VALUE_SPECIFIED = "A value should be specified when not setting blank or nil.";
        #endregion

        #region BASE64 Signatures

        /// <summary>
        /// Each signature is four characters, one base64 group encoding three bytes. Testing a
        /// four-character prefix of the encoded text therefore checks the leading bytes without
        /// decoding.
        /// </summary>
        protected const string BASE64_SIGNATURE_ATTACHMENT = "x0lG";

        protected const string BASE64_SIGNATURE_GIF = "R0lG";

        protected const string BASE64_SIGNATURE_JPG = "/9j/";

        protected const string BASE64_SIGNATURE_PNG = "iVBO";

        protected const string BASE64_SIGNATURE_TIF = "SUkq"; 
        #endregion

        #region Default file name for base64 signature

        /// <summary>
        /// Base name used for a picture file.
        /// </summary>
        private const string BASE64_PICTURE_FILENAME = "Picture";

        #endregion

        #region qRules xpaths

        /// <summary>
        /// Version embedded in all the filtered XPaths below at compile time. Changing it changes
        /// every one of those paths in a single step.
        /// </summary>
        private const string QRULES_VERSION = "8.01";

        /// <summary>
        /// Unlike the paths below, this one has no version filter, so it reads the version
        /// attribute whatever its value.
        /// </summary>
        private const string QRULES_VERSION_XPATH = "/NorrevikRules/@version";

        /// <summary>
        /// Root path filtered on version. Nodes of a status document carrying a different version
        /// are not matched by it or by any path built the same way.
        /// </summary>
        private const string QRULES_WITH_FILTER = "/NorrevikRules[@version = '" + QRULES_VERSION + "']";

        private const string QRULES_FINISHEDLOADING_XPATH = "/NorrevikRules[@version = '" + QRULES_VERSION + "']/@finishedLoading";

        private const string QRULES_ISSWAPPINGDOM_XPATH = "/NorrevikRules[@version = '" + QRULES_VERSION + "']/@isSwappingDom";

        private const string QRULES_COMMAND_XPATH = "/NorrevikRules[@version = '" + QRULES_VERSION + "']/Command";

        /// <summary>
        /// This expands to the filtered root followed by "/Result", so it selects the Result child
        /// only under the matching version.
        /// </summary>
        private const string QRULES_RESULT_XPATH = "/NorrevikRules[@version = '" + QRULES_VERSION + "']/Result";

        private const string QRULES_SUCCESS_XPATH = "/NorrevikRules[@version = '" + QRULES_VERSION + "']/Success";

        private const string QRULES_ERROR_XPATH = "/NorrevikRules[@version = '" + QRULES_VERSION + "']/Error";

        private const string QRULES_QUERYDATA_ERROR_XPATH = "/NorrevikRules[@version = '" + QRULES_VERSION + "']/QueryDataError";

        private const string QRULES_CONTEXT_ENABLED_XPATH = "/NorrevikRules[@version = '" + QRULES_VERSION + "']/Context/@enabled";

        private const string QRULES_CONTEXT_FILTERED_XPATH = "/NorrevikRules[@version = '" + QRULES_VERSION + "']/Context/@filtered";

        private const string QRULES_CONTEXT_UNFILTERED_XPATH = "/NorrevikRules[@version = '" + QRULES_VERSION + "']/Context/@unfiltered";

        private const string QRULES_FORM_URI_XPATH = "/NorrevikRules[@version = '" + QRULES_VERSION + "']/Form/@uri";

        private const string QRULES_FORM_ISNEW_XPATH = "/NorrevikRules[@version = '" + QRULES_VERSION + "']/Form/@isNew";

        private const string QRULES_FORM_ISREADONLY_XPATH = "/NorrevikRules[@version = '" + QRULES_VERSION + "']/Form/@isReadOnly";

        private const string QRULES_FORM_EXTENDEDERRORMESSAGES_XPATH = "/NorrevikRules[@version = '" + QRULES_VERSION + "']/Form/@extendedErrorMessages";

        private const string QRULES_DNSLOOKUP_XPATH = "/NorrevikRules[@version = '" + QRULES_VERSION + "']/DnsLookup";

        private const string QRULES_EXECUTION_HISTORY_XPATH = "/NorrevikRules[@version = '" + QRULES_VERSION + "']/ExecutionHistory";

        /// <summary>
        /// Internal keys that share one prefix and a double underscore, which keeps them apart from
        /// other keys.
        /// </summary>
        internal const string QRULES_INPUT_PARAMS_KEY = "qRules__input_params";

        internal const string QRULES_OPENED_URI_KEY = "qRules__opened_uri";

        internal const string QRULES_FORM_URI_KEY = "qRules__form_uri";

        internal const string QRULES_DEFAULT_VIEW_KEY = "qRules__default_view";

        internal const string QRULES_LOADING_EVENT_FINISHED_KEY = "qRules__loading_event_finished";
        #endregion

        #region General command output consts

        /// <summary>
        /// Output texts shared by all commands, as opposed to the per-command messages above.
        /// </summary>
        private const string COMMANDS_ERROR_QRULES_ERROR = "Norrevik Rules Error";

        private const string COMMANDS_ERROR_FAILED_TO_SET_RESULT = "Could not set result.";

        private const string COMMANDS_ERROR_FAILED_TO_SET_SUCCESS = "Could not set success.";

        private const string COMMANDS_ERROR_UNRECOGNIZED_COMMAND = "Command not recognized.";

        private const string COMMANDS_ERROR_UNRECOGNIZED_PARAMETER = "Parameter not recognized: {0}";

        private const string COMMANDS_ERROR_INVALID_COMMAND = "Invalid command specified: {0}";

        private const string COMMANDS_ERROR_CONFIG_ERROR = "Configuration error occurred.";

        private const string COMMANDS_ERROR_NO_SUCH_COMMAND = "No such command exists in version" + QRULES_VERSION + " of Norrevik Rules.";

        private const string COMMANDS_ERROR_EXECUTING_RULE = "An error has occurred executing the rule.";

        private const string COMMANDS_ERROR_UNEXPECTED_ERROR = "An unexpected error occurred executing the rule.";

        /// <summary>
        /// The full form takes action, arguments, details and stack ({0} to {3}). The simple form
        /// below drops the stack and puts each part on its own line.
        /// </summary>
        private const string COMMANDS_ERROR_ACTION = "Action: {0}. Arguments: {1}. Details: {2}. Stack: {3}";

        private const string COMMANDS_ERROR_ACTION_SIMPLE = "Action: {0}\nArguments:\n{1}Details: {2}";

        /// <summary>
        /// {0} and {1} are the two version numbers in the mismatch message.
        /// </summary>
        private const string COMMANDS_ERROR_WRONG_QRULES_VERSION = "Please upgrade to the latest version of qRules.\n\nYou are attempting to use version {0} with version {1}."; 
        #endregion

        #region Error message for unloaded input parameters

        /// <summary>
        /// Reported when input parameters are read before loading has finished.
        /// </summary>
        protected const string ERROR_INPUT_PARAMETERS_NOT_LOADED = "Input parameters have not been loaded. Ensure that you are accessing them after qRules has finished loading."; 
        #endregion

        #region (protected) Command consts

        /// <summary>
        /// {0} is a data connection name placed inside single quotes, so the name must not itself
        /// contain a single quote. The xd prefix must be bound in the namespace manager used to
        /// evaluate the path.
        /// </summary>
        private const string SAMPLEDATA_2DS_XPATH_PREFIX = "/*/xd:DataConnection[@Name='{0}']";

        /// <summary>
        /// The XML Schema instance namespace, which defines the nil attribute.
        /// </summary>
        private const string XSL_NAMESPACE_URI_NIL = "http://www.w3.org/2001/XMLSchema-instance";

        /// <summary>
        /// The XHTML namespace, the content namespace of rich-text fields.
        /// </summary>
        private const string XHTML_NAMESPACE_URI = "http://www.w3.org/1999/xhtml";

        /// <summary>
        /// Parameter names shared by several commands. They are all lower case and written without
        /// the leading slash shown in the usage texts.
        /// </summary>
        protected const string PARAM_DSNAME = "dsname";

        protected const string PARAM_XPATH = "xpath";

        protected const string PARAM_OVERWRITE = "overwrite";

        protected const string PARAM_PATH = "path";

        protected const string PARAM_URL = "url";

        protected const string PARAM_MODE = "mode";

        protected const string PARAM_PARENT = "parent";

        protected const string PARAM_CHILD = "child";

        protected const string PARAM_KEY = "key";

        protected const string PARAM_SUBMIT = "submit";

        protected const string PARAM_VALUE = "value";

        protected const string PARAM_NAME = "name";

        protected const string PARAM_TYPE = "type";

        protected const string PARAM_CONTENT_TYPE = "contenttype";

        protected const string PARAM_CONTENT_TYPE_IS_ID = "contenttypeisid";

        protected const string PARAM_LIBRARY = "library";

        protected const string PARAM_SITEURL = "siteurl";

        protected const string PARAM_SOURCEPATH = "sourcepath";

        protected const string PARAM_SOURCEDS = "sourceds";

        protected const string PARAM_DESTDS = "destds";

        protected const string PARAM_DESTPATH = "destpath";

        protected const string PARAM_SOURCEFILE = "sourcefile";

        protected const string PARAM_RELDEST = "reldest";

        /// <summary>
        /// Read by any command whose usage text offers /resultdestds and /resultxpath.
        /// </summary>
        protected const string PARAM_RESULTDS = "resultdestds";

        protected const string PARAM_RESULTPATH = "resultxpath";

        /// <summary>
        /// Usage lines built with explicit "\r\n\t", the same wording as the lines in the verbatim
        /// texts above, for assembling usage text in code.
        /// </summary>
        protected const string PARAM_RESULTDS_USAGE = "[/resultdestds]=Data Source Name for result destination.\r\n\t";

        protected const string PARAM_RESULTPATH_USAGE = "[/resultxpath]=XPath for result destination field - if no destination is provided, result is returned to Result node only.\r\n\t";

        /// <summary>
        /// Static readonly, not ThreadStatic, so one instance of each is built at type
        /// initialisation and shared by all threads.
        /// </summary>
        internal static readonly QRulesParameter PARAM_RESULTDS_GUIDANCE = new QRulesParameter(PARAM_RESULTDS, "Data Source Name for result destination.");

        internal static readonly QRulesParameter PARAM_RESULTPATH_GUIDANCE = new QRulesParameter(PARAM_RESULTPATH, "XPath for result destination field - if no destination is provided, result is returned to Result node only.");

        protected const string PARAM_ASXML = "asxml";

        protected const string PARAM_EXCLUDESOURCEROOT = "excludesourceroot";

        protected const string PARAM_FILENAME = "filename";

        protected const string PARAM_FORMAT = "format";

        /// <summary>
        /// EOL is only another name for NEWLINE, so both always equal "\r\n".
        /// </summary>
        protected const string NEWLINE = "\r\n";

        protected const string EOL = NEWLINE;

        private const string QRULES_EMPTYSTRING = "";

        protected const string NEWLINEWTAB = "\r\n\t";

        /// <summary>
        /// Lower-case "true" and "false" are the XML Schema boolean spellings. Boolean.ToString
        /// returns "True" and "False", which do not match them.
        /// </summary>
        public const string SUCCESS_TRUE = "true";

        public const string SUCCESS_FALSE = "false";

        #endregion

        #region (private) Copy Table consts

        /// <summary>
        /// {0} is a prefix in front of "Table", so a prefix P gives the command name PTable. {1}
        /// fills the verb in the /empty description. The failure messages below take the same kind
        /// of verb in their own {0}.
        /// </summary>
        private const string COPYTABLE_ERROR_USAGE =
            @"Usage is: 

{0}Table 
	[/dsnamesrc=Data Source Name (Source)] 
	/tablesrc=XPath to Table (Source) 
	/rowsrc=Relative XPath from Table to Row (Source) 
	[/dsnamedest=Data Source Name (Destination)] 
	/tabledest=XPath to Table (Destination) 
	/rowdest=Relative XPath from Table to Row (Destination) 
	[/empty=Clear the destination table before {1} (yes | no)][/xpathdest=Full unfiltered XPath to destination row(used when tabledest is repeating and contains filters)] 
	";

        private const string COPYTABLE_ERROR_FAILED_TO_SELECT_SOURCE_TABLE = "Failed to select the source table to {0} from.";

        private const string COPYTABLE_ERROR_FAILED_TO_SELECT_DESTINATION_TABLE = "Failed to select the destination table to {0} to.";

        private const string COPYTABLE_ERROR_FAILED_TO_SELECT_SOURCE_ROW = "Failed to select the source row to {0} from.";

        private const string COPYTABLE_ERROR_FAILED_TO_SELECT_DESTINATION_ROW = "Failed to select the destination row to {0} to.";

        /// <summary>
        /// Source and destination rows must have the same number of elements and attributes.
        /// </summary>
        private const string COPYTABLE_ERROR_STRUCTURE_MISMATCH = "The table row of the source and destination must contain the same number of elements and attributes.";

        /// <summary>
        /// Tables with groups inside their rows are not supported.
        /// </summary>
        private const string COPYTABLE_ERROR_DEEP_TABLES = "Copy Table does not work with tables containing groups. Instead, use the Insert command and then XPath or SetValue to populate your values.";

        private const string COPYTABLE_ERROR_FAILED_TO_ADD = "Failed to add copied rows to destination table.";

        /// <summary>
        /// Reported when rows cannot be removed from the source table.
        /// </summary>
        private const string COPYTABLE_ERROR_FAILED_TO_DELETE = "Failed to empty rows from source table.";
        #endregion

        #region (protected internal) Trig consts

        /// <summary>
        /// {0} is the name of the parameter that must be rad or deg.
        /// </summary>
        private const string TRIG_INCORRECT_TYPE = "{0} parameter can only be rad (for radians) or deg (for degrees).";

        /// <summary>
        /// 180 divided by pi: radians times this gives degrees, so 0.785398 becomes about 45. A
        /// double holds about 15 to 17 significant digits, so the literal's extra digits are
        /// rounded away at compile time.
        /// </summary>
        protected const double TRIG_DEGREE_MULITPLIER = 57.2957795130823208767981548141052;

        /// <summary>
        /// Pi divided by 180, the inverse of the multiplier above: 90 degrees times this gives
        /// about 1.5708 radians.
        /// </summary>
        protected const double TRIG_RADIANS_MULTIPLIER = 0.017453292519943295769236907684886;
        #endregion

        #region (private) Delete consts

        /// <summary>
        /// /dsname is optional.
        /// </summary>
        private const string DELETE_ERROR_USAGE =
            @"Usage is: 

Delete 
	[/dsname=Data Source Name] 
	/xpath=XPath to Node(s)";
        private const string DELETE_ERROR_MISSING_NODE = "Could not locate field to delete."; 
        #endregion

        #region (private) ExecuteAction consts

        private const string EXECUTEACTION_ERROR_USAGE =
            @"Usage is: 

ExecuteAction 
	/action=Action 
	[/xmltoedit=Name of xmlToEdit object]";
        /// <summary>
        /// {0} is the action text, shown in double quotes.
        /// </summary>
        private const string EXECUTEACTION_ERROR_INVALID_ACTIONTYPE = @"""{0}"" is not a valid action."; 
        #endregion

        #region (private) GenerateGuid consts

        /// <summary>
        /// The four formats are the Guid.ToString specifiers: N is 32 bare digits, D is hyphenated,
        /// B adds braces and P adds parentheses.
        /// </summary>
        private const string GENERATEGUID_ERROR_USAGE =
            @"Usage is: 

GenerateGuid 
	[/format=Format]";
        private const string GENERATEGUID_ERROR_FORMAT = "GenerateGuid Format must be one of the following: N, D, B or P"; 
        #endregion

        #region (private) GetUserName consts

        private const string GETUSERNAME_ERROR_USAGE =
            @"Usage is: 

GetUserName";
        #endregion

        #region (private) RemoveDbxlPi consts

        private const string REMOVEDBXLPI_ERROR_USAGE =
            @"Usage is: 

RemoveDbxlPi
	[/dsname=data source to remove PI from]";
        #endregion

        #region (private) SubmitToDbxl consts

        /// <summary>
        /// Each xpath parameter names a field to read a value from. The text says doctypexpath,
        /// namexpath, authorxpath and descxpath override their plain counterparts. The two result
        /// xpaths receive the DocID and RefID after a successful submit.
        /// </summary>
        private const string SUBMITTODBXL_ERROR_USAGE =
            @"Usage is: 

SubmitToDbxl 
	/submit=DBXL Submit Adapter Name 
	[/doctype=Document type name]
	[/docid=]
	[/key=]
	[/user=User name for use with SubmitAsUser connection 
	][/name=Name] 
	[/author=Author] 
	[/desc=Description]
	[/dsname=Data source to submit]
	[/timeout=Number of Seconds] 
	[/xpath=XPath to XML-tree node(s) to submit]
	[/doctypexpath=Relative XPath to submit DocType value (overrides /doctype param)]
	[/docidxpath=Relative XPath to submit DocID value]
	[/keyxpath=Relative XPath to submit key value]
	[/namexpath=Relative XPath to Name value (overrides /name param)]
	[/authorxpath=Relative XPath to Author value (overrides /author param)]
	[/descxpath=Relative XPath to Description value (overrides /desc param)]
	[/resultdocidxpath=Relative XPath to store DocID value returned from successful submit]
	[/resultrefidxpath=Relative XPath to store RefID value returned from successful submit]";

        private const string SUBMITTODBXL_ERROR_FAILED_TO_SELECT_NODESET = "Failed to select the XML-tree node(s).";

        private const string SUBMITTODBXL_ERROR_FAILED_TO_SELECT_NODE_DOCID = "Failed to select the DocID node.";

        private const string SUBMITTODBXL_ERROR_FAILED_TO_SELECT_NODE_KEY = "Failed to select the Key node.";

        private const string SUBMITTODBXL_ERROR_FAILED_TO_SELECT_NODE_DOCTYPE = "Failed to select the DocType node.";

        private const string SUBMITTODBXL_ERROR_FAILED_TO_SELECT_NODE_NAME = "Failed to select the Name node.";

        private const string SUBMITTODBXL_ERROR_FAILED_TO_SELECT_NODE_AUTHOR = "Failed to select the Author node.";

        private const string SUBMITTODBXL_ERROR_FAILED_TO_SELECT_NODE_DESC = "Failed to select the Description node.";

        private const string SUBMITTODBXL_ERROR_FAILED_TO_SELECT_NODE_RESULTDOCID = "Failed to select the Result DocID node.";

        private const string SUBMITTODBXL_ERROR_FAILED_TO_SELECT_NODE_RESULTREFID = "Failed to select the Result RefID node.";

        /// <summary>
        /// Three texts for a submit adapter set to the wrong web method. Submit keys require
        /// SubmitDocumentWithKey, a named user requires SubmitDocumentAsUser, and neither requires
        /// SubmitDocument.
        /// </summary>
        private const string SUBMITTODBXL_ERROR_INCORRECT_SUBMIT_ADAPTER_SUBMITDOCUMENTWITHKEY = "The submit adapter must use the SubmitDocumentWithKey web method when using submit keys.";

        private const string SUBMITTODBXL_ERROR_INCORRECT_SUBMIT_ADAPTER_SUBMITDOCUMENTASUSER = "The submit adapter must use the SubmitDocumentAsUser web method when submitting as a specific user.";

        private const string SUBMITTODBXL_ERROR_INCORRECT_SUBMIT_ADAPTER_SUBMITDOCUMENT = "The submit adapter must use the SubmitDocument web method when not using submit keys or submitting as another user.";
        #endregion

        #region Error messages

        /// <summary>
        /// Errors shared across commands. The protected internal ones can also be reached by other
        /// types in the assembly.
        /// </summary>
        private const string ERROR_MISSING_SUBMIT_ADAPTER = "Error: The specified DBXL Submit Adapter is not present.";

        private const string ERROR_MISSING_2DS = "Error: The specified secondary DOM is not present.";

        private const string ERROR_MISSING_DATA_CONNECTION = "Error: The specified data connection is not present.";

        protected internal const string ERROR_FAILED_FILE_LOAD = "Error: Failed to load the specified file.";

        private const string ERROR_INVALID_XPATH = "Error: No nodes were found using the specified XPath.";

        private const string ERROR_MISSING_REQUIRED_ATTRIBUTES = "Error: The required attributes are missing: 'qRulesFilename' and 'qRulesLink'.";

        /// <summary>
        /// {0} is the URL that could not be reached.
        /// </summary>
        private const string ERROR_DESTINATION_NOT_REACHABLE = "Error: Cannot access URL '{0}'.";

        /// <summary>
        /// {0} is the name of the command refused outside a client form.
        /// </summary>
        protected internal const string ERROR_CLIENT_ONLY_COMMAND = "Error: The {0} command is only availble in client forms.";

        protected internal const string ERROR_FAILED_TO_SELECT_SOURCE = "Failed to select the source node.";

        protected internal const string ERROR_FAILED_TO_SELECT_DESTINATION = "Failed to select the destination node.";

        private const string ERROR_RESULT_RETURNED_ONLY_TO_RESULT_NODE = "Result has been returned to the result node.";

        protected internal const string ERROR_VALUE_NOT_A_NUMBER = "Value provided cannot be converted to a number.";

        private const string ERROR_XPATH_FOR_DEST = "An XPath must be provided for the destination node.";
        #endregion //Error messages

        #region QdImage constants

        /// <summary>
        /// Each path matches any attribute whose local name starts with the given text, whatever
        /// its namespace prefix. A longer name with the same start also matches.
        /// </summary>
        internal const string QDIMAGE_ATTRIBUTE_XPATH_QRULESFILENAME = "@*[starts-with(local-name(), 'qRulesFilename')]";

        internal const string QDIMAGE_ATTRIBUTE_XPATH_QRULESLINK = "@*[starts-with(local-name(), 'qRulesLink')]"; 
        #endregion

        #region CAML query constants

        /// <summary>
        /// Both paths below start at the root without a version filter, so they read the Form
        /// attributes whatever the version.
        /// </summary>
        private const string NORREVIK_RULES_DATA_SOURCE = "NorrevikRules";

        private const string NORREVIK_RULES_USE_WEB_SERVICES_XPATH = "/NorrevikRules/Form/@useWebServices";

        private const string NORREVIK_RULES_USE_BROWSER_API_XPATH = "/NorrevikRules/Form/@useBrowserApi"; 
        #endregion

        #region (protected internal static)

        /// <summary>
        /// ThreadStatic, like FormHost below, so each thread holds its own InfoPath Application. On
        /// any thread that has not assigned it, the field reads null.
        /// </summary>
        [ThreadStatic]
        protected internal static Application Application;

        /// <summary>
        /// Per-thread form host; it is null on any thread that has not set it.
        /// </summary>
        [ThreadStatic]
        protected internal static XmlFormHostItem FormHost; 
        #endregion

        #region (private) Variables for Save to SharePoint custom error messages

        /// <summary>
        /// The full SaveToSharePoint usage. Per the text, /async applies only in the filler and is
        /// ignored in the browser. Progress goes to /xpathprog in the main source unless
        /// /dsnameprog is set. /uniquename defaults to true, and /timeout applies per file only in
        /// non-async filler mode.
        /// </summary>
        private const string SAVETOSHAREPOINT_ERROR_USAGE =
                @"Usage is: 

SaveToSharePoint 
	/url=SharePoint Library URL 
	[/dsname=Data Source Name] 
	/xpath=XPath to Picture(s) or Attachment(s)
	[/name=Name for file (extension will be added by qRules)]
	[/namexpath=Relative XPath for name field -- not available for /async]
	[/overwrite=Overwrite existing file if name is specified (yes | no) -- default is no. Not available if /dsnamews is specified.]
	[/async=Filler Only - upload asynchronously to prevent blocking user while filling out form (yes | no) -- default is no. Ignored if command is used in browser.]
	[/dsnameprog=If uploading async, data source name for progress node - defaults to Main if not specified.]
	[/xpathprog=If uploading async, xpath for node to report progress to. Main data source assumed if /dsnameprog not specified.]
	[/dsnamews=Data Connection Name for Copy web service.]
	[/dsurl=Site URL for Copy web service data connection. Use only if the data connection should have its url changed.]
	[/clear=(yes | no)- indicates whether to clear the attachment field on successful upload. Default is yes.]
	[/uniquename=(boolean, true by default) - Prepend date and time information to file names to provide unique names][/timeout=(number, uses the connection's current value if unspecified) The maximum timeout (in seconds) for saving each individual file to SharePoint; only used in Filler mode non-async]";

        private const string SAVETOSHAREPOINT_ERROR_FAILED_TO_SAVE = "Failed to save to SharePoint. URL = '{0}'.";

        private const string SAVETOSHAREPOINT_ERROR_FAILED_TO_COPY = "Failed to save to SharePoint. The copy web service returned an error. Error code \"{0}\".  Error message \"{1}\".";

        private const string SAVETOSHAREPOINT_ERROR_FAILED_TO_COPY_UNKNOWN_ERROR = "Failed to save to SharePoint. The copy web service failed for unknown reasons.";

        private const string SAVETOSHAREPOINT_ERROR_FAILED_TO_CLEAR_NODE = "Failed to clear node: {0}.";

        private const string SAVETOSHAREPOINT_FILE_EXISTS = "File already exists and overwrite is set to no.";

        private const string SAVETOSHAREPOINT_ERROR_FAILED_CHECK = "Failed while checking for existing file: {0}";

        /// <summary>
        /// Reported when the progress or file-name XPath selects nothing usable.
        /// </summary>
        private const string SAVETOSHAREPOINT_ERROR_INVALID_PROGRESS_NODE = "Invalid progress node XPath.";

        private const string SAVETOSHAREPOINT_ERROR_INVALID_FILENAME_NODE = "Invalid file name node XPath."; 
        #endregion

        #region Sorttable constants

        /// <summary>
        /// Per the text, /order takes asc or desc and /type takes text or number.
        /// </summary>
        private const string SORTTABLE_ERROR_USAGE =
			@"Usage is: 

SortTable 
	[/dsname=Data Source Name] 
	/row=XPath to Table Row 
	/compare=Relative XPath to Compare Field 
	[/order=Sort Order (asc | desc)] 
	[/type=Data Type (text | number)]";
	
        private const string SORTTABLE_ERROR_FAILED_TO_SELECT_TABLE = "Failed to select the table to sort.";

        private const string SORTTABLE_ERROR_FAILED_TO_SELECT_ROW = "Failed to select the row to sort.";

        private const string SORTTABLE_ERROR_FAILED_TO_SELECT_FIELD = "Failed to select the comparison field: ";

        /// <summary>
        /// /compare, /order and /type are comma lists paired by position. With /compare=a,b and
        /// /order=asc,desc, the counts agree. With /compare=a,b and /order=asc, they do not, and
        /// this message is returned.
        /// </summary>
        private const string SORTTABLE_ERROR_SORT_FIELD_COUNT_MISMATCH = "Parameter count mismatch for RelativeXPathToCompareField, SortOrder, and DataType.\nPlease verify each parameter has the same number of comma-separated values.";

        private const string SORTTABLE_ERROR_INVALID_ORDER = "Optional order parameter has invalid value. This parameter, if included, should be set to ASC or DESC.";
        #endregion

        #region (private) Fields

        /// <summary>
        /// Per-thread navigator. ThreadStatic makes each thread see its own value, so one thread's
        /// command cannot overwrite another's.
        /// </summary>
        [ThreadStatic]
        private static XPathNavigator domQRules;

        /// <summary>
        /// Per-thread command text.
        /// </summary>
        [ThreadStatic]
        private static string g_Command;

        /// <summary>
        /// Per-thread last result.
        /// </summary>
        [ThreadStatic]
        private static string g_LastResult;

        /// <summary>
        /// Per-thread parameter map. Like the other ThreadStatic fields, it is null on a thread
        /// that has not assigned it.
        /// </summary>
        [ThreadStatic]
        private static Dictionary<string, string> g_Parameter;

        /// <summary>
        /// Dispatcher for the main thread
        /// </summary>
        private static Dispatcher mainDispatcher;

        //various file creation variables     
        private static List<AsyncFile> asyncFileList;

        /// <summary>
        /// Variables for progress 
        /// </summary>
        private static XPathNavigator progressNode;

        /// <summary>
        /// Not ThreadStatic, so this and the fields below hold one value shared by every thread.
        /// </summary>
        private static int processedNodeCount;

        /// <summary>
        /// Shared error count.
        /// </summary>
        private static int errorCount;

        /// <summary>
        /// Shared flag, not per thread.
        /// </summary>
        private static bool isRunningAsync;

        /// <summary>
        /// Shared link text.
        /// </summary>
        private static string link;

        /// <summary>
        /// A static string, not a const, so its text can be set at run time. With no initializer
        /// here, it starts as null.
        /// </summary>
        private static string RELINK_ERROR_USAGE;
        /// <summary>
        /// Shared flags and name, not per thread.
        /// </summary>
        private static bool isInside;
        private static string origFileName;
        /// <summary>
        /// The initializer runs once at type initialisation. That works only because the field is
        /// not ThreadStatic: adding ThreadStatic would leave it false on every thread except the
        /// one that ran the initializer.
        /// </summary>
        private static bool _extendedErrorMessages = true;
        /// <summary>
        /// Defaults to false and, like the field above, is shared by all threads.
        /// </summary>
        private static bool _useBrowserAPIs = false;
        #endregion

        #region (abstract explicit)

        /// <summary>
        /// Entry point each concrete command implements. Because it is internal abstract, only
        /// types in this assembly can override it, so only they can be concrete subclasses.
        /// </summary>
        internal abstract void Run();
        #endregion
    }
}
