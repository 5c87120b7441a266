using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Microsoft.Office.InfoPath;
using System.Web;
using System.Text;
using System.Diagnostics.CodeAnalysis;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Schema;
using Norrevik.Tools.RulesLibrary.HelperCode;
using System.Windows;
using XPathExpression = System.Xml.XPath.XPathExpression;

namespace Norrevik.Tools.RulesLibrary
{
    /// <summary>
    /// Represents an abstract class containing commands that can be used in the Norrevik InfoPath Rules Library 
    /// </summary>
    public abstract partial class Commands
    {
        #region Commands

        /// <summary>
        /// Filters a repeating section that is bound to an OWSSVR data source. The section can be differentiated from other data sources that use queries to SharePoint lists or RDBMS via the SOAP connection by the 
        /// &lt;?mso-infopath-file-attachment-present?&gt; PI node. Note that parameters must be url encoded.
        /// </summary>
        /// <remarks>OWSSVR data source must be authenticated if the SharePoint web site is not anonymously available.</remarks>
        /// <param name="dsname">[in, required] Name of the OWSSVR data source.</param>
        /// <param name="filter">[in, required] Delimiter separated list of SharePoint columns (list column names) to filter.</param>
        /// <param name="value">[in, required] Delimiter separated list of values to filter. Must be in the same order as the filter parameter.</param>
        /// <param name="delimiter">[in, optional] Character used to delimit the filter and value lists. Defaults to a comma (,). Must be url encoded.</param>
        /// <exception cref="RulesLibraryException">Thrown when there is a count mistmatch between the filters and values parameters (even after splitting).</exception>
        /// <exception cref="RulesLibraryException">Thrown when the delimiter is more than one character.</exception>
        /// <example>filterowssvr[/dsname= " DataConnection_00D ";/filter="Status, Verified";/value="Completed, Yes";/delimiter="%2c"]</example>
        public static void FilterOwssvr()
        {
            string[] allowed = { PARAM_DSNAME, "filter", PARAM_VALUE, "?delimiter" };

            ValidateParameters(allowed, FILTEROWSSVR_ERROR_USAGE);

            string dsname = GetParamValue(PARAM_DSNAME, null);
            string filterList = GetParamValue("filter", null);
            string valueList = GetParamValue(PARAM_VALUE, null);
            string delimiter = GetParamValue("delimiter", ",");

            VerifyDataConnectionExists(dsname);

            FilterOwssvr(dsname, filterList, valueList, delimiter);
        }

        /// <summary>
        /// Performs the actual Filter OWSSVR operation
        /// </summary>
        /// <param name="dsname">[in, required] DS containing an URL as its value</param>
        /// <param name="filterList">[in, required] the list of SharePoint column names</param>
        /// <param name="valueList">[in, required] the list of filter values, in the same order as the filter parameter</param>
        /// <param name="delimiter">[in, optional] delimiter separating the lists of filter and values (comma by default)</param>
        private static void FilterOwssvr(string dsname, string filterList, string valueList, string delimiter)
        {
            // Validate input
            if (delimiter.Length > 1)
            {
                throw new RulesLibraryException(FILTEROWSSVR_ERROR_DELIMITER);
            }

            char delimiterChar = delimiter[0];
            string[] filtersSplit = filterList.Split(delimiterChar);
            string[] valuesSplit = valueList.Split(delimiterChar);

            if (filtersSplit.Length != valuesSplit.Length)
            {
                throw new RulesLibraryException(FILTEROWSSVR_ERROR_FILTER_FIELD_COUNT_MISMATCH);
            }

            // Construct append
            int fieldIndex = 1;
            string append = string.Empty;
            foreach (string filter in filtersSplit)
            {
                string filterValue = Uri.EscapeDataString(valuesSplit[fieldIndex - 1].Trim());
                append += "&FilterField" + fieldIndex + "=" + filter.Trim() + "&FilterValue" + fieldIndex + "=" + filterValue;
                fieldIndex++;
            }

            // Force Retrieve
            FileQueryConnection dataSource = (FileQueryConnection)FormHost.DataConnections[dsname];
            string urlTemp = dataSource.FileLocation;  // Save temp to restore later
            dataSource.FileLocation += append;

            try
            {
                dataSource.Execute();
                SetResult(dataSource.FileLocation);
                SetSuccess(SUCCESS_TRUE);
            }
            catch (Exception ex)
            {
                string error = string.Format(FILTEROWSSVR_ERROR_EXECUTE, dataSource.FileLocation, ex.Message);

                if (ex.InnerException != null)
                {
                    error += "\r\n\r\nInner exception: " + ex.InnerException.Message;
                }
                throw new RulesLibraryException(error);
            }
            finally
            {
                dataSource.FileLocation = urlTemp;
            }
        }

        /// <summary>
        /// Converts a date to a desired format given a date format
        /// </summary>
        /// <param name="date">[in, required] Datetime of date to format.</param>
        /// <param name="format">[in, optional] Output format of date. If not specified, then 'd' is used to implicitly show date only.</param>
        /// <exception cref="RulesLibraryException">Thrown when a date cannot be calculated/formatted.</exception>
        /// <example>&lt;resultDS xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance"&gt;&lt;/resultDS&gt;
        /// formatdate[/date="2010-08-29T00:00:00-05:00"; /format="MM/dd/yyyy"; /resultds="resultDS"; /resultpath=" substring(\@xsi:nil = 'true',1,0)" ]
        /// Results in: resultDS = 08/29/2010</example>
        public static void FormatDate()
        {
            string[] allowed = { "date", "?format" };

            ValidateParameters(allowed, FORMATDATE_ERROR_USAGE);

            string date = GetParamValue("date", null);
            string format = GetParamValue(PARAM_FORMAT, "d");

            try
            {
                if (ValidDate(date))
                {
                    DateTime parsedDate;
                    DateTime.TryParse(date, out parsedDate);

                    SetResult(parsedDate.ToString(format));
                    SetSuccess(SUCCESS_TRUE);
                }
                else
                {
                    SetSuccess(SUCCESS_FALSE);
                    SetError(FORMATDATE_ERROR_USAGE);
                }
            }
            catch
            {
                throw new RulesLibraryException("Failed to format date.");
            }
        }

        /// <summary>
        /// Retrieves an attribute value for the attachment for the specified file attachment node
        /// </summary>
        /// <param name="dsname">[in, optional] Data source name of data source to selection attachment node from</param>
        /// <param name="xpath">[in, required] XPath of attachment node</param>
        /// <param name="attr">[in, required] Attribute to return: name, ext, size or file</param>
        /// <exception cref="RulesLibraryException">Thrown when either the /dsname or /xpath parameter does not exist.</exception>
        /// <example>GetAttachmentAttribute - Get Attachment Name of attachment node 
        /// getattachmentattribute[/dsname="_DataConnection"; /xpath="my:myFields/my:attachment"; /attr="name"; resultds="resultDS"; resultpath="value"]
        /// Result in: resultDS.value = Attachment Name</example>
        public static void GetAttachmentAttribute()
        {
            string[] allowed = { "?dsname", PARAM_XPATH, "attr" };

            ValidateParameters(allowed, GETATTACHMENTATTRIBUTE_ERROR_USAGE);

            string dsname = GetParamValue(PARAM_DSNAME, null);
            string xpathvalue = GetParamValue(PARAM_XPATH, null);
            string attr = GetParamValue("attr", null).ToLower();
            string[] validAttr = { "name", "ext", "size", "file" };

            if (!validAttr.Contains(attr))
            {
                SetSuccess(SUCCESS_FALSE);
                SetError(GETATTACHMENTATTRIBUTE_ERROR_INVALID_ATTRIBUTE);
                return;
            }

            XPathNavigator dataSource = GetDataSource(dsname);
            XPathNavigator valueNode = GetValidNode(dataSource, xpathvalue, GETATTACHMENTATTRIBUTE_ERROR_FAILED_TO_SELECT_ATTACHMENT);

            // Test if attachment node has no value, InfoPath will copy to resultdata with empty value
            if (valueNode == null || string.IsNullOrEmpty(valueNode.Value))
            {
                SetSuccess(SUCCESS_FALSE);
                SetError(GETATTACHMENTATTRIBUTE_ERROR_BLANK_ATTACHMENT);
                return;
            }

            // parse base64 attachment
            string base64Result = valueNode.Value;

            // Parse base64 value to name, ext, size
            string fileName, fileExtension;
            int fileSize;
            byte[] file;
            GetBase64Values(base64Result, out fileName, out fileExtension, out fileSize, out file);

            // Return Attribute
            switch (attr)
            {
                case "name":
                    SetResult(fileName);
                    break;
                case "ext":
                    SetResult(fileExtension);
                    break;
                case "size":
                    SetResult(fileSize.ToString());
                    break;
                case "file":
                    SetResult(Convert.ToBase64String(file));
                    break;
            }

            SetSuccess(SUCCESS_TRUE);
        }

        /// <summary>
        /// Gets the current environment
        /// </summary>
        /// <remarks>
        /// <para>Currently there are 3 environments that this method can return: Client (which includes Filler and Designer), Mobile, and Browser.</para>
        /// </remarks>
        /// <example>
        /// <para>'resultds'[xmlns=""]</para>
        /// <para>&lt;listsource xmlns=""&gt;</para>
        /// <para>&lt;listitem&gt;Filler&lt;/listitem&gt;</para>
        /// <para>&lt;/listsource&gt;</para>
        /// <para>environment[resultds = "listsource"; resultpath = "listitem"]</para>
        /// <para>Returns the above</para>
        /// </example>
        public static void GetEnvironment()
        {
            string[] allowed = null;

            ValidateParameters(allowed, GETENVIRONMENT_ERROR_USAGE);

            try
            {
                if (Application.Environment.IsMobile)
                {
                    SetResult(GETENVIRONMENT_MOBILE);
                    SetSuccess(SUCCESS_TRUE);
                    return;
                }

                if (Application.Environment.IsBrowser)
                {
                    SetResult(GETENVIRONMENT_BROWSER);
                    SetSuccess(SUCCESS_TRUE);
                    return;
                }

                SetResult(GETENVIRONMENT_CLIENT);
                SetSuccess(SUCCESS_TRUE);
            }
            catch (Exception)
            {
                throw new RulesLibraryException(GETENVIRONMENT_ERROR_FAILED_TO_GET_ENVIRONMENT);
            }
        }

        /// <summary>
        /// Returns a nonnegative number indicating the number of validation errors on the form.
        /// </summary>
        public static void GetErrorCount()
        {
            string[] allowed = null;

            ValidateParameters(allowed, GETERRORCOUNT_ERROR_USAGE);

            SetResult(FormHost.Errors.Count.ToString());
            SetSuccess(SUCCESS_TRUE);
        }

        /// <summary>
        /// Gets the date and time now in a given format
        /// </summary>
        /// <remarks>This method will return the date and time of system as localized in the system locale.</remarks>
        public static void GetFullDateTime()
        {
            try
            {
                string[] allowed = { "?format" };

                ValidateParameters(allowed, FORMATDATE_ERROR_USAGE);

                string format = GetParamValue(PARAM_FORMAT, "o");

                // No need to guard against multiple evaluations, since view will already guard
                string dateTime = DateTime.Now.ToString(format);

                SetResult(dateTime);
                SetSuccess(SUCCESS_TRUE);
            }
            catch (Exception ex)
            {
                throw new RulesLibraryException("Failed to format date.", ex.Message);
            }
        }

        /// <summary>
        /// Inserts a processing instruction in the Main data source
        /// </summary>
        /// <param name="name">[in, required] Name of the processing instruction</param>
        /// <param name="data">[in, required] Value of the processing instruction</param>
        /// <param name="update">[in, optional] If true, the processing instruction will be overwritten if it already exists; default value is false</param>
        /// <example>InsertPi - Add processing instruction "test" with value "hello world"
        /// insertpi[/name="test"; /data="hello world"]</example>
        public static void InsertPi()
        {
            string[] allowed = new string[] { "name", "data", "?update", "?dsname" };

            ValidateParameters(allowed, INSERTPI_ERROR_USAGE);

            // Get Parameters
            string name = GetParamValue("name", null);
            string data = GetParamValue("data", null);
            bool update = GetBoolParamValue("update", false);
            string dsname = GetParamValue(PARAM_DSNAME, null);

            // Validate information
            name = name.Replace("\"", "&quot;");

            // Load DOM
            XPathNavigator dom = GetDataSource(dsname);

            // Remove Existing PIs if present
            XPathNavigator pi = dom.SelectSingleNode(string.Format("{0}{1}{2}", "/processing-instruction()[", "name() = \"" + name + "\"", "]"));

            if (pi != null && !update)
            {
                SetError(INSERTPI_ERROR_PI_EXISTS);
                SetSuccess(SUCCESS_FALSE);
                return;
            }

            // Create and Insert processing instruction
            XmlDocument tempDom = new XmlDocument();
            XmlProcessingInstruction newPi = tempDom.CreateProcessingInstruction(name, data);

            if (pi != null)
            {
                pi.DeleteSelf();
            }

            // Must be inserted before the root node
            dom.SelectSingleNode("/*").InsertBefore(newPi.CreateNavigator());
            SetSuccess(SUCCESS_TRUE);
        }

        /// <summary>
        /// Generates a random number in the maximum and minimum range inclusively if specified
        /// </summary>
        /// <remarks>
        /// <para>Max must be a positive number, otherwise the negative value returned may exceed the minval and throw off the validation scheme. 
        /// To specify a minimum only, specify maximum as 0.
        /// </para>
        /// <para>If specifying a range, the value of max must be greater than min.</para>
        /// </remarks>
        /// <param name="max">[in, optional] Maximum number of the range, inclusively. Must be a positive number. Unlimited if not specified.</param>
        /// <param name="min">[in, optional] Minimum number of the range, inclusively. Only specifiable if maximum parameter is inputted. Must be a non-negative number less than max. Zero if not specified.</param>
        /// <exception cref="RulesLibraryException">Thrown when the input /max is not a positive number.</exception>
        /// <exception cref="RulesLibraryException">Thrown when the input /min is not a non-negative number.</exception>
        /// <exception cref="RulesLibraryException">Thrown when the input /max is not greater than /min.</exception>
        /// <exception cref="RulesLibraryException">Thrown when the random number generation has failed.</exception>
        /// <example>generaterandomnumber
        /// Result: A random integer</example>
        /// <example>generaterandomnumber[/max=5]
        /// Result: A random integer from 0 to 5, inclusively</example>
        /// <example>generaterandomnumber[/min=2,/max=5]
        /// Result: A random integer from 2 to 5, inclusively</example>
        public static void GenerateRandomNumber()
        {
            string[] allowed = new string[] { "?max", "?min" };

            ValidateParameters(allowed, GENERATERANDOMNUMBER_ERROR_USAGE);

            string max = GetParamValue("max", string.Empty);
            string min = GetParamValue("min", string.Empty);

            if (!string.IsNullOrEmpty(min) && string.IsNullOrEmpty(max))
            {
                throw new RulesLibraryException(GENERATERANDOMNUMBER_ERROR_MIN_WITHOUT_MAX);
            }

            Random rand = new Random();
            int? result = null;

            if (string.IsNullOrEmpty(min) && string.IsNullOrEmpty(max))
            {
                result = rand.Next();
            }
            else if (!string.IsNullOrEmpty(max))
            {
                int num1, num2;

                if (int.TryParse(max, out num1))
                {
                    if (!string.IsNullOrEmpty(min))
                    {
                        if (int.TryParse(min, out num2))
                        {
                            if (num1 >= num2)
                            {
                                result = rand.Next(num2, (int)Math.Min((long)num1 + 1, int.MaxValue));
                            }
                            else
                            {
                                throw new RulesLibraryException(GENERATERANDOMNUMBER_ERROR_MIN_GREATER_THAN_MAX);
                            }
                        }
                        else
                        {
                            throw new RulesLibraryException(GENERATERANDOMNUMBER_ERROR_MIN_NOT_NUMBER);
                        }
                    }
                    else
                    {
                        if (num1 < 0)
                        {
                            throw new RulesLibraryException(GENERATERANDOMNUMBER_ERROR_NEGATIVE_MAX_WITHOUT_MIN);
                        }

                        result = rand.Next((int)Math.Min((long)num1 + 1, int.MaxValue));
                    }
                }
                else
                {
                    throw new RulesLibraryException(GENERATERANDOMNUMBER_ERROR_MAX_NOT_NUMBER);
                }
            }

            if (result != null)
            {
                SetResult(result.ToString());
                SetSuccess(SUCCESS_TRUE);
            }
            else
            {
                throw new RulesLibraryException(GENERATERANDOMNUMBER_ERROR_FAILED);
            }
        }

        /// <summary>
        /// Removes a processing instruction from the Main data source
        /// </summary>
        /// <param name="name">[in, required] Name of the processing instruction</param>
        public static void RemovePi()
        {
            string[] allowed = new string[] { "name" };

            ValidateParameters(allowed, REMOVEPI_ERROR_USAGE);

            string name = GetParamValue("name", null);
            
            RemovePi(name, null);
        }

        private static void RemovePi(string name, string dsName)
        {
            XPathNavigator dom = GetDataSource(dsName);
            XPathNavigator pi = GetPi(dom, name);

            if (pi != null)
            {
                pi.DeleteSelf();
                SetSuccess(SUCCESS_TRUE);
            }
            else
            {
                SetError(REMOVEPI_ERROR_PI_NOT_FOUND);
                SetSuccess(SUCCESS_FALSE);
            }
        }

        private static XPathNavigator GetPi(XPathNavigator dom, string name)
        {
            // Validate information
            name = name.Replace("\"", "&quot;");

            XPathNavigator pi = dom.SelectSingleNode(string.Format("{0}{1}{2}", "/processing-instruction()[", "name() = \"" + name + "\"", "]"));
            return pi;
        }

        /// <summary>
        /// Sets the caption
        /// </summary>
        /// <exception cref="RulesLibraryException">Thrown when the caption cannot be set.</exception>
        /// <example>setcaption[/caption="This is my caption"]</example>
        private static void SetCaption()
        {
            string[] allowed = new string[] { "caption" };

            ValidateParameters(allowed, SETCAPTION_ERROR_USAGE);

            Caption = GetParamValue("caption", null);

            VerifyEnvironment("SetCaption");

            // Setting caption
            try
            {
                Application.ActiveWindow.Caption = Caption;
                SetSuccess(SUCCESS_TRUE);
            }
            catch (Exception ex)
            {
                throw new RulesLibraryException(string.Format(SETCAPTION_ERROR_COULD_NOT_SET_CAPTION, ex.Message));
            }
        }

        /// <summary>
        /// Overrides the Save and Save As functionality
        /// </summary>
        /// <remarks>To clear values, specify * or empty string in the command parameters.</remarks>
        /// <exception cref="RulesLibraryException">Thrown when the save/saveas parameter has a invalid value.</exception>
        /// <exception cref="RulesLibraryException">Thrown when it is unable to set the block properties.</exception>
        /// <example>setsave[/save=block; /saveas=block; /savemsg="You do not have sufficient permissions to save this form."]</example>
        private static void SetSave()
        {
            string[] allowed = new string[] { "?save", "?savemsg", "?saveloc", "?saveas", "?saveasmsg", "?saveasloc", "?saveasfile" };
            
            ValidateParameters(allowed, SETSAVE_ERROR_USAGE);
            VerifyEnvironment("SetSave");

            string save = GetParamValue("save", string.Empty).ToLower();
            string savemsg = GetParamValue("savemsg", null);
            string saveloc = GetParamValue("saveloc", null);
            string saveas = GetParamValue("saveas", string.Empty).ToLower();
            string saveasmsg = GetParamValue("saveasmsg", null);
            string saveasloc = GetParamValue("saveasloc", null);
            string saveasfile = GetParamValue("saveasfile", null);

            try
            {
                if (string.IsNullOrEmpty(save) && (savemsg == null) && (saveloc == null) && string.IsNullOrEmpty(saveas) && (saveasmsg == null) && (saveasloc == null) && (saveasfile == null))
                {
                    throw new ArgumentException(string.Format(SETSAVE_ERROR_NO_ACTION, SETSAVE_ERROR_USAGE));
                }

                List<string> validBlocks = new List<string> { string.Empty, "allow", "block" };

                if (!validBlocks.Contains(save) || !validBlocks.Contains(saveas))
                {
                    throw new ArgumentException(SETSAVE_ERROR_INVALID_VALUE);
                }

                if (save != string.Empty)
                { BlockSave = save == "block"; }

                if (saveas != string.Empty)
                { BlockSaveAs = saveas == "block"; }

                if (savemsg != null)
                { BlockSaveMessage = savemsg == "*" ? string.Empty : savemsg; }

                if (saveloc != null)
                { BlockSaveLocation = saveloc == "*" ? string.Empty : saveloc.ToLower(); }

                if (saveasmsg != null)
                { BlockSaveAsMessage = saveasmsg == "*" ? string.Empty : saveasmsg; }

                if (saveasloc != null)
                { SaveAsLocation = saveasloc == "*" ? string.Empty : saveasloc; }
                
                if (saveasfile != null)
                { SaveAsFilename = saveasfile == "*" ? string.Empty : saveasfile; }

                SetSuccess(SUCCESS_TRUE);
            }
            catch (ArgumentException ex)
            {
                SetError(ex, ex.Message);
                SetSuccess(SUCCESS_FALSE);
            }
            catch
            {
                SetError(SETSAVE_ERROR_UNKNOWN_ERROR);
                SetSuccess(SUCCESS_FALSE);
            }
        }

        /// <summary>
        /// Returns the date of a week day, relative to the value of the /date parameter.
        /// </summary>
        /// <param name="date">[in, optional] Datetime of date. Current date will be used if none is specified.</param>
        /// <param name="day">[in, required] The week day, such as Monday.</param>
        /// <exception cref="RulesLibraryException">Thrown if the input value of the /day attribute is not a valid week day, or if an input date is specified and is not a valid date.</exception>
        /// <example>'resultds' [xmlns=""]
        /// &lt;Date/&gt;
        /// getweekday[/date="1975-06-06T23:00:00-08:00"; /day="SU"; resultds="resultDS"; resultpath="Date"]
        /// Result in: &lt;Date&gt;1975-06-01&lt;/Date&gt;</example>
        public static void GetWeekDay()
        {
            string[] allowed = new string[] { "?date", "day" };

            ValidateParameters(allowed, GETWEEKDAY_ERROR_USAGE);

            string date = GetParamValue("date", string.Empty);
            string day = GetParamValue("day", null);

            try
            {
                DayOfWeek weekDay = (DayOfWeek)(-1);

                switch (day.ToLower())
                {
                    case "monday":
                    case "mo":
                        weekDay = DayOfWeek.Monday;
                        break;
                    case "tuesday":
                    case "tu":
                        weekDay = DayOfWeek.Tuesday;
                        break;
                    case "wednesday":
                    case "we":
                        weekDay = DayOfWeek.Wednesday;
                        break;
                    case "thursday":
                    case "th":
                        weekDay = DayOfWeek.Thursday;
                        break;
                    case "friday":
                    case "fr":
                        weekDay = DayOfWeek.Friday;
                        break;
                    case "saturday":
                    case "sa":
                        weekDay = DayOfWeek.Saturday;
                        break;
                    case "sunday":
                    case "su":
                        weekDay = DayOfWeek.Sunday;
                        break;
                }

                if ((int)weekDay >= 0)
                {
                    DateTime fromDate = DateTime.Now;

                    if (!string.IsNullOrEmpty(date))
                    {
                        if (ValidDate(date))
                        {
                            DateTime.TryParse(date, out fromDate);
                        }
                        else
                        {
                            throw new RulesLibraryException(GETWEEKDAY_ERROR_FAILED_TO_GET_DATE);
                        }
                    }

                    int result = (int)fromDate.DayOfWeek - (int)weekDay;
                    DateTime weekDate = fromDate.AddDays(-1 * result).Date;

                    SetResult(weekDate.ToString("yyyy-MM-dd"));
                    SetSuccess(SUCCESS_TRUE);
                }
                else
                {
                    throw new RulesLibraryException(GETWEEKDAY_ERROR_INVALID_DAY);
                }
            }
            catch
            {
                throw new RulesLibraryException(GETWEEKDAY_ERROR_FAILED_TO_GET_DATE);
            }
        }

        /// <summary>
        /// Inserts node(s)
        /// </summary>
        /// <param name="child">[in, optional] Child element name. If parent occurs more than once and the /parent parameter must identify the node, /child must be specified.</param>
        /// <param name="parent">[in, required] Parent element name. Should use / to reference root elements.</param>
        /// <param name="before">[in, optional] An XPath expression to locate a sibling node, to insert the new node relative to.</param>
        /// <param name="posn">[in, optional] Relative position of where the parent node must be inserted. Must be 'last' or a number from 1 to last occurring parent node position; default value is 'last'.</param>
        /// <param name="count">[in, optional] Number of Parent to add. Default is 1. Must be 1 or more.</param>
        /// <param name="xpathsrc">[in, required or optional] If this parameter is not specified, /child and /parent must be specified.</param>
        /// <exception cref="RulesLibraryException">Thrown when a /child node is specified with a / in front.</exception>
        /// <exception cref="RulesLibraryException">Thrown when either /child or /xpathsrc is not specified.</exception>
        /// <exception cref="RulesLibraryException">Thrown when invalid position is specified.</exception>
        /// <exception cref="RulesLibraryException">Thrown when invalid count is specified.</exception>
        /// <exception cref="RulesLibraryException">Thrown when failure to insert.</exception>
        /// <example>
        /// 'Main'[xmlns=""]
        /// &lt;Octopus&gt;
        /// &lt;Tentacle&gt;&lt;/Tentacle&gt;
        /// &lt;Tentacle&gt;&lt;/Tentacle&gt;
        /// &lt;/Octopus&gt;
        /// insert[/child="Tentacle"; parent="Octopus"; posn="1"]
        /// &lt;Octopus&gt;
        /// &lt;Tentacle&gt;&lt;/Tentacle&gt;
        /// &lt;Tentacle&gt;&lt;/Tentacle&gt;
        /// &lt;Tentacle&gt;&lt;/Tentacle&gt;
        /// &lt;/Octopus&gt;</example>
        public static void Insert()
        {
            string[] allowed =
            {
                "?dsname", PARAM_PARENT, "?child", "?before", 
                "?xpathsrc", "?posn", "?count", "?firstparentonly"
            };

            ValidateParameters(allowed, INSERT_ERROR_USAGE);

            string dsname = GetParamValue(PARAM_DSNAME, null);
            var parentXPath = GetParamValue(PARAM_PARENT, null);
            var child = GetParamValue(PARAM_CHILD, null);
            var before = GetParamValue("before", null);
            string xPathSrc = GetParamValue("xpathsrc", null);
            var posn = GetParamValue("posn", null);
            var count = GetParamValue("count", null);
            var firstOnly = GetBoolParamValue(INSERT_PARAM_FIRSTPARENTONLY, true);

            // Clarify child/parent/xpath requirements
            if (child == null && xPathSrc == null)
            {
                throw new RulesLibraryException(INSERT_ERROR_MUST_SPECIFY_NODE);
            }

            if (child != null && child.StartsWith("/"))
            {
                throw new RulesLibraryException(INSERT_ERROR_CHILD_SLASH);
            }

            if (xPathSrc == null)
            {
                xPathSrc = parentXPath + (parentXPath.EndsWith("/") ? string.Empty : "/") + child;
            }

            if (child == null)
            {
                child = xPathSrc.Substring(xPathSrc.LastIndexOf("/") + 1);
            }

            XPathNavigator dom = GetDataSource(dsname);
            XPathNavigator childNode = GetValidNode(GetSampleData(), GetSampleData2dsXPath(dsname, xPathSrc), "Failed to select the source node.");
            AddNils(dsname, childNode);

            int addedCount = 0;

            DisableAutoUpdate(() =>
                {
                    addedCount = firstOnly ? PerformInsertOuter(child, before, posn, count, dom.SelectSingleNode(parentXPath, FormHost.NamespaceManager), childNode) : dom.Select(parentXPath, FormHost.NamespaceManager).Cast<XPathNavigator>().Select(n => n.Clone()).ToList().Sum(p => PerformInsertOuter(child, before, posn, count, p, childNode));
                }
            );

            SetResult(addedCount.ToString());
            SetSuccess(addedCount == 0 ? SUCCESS_FALSE : SUCCESS_TRUE);
        }

        private static int PerformInsertOuter(string child, string before, string posn, string count, XPathNavigator parentNode, XPathNavigator childNode)
        {
            XPathNavigator beforeNode = null;

            if (!string.IsNullOrEmpty(before))
            {
                beforeNode = parentNode.SelectSingleNode(before, FormHost.NamespaceManager);
            }

            int position = 1;

            if (posn == null || posn.ToLower() == "last")
            {
                posn = "last";
            }
            else
            {
                try
                {
                    position = int.Parse(posn);

                    if (position <= 1)
                    {
                        position = 1;
                    }
                    else if (position > parentNode.Select(child, FormHost.NamespaceManager).Count)
                    {
                        posn = "last";
                    }
                }
                catch
                {
                    throw new RulesLibraryException(INSERT_ERROR_INVALID_POSITION);
                }
            }

            if (count == null)
            {
                count = "1";
            }

            int insertCount;

            int.TryParse(count, out insertCount);

            if (insertCount <= 0)
            {
                throw new RulesLibraryException(INSERT_ERROR_INVALID_COUNT);
            }

            int addedCount = PerformInsert(child, posn, parentNode, childNode, beforeNode, position, insertCount);

            return addedCount;
        }

        private static void AddNils(string dsname, XPathNavigator childNode)
        {
            if (string.IsNullOrEmpty(dsname))
            {
                // Only the main data source may have a schema.
                // we do a read-only load of the schema to check for their properties
                try
                {
                    XmlSchemaSet schema = TemplateUtility.LoadSchema(FormHost);
                    Utilities.AddNils(childNode, schema);
                }
                catch
                {
                    // We truly do not care here if anything here fails, 
                    // since we can never fully guarantee that each and
                    // every schema is compatible with InfoPath!                        
                }
            }
        }

        private static int PerformInsert(string child, string posn, XPathNavigator parentNode, XPathNavigator childNode, XPathNavigator beforeNode, int position, int insertCount)
        {
            int addedCount = 0;

            try
            {
                for (addedCount = 0; addedCount < insertCount; addedCount++)
                {
                    if (posn == "last")
                    {
                        if (beforeNode == null)
                        {
                            parentNode.AppendChild(Utilities.Clone(childNode));
                        }
                        else
                        {
                            beforeNode.InsertBefore(Utilities.Clone(childNode));
                        }                        
                    }
                    else
                    {
                        try
                        {
                            parentNode.SelectSingleNode(string.Format("{0}[{1}]", child, position), FormHost.NamespaceManager).InsertBefore(Utilities.Clone(childNode));
                        }
                        catch
                        {
                            // If position is beyond the parent tag count, then change to last...
                            posn = "last";

                            // We know this is the case if the beforeNode (SelectSingleNode) does not work
                            // Decrement addedCount, decrement as that position was technically never added
                            addedCount--;
                        }
                    }
                }
            }
            catch
            {
                throw new RulesLibraryException(INSERT_ERROR_FAILED_TO_INSERT);
            }

            return addedCount;
        }

        /// <summary>
        /// Determines if the form is dirty
        /// </summary>
        public static void IsDirty()
        {
            string[] allowed = null;
            ValidateParameters(allowed, ISDIRTY_ERROR_USAGE);

            if (Application.Environment.IsBrowser)
            {
                throw new RulesLibraryException("IsDirty is not available for browser forms.");
            }

            string result = FormHost.Dirty.ToString().ToLower();

            SetResult(result);
            SetSuccess(result.Equals(string.Empty) ? SUCCESS_FALSE : SUCCESS_TRUE);
        }

        /// <summary>
        /// Determines whether the form is new
        /// </summary>
        public static void IsNew()
        {
            string[] allowed = null;

            ValidateParameters(allowed, ISNEW_ERROR_USAGE);

            string result = FormHost.New.ToString().ToLower();

            SetResult(result);
            SetSuccess(result.Equals(string.Empty) ? SUCCESS_FALSE : SUCCESS_TRUE);
        }

        /// <summary>
        /// Determines whether the form is readonly
        /// </summary>
        public static void IsReadOnly()
        {
            string[] allowed = null;

            ValidateParameters(allowed, ISREADONLY_ERROR_USAGE);

            string result = FormHost.ReadOnly.ToString().ToLower();

            SetResult(result);
            SetSuccess(result.Equals(string.Empty) ? SUCCESS_FALSE : SUCCESS_TRUE);
        }

        /// <summary>
        /// Replaces destination node with the contents of the source node.
        /// </summary>
        /// <param name="dsnamesrc">[in, optional] Data source name of the source node(s). Default: Main data source.</param>
        /// <param name="xpathsrc">[in, required] XPath expression selecting the source node.</param>
        /// <param name="dsnamedest">[in, optional] Data source name of the dest node(s). Default: Main data source.</param>
        /// <param name="xpathdest">[in, required] XPath expression selecting the destination node.</param> 
        /// <param name="nsredef">[in, optional] Namespace redefinition(s) if destination nodes are defined with a different prefix in src nodes.</param>  
        public static void Replace()
        {
            string[] allowed = new string[] { "?dsnamesrc", "xpathsrc", "?dsnamedest", "xpathdest", "?nsredef" };

            ValidateParameters(allowed, REPLACE_ERROR_USAGE);

            string dsNameSrc = GetParamValue("dsnamesrc", null);
            string xPathSrc = GetParamValue("xpathsrc", null);
            string dsNameDest = GetParamValue("dsnamedest", null);
            string xPathDest = GetParamValue("xpathdest", null);
            string nsRedef = GetParamValue("nsredef", null);

            XPathNavigator domSrc = GetDataSource(dsNameSrc);
            XPathNavigator domDest = GetDataSource(dsNameDest);

            XPathNavigator sourceNode = GetValidNode(domSrc, xPathSrc, "Failed to select the source node.");
            XPathNavigator destNode = GetValidNode(domDest, xPathDest, "Failed to select the destination node.");

            if (nsRedef != null)
            {
                try
                {
                    string sourceOuterXML = sourceNode.OuterXml;
                    string[] nsMaps = nsRedef.Split(';');

                    foreach (string nsMap in nsMaps)
                    {
                        string srcNSPrefix = nsMap;
                        string destNSPrefix = nsMap;

                        if (nsMap.Contains(":"))
                        {
                            string[] split = nsMap.Split(':');
                            srcNSPrefix = split[0];
                            destNSPrefix = split[1];
                        }

                        string nsDefSrc = string.Format(" xmlns:{0}=\"{1}\"", srcNSPrefix, sourceNode.LookupNamespace(srcNSPrefix));
                        string nsDefDest = string.Format(" xmlns:{0}=\"{1}\"", srcNSPrefix, destNode.LookupNamespace(destNSPrefix));

                        sourceOuterXML = sourceOuterXML.Replace(nsDefSrc, nsDefDest);
                    }

                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(sourceOuterXML);
                    sourceNode = doc.CreateNavigator();
                }
                catch
                {
                    throw new RulesLibraryException(REPLACE_ERROR_FAILED_TO_REPLACE_NAMESPACES);
                }
            }

            DisableAutoUpdate(() =>
            {
                try
                {
                    destNode.ReplaceSelf(sourceNode);
                }
                catch
                {
                    throw new RulesLibraryException(REPLACE_ERROR_FAILED_TO_REPLACE_DESTINATION_NODE);
                }
            });

            SetSuccess(SUCCESS_TRUE);
        }

        /// <summary>
        /// Sets whether a form is dirty or not
        /// </summary>
        /// <param name="dirty">[in, required] Boolean variable indicating the form's dirty status</param>
        public static void SetDirty()
        {
            string[] allowed = new string[] { "dirty" };

            ValidateParameters(allowed, SETDIRTY_ERROR_USAGE);

            bool dirty = GetBoolParamValue("dirty", false);
            FormHost.Dirty = dirty;
            SetSuccess(SUCCESS_TRUE);
        }

        /// <summary>
        /// Sets the value of a node
        /// </summary>
        /// <remarks>
        /// <para>If none of the /value, /blank and /nil parameters are specified, the command fails.</para>
        /// <para>Also, if /nil is specified, some native InfoPath bugs may occur and may be worked around by setting the parent node to empty.</para>
        /// </remarks>
        /// <param name="dsname">[in, optional] Data source name of the node</param>
        /// <param name="xpath">[in, required] XPath expression of the node</param>
        /// <param name="value">[in, optional] The string value to set the node to, default is NULL</param>
        /// <param name="blank">[in, optional] Whether this node is blank or not; default is false</param>
        /// <param name="nil">[in, optional] Whether this node is nil or not</param>
        /// <exception cref="RulesLibraryException">Thrown when the node does not exist.</exception>
        /// <exception cref="RulesLibraryException">Thrown when the command fails to set the node value.</exception>
        /// <example>
        /// setvalue[/dsname="Main"; /xpath="/my:myFields/my:Orange/my:Tangerine"; /value="Lychee"]
        /// Result: Any Tangerine in the form is set to Lychee</example>
        public static void SetValue()
        {
            string[] allowed =
            {
                "?dsname", PARAM_XPATH, "?value", "?blank", 
                "?nil" 
            };

            ValidateParameters(allowed, SETVALUE_ERROR_USAGE);

            var dsname = GetParamValue(PARAM_DSNAME, null);
            var xpath = GetParamValue(PARAM_XPATH, null);
            var value = GetParamValue(PARAM_VALUE, null);
            var blank = GetBoolParamValue("blank", false);
            var nil = GetBoolParamValue("nil", false);

            if (value == null & !blank && !nil)
            {
                throw new RulesLibraryException(SETVALUE_ERROR_NO_VALUE_SPECIFIED);
            }

            if (blank)
            {
                value = string.Empty;
            }

            XPathNodeIterator nodes = GetValidNodeSet(GetDataSource(dsname), xpath, ERROR_INVALID_XPATH);

            try
            {
                foreach (XPathNavigator node in nodes)
                {
                    if (nil)
                    {
                        SetNil(node);
                    }
                    else
                    {
                        SetNodeValue(node, value);
                    }
                }

                SetSuccess(SUCCESS_TRUE);
            }
            catch
            {
                throw new RulesLibraryException(SETVALUE_ERROR_FAILED_TO_SET_VALUE);
            }
        }

        /// <summary>
        /// Authenticates a user in a domain.
        /// </summary>
        /// <param name="username">[in, optional] Provided username. The current user is used if none is specified.</param>
        /// <param name="password">[in, required] Password for provided username</param>
        /// <param name="domain">[in, optional] Domain to validate user for.</param>
        /// <exception cref="RulesLibraryException">Thrown if a security error has occurred while validating the user.</exception>
        /// <exception cref="RulesLibraryException">Thrown if /domain is specified without /username.</exception>
        /// <example>
        /// validateuser[/username="Darth.Vadar"; password="Father"]
        /// Result: true if the credentials are valid in the current domain, false otherwise.
        /// </example>
        private static void ValidateUser()
        {
            try
            {
                ValidateUserInner();
            }
            catch (SecurityException)
            {
                throw new RulesLibraryException(VALIDATEUSER_ERROR_SECURITYISSUE);
            }
        }

        private static void ValidateUserInner()
        {
            ValidateParameters(new[] { "?username", "?domain", "password" }, VALIDATEUSER_ERROR_USAGE);
            var username = GetParamValue("username", null);
            var domain = GetParamValue("domain", null);
            var password = GetParamValue("password", null);

            if (string.IsNullOrEmpty(username))
            {
                if (!string.IsNullOrEmpty(domain))
                {
                    throw new RulesLibraryException("/domain should not be specified if username is unspecified.");
                }

                username = System.Environment.UserName;
                domain = System.Environment.UserDomainName;
            }
            else if (string.IsNullOrEmpty(domain))
            {
                SplitNameDomain(username, out username, out domain);
            }
            else
            {
                domain = domain ?? string.Empty;
            }

            bool validUser = IsValidUser(username, domain, password);
            SetResult(validUser ? SUCCESS_TRUE : SUCCESS_FALSE);
            SetSuccess(SuccessValue.True);
        }

        /// <summary>
        /// Uses a pinvoke method to determine whether a user is valid or not, with respect to password for a user and a domain.
        /// </summary>
        /// <param name="userName">Name of user.</param>
        /// <param name="domainName">Name of domain.</param>
        /// <param name="password">Password of user.</param>
        /// <returns>True if user is valid, false otherwise.</returns>
        [SecuritySafeCritical]
        private static bool IsValidUser(string userName, string domainName, string password)
        {
            const int LOGON32_LOGON_NETWORK = 3;
            const int LOGON32_PROVIDER_DEFAULT = 0;

            IntPtr tokenHandle;

            bool returnValue = LogonUser(
                userName,
                domainName,
                password,
                LOGON32_LOGON_NETWORK,
                LOGON32_PROVIDER_DEFAULT,
                out tokenHandle);

            if (returnValue)
            {
                try
                {
                    CloseHandle(tokenHandle);
                }
                catch
                {
                }

                return returnValue;
            }
            else
            {
                return returnValue;
            }
        }
        
        private static void SplitNameDomain(string input, out string name, out string domain)
        {
            if (input.Contains("\\"))
            {
                // Split by only the first occurence of '\'. You can also say split into 2 parts
                string[] stringParts = input.Split(new[] { "\\" }, 2, StringSplitOptions.None);
                name = stringParts[1];
                domain = stringParts[0];
            }
            else
            {
                name = input;
                domain = string.Empty;
            }
        }

        #endregion Commands

        #region Helper Methods

        /// <summary>
        /// Get values from base64 value within an attachment or base64 picture node
        /// </summary>
        /// <param name="base64Value">base64 encoded string obtained from a picture node or attachment node</param>
        /// <param name="fileName">string representing the attachment filename or default name constant if a PNG, JPEG or GIF</param>
        /// <param name="fileExtension">attachment's extension</param>
        /// <param name="fileSize">attachment's size in octet</param>
        /// <param name="file">attachment file in byte format</param>
        protected static void GetBase64Values(string base64Value, out string fileName, out string fileExtension, out int fileSize, out byte[] file)
        {
            string base64Signature = System.Text.RegularExpressions.Regex.Match(base64Value, @"(?<=^\s*)\S{1,4}").Value;

            if (base64Signature == BASE64_SIGNATURE_ATTACHMENT)
            {
                // Decode base64 binary data
                byte[] base64Bytes = Convert.FromBase64String((base64Value));
                using (var binaryStream = new MemoryStream(base64Bytes))
                {
                    var buf = new BinaryReader(binaryStream);
                    var prefix = new byte[16];
                    prefix = buf.ReadBytes(prefix.Length);
                    fileSize = (int)buf.ReadUInt32();
                    var fileNameLength = (int)buf.ReadUInt32() * 2;
                    var fileNameBytes = buf.ReadBytes(fileNameLength);
                    fileName = System.Text.Encoding.Unicode.GetString(fileNameBytes, 0, fileNameLength - 2);
                    int dotLocation = fileName.LastIndexOf('.');
                    fileExtension = dotLocation > 0 ? fileName.Substring(dotLocation + 1) : string.Empty;
                    file = buf.ReadBytes(fileSize);
                }
            }
            else
            {
                switch (base64Signature)
                {
                    case BASE64_SIGNATURE_GIF:
                        fileExtension = ".gif";
                        break;
                    case BASE64_SIGNATURE_JPG:
                        fileExtension = ".jpg";
                        break;
                    case BASE64_SIGNATURE_PNG:
                        fileExtension = ".png";
                        break;
                    default:
                        fileExtension = ".bmp";
                        break;
                }

                fileName = BASE64_PICTURE_FILENAME + fileExtension;
                file = Convert.FromBase64String(base64Value);
                fileSize = file.Length;
            }
        }

        #endregion Helper Methods

        #region Members

        /// <summary>
        /// Gets the opened URI of the Windows Installer link file if it was used to launch the form.
        /// </summary>
        protected static string OpenedUri
        {
            get
            {
                // use FS key for its ability to work cross-client/browser.
                return FormHost.FormState[QRULES_OPENED_URI_KEY] as string;
            }
        }

        /// <summary>
        /// Gets a value indicating whether input parameters have been loaded yet (since they're loaded when the
        /// Form.Open event fires, rather than during the form startup, for mobile compatibility reasons).
        /// </summary>
        protected static bool InputParametersLoaded
        {
            get
            {
                return FormHost.FormState[QRULES_INPUT_PARAMS_KEY] != null;
            }
        }

        internal static void SetMemberVariables(Application application, XmlFormHostItem formHost, XPathNavigator commandsNavigator)
        {
            Application = application;
            FormHost = formHost;
            domQRules = commandsNavigator;
        }

        #endregion Members

        #region Internal Methods

        /// <summary>
        /// Returns an XPathNavigator representation of the sample data
        /// </summary>
        /// <returns>An XPathNavigator with which the sample data, as specified in the manifest, can be navigated</returns>
        protected static XPathNavigator GetSampleData()
        {
            XmlDocument doc = new XmlDocument();
            using (Stream sampleStream = FormHost.Template.OpenFileFromPackage("sampledata.xml"))
            {
                doc.Load(sampleStream);
            }
            return doc.CreateNavigator();
        }

        /// <summary>
        /// Executes the command - method that runs
        /// </summary>
        internal static void ExecuteCommand()
        {
            XPathNavigator version = domQRules.SelectSingleNode(QRULES_VERSION_XPATH);

            // Version out-of-sync
            if ((version == null) || (version.Value != QRULES_VERSION))
            {
                SetError(string.Format(COMMANDS_ERROR_WRONG_QRULES_VERSION, version == null ? string.Empty : version.Value, QRULES_VERSION));
                return;
            }

            XPathNavigator commandLineNode = GetValidNode(domQRules, QRULES_COMMAND_XPATH, COMMANDS_ERROR_NO_SUCH_COMMAND);
            string commandLine = commandLineNode.Value;

            // Validate commands - allowed to be empty string or comments
            if (commandLine.Length == 0)
            {
                return;
            }

            if (commandLine.Length >= 1 && commandLine[0] == '#')
            {
                return;
            }

            try
            {
                SplitCommandLine(commandLine);

                SetResult(string.Empty);
                ClearError();
                SetSuccess(string.Empty);

                Commands compositeCmd = GetCommand(g_Command);

                // Run command
                if (compositeCmd != null)
                {
                    RunCommand(compositeCmd);
                }
                else
                {
                    RunCommand(g_Command);                    
                }

                // Return result to a different node if specified (ignore bad result)
                if (g_Parameter != null)
                {
                    string resultDs = GetParamValue(PARAM_RESULTDS, null);
                    string resultPath = GetParamValue(PARAM_RESULTPATH, null);
                    SetDestinationNode(resultDs, resultPath, string.Format("{0} {1}", "Failed to select the destination node.", ERROR_RESULT_RETURNED_ONLY_TO_RESULT_NODE));
                }
            }
            catch (RulesLibraryException ex)
            {
                SetError(ex, GetExceptionMessageText(ex));
                SetSuccess(SUCCESS_FALSE);
            }
            catch (SecurityException ex)
            {
                SetError(ex, GenerateSecurityError(ex));
                SetSuccess(SUCCESS_FALSE);
            }
            catch (Exception ex)
            {
                SetError(string.Format(COMMANDS_ERROR_ACTION, g_Command, GetArgumentList(g_Parameter), ex.Message, ex.StackTrace));
                SetSuccess(SUCCESS_FALSE);
            }

            // Populate History
            finally
            {
                PopulateHistory(commandLine);
                ClearCommand();
            }
        }

        /// <summary>
        /// Returns the SecurityException friendly message.
        /// </summary>
        /// <param name="e">SecurityException.</param>
        /// <returns>Friendly message.</returns>
        protected static string GenerateSecurityError(Exception e)
        {
            string errorMessage = string.Format(
                COMMANDS_ERROR_ACTION_SIMPLE,
                g_Command,
                GetArgumentList(g_Parameter),
                "Please check security requirements for this command. It may require the form to be full trust or deployed by an administrator.");
            return errorMessage;
        }

        /// <summary>
        /// Populates the execution history
        /// </summary>
        /// <param name="commandline"></param>
        internal static void PopulateHistory(string commandline)
        {
            XPathNavigator history = domQRules.SelectSingleNode(QRULES_EXECUTION_HISTORY_XPATH);

            if (history != null)
            {
                using (XmlWriter writer = history.AppendChild())
                {
                    writer.WriteStartElement("History");
                    writer.WriteElementString("Command", commandline);
                    writer.WriteElementString("Result", g_LastResult);
                    writer.WriteElementString("Success", domQRules.SelectSingleNode(QRULES_SUCCESS_XPATH).Value);
                    writer.WriteElementString("Error", domQRules.SelectSingleNode(QRULES_ERROR_XPATH).Value);
                    writer.WriteEndElement();
                }
            }
        }

        /// <summary>
        /// Returns exception message text from e and all inner exceptions recursively
        /// </summary>
        /// <param name="e">The exception to retrieve message from</param>
        /// <returns>Message text</returns>
        internal static string GetExceptionMessageText(Exception e)
        {
            if (e == null)
            {
                return string.Empty;
            }

            return e.Message + NEWLINE + GetExceptionMessageText(e.InnerException);
        }
        #endregion Internal Methods
    }
}
