/*
 * Holds the shared state and fixed text for a static command set that works on InfoPath forms:
 * usage and error messages, XPath expressions into a rules data source, XML templates for new
 * documents, and the application, form-host and navigator references the commands act on. Every
 * member is const or static, so one set of values is shared by all callers in the application
 * domain. Any code that reads the static references must run after they are assigned. Many
 * messages contain {0} or {1} slots and must go through String.Format before they are shown. The
 * XPaths built from QRULES_WITH_FILTER select nodes only when the rules root carries the matching
 * version attribute.
 */
namespace Norrevik.Tools.RulesLibrary
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Xml.XPath;
    using System.Xml.Xsl;
    using Microsoft.Office.InfoPath;

    ///<summary>
    ///<para>
    ///Commands class encapsulates all the Commands.
    ///</para>
    /// <list type="CommandList">;
    /// <item>DateAdd</item>
    /// <item>Encode</item>
    /// <item>Encrypt</item>
    /// <item>Decrypt</item>
    /// <item>DecodeBase64</item>
    /// <item>DateDiff</item>
    /// <item>Delete</item>
    /// <item>DeleteFromSharePoint</item>
    /// <item>DelimitedList</item>
    /// <item>ExecuteSqlQuery</item>
    /// <item>FilterOwssvr</item>
    /// <item>FormatDate</item>
    /// <item>GetAttachmentAttribute</item>
    /// <item>GetDayOfYear</item>
    /// <item>GetEnvironment</item>
    /// <item>GetErrorCount</item>
    /// <item>GetFileName</item>
    /// <item>GetFullDateTime</item>
    /// <item>GetUserName</item>
    /// <item>GetValue</item>
    /// <item>GetWeekDay</item>
    /// <item>GetXml</item>
    /// <item>Insert</item>
    /// <item>InsertPi</item>
    /// <item>Print</item>
    /// <item>QueryData</item>
    /// <item>RemovePI</item>
    /// <item>Replace</item>
    /// <item>ResetDbxlVersion</item>
    /// <item>SaveToSharePoint</item>
    /// <item>SaveToDbxl</item>
    /// <item>SetFocus</item>
    /// <item>SetValue</item>
    /// <item>SubmitToSharePointList</item>
    /// <item>SubmitToDbxl</item>
    /// <item>SwapDomWithDocument</item>
    /// <item>Transform</item>
    /// </list>
    /// </summary>
    internal partial class Commands
    {
        /// <summary>
        /// Static and without initializers, so this field and the two below start as null. Whatever
        /// value a command stores here stays for later calls in the same application domain until
        /// something overwrites it.
        /// </summary>
        private static System.Uri origUri;
        private static string origListName;
        private static string origAttName;
        /// <summary>
        /// Bracketed parameters are optional. /sourcepath is the one parameter shown without
        /// brackets, so this text presents it as required. By the text, /destds and /destpath only
        /// matter when /asxml is true, and both /asxml and /excluderoot default to true. A call
        /// that gives only /sourcepath therefore treats the decoded string as XML and inserts
        /// everything except its root.
        /// </summary>
        private const string DECODEBASE64_ERROR_USAGE = "Usage is:\r\n\r\nDecodeBase64\r\n\t[/sourceds=Name of the data source where the Base64 data is located]\r\n\t/sourcepath=XPath of the location of the Base64 data\r\n\t[/destds=Data source where the decoded XML should be deposited (if using asxml=true)]\r\n\t[/destpath=XPath of the location where the decoded XML should be deposited (if using asxml=true)]\r\n\t[/asxml=(boolean) Convert the decoded string to XML and insert it into one of the form's data sources (true by default)]\r\n\t[/excluderoot=(boolean) When treating the decoded string as XML, inserts everything except the XML root into the destination location (true by default)]";
        /// <summary>
        /// Both /dsname and /sql appear without brackets, so both are presented as mandatory. The
        /// bracketed part after /sql is a sample value for that parameter, not a separate optional
        /// argument.
        /// </summary>
        private const string EXECUTESQLQUERY_ERROR_USAGE = "Usage is: \r\n\r\nExecuteSqlQuery \r\n\t/dsname=SQL Data Source Name \r\n\t/sql=SQL to execute[i.e. 'Exec AdventureWorks.dbo.GetCustomer @customerId = 12345']\r\n\t";
        /// <summary>
        /// This text and the two below separate three failures: a data source that cannot be found,
        /// a connection that is not a SQL connection, and any other error. Only the last has a {0}
        /// slot.
        /// </summary>
        private const string EXECUTESQLQUERY_DATASOURCE_NOT_FOUND_ERROR = "Data Source not found.";
        private const string EXECUTESQLQUERY_UNSUPPORTED_CONNECTION_TYPE_ERROR = "ExecuteSqlQuery is only for use with SQL data connections";
        private const string EXECUTESQLQUERY_ERROR = "ExecuteSqlQuery error: {0}";
        /// <summary>
        /// Public and static in an internal class, so any code in the assembly can read or replace
        /// it. It is null until assigned.
        /// </summary>
        public static string FormUri;
        /// <summary>
        /// The command name begins with a {0} slot, so this text must be formatted before display.
        /// Formatted with an empty string, the first command line reads just GetTermSetIds. The
        /// same leading-slot pattern appears in GETTERMSBYLABEL_ERROR_USAGE and
        /// GETTERMSETS_ERROR_USAGE.
        /// </summary>
        private const string GETTERMSETIDS_ERROR_USAGE = "Usage is: \r\n\r\n{0}GetTermSetIds \r\n\t[/list=Name of list to containing managed metadata columns]\r\n\t[/dsnamesrc=GetList data connection]\r\n\t[/dsnamedest=GetTermSet data connection]\r\n\t[/timeout=connection timeout]\r\n\t";
        private const string GETTERMSETIDS_ERROR = "General error";
        private const string GETTERMSETIDS_ERROR_NOTSUPPORTED = "GetTermSetIds is not supported on SharePoint 2007";
        /// <summary>
        /// Both /dsname and /user are bracketed, so this text presents a call with no parameters as
        /// valid.
        /// </summary>
        private const string GETUSERPROFILE_ERROR_USAGE = "Usage is: \r\n\r\nGetUserProfileByName [/dsname=GetUserProfileByName data source] [/user=useralias]";
        private const string GETUSERPROFILE_ERROR_NOTSUPPORTED = "GetUserProfileByName not supported on SharePoint 2007";
        private const string GETUSERPROFILE_ERROR_DSERROR = "The data source schema is invalid for use with GetUserProfileByName";
        /// <summary>
        /// The {0} slot takes the user name that was looked up.
        /// </summary>
        private const string GETUSERPROFILE_ERROR_USERNOTFOUND0 = "Username '{0}' not found";
        /// <summary>
        /// A PropertyData element in the user-profile service namespace with every child empty. It
        /// has a single empty Value nested under Values and then ValueData. The attributes use
        /// single quotes, so the text can be embedded and parsed as written, with the namespace
        /// declared on the root.
        /// </summary>
        private const string emptyXml = @"<tns:PropertyData xmlns:tns='http://microsoft.com/webservices/SharePointPortalServer/UserProfileService'><tns:IsPrivacyChanged/><tns:IsValueChanged/><tns:Name/><tns:Privacy/><tns:Values><tns:ValueData><tns:Value/></tns:ValueData></tns:Values></tns:PropertyData>";
        private const string GETTERMPATH_ERROR_USAGE = "Usage is: \r\n\r\nGetTermPath /termId=GUID for term Id [/pathsep=Indicate an optional path separator instead of the default semi-colon]\r\n\t";
        private const string GETTERMPATH_ERROR = "General error";
        /// <summary>
        /// These four namespace URIs are identifiers, not addresses to fetch. XML namespace
        /// matching compares them as exact strings, so changing any character, including the
        /// trailing slash, stops nodes in that namespace from matching.
        /// </summary>
        private const string SHAREPOINT_TAXONOMY_NAMESPACE = "http://schemas.microsoft.com/sharepoint/taxonomy/soap/";
        private const string SHAREPOINT_SOAP_NAMESPACE = "http://schemas.microsoft.com/sharepoint/soap/";
        private const string QRULES_TAXONOMY_NAMESPACE = "http://norrevik.com/schemas/qrules/taxonomy/";
        private const string DFS_NAMESPACE = "http://schemas.microsoft.com/office/infopath/2003/dataFormSolution";
        /// <summary>
        /// Like GETTERMSETIDS_ERROR_USAGE, this text needs String.Format to fill its leading {0}
        /// before display.
        /// </summary>
        private const string GETTERMSBYLABEL_ERROR_USAGE = "Usage is: \r\n\r\n{0}GetTermsByLabel \r\n\t";
        private const string GETTERMSBYLABEL_ERROR = "General error";
        private const string GETTERMSETS_ERROR_USAGE = "Usage is: \r\n\r\n{0}GetTermSets \r\n\t[/dsnamesrc=GetTermSet data connection]\r\n\t[/dsnamedest=destination source]\r\n\t[/timeout=connection timeout]\r\n\t";
        private const string GETTERMSETS_ERROR = "General error";
        private const string GETTERMSETS_ERROR_NOTSUPPORTED = "GetTermSets is not supported on SharePoint 2007";
        private const string GETTERMSETS_ERROR_NORESULTS = "GetTermSets returned no result";
        /// <summary>
        /// Both parameters are optional. The text states that an omitted /version resets to a blank
        /// version.
        /// </summary>
        private const string RESETDBXLVERSION_ERROR_USAGE = "Usage is: \r\n\r\nResetDbxlVersion \r\n\t[/version=Version to reset to, blank if not specified][/dsname=Data source to insert the processing instruction]";
        private const string RESETDBXLVERSION_ERROR_NO_DBXL_PI = "The XML has no DBXL Processing Instructions";
        /// <summary>
        /// Target name of a processing instruction. XML processing-instruction targets are
        /// case-sensitive, so a lookup by this name matches only this exact spelling.
        /// </summary>
        private const string NORREVIK_DBXL_PI_NAME = "NorrevikDBXL";
        /// <summary>
        /// The usage text itself states the limits: full trust and client forms only.
        /// OPENURLINBROWSER_ERROR_ENVIRONMENT repeats the client-only rule as an error.
        /// </summary>
        private const string OPENURLINBROWSER_ERROR_USAGE = "Usage is: \r\n\r\nOpenUrlInBrowser \r\n\t/url=URL to open in default browser (requires full trust, client forms only)";
        private const string OPENURLINBROWSER_ERROR = "OpenUrlInBrowser error: {0}";
        private const string OPENURLINBROWSER_ERROR_ENVIRONMENT = "OpenUrlInBrowser is only available in client forms.";
        /// <summary>
        /// These four texts follow the same structure as the ExecuteSqlQuery texts. /where carries
        /// a whole WHERE clause, as the bracketed sample shows, rather than a bare condition.
        /// </summary>
        private const string MODIFYSQLQUERY_ERROR_USAGE = "Usage is: \r\n\r\nModifySqlQuery \r\n\t/dsname=SQL Data Source Name \r\n\t/where=Where clause for SQL Command[i.e. 'Where Sales >= 12345']\r\n\t";
        private const string MODIFYSQLQUERY_DATASOURCE_NOT_FOUND_ERROR = "Data Source not found.";
        private const string MODIFYSQLQUERY_UNSUPPORTED_CONNECTION_TYPE_ERROR = "ModifySQLQuery is only for use with SQL data connections";
        private const string MODIFYSQLQUERY_ERROR = "ModifySqlQuery error: {0}";
        /// <summary>
        /// /date is bracketed and therefore optional.
        /// </summary>
        private const string GETDAYOFYEAR_ERROR_USAGE = "Usage is: \r\n\r\nGetDayOfYear \r\n\t[/date=date to return day of year for] ";
        private const string GETDAYOFYEAR_ERROR_FAILED_TO_GET_DAY = "Failed to get day of year for date.";
        /// <summary>
        /// /id and /xpath are the only parameters shown without brackets.
        /// ATTACHTOSHAREPOINTLIST_URL_NOT_SPECIFIED adds a further rule: for forms of the kind it
        /// names, one of /dsname or /url must be supplied. /uniqueName takes yes or no.
        /// </summary>
        private const string ATTACHTOSHAREPOINTLIST_ERROR_USAGE = "Usage is: \r\n\r\nAttachToSharePointList \r\n\t/dsname=Data Source For AddAttachment Method (SharePoint Lists Web Service) [/url=SharePoint Lists Web Service URL] [/guid=GUID for SharePoint List] /id=ID of list item to attach to /xpath=XPath to attachment field [/name=Name for file (extension will be added by qRules)][/uniqueName=Prepend date and time information to the file name to provide a unique name (yes | no)]";
        private const string ATTACHTOSHAREPOINTLIST_ERROR_FAILED_TO_ATTACH = "Failed to attach to list item.";
        private const string ATTACHTOSHAREPOINTLIST_ERROR_FAILED_TO_SELECT_NODE = "Failed to select attachment node.";
        private const string ATTACHTOSHAREPOINTLIST_ERROR_INVALID_GUID = "GUID provided is invalid.";
        private const string ATTACHTOSHAREPOINTLIST_ERROR_FROM_LIST = "An error occurred adding the attachment: {0}";
        private const string ATTACHTOSHAREPOINTLIST_ERROR_LIST_DOES_NOT_EXIST = "List specified does not exist: {0}";
        /// <summary>
        /// The {0} slot takes the list item id that could not be found.
        /// </summary>
        private const string ATTACHTOSHAREPOINTLIST_ERROR_ID_DOES_NOT_EXIST = "An error occurred adding the attachment: Item '{0}' does not exist. It may have been deleted by another user.";
        private const string ATTACHTOSHAREPOINTLIST_BLANK_FIELD = "The attachment field is blank.";
        private const string ATTACHTOSHAREPOINTLIST_INCORRECT_URL = "The provided url does not appear to be to the SharePoint lists web service.";
        private const string ATTACHTOSHAREPOINTLIST_URL_NOT_SPECIFIED = "The dsname or url parameter must be provided with IP2007 forms.";
        /// <summary>
        /// Composite format for a unique file name. Item 0 must be a DateTime or DateTimeOffset. It
        /// is written as four-digit year, month, day, 24-hour hour, minute and second, then five
        /// fractional-second digits, then an underscore, then item 1. The result is a 19-digit
        /// timestamp before the underscore, which sorts in time order as plain text.
        /// </summary>
        private const string ATTACHTOSHAREPOINTLIST_FORMAT = "{0:yyyyMMddHHmmssfffff}_{1}";
        /// <summary>
        /// Given the same two arguments as the unique format above, this one ignores item 0 and
        /// yields item 1 unchanged. Either format can therefore be passed to one String.Format call
        /// with identical arguments.
        /// </summary>
        private const string ATTACHTOSHAREPOINTLIST_FORMAT_DEFAULT = "{1}";
        /// <summary>
        /// Error text for an /id value that is not numeric.
        /// </summary>
        private const string ATTACHTOSHAREPOINTLIST_ERROR_INVALID_ID = "ID provided is not a valid numeric value";
        /// <summary>
        /// /submit is required. /url is bracketed and therefore optional.
        /// </summary>
        private const string CHANGESUBMITURL_ERROR_USAGE = "Usage is: \r\n\r\nChangeSubmitUrl \r\n\t/submit=Submit Adapter Name \r\n\t[/url=Path to Submit to]";
        /// <summary>
        /// Error text used when the library URL cannot be worked out from the form.
        /// </summary>
        private const string CHANGESUBMITURL_ERROR_CREATING_URL = "Error occurred trying to get SharePoint Library URL from form";
        /// <summary>
        /// Only /text is required. By the text, /decode defaults to false and /type to url, so a
        /// bare call URL-encodes. The two error texts below differ only by direction, and each has
        /// a {0} slot.
        /// </summary>
        private const string ENCODE_ERROR_USAGE = "Usage is: \r\n\r\nEncode \r\n\t/text=text to encode \r\n\t[/decode=Decodes the text (true | false) Defaults to false][/type=Encoding type (url | html | uri) Defaults to url]";
        private const string ENCODE_ERROR = "Could not encode text. Message {0}";
        private const string ENCODE_ERROR_DECODE = "Could not decode text. Message {0}";
        /// <summary>
        /// Only /xpath is required. /default names the value to return in the results node when the
        /// selection yields no value. GETVALUE_ERROR_BLANK_XPATH covers an empty /xpath.
        /// </summary>
        private const string GETVALUE_ERROR_USAGE = "Usage is: \r\n\r\nGetValue \r\n\t[/dsname=Data Source Name] \r\n\t/xpath=XPath to field to get value \r\n\t[/default=Default value to return to the results node if no value is returned]";
        private const string GETVALUE_ERROR_FAILED_TO_SELECT_NODE = "Failed to select field.";
        private const string GETVALUE_ERROR_BLANK_XPATH = "No /xpath provided for field selection.";
        /// <summary>
        /// /url is the only parameter. A blank value has its own message, separate from the
        /// formatted failure text that echoes the URL through {0}.
        /// </summary>
        private const string DELETEFROMSHAREPOINT_ERROR_USAGE = "Usage is: \r\n\r\nDeleteFromSharePoint \r\n\t/url=Item URL";
        private const string DELETEFROMSHAREPOINT_ERROR = "Error deleting from Sharepoint. URL = '{0}'.";
        private const string DELETEFROMSHAREPOINT_ERROR_BLANK_URL = "URL cannot be blank";
        /// <summary>
        /// The command takes no parameters. Its error text has a {0} slot for the failure detail.
        /// </summary>
        private const string GETFILENAME_ERROR_USAGE = "Usage is: \r\n\r\nGetFileName";
        private const string GETFILENAME_ERROR = "An error occurred trying to get the filename: {0}";
        private const string XMLLOCATION = "XmlLocation";
        /// <summary>
        /// The InfoPath solution processing instruction and three of its attributes: the template
        /// location, the solution version and the URN carried in name.
        /// </summary>
        private const string INFOPATH_PI_NAME = "mso-infoPathSolution";
        private const string INFOPATH_HREF_ATTRIBUTE = "href";
        private const string INFOPATH_SOLUTIONVER_ATTRIBUTE = "solutionVersion";
        private const string INFOPATH_URN_ATTRIBUTE = "name";
        /// <summary>
        /// The three relink parameter names line up with the three INFOPATH_*_ATTRIBUTE names
        /// above. The parameter names are not the same as the attribute names: version corresponds
        /// to solutionVersion and urn to name.
        /// </summary>
        private const string RELINK_COMMAND_NAME = "Relink";
        private const string RELINK_PARAMETER_HREF = "href";
        private const string RELINK_PARAMETER_VERSION = "version";
        private const string RELINK_PARAMETER_URN = "urn";
        private const string RELINK_ERROR_PINOTFOUND = "The mso-infoPathSolution processing instruction could not be found";
        /// <summary>
        /// The {0} slot echoes the rejected version string between single quotes.
        /// </summary>
        private const string RELINK_ERROR_INVALIDVERSION_FORMAT = "Invalid version number: '{0}'";
        /// <summary>
        /// Static and not const, with no initializer in this declaration, so it holds null until
        /// code assigns it. Anything that formats or shows it must run after that assignment.
        /// TRANSFORM_ERROR_USAGE is declared the same way.
        /// </summary>
        private static string RELINK_ERROR_USAGE;
        /// <summary>
        /// Static flags and a path start as false and null. They keep their last value between
        /// commands in the same application domain.
        /// </summary>
        private static bool isUpdate;
        private static bool isRepeatingRefresh;
        private static string repeatingGroupPathRefresh;
        /// <summary>
        /// Both parameters are required. CHANGECONNECTIONURL_ERROR has no placeholder and ends in a
        /// colon and a space, so its detail has to be appended by concatenation rather than
        /// String.Format.
        /// </summary>
        private const string CHANGECONNECTIONURL_USAGE = "ChangeConnectionUrl \r\n\t/dsname=Name of data connection where URL should be changed\r\n\t/url=New URL for the data connection";
        private const string CHANGECONNECTIONURL_UNKNOWNCONNECTIONTYPE = "ChangeConnectionUrl is not supported for this connection type";
        private const string CHANGECONNECTIONURL_ERROR = "An error occurred trying to change the connection URL: ";
        /// <summary>
        /// Error texts for the SaveToSharePoint path marked IPFS. They match the later
        /// SAVETOSHAREPOINT_* set except that this one adds SAVETOSHAREPOINT_IPFS_FILE_IS_FOLDER,
        /// for a name that already exists as a folder.
        /// </summary>
        private const string SAVETOSHAREPOINT_IPFS_ERROR_USAGE = "Usage is: \r\n\r\nSaveToSharePoint \r\n\t/url=SharePoint Library URL \r\n\t/xpath=XPath to Picture(s) or Attachment(s)[/name=Name for file (extension will be added by qRules)][/overwrite=Overwrite existing file if name is specified (yes | no) -- default is no. Not available if /dsnamews is specified.]";
        private const string SAVETOSHAREPOINT_IPFS_ERROR_FAILED_TO_SAVE = "Failed to save to SharePoint. URL = '{0}'.";
        /// <summary>
        /// Two slots: {0} is shown as the error code and {1} as the message, each inside escaped
        /// double quotes. The variant without slots covers a failure that reports neither.
        /// </summary>
        private const string SAVETOSHAREPOINT_IPFS_ERROR_FAILED_TO_COPY = "Failed to save to SharePoint. The copy web service returned an error. Error code \"{0}\".  Error message \"{1}\".";
        private const string SAVETOSHAREPOINT_IPFS_ERROR_FAILED_TO_COPY_UNKNOWN_ERROR = "Failed to save to SharePoint. The copy web service failed for unknown reasons.";
        private const string SAVETOSHAREPOINT_IPFS_ERROR_FAILED_TO_CLEAR_NODE = "Failed to clear node: {0}.";
        /// <summary>
        /// Error texts for an existing file when overwrite is no, and for a failure during the
        /// existence check.
        /// </summary>
        private const string SAVETOSHAREPOINT_IPFS_FILE_EXISTS = "File already exists and overwrite is set to no.";
        private const string SAVETOSHAREPOINT_IPFS_FILE_IS_FOLDER = "Folder already exists by that name.";
        private const string SAVETOSHAREPOINT_IPFS_ERROR_FAILED_CHECK = "Failed while checking for existing file: {0}";
        /// <summary>
        /// /xpath is required and /dsname is optional. There are two separate failures: selecting
        /// the field, and then setting focus on it.
        /// </summary>
        private const string SETFOCUS_ERROR_USAGE = "Usage is: \r\n\r\nSetFocus \r\n\t[/dsname=Data Source Name] \r\n\t/xpath=XPath to field to set focus";
        private const string SETFOCUS_ERROR_FAILED_TO_SELECT_TARGET = "Failed to select target field.";
        private const string SETFOCUS_ERROR_FAILED_TO_SET_FOCUS = "Failed to set focus.";
        /// <summary>
        /// Every amount is optional and signed, but DATEADD_ERROR_NOTHING_TO_DO requires at least
        /// one. For example, /days=-3 moves the date back three days. Each amount has its own
        /// whole-number error text below, so a value such as 1.5 is presented as invalid.
        /// </summary>
        private const string DATEADD_ERROR_USAGE = "Usage is: \r\n\r\nDateAdd \r\n\t[/dsname=Data Source Name] \r\n\t/xpath=XPath to starting Date or DateTime field \r\n\t[/seconds=(+/-) Seconds to add] \r\n\t[/minutes=(+/-) Minutes to add] \r\n\t[/hours=(+/-) Hours to add] \r\n\t[/days=(+/-) Days to add] \r\n\t[/weekdays=(+/-) Weekdays to add][/weeks=(+/-) Weeks to add] \r\n\t[/months=(+/-) Months to add] \r\n\t[/years=(+/-) Years to add]";
        private const string DATEADD_ERROR_FAILED_TO_SELECT_FIELD = "Failed to select the field specified by the XPath.";
        private const string DATEADD_ERROR_NOTHING_TO_DO = "You must specify at least one part to add to the date.";
        /// <summary>
        /// Error text used when the selected field does not hold a valid Date or DateTime value.
        /// </summary>
        private const string DATEADD_ERROR_INVALID_DATE = "The field does not contain a valid Date or DateTime value.";
        private const string DATEADD_ERROR_INVALID_SECONDS = "The value specified for Seconds is not a valid whole number value.";
        private const string DATEADD_ERROR_INVALID_MINUTES = "The value specified for Minutes is not a valid whole number value.";
        private const string DATEADD_ERROR_INVALID_HOURS = "The value specified for Hours is not a valid whole number value.";
        private const string DATEADD_ERROR_INVALID_DAYS = "The value specified for Days is not a valid whole number value.";
        private const string DATEADD_ERROR_INVALID_WEEKDAYS = "The value specified for Days is not a valid whole number value.";
        private const string DATEADD_ERROR_INVALID_WEEKS = "The value specified for Weeks is not a valid whole number value.";
        private const string DATEADD_ERROR_INVALID_MONTHS = "The value specified for Months is not a valid whole number value.";
        private const string DATEADD_ERROR_INVALID_YEARS = "The value specified for Years is not a valid whole number value.";
        /// <summary>
        /// /inner and /outer are both yes-or-no switches, and the text marks outer as the default.
        /// A call that sets neither therefore returns the node's outer XML.
        /// </summary>
        private const string GETXML_ERROR_USAGE = "Usage is: \r\n\r\nGetXml \r\n\t[/dsname=Data Source Name] \r\n\t[/inner=Get Inner XML of Node (yes | no)]\r\n\t[/outer=Get Outer XML of Node (yes | no)] (Default)\r\n\t/xpath=XPath to field to get \r\n\t";
        private const string GETXML_ERROR_FAILED_TO_SELECT_SOURCE = "Failed to select source field.";
        private const string GETXML_ERROR_FAILED_TO_SET_VALUE = "Failed to set return value";
        /// <summary>
        /// The command works only in full-trust forms, as the usage and failure texts say.
        /// /dialog=(no) shows no as the value for the dialog switch.
        /// </summary>
        private const string PRINT_ERROR_USAGE = "Usage is: \r\n\r\nPrint (Works with Full Trust forms only) \r\n\t[/dialog=(no). Show print dialog box]";
        private const string PRINT_ERROR_FAILED_TO_PRINT = "Failed to print. If your form template is already Full Trust, please check for printer issues.";
        /// <summary>
        /// /dsname is required. /url and /timeout are optional, and /timeout is a number of
        /// seconds.
        /// </summary>
        private const string QUERYDATA_ERROR_USAGE = "Usage is: \r\n\r\nQueryData \r\n\t/dsname=Data Source Name \r\n\t[/url=Service or Resource Url \r\n\t[/timeout=Number of Seconds] \r\n\t";
        /// <summary>
        /// QueryData separates a data source that cannot be found from a connection type it does
        /// not support.
        /// </summary>
        private const string QUERYDATA_DATASOURCE_NOT_FOUND_ERROR = "Data Source not found.";
        private const string QUERYDATA_UNSUPPORTED_CONNECTION_TYPE_ERROR = "QueryData not supported for this connection type";
        /// <summary>
        /// /id is an XPath. For a repeating group it is relative to the repeating node. /mode is
        /// Report or Update and defaults to Report.
        /// </summary>
        private const string REFRESHSHAREPOINTLISTITEMS_ERROR_USAGE = "Usage is: \r\n\r\nRefreshSharePointListItems \r\n\t/dsname=Data source name (owssvr XML connection) /id=XPath to Id field(s) for SharePoint List Id (relative path for repeating) /mapping=Mapping Adapter name[/mode=Report|Update(default is Report)]";
        private const string REFRESHSHAREPOINTLISTITEMS_INVALID_LIST_ID = "Failed to select node for SharePoint List Id";
        /// <summary>
        /// The lookup for this attribute matches by name prefix; see
        /// SHAREPOINTLISTITEM_ATTRIBUTE_XPATH_QRULESLASTMODIFIED.
        /// </summary>
        private const string REFRESHSHAREPOINTLISTITEMS_UNABLE_TO_FIND_LASTMODIFIED_ATT = "Unable to find qRulesLastModified attribute.";
        /// <summary>
        /// Each message here with a {0} slot names the item, node or XPath that failed.
        /// </summary>
        private const string REFRESHSHAREPOINTLISTITEMS_UNABLE_TO_UPDATE_RT_NODE = "Unable to update rich text node for item {0}.";
        private const string REFRESHSHAREPOINTLISTITEMS_ERROR_FAILED_TO_REFRESH = "Failed to refresh list items: {0}";
        private const string REFRESHSHAREPOINTLISTITEMS_ERROR_FAILED_TO_GET_NODE = "Failed to get node: {0}";
        private const string REFRESHSHAREPOINTLISTITEMS_ERROR_INVALID_ID_XPATH = "Could not select id node: {0}";
        /// <summary>
        /// Reported when the parameters select no list items at all, rather than raised as a
        /// selection failure.
        /// </summary>
        private const string REFRESHSHAREPOINTLISTITEMS_NOTHING_TO_REFRESH = "No list items to refresh. Verify parameters are correct.";
        /// <summary>
        /// Static state for the submit path, separate from the refresh pair above. It likewise
        /// starts false and null and persists between calls.
        /// </summary>
        private static bool isRepeatingSubmit;
        private static string repeatingGroupPathSubmit;
        private const string CLEARERRORS_ERROR_USAGE = "Usage is: \r\n\r\nClearErrors";
        /// <summary>
        /// Only /xpath is required. /space is Before, After or Both and sets where a space goes
        /// around the separator.
        /// </summary>
        private const string DELIMITEDLIST_ERROR_USAGE = "Usage is: \r\n\r\nDelimitedList \r\n\t[/dsname]=Data Source Name \r\n\t/xpath=XPath for field with values \r\n\t[/separator=List separator][/space=Before|After|Both]";
        private const string DELIMITEDLIST_ERROR = "Failed to generate list.";
        /// <summary>
        /// Both XPaths are required and both data source names are optional. The copy failure text
        /// states that the destination must be a rich-text node.
        /// </summary>
        private const string COPYRICHTEXT_ERROR_USAGE = "Usage is: \r\n\r\nCopyRichText \r\n\t[/dsnamesrc=Data Source Name (Source)] \r\n\t/xpathsrc=XPath to Node (Source) \r\n\t[/dsnamedest=Data Source Name (Destination)] \r\n\t/xpathdest=XPath to Node (Destination)";
        private const string COPYRICHTEXT_ERROR_FAILED_TO_SELECT_SOURCE_NODE = "Failed to select the source node to copy from.";
        private const string COPYRICHTEXT_ERROR_FAILED_TO_SELECT_DESTINATION_NODE = "Failed to select the destination node to copy to.";
        private const string COPYRICHTEXT_ERROR_FAILED_TO_COPY = "Failed to copy from source to destination. Ensure destination node is rich text.";

        /// <summary>
        /// /date2 is subtracted from /date1. The component list pairs plain names such as days with
        /// total names such as totaldays, plus weekdays, which has no total form. Each of the three
        /// inputs has its own invalid-value text below.
        /// </summary>
        private const string DATEDIFF_ERROR_USAGE = "Usage is: \r\n\r\nDateDiff \r\n\t/date1=The start date \r\n\t/date2=The date to subtract from date1\r\n\t/component=Desired portion of the date difference (days | weekdays | hours | minutes | seconds | milliseconds | totaldays | totalhours | totalminutes | totalseconds | totalmilliseconds)";
        private const string DATEDIFF_ERROR_DATE1_INVALID = "The first date is invalid.";
        private const string DATEDIFF_ERROR_DATE2_INVALID = "The second date is invalid.";
        private const string DATEDIFF_ERROR_COMPONENT_INVALID = "The component is invalid.";
        /// <summary>
        /// The encrypt and decrypt texts share a shape: /xpath is the field, /pass is an XPath to
        /// the password field, which may sit in another data source named by /dsnamepass, and
        /// /clear empties the password afterwards.
        /// </summary>
        private const string DECRYPT_ERROR_USAGE = "Usage is: \r\n\r\nDecrypt \r\n\t/xpath=XPath to field to Decrypt \r\n\t[/dsnamepass=Data Source Name for Password field] \r\n\t/pass=XPath to password field \r\n\t[/clear=Clear password after decryption (yes | no)]";
        private const string DECRYPT_ERROR_FAILED_TO_DECRYPT = "Failed to decrypt. Please check password, ensure field was encrypted by qRules and retry.";
        private const string DECRYPT_ERROR_INCORRECT_PASSWORD_XPATH = "Cannot locate password. Please check command and retry.";
        private const string DECRYPT_ERROR_NOT_VALID = "Not valid for qRules decryption. Ensure field was encrypted by qRules and that you have entered a password.";
        /// <summary>
        /// Beyond the decrypt parameters, /pad adds a marker to the returned string so conditional
        /// formatting can detect encrypted values. ENCRYPT_ERROR_NOT_VALID lists the preconditions:
        /// a non-blank field, not already encrypted, and a password present.
        /// </summary>
        private const string ENCRYPT_ERROR_USAGE = "Usage is: \r\n\r\nEncrypt \r\n\t/xpath=XPath to field to Encrypt \r\n\t[/dsnamepass=Data Source Name for Password field] \r\n\t/pass=XPath to password field \r\n\t[/clear=Clear password after encryption (yes | no)][/pad=Add qdEncrypted to returned string for use in conditional formatting (yes | no)]";
        private const string ENCRYPT_ERROR_FAILED_TO_ENCRYPT = "Failed to encrypt. Verify you have entered a password and retry.";
        private const string ENCRYPT_ERROR_INCORRECT_PASSWORD_XPATH = "Cannot locate password. Please check command and retry.";
        private const string ENCRYPT_ERROR_NOT_VALID = "Not valid for qRules encryption. Ensure field is not blank, is not already encrypted and that you have entered a password.";
        /// <summary>
        /// Marker strings for encrypted and decrypted content, and a padding character. PADDING is
        /// a char, not a string, so it fits char-based APIs such as TrimEnd or PadRight.
        /// </summary>
        private const string ENCRYPTED_PREFIX = "qdEncrypted";
        private const string DECRYPTED_PREFIX = "qdDecrypted";
        private const char PADDING = '=';
        /// <summary>
        /// /filter and /value are delimiter-separated lists paired by position. The delimiter is a
        /// comma unless /delimiter gives exactly one other character. For example,
        /// /filter=Status,Owner with /value=Field1 gives two filters but one value, which produces
        /// the count-mismatch error.
        /// </summary>
        private const string FILTEROWSSVR_ERROR_USAGE = "Usage is: \r\n\r\nFilterOwssvr \r\n\t/dsname=Data Source Name \r\n\t/filter=SharePoint field to filter on /value=Form field with filter value [/delimiter]=Optional single character delimiter for filters and values -- default is comma";
        private const string FILTEROWSSVR_ERROR_FILTER_FIELD_COUNT_MISMATCH = "Parameter count mismatch for filter and value.\nPlease verify each parameter has the same number of comma-separated values.";
        /// <summary>
        /// {0} takes the query URL and {1} the failure detail.
        /// </summary>
        private const string FILTEROWSSVR_ERROR_EXECUTE = "Failed to execute query to url {0}: {1}";
        private const string FILTEROWSSVR_ERROR_DELIMITER = "Delimiter value must be a single character";
        /// <summary>
        /// Only /date is required. GETFULLDATETIME_ERROR_USAGE uses the same optional /format with
        /// no date parameter.
        /// </summary>
        private const string FORMATDATE_ERROR_USAGE = "Usage is: \r\n\r\nFormatDate \r\n\t/date=Date to format \r\n\t[/format=Format code for date] ";
        private const string FORMATDATE_ERROR_FAILED_TO_FORMAT_DATE = "Failed to format date.";
        /// <summary>
        /// /attr must be one of Name, Ext, Size or File. Any other value produces the
        /// invalid-attribute error. A blank attachment node has its own error.
        /// </summary>
        private const string GETATTACHMENTATTRIBUTE_ERROR_USAGE = "Usage is: \r\n\r\nGetAttachmentAttribute \r\n\t[/dsname=Data Source Name] \r\n\t/xpath=XPath to field to attachment \r\n\t/attr=Specific attribute value to get (Name | Ext | Size | File)]";
        private const string GETATTACHMENTATTRIBUTE_ERROR_FAILED_TO_SELECT_ATTACHMENT = "Failed to select the attachment node.";
        private const string GETATTACHMENTATTRIBUTE_ERROR_INVALID_ATTRIBUTE = "An invalid attribute was specified.";
        private const string GETATTACHMENTATTRIBUTE_ERROR_BLANK_ATTACHMENT = "The attachment node is blank.";
        private const string GETENVIRONMENT_ERROR_USAGE = "Usage is: \r\n\r\nGetEnvironment \r\n\t";
        /// <summary>
        /// The strings this command can return for each environment named here.
        /// </summary>
        private const string GETENVIRONMENT_BROWSER = "Browser";
        private const string GETENVIRONMENT_MOBILE = "Mobile";
        private const string GETENVIRONMENT_CLIENT = "Client";
        private const string GETENVIRONMENT_ERROR_FAILED_TO_GET_ENVIRONMENT = "Failed to get environment.";

        private const string GETERRORCOUNT_ERROR_USAGE = "Usage is: \r\n\r\nGetErrorCount";
        private const string GETFULLDATETIME_ERROR_USAGE = "Usage is: \r\n\r\nGetFullDateTime \r\n\t[/format=Format code for date] ";
        private const string GETFULLDATETIME_ERROR_FAILED_TO_FORMAT_DATE = "Failed to format date.";
        /// <summary>
        /// /name and /data are required. The asterisk in yes | no* marks no as the /update default,
        /// so inserting an instruction that already exists gives INSERTPI_ERROR_PI_EXISTS unless
        /// /update=yes.
        /// </summary>
        private const string INSERTPI_ERROR_USAGE = "Usage is: \r\n\r\nInsertPi \r\n\t/name=Name of processing-instruction to insert \r\n\t/data=Data content of the processing-instruction \r\n\t[/update]=Update the processing-instruction if it already exists (yes | no*)]\r\n\t[/dsname=Data source to insert the processing instruction]";
        private const string INSERTPI_ERROR_PI_EXISTS = "The specified PI already exists";
        /// <summary>
        /// The bounds follow the half-open range of System.Random.Next(min, max): with min=1 and
        /// max=6 the results are 1 through 5. The error texts below spell out the rules: min needs
        /// a max, a negative max needs a min, and min must not exceed max.
        /// </summary>
        private const string GENERATERANDOMNUMBER_ERROR_USAGE = "Usage is: \r\n\r\nGenerateRandomNumber \r\n\t[max=exclusive upper bound][min=inclusive lower bound, must have a max to use]";
        private const string GENERATERANDOMNUMBER_ERROR_FAILED = "Failed to generate random number.";
        private const string GENERATERANDOMNUMBER_ERROR_MIN_NOT_NUMBER = "Minimum number supplied not a number.";
        private const string GENERATERANDOMNUMBER_ERROR_MAX_NOT_NUMBER = "Maximum number supplied not a number.";
        private const string GENERATERANDOMNUMBER_ERROR_MIN_WITHOUT_MAX = "Must have a maximum to use a minimum.";
        private const string GENERATERANDOMNUMBER_ERROR_NEGATIVE_MAX_WITHOUT_MIN = "To have a negative maximum value, you must provide a minimum.";
        private const string GENERATERANDOMNUMBER_ERROR_MIN_GREATER_THAN_MAX = "Minimum value must be less than or equal to maximum value.";
        /// <summary>
        /// /name is required. A name that matches no processing instruction produces
        /// REMOVEPI_ERROR_PI_NOT_FOUND.
        /// </summary>
        private const string REMOVEPI_ERROR_USAGE = "Usage is: \r\n\r\nRemovePi \r\n\t/name=Name of processing-instruction to remove";
        private const string REMOVEPI_ERROR_PI_NOT_FOUND = "The specified processing-instruction was not found.";
        /// <summary>
        /// Caption is public and static. A value set here can be read by any code in the assembly
        /// until it is overwritten.
        /// </summary>
        private const string SETCAPTION_ERROR_USAGE = "Usage is: \r\n\r\nSetCaption \r\n\t/caption=The caption for the form window";
        private const string SETCAPTION_ERROR_COULD_NOT_SET_CAPTION = "Unable to set caption: {0}";
        public static string Caption;
        /// <summary>
        /// A public static dictionary that is null until assigned.
        /// GETINPUTPARAMETER_ERROR_FAILED_TO_GET_KEY puts the missing key into {0}.
        /// </summary>
        public static IDictionary<string, string> InputParameters;
        /// <summary>
        /// Every parameter is optional, but SETSAVE_ERROR_NO_ACTION requires at least one. For the
        /// message, location and filename parameters, the value * clears the stored setting instead
        /// of setting it to a literal asterisk. /save and /saveas accept only allow or block.
        /// </summary>
        private const string SETSAVE_ERROR_USAGE = "Usage is: \r\n\r\nSetSave \r\n\t[/save=Allow or prevent the Save action (allow | block)]\r\n\t[/savemsg=Message to display if Save is blocked (* to clear)]\r\n\t[/saveloc=Block Save if location starts with this (* to clear)]\r\n\t[/saveas=Allow or prevent the Save As action (allow | block)]\r\n\t[/saveasmsg=Message to display if Save As is blocked (* to clear)]\r\n\t[/saveasloc=Suggested location in Save As dialog (* to clear)]\r\n\t[/saveasfile=Suggested filename in Save As dialog (* to clear)]";
        private const string SETSAVE_ERROR_NO_ACTION = "Command could not complete because no action was taken. All parameters are optional, but at least one parameter must be provided. {0}";
        private const string SETSAVE_ERROR_INVALID_VALUE = "Value can only be \"Allow\" or \"Block\"";
        private const string SETSAVE_ERROR_UNKNOWN_ERROR = "An unknown error occurred.";
        /// <summary>
        /// Public static save-blocking state. The flags start false and the strings start null, and
        /// other code in the assembly can read them. The BLOCK_* consts below are fallback messages
        /// for when no custom message is stored.
        /// </summary>
        public static bool BlockSave;
        public static bool BlockSaveAs;
        public static string BlockSaveMessage;
        public static string BlockSaveAsMessage;
        public static string BlockSaveLocation;
        public const string BLOCK_SAVE_GENERIC_MESSAGE = "Save has been disabled.";
        public const string BLOCK_SAVE_GENERIC_LOCATION_MESSAGE = "Save has been disabled for this location.";
        public const string BLOCK_SAVEAS_GENERIC_MESSAGE = "Save As has been disabled.";
        public static string SaveAsLocation;
        public static string SaveAsFilename;
        /// <summary>
        /// Both parameters are required. A document whose schema does not match the current
        /// template fails with DOM_SWAP_FAILED.
        /// </summary>
        private const string SWAPDOMWITHDOCUMENT_ERROR_USAGE = "Usage is: \r\nSwapDomWithDocument \r\n\t/getdocument=DBXL GetDocument Adapter Name \r\n\t/docid=ID of document to retrieve";
        private const string INVALID_DOC_ID_FORMAT = "Invalid document id: {0}";
        private const string DOM_SWAP_FAILED = "Error swapping DOM: The indicated document did not match the schema of the current InfoPath form template.";
        private const string GETINPUTPARAMETER_ERROR_USAGE = "Usage is: \r\n\r\nGetInputParameter \r\n\t/key=Name of Parameter for Desired Value";
        private const string GETINPUTPARAMETER_ERROR_FAILED_TO_GET_KEY = "The requested key {0} was not specified in the input parameters";

        /// <summary>
        /// /day is required and /date is optional. The day must be either the full day name or a
        /// two-letter abbreviation.
        /// </summary>
        private const string GETWEEKDAY_ERROR_USAGE = "Usage is: \r\n\r\nGetWeekDay \r\n\t[/date=Date for the week] \r\n\t/day=Day to get week for \r\n\t";
        private const string GETWEEKDAY_ERROR_FAILED_TO_GET_DATE = "Failed to get date.";
        private const string GETWEEKDAY_ERROR_INVALID_DAY = "Invalid day parameter -- please use either complete day name or two letter abbreviation";
        /// <summary>
        /// A lower-case parameter name. The usage text gives true as its default, so a call without
        /// it adds nodes under the first matching parent only.
        /// </summary>
        private const string INSERT_PARAM_FIRSTPARENTONLY = "firstparentonly";
        /// <summary>
        /// /parent is required, plus either /child or /xpathsrc; /xpathsrc wins when both are
        /// present. /posn is last or a positive integer, and /count is a positive integer. If
        /// /before selects nothing, the node is inserted as if /before had not been given.
        /// </summary>
        private const string INSERT_ERROR_USAGE = "Usage is: \r\n\r\nInsert \r\n\t[/dsname=Data Source Name] \r\n\t/parent=XPath to Parent Node \r\n\t[/child=Relative XPath from Parent Node to Child Node Being Inserted (Ignored When Using /xpathsrc)] \r\n\t[/before=Relative XPath from Parent Node to Sibling Node that Child Node should be inserted before (Ignored When Using /posn, if node cannot be selected, simply inserts as usual] \r\n\t[/xpathsrc=Full Unfiltered XPath to Node Being Inserted (Used When Parent Contains Filters)] \r\n\t[/posn=Position to Inserted New Nodes (last | 1 - n)\r\n\t[/count=Number of Occurences to Insert] \r\n\t[/firstparentonly=Only add nodes to the first match for the parent parameter (true by default)]";
        private const string INSERT_ERROR_FAILED_TO_SELECT_PARENT = "Failed to select the parent node.";
        private const string INSERT_ERROR_FAILED_TO_SELECT_SOURCE = "Failed to select the source node.";
        private const string INSERT_ERROR_MUST_SPECIFY_NODE = "You must include either /child or /xpathsrc.";
        private const string INSERT_ERROR_INVALID_POSITION = "Position must be \"last\" or a positive integer.";
        private const string INSERT_ERROR_INVALID_COUNT = "Count must be a positive integer.";
        private const string INSERT_ERROR_FAILED_TO_INSERT = "Failed to insert the child node.";
        /// <summary>
        /// /child is evaluated relative to the parent. A value starting with a slash would be an
        /// absolute XPath and would not address a child, so it is rejected.
        /// </summary>
        private const string INSERT_ERROR_CHILD_SLASH = "The child parameter value should not start with a slash.";
        /// <summary>
        /// These three commands take no parameters.
        /// </summary>
        private const string ISDIRTY_ERROR_USAGE = "Usage is: \r\n\r\nIsDirty";
        private const string ISNEW_ERROR_USAGE = "Usage is: \r\n\r\nIsNew";
        private const string ISREADONLY_ERROR_USAGE = "Usage is: \r\n\r\nIsReadOnly";
        /// <summary>
        /// /nsredef is a semicolon list of prefix|namespace pairs. For example, p1|new1;p2|new2
        /// renames two prefixes. Each of the three failing steps below has its own error: selecting
        /// source and destination, renaming namespaces, and replacing.
        /// </summary>
        private const string REPLACE_ERROR_USAGE = "Usage is: \r\n\r\nReplace \r\n\t[/dsnamesrc=Data Source Name (Source)] \r\n\t/xpathsrc=XPath to Replacement Node (Source) \r\n\t[/dsnamedest=Data Source Name (Destination)] \r\n\t/xpathdest=XPath to Node Being Replaced (Destination) \r\n\t[/nsredef=Semi-colon delimited list of namespaces to rename (format: prefix1|new_definition1;prefix2|new_definition2)]";
        private const string REPLACE_ERROR_FAILED_TO_SELECT_SOURCE_NODE = "Failed to select the source node.";
        private const string REPLACE_ERROR_FAILED_TO_SELECT_DESTINATION_NODE = "Failed to select the destination node.";
        private const string REPLACE_ERROR_FAILED_TO_REPLACE_NAMESPACES = "Failed to replace the specified namespaces.";
        private const string REPLACE_ERROR_FAILED_TO_REPLACE_DESTINATION_NODE = "Failed to replace the destination node.";
        /// <summary>
        /// Takes one switch, /dirty, as yes or no.
        /// </summary>
        private const string SETDIRTY_ERROR_USAGE = "Usage is: \r\n\r\nSetDirty/dirty=Sets the form dirty flag (yes | no)";
        /// <summary>
        /// /blank and /nil both override /value. /nil is meant for non-string types, where an empty
        /// value does not fit. Without either switch, a missing /value produces
        /// SETVALUE_ERROR_NO_VALUE_SPECIFIED.
        /// </summary>
        private const string SETVALUE_ERROR_USAGE = "Usage is: \r\n\r\nSetValue \r\n\t[/dsname=Data Source Name] \r\n\t/xpath=XPath to field to set \r\n\t[/value=New value for the field] \r\n\t[/blank=Sets the field to blank (yes). Overrides /value] \r\n\t[/nil=Nils the field (yes). Use on non-string data types, overrides /value]";
        private const string SETVALUE_ERROR_FAILED_TO_SELECT_TARGET = "Failed to select target field.";
        private const string SETVALUE_ERROR_FAILED_TO_SET_VALUE = "Failed to set value of target field.";
        private const string SETVALUE_ERROR_NO_VALUE_SPECIFIED = "A value should be specified when not setting blank or nil.";
        /// <summary>
        /// /submit and /mapping are required. The text states that /id becomes necessary once
        /// attachments are added.
        /// </summary>
        private const string SUBMITTOSHAREPOINTLIST_ERROR_USAGE = "Usage is: \r\n\r\nSubmitToSharePointList \r\n\t/submit=Sharepoint List Service Submit Adapter Name /mapping=Mapping Adapter Name [/id=Path to Id field for SharePoint List Id (required if adding attachments)][/dsname=Data Source For AddAttachment Method (SharePoint Lists Web Service)][/xpath=XPath to attachment field][/name=Name for file (extension will be added by qRules)][/uniqueName=Prepend date and time information to the file name to provide a unique name (yes | no)]";
        /// <summary>
        /// {0} takes the URL and {1} the full text of the error node.
        /// </summary>
        private const string SUBMITTOSHAREPOINTLIST_ERROR_FAILED_TO_SUBMIT = "Failed to submit to SharePoint. URL = '{0}'. Full error node text: {1}";
        private const string SUBMITTOSHAREPOINTLIST_INVALID_LIST_ID = "Failed to select node for SharePoint List Id: {0}";
        private const string SUBMITTOSHAREPOINTLIST_ERROR_FROM_LIST = "An error occurred submitting one or more item(s): ";
        private const string SUBMITTOSHAREPOINTLIST_CANNOT_SUBMIT = "The form has validation errors and the submit data connection cannot execute.";
        /// <summary>
        /// These texts cover the timestamp attribute and building a new Batch node from the mapping
        /// adapter.
        /// </summary>
        private const string SUBMITTOSHAREPOINTLIST_UNABLE_TO_SET_LASTMODIFIED_ATT = "Failed to set qRulesLastModified attribute.";
        private const string SUBMITTOSHAREPOINTLIST_FAILED_TO_GET_BATCH = "Cannot get Batch node from mapping.";
        private const string SUBMITTOSHAREPOINTLIST_FAILED_TO_GENERATE_BATCH = "Failed to generate new Batch from mapping.";
        private const string SUBMITTOSHAREPOINTLIST_INVALID_ID = "Invalid list item id: {0}";
        /// <summary>
        /// /view is required. SETDEFAULTVIEW_UNAVAILABLE is public so code outside this class can
        /// report the same message.
        /// </summary>
        private const string SETDEFAULTVIEW_ERROR_USAGE = "Usage is: \r\n\r\nSetDefaultView \r\n\t/view=ViewName";
        private const string SETDEFAULTVIEW_INVALID_VIEW = "View could not be found in form.";
        public const string SETDEFAULTVIEW_UNAVAILABLE = "Unable to set default view at this time.";

        private static string TRANSFORM_ERROR_USAGE;
        /// <summary>
        /// Lower-case parameter names for the transform command.
        /// </summary>
        private const string TRANSFORM_XSLTFILE = "xsltfile";
        private const string TRANSFORM_TOSTRING = "tostring";
        /// <summary>
        /// NL and TAB hold the same values as NEWLINE and NEWLINEWTAB further down: a carriage
        /// return and line feed, and a tab.
        /// </summary>
        private const string NL = "\r\n";
        private const string TAB = "\t";
        private const string TRANSFORM_ERROR_FAILED_TO_SELECT_SOURCE = "Failed to select the source node.";
        private const string TRANSFORM_ERROR_FAILED_TO_SELECT_DESTINATION = "Failed to select the destination node.";
        private const string TRANSFORM_ERROR_FAILED_TO_SELECT_TRANSFORM = "Failed to open specified xslt file";

        /// <summary>
        /// A static map from string keys to compiled XSLT transforms. It is null until
        /// instantiated. Because it is static, any transform stored in it is shared by all later
        /// calls in the application domain.
        /// </summary>
        private static Dictionary<string, XslCompiledTransform> s_xslTransforms;

        #region Constants
        /// <summary>
        /// Each value is four Base64 characters. That is one whole Base64 group, standing for
        /// exactly three bytes, so comparing the start of encoded text with one of these lines up
        /// with the first three bytes without decoding.
        /// </summary>
        private const string BASE64_SIGNATURE_ATTACHMENT = "x0lG";
        private const string BASE64_SIGNATURE_GIF = "R0lG";
        private const string BASE64_SIGNATURE_JPG = "/9j/";
        private const string BASE64_SIGNATURE_PNG = "iVBO";
        private const string BASE64_PICTURE_FILENAME = "Picture";
        private const string QRULES_VERSION = "4.1";
        /// <summary>
        /// Unlike the filtered XPaths below, this one reads the version attribute whatever its
        /// value. That makes it the way to read the version when the filtered XPaths select
        /// nothing.
        /// </summary>
        private const string QRULES_VERSION_XPATH = "/NorrevikRules/@version";
        private const string QRULES_WITH_FILTER = "/NorrevikRules[@version = '" + QRULES_VERSION + "']";
        /// <summary>
        /// Each XPath here is evaluated against the rules data source. If the root's version
        /// differs from QRULES_VERSION, the filter fails and each one selects nothing rather than
        /// raising an error.
        /// </summary>
        private const string QRULES_FINISHEDLOADING_XPATH = QRULES_WITH_FILTER + "/@finishedLoading";
        private const string QRULES_ISSWAPPINGDOM_XPATH = QRULES_WITH_FILTER + "/@isSwappingDom";
        private const string QRULES_COMMAND_XPATH = QRULES_WITH_FILTER + "/Command";
        private const string QRULES_RESULT_XPATH = QRULES_WITH_FILTER + "/Result";
        private const string QRULES_SUCCESS_XPATH = QRULES_WITH_FILTER + "/Success";
        private const string QRULES_ERROR_XPATH = QRULES_WITH_FILTER + "/Error";
        private const string QRULES_QUERYDATA_ERROR_XPATH = QRULES_WITH_FILTER + "/QueryDataError";
        private const string QRULES_CONTEXT_ENABLED_XPATH = QRULES_WITH_FILTER + "/Context/@enabled";
        private const string QRULES_CONTEXT_FILTERED_XPATH = QRULES_WITH_FILTER + "/Context/@filtered";
        private const string QRULES_CONTEXT_UNFILTERED_XPATH = QRULES_WITH_FILTER + "/Context/@unfiltered";
        private const string QRULES_FORM_URI_XPATH = QRULES_WITH_FILTER + "/Form/@uri";
        private const string QRULES_FORM_ISNEW_XPATH = QRULES_WITH_FILTER + "/Form/@isNew";
        private const string QRULES_FORM_ISREADONLY_XPATH = QRULES_WITH_FILTER + "/Form/@isReadOnly";
        private const string QRULES_FORM_EXTENDEDERRORMESSAGES_XPATH = QRULES_WITH_FILTER + "/Form/@extendedErrorMessages";
        /// <summary>
        /// Generic texts for any command. The two with a {0} slot take the name of the parameter or
        /// command that was rejected.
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
        /// The full form has four slots, with the stack trace in {3}. The simple form stops after
        /// the details in {2}.
        /// </summary>
        private const string COMMANDS_ERROR_ACTION = "Action: {0}. Arguments: {1}. Details: {2}. Stack: {3}";
        private const string COMMANDS_ERROR_ACTION_SIMPLE = "Action: {0}. Arguments: {1}. Details: {2}.";
        /// <summary>
        /// The two slots take the two version strings being compared. Line breaks here use a bare
        /// \n, not the \r\n used in the usage texts.
        /// </summary>
        private const string COMMANDS_ERROR_WRONG_QRULES_VERSION = "Please upgrade to the latest version of qRules.\n\nYou are attempting to use version {0} with version {1}.";
        private static bool isInside;

        private const string SAMPLEDATA_2DS_XPATH_PREFIX = "/*/xd:DataConnection[@Name='{0}']";
        #endregion Constants

        #region Parameter Names
        /// <summary>
        /// Protected, lower-case parameter names shared by several commands. Derived classes can
        /// see them as well.
        /// </summary>
        protected const string PARAM_DSNAME = "dsname";
        protected const string PARAM_OVERWRITE = "overwrite";
        protected const string PARAM_PATH = "path";
        protected const string PARAM_URL = "url";
        protected const string PARAM_MODE = "mode";
        protected const string PARAM_PARENT = "parent";
        protected const string PARAM_CHILD = "child";
        protected const string PARAM_SOURCEPATH = "sourcepath";
        protected const string PARAM_SOURCEDS = "sourceds";
        protected const string PARAM_DESTDS = "destds";
        protected const string PARAM_DESTPATH = "destpath";
        #endregion Parameter Names

        #region Operation Strings
        protected const string NEWLINE = "\r\n";
        protected const string NEWLINEWTAB = "\r\n\t";
        /// <summary>
        /// Lower-case true and false are the xs:boolean lexical forms, so these values can be
        /// written straight into XML fields.
        /// </summary>
        public const string SUCCESS_TRUE = "true";
        public const string SUCCESS_FALSE = "false";
        #endregion Operation Strings

        #region Copy Table
        /// <summary>
        /// This is the XML Schema instance namespace. The templates below bind it to the xsi prefix
        /// so that xsi:nil='true' marks empty typed elements.
        /// </summary>
        private const string XSL_NAMESPACE_URI_NIL = "http://www.w3.org/2001/XMLSchema-instance";
        /// <summary>
        /// The text takes two slots. {0} is prepended to Table to form the command name, and {1}
        /// names the operation in the /empty description, so one text can serve more than one table
        /// command. The four selection errors below each take the operation name in {0}.
        /// </summary>
        private const string COPYTABLE_ERROR_USAGE = "Usage is: \r\n\r\n{0}Table \r\n\t[/dsnamesrc=Data Source Name (Source)] \r\n\t/tablesrc=XPath to Table (Source) \r\n\t/rowsrc=Relative XPath from Table to Row (Source) \r\n\t[/dsnamedest=Data Source Name (Destination)] \r\n\t/tabledest=XPath to Table (Destination) \r\n\t/rowdest=Relative XPath from Table to Row (Destination) \r\n\t[/empty=Clear the destination table before {1} (yes | no)]";
        private const string COPYTABLE_ERROR_FAILED_TO_SELECT_SOURCE_TABLE = "Failed to select the source table to {0} from.";
        private const string COPYTABLE_ERROR_FAILED_TO_SELECT_DESTINATION_TABLE = "Failed to select the destination table to {0} to.";
        private const string COPYTABLE_ERROR_FAILED_TO_SELECT_SOURCE_ROW = "Failed to select the source row to {0} from.";
        private const string COPYTABLE_ERROR_FAILED_TO_SELECT_DESTINATION_ROW = "Failed to select the destination row to {0} to.";
        /// <summary>
        /// Source and destination rows must match in number of elements and attributes. Tables that
        /// contain groups are rejected by COPYTABLE_ERROR_DEEP_TABLES.
        /// </summary>
        private const string COPYTABLE_ERROR_STRUCTURE_MISMATCH = "The table row of the source and destination must contain the same number of elements and attributes.";
        private const string COPYTABLE_ERROR_DEEP_TABLES = "Copy Table does not work with tables containing groups. Instead, use the Insert command and then XPath or SetValue to populate your values.";
        private const string COPYTABLE_ERROR_FAILED_TO_ADD = "Failed to add copied rows to destination table.";
        private const string COPYTABLE_ERROR_FAILED_TO_DELETE = "Failed to empty rows from source table.";
        #endregion Copy Table

        #region Submit To DBXL
        /// <summary>
        /// /submit, /docid and /alias are required. /cc and /ccEmail are semicolon lists paired by
        /// position. For example, /cc=a;b needs exactly two emails in /ccEmail, which is the rule
        /// ASSIGNDOCUMENT_CCEMAIL_ERROR states.
        /// </summary>
        private const string ASSIGNDOCUMENT_ERROR_USAGE = "Usage is: \r\n\r\nAssignDocument \r\n\t/submit=DBXL Submit Adapter Name \r\n\t/docid=Host DocID \r\n\t[/comment=Comment] \r\n\t[/status=Status] \r\n\t/alias=Assigned To Alias \r\n\t[/name=Assigned To Name] \r\n\t[/email=Assigned To Email] \r\n\t[/cc=Semi-colon delimited list of CC Aliases][/ccEmail=Semi-colon delimited list of CC Emails -- must be in the same order as the CC Aliases]";
        private const string ASSIGNDOCUMENT_CCEMAIL_ERROR = "If providing a value for the /ccEmail parameter, you must include the same number of emails as aliases in the /cc parameter";
        private const string DBXL_QDFLOW_DOCTYPE = "QdEmailFlow";
        private const string DBXL_QDFLOW_MY_NAMESPACE = "http://schemas.microsoft.com/office/infopath/2003/myXSD/2006-12-05T15:51:37";
        /// <summary>
        /// Const concatenation builds both templates at compile time. They are identical except
        /// that the second inserts an empty AssignedToEmail element between AssignedToName and
        /// CCAddresses. CCAddresses starts empty.
        /// </summary>
        private const string DBXL_QDFLOW_XML_TEMPLATE = "<?xml version='1.0' encoding='UTF-8'?>" + "<?mso-infoPathSolution name='urn:schemas-microsoft-com:office:infopath:EmailFlow:-myXSD-2006-12-05T15-51-37' ?>" + "<?mso-application progid='InfoPath.Document'?>" + "<my:myFields xmlns:my='" + DBXL_QDFLOW_MY_NAMESPACE + "'>" + "<my:HostDocType />" + "<my:HostDocId />" + "<my:Alias />" + "<my:Name />" + "<my:Comment />" + "<my:Date />" + "<my:Time />" + "<my:Status />" + "<my:AssignedToAlias />" + "<my:AssignedToName />" + "<my:CCAddresses />" + "</my:myFields>";
        private const string DBXL_QDFLOW_XML_TEMPLATE_WITH_EMAIL = "<?xml version='1.0' encoding='UTF-8'?>" + "<?mso-infoPathSolution name='urn:schemas-microsoft-com:office:infopath:EmailFlow:-myXSD-2006-12-05T15-51-37' ?>" + "<?mso-application progid='InfoPath.Document'?>" + "<my:myFields xmlns:my='" + DBXL_QDFLOW_MY_NAMESPACE + "'>" + "<my:HostDocType />" + "<my:HostDocId />" + "<my:Alias />" + "<my:Name />" + "<my:Comment />" + "<my:Date />" + "<my:Time />" + "<my:Status />" + "<my:AssignedToAlias />" + "<my:AssignedToName />" + "<my:AssignedToEmail />" + "<my:CCAddresses />" + "</my:myFields>";

        /// <summary>
        /// {0} takes the CC alias and {1} the CC name. The my prefix is not declared here, so the
        /// fragment parses only inside an element that already binds my.
        /// </summary>
        private const string DBXL_QDFLOW_CCADDRESS_XML_TEMPLATE = "<my:CCAddress><my:CCAlias>{0}</my:CCAlias><my:CCName>{1}</my:CCName></my:CCAddress>";
        private const string DELETE_ERROR_USAGE = "Usage is: \r\n\r\nDelete \r\n\t[/dsname=Data Source Name] \r\n\t/xpath=XPath to Node(s)";
        private const string DELETE_ERROR_MISSING_NODE = "Could not locate field to delete.";
        private const string EXECUTEACTION_ERROR_USAGE = "Usage is: \r\n\r\nExecuteAction \r\n\t/action=Action \r\n\t[/xmltoedit=Name of xmlToEdit object]";
        private const string EXECUTEACTION_ERROR_INVALID_ACTIONTYPE = "\"{0}\" is not a valid action.";
        /// <summary>
        /// N, D, B and P are the standard Guid.ToString format specifiers. They give 32 digits with
        /// no hyphens, hyphenated digits, hyphenated digits in braces, and hyphenated digits in
        /// parentheses.
        /// </summary>
        private const string GENERATEGUID_ERROR_USAGE = "Usage is: \r\n\r\nGenerateGuid \r\n\t[/format=Format]";
        private const string GENERATEGUID_ERROR_FORMAT = "GenerateGuid Format must be one of the following: N, D, B or P";
        private const string GETUSERNAME_ERROR_USAGE = "Usage is: \r\n\r\nGetUserName";
        private const string REMOVEDBXLPI_ERROR_USAGE = "Usage is: \r\n\r\nRemoveDbxlPi\r\n\t[/dsname=data source to remove PI from]";
        /// <summary>
        /// Only /submit is required. Each *xpath parameter is relative and overrides its literal
        /// counterpart. For example, /namexpath takes precedence over /name. The two result XPaths
        /// name where the returned DocID and RefID are stored.
        /// </summary>
        private const string SUBMITTODBXL_ERROR_USAGE = "Usage is: \r\n\r\nSubmitToDbxl \r\n\t/submit=DBXL Submit Adapter Name \r\n\t[/doctype=Document type name]\r\n\t[/docid=]\r\n\t[/key=]\r\n\t[/name=Name] \r\n\t[/author=Author] \r\n\t[/desc=Description]\r\n\t[/dsname=Data source to submit]\r\n\t[/xpath=XPath to XML-tree node(s) to submit]\r\n\t[/doctypexpath=Relative XPath to submit DocType value (overrides /doctype param)]\r\n\t[/docidxpath=Relative XPath to submit DocID value]\r\n\t[/keyxpath=Relative XPath to submit key value]\r\n\t[/namexpath=Relative XPath to Name value (overrides /name param)]\r\n\t[/authorxpath=Relative XPath to Author value (overrides /author param)]\r\n\t[/descxpath=Relative XPath to Description value (overrides /desc param)]\r\n\t[/resultdocidxpath=Relative XPath to store DocID value returned from successful submit]\r\n\t[/resultrefidxpath=Relative XPath to store RefID value returned from successful submit]";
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
        /// The two texts together state the rule for submit adapters: use SubmitDocumentWithKey
        /// when submit keys are used, and SubmitDocument when they are not.
        /// </summary>
        private const string SUBMITTODBXL_ERROR_INCORRECT_SUBMIT_ADAPTER_SUBMITDOCUMENT = "The submit adapter must use the SubmitDocumentWithKey web method instead of SubmitDocument when using submit keys.";
        private const string SUBMITTODBXL_ERROR_INCORRECT_SUBMIT_ADAPTER_SUBMITDOCUMENTWITHKEY = "The submit adapter must use the SubmitDocument web method instead of SubmitDocumentWithKey when not using submit keys.";

        #region QdFile Template
        /// <summary>
        /// Static like the other orig* fields: null at start, kept between calls.
        /// </summary>
        private static string origFileName;
        private const string SAVETODBXL_QDFILE_DOCTYPE_NAME = "QdFile";
        /// <summary>
        /// The template's root binds xsi to the schema-instance namespace, so DomainId can start as
        /// nil while File starts empty.
        /// </summary>
        private const string SAVETODBXL_QDFILE_XML_TEMPLATE = "<?xml version='1.0' encoding='UTF-8'?>" + "<?mso-infoPathSolution name='urn:schemas-microsoft-com:office:infopath:QdFile:-myXSD-2008-08-21T22-28-06' href='manifest.xsf' solutionVersion='1.0.0.3' productVersion='12.0.0' PIVersion='1.0.0.0' ?>" + "<?mso-application progid='InfoPath.Document'?>" + "<?mso-infoPath-file-attachment-present?>" + "<my:QdFile xmlns:my='http://schemas.microsoft.com/office/infopath/2003/myXSD/2008-08-21T22:28:06' xmlns:xsi='" + XSL_NAMESPACE_URI_NIL + "'>" + "<my:File/>" + "<my:DomainId xsi:nil='true'/>" + "</my:QdFile>";
        #endregion QdFile Template

        #region QdImage Template
        private const string SAVETODBXL_QDIMAGE_DOCTYPE_NAME = "QdImage";
        /// <summary>
        /// The Image element starts nil and carries four empty attributes in the my namespace,
        /// among them qRulesFilename and qRulesLink.
        /// </summary>
        private const string SAVETODBXL_QDIMAGE_XML_TEMPLATE = "<?xml version='1.0' encoding='UTF-8'?>" + "<?mso-infoPathSolution name='urn:schemas-microsoft-com:office:infopath:QdImage:-myXSD-2009-01-23T19-16-16' href='manifest.xsf' solutionVersion='1.0.0.1' productVersion='12.0.0' PIVersion='1.0.0.0'?>" + "<?mso-application progid='InfoPath.Document' versionProgid='InfoPath.Document.2'?>" + "<my:QdImage xmlns:xsi='" + XSL_NAMESPACE_URI_NIL + "' xmlns:my='http://schemas.microsoft.com/office/infopath/2003/myXSD/2009-01-23T19:16:16'>" + "<my:DatePublished/>" + "<my:UserName/>" + "<my:Image my:qRulesLink='' my:qRulesFilename='' my:qdFileDocId='' my:qdDomainId='' xsi:nil='true'/>" + "<my:DateTaken/>" + "<my:Title/>" + "<my:Subject/>" + "<my:Location/>" + "<my:Creator/>" + "<my:Copyright/>" + "<my:IsPrivate>false</my:IsPrivate>" + "<my:Tags/>" + "</my:QdImage>";
        /// <summary>
        /// Matches any attribute whose local name begins with the given text, whatever its prefix
        /// or namespace. For example, it matches my:qRulesFilename in the templates above.
        /// </summary>
        private const string QDIMAGE_ATTRIBUTE_XPATH_QRULESFILENAME = "@*[starts-with(local-name(), 'qRulesFilename')]";
        private const string QDIMAGE_ATTRIBUTE_XPATH_QRULESLINK = "@*[starts-with(local-name(), 'qRulesLink')]";
        #endregion QdImage Template

        #region QdAttachment Template
        private const string SAVETODBXL_QDATTACHMENT_DOCTYPE_NAME = "QdAttachment";
        /// <summary>
        /// Same layout as the QdImage template, except that the payload element is File, with the
        /// same four empty attributes and a nil start. Description replaces Location and
        /// DateCreated replaces DateTaken.
        /// </summary>
        private const string SAVETODBXL_QDATTACHMENT_XML_TEMPLATE = "<?xml version='1.0' encoding='UTF-8'?>" + "<?mso-infoPathSolution name='urn:schemas-microsoft-com:office:infopath:QdAttachment:-myXSD-2009-01-23T19-16-16' href='manifest.xsf' solutionVersion='1.0.0.1' productVersion='12.0.0' PIVersion='1.0.0.0'?>" + "<?mso-application progid='InfoPath.Document' versionProgid='InfoPath.Document.2'?>" + "<?mso-infoPath-file-attachment-present ?>" + "<my:QdAttachment xmlns:xsi='" + XSL_NAMESPACE_URI_NIL + "' xmlns:my='http://schemas.microsoft.com/office/infopath/2003/myXSD/2009-01-23T19:16:16'>" + "<my:DatePublished/>" + "<my:UserName/>" + "<my:File my:qRulesLink='' my:qRulesFilename='' my:qdFileDocId='' my:qdDomainId='' xsi:nil='true'/>" + "<my:DateCreated/>" + "<my:Title/>" + "<my:Subject/>" + "<my:Description/>" + "<my:Creator/>" + "<my:Copyright/>" + "<my:IsPrivate>false</my:IsPrivate>" + "<my:Tags/>" + "</my:QdAttachment>";
       #endregion QdAttachment Template

        #region SaveToDBXL
        /// <summary>
        /// /submit and /xpath are required. /qdimage is yes or no.
        /// </summary>
        private const string SAVETODBXL_ERROR_USAGE = "Usage is: \r\n\r\nSaveToDbxl \r\n\t/submit=DBXL Submit Adapter Name \r\n\t[/dsname=Data Source Name] \r\n\t/xpath=XPath to Picture(s) or Attachment(s)[/qdimage=Create a QdImage Document for a Saved Picture (yes | no)]";
        private const string ERROR_MISSING_SUBMIT_ADAPTER = "Error: The specified DBXL Submit Adapter is not present.";
        private const string ERROR_MISSING_2DS = "Error: The specified secondary DOM is not present.";
        private const string ERROR_MISSING_DATA_CONNECTION = "Error: The specified data connection is not present.";
        private const string ERROR_INVALID_XPATH = "Error: No nodes were found using the specified XPath.";
        /// <summary>
        /// The two attributes named here are the ones the QDIMAGE_ATTRIBUTE_XPATH_* patterns look
        /// for.
        /// </summary>
        private const string ERROR_MISSING_REQUIRED_ATTRIBUTES = "Error: The required attributes are missing: 'qRulesFilename' and 'qRulesLink'.";
        private const string ERROR_DESTINATION_NOT_REACHABLE = "Error: Cannot access URL '{0}'.";
        /// <summary>
        /// The {0} slot takes the command name. These errors separate an absent adapter, data
        /// source or connection, an XPath that selects nothing, and an unreachable URL.
        /// </summary>
        private const string ERROR_CLIENT_ONLY_COMMAND = "Error: The {0} command is only availble in client forms.";
        #endregion

        #region SaveToSharePoint
        /// <summary>
        /// Uses the same prefix match as the QDIMAGE_ATTRIBUTE_XPATH_* patterns, applied to list
        /// item rows.
        /// </summary>
        private const string SHAREPOINTLISTITEM_ATTRIBUTE_XPATH_QRULESLASTMODIFIED = "@*[starts-with(local-name(), 'qRulesLastModified')]";
        private const string NORREVIK_RULES_DATA_SOURCE = "NorrevikRules";
        /// <summary>
        /// This XPath has no version filter, unlike QRULES_FORM_*, so it selects the attribute
        /// whatever version the rules root declares.
        /// </summary>
        private const string NORREVIK_RULES_USE_WEB_SERVICES_XPATH = "/NorrevikRules/Form/@useWebServices";
        /// <summary>
        /// /url and /xpath are required. /overwrite defaults to no and, by the text, cannot be used
        /// with /dsnamews. /dsurl changes the URL of the copy service connection.
        /// </summary>
        private const string SAVETOSHAREPOINT_ERROR_USAGE = "Usage is: \r\n\r\nSaveToSharePoint \r\n\t/url=SharePoint Library URL \r\n\t[/dsname=Data Source Name] \r\n\t/xpath=XPath to Picture(s) or Attachment(s)[/name=Name for file (extension will be added by qRules)][/overwrite=Overwrite existing file if name is specified (yes | no) -- default is no. Not available if /dsnamews is specified.][/dsnamews=Data Connection Name for Copy web service][/dsurl=Site URL for Copy web service data connection. Use only if the data connection should have its url changed]";
        private const string SAVETOSHAREPOINT_ERROR_FAILED_TO_SAVE = "Failed to save to SharePoint. URL = '{0}'.";
        private const string SAVETOSHAREPOINT_ERROR_FAILED_TO_COPY = "Failed to save to SharePoint. The copy web service returned an error. Error code \"{0}\".  Error message \"{1}\".";
        private const string SAVETOSHAREPOINT_ERROR_FAILED_TO_COPY_UNKNOWN_ERROR = "Failed to save to SharePoint. The copy web service failed for unknown reasons.";
        private const string SAVETOSHAREPOINT_ERROR_FAILED_TO_CLEAR_NODE = "Failed to clear node: {0}.";
        private const string SAVETOSHAREPOINT_FILE_EXISTS = "File already exists and overwrite is set to no.";
        private const string SAVETOSHAREPOINT_ERROR_FAILED_CHECK = "Failed while checking for existing file: {0}";
       #endregion

        #region SortTable
        /// <summary>
        /// /compare, /order and /type take comma lists paired by position. For example,
        /// /compare=a,b needs two orders and two types; a different count gives
        /// SORTTABLE_ERROR_SORT_FIELD_COUNT_MISMATCH. /order accepts asc or desc.
        /// </summary>
        private const string SORTTABLE_ERROR_USAGE = "Usage is: \r\n\r\nSortTable \r\n\t[/dsname=Data Source Name] \r\n\t/row=XPath to Table Row \r\n\t/compare=Relative XPath to Compare Field \r\n\t[/order=Sort Order (asc | desc)] \r\n\t[/type=Data Type (text | number)]";
        private const string SORTTABLE_ERROR_FAILED_TO_SELECT_TABLE = "Failed to select the table to sort.";
        private const string SORTTABLE_ERROR_FAILED_TO_SELECT_ROW = "Failed to select the row to sort.";
        private const string SORTTABLE_ERROR_FAILED_TO_SELECT_FIELD = "Failed to select the comparison field: ";
        private const string SORTTABLE_ERROR_SORT_FIELD_COUNT_MISMATCH = "Parameter count mismatch for RelativeXPathToCompareField, SortOrder, and DataType.\nPlease verify each parameter has the same number of comma-separated values.";
        private const string SORTTABLE_ERROR_INVALID_ORDER = "Optional order parameter has invalid value. This parameter, if included, should be set to ASC or DESC.";
        #endregion
        #endregion Submit To DBXL

        #region Member Variables
        /// <summary>
        /// Public static loading event data. It is null until assigned and then stays visible to
        /// the whole assembly.
        /// </summary>
        public static Microsoft.Office.InfoPath.LoadingEventArgs FormLoadArgs;

        /// <summary>
        /// Static host references. Any member that uses them depends on their being assigned first,
        /// and assigning them again affects every later caller in the application domain.
        /// </summary>
        private static Microsoft.Office.InfoPath.Application Application;
        private static Microsoft.Office.InfoPath.XmlFormHostItem FormHost;

        /// <summary>
        /// Navigators over the rules data source and a sample-data document. The QRULES_* XPaths
        /// are meant for the first.
        /// </summary>
        private static XPathNavigator domQRules;
        private static XPathNavigator domSampleData;

        /// <summary>
        /// The current command starts as an empty string rather than null, so string operations on
        /// it do not throw before the first command. The parameter dictionary, by contrast, starts
        /// null.
        /// </summary>
        private static string g_Command = "";
        private static Dictionary<string, string> g_Parameter;

        /// <summary>
        /// Static defaults: extended error messages on, browser APIs off, until something changes
        /// them.
        /// </summary>
        private static bool _extendedErrorMessages = true;
        private static bool _useBrowserAPIs = false;
        #endregion Member Variables
    }
}
