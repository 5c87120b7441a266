using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.XPath;
using Microsoft.Office.InfoPath;
using Microsoft.VisualBasic;

namespace Norrevik.Tools.RulesLibrary
{
    /// <summary>
    /// Hold all the rules library commands as static methods.
    /// </summary>
    public abstract partial class Commands
    {
        #region Browser Form Context Properties

        /// <summary>
        /// Get the <see cref="Microsoft.Office.InfoPath.Application"/> this action is running on.
        /// </summary>
        private Microsoft.Office.InfoPath.Application FormApplication
        {
            get;
            set;
        }
        /// <summary>
        /// Get the <see cref="Microsoft.Office.InfoPath.XmlFormHostItem"/> this action is running on.
        /// </summary>
        private Microsoft.Office.InfoPath.XmlFormHostItem InstanceFormHost
        {
            get;
            set;
        }

        private XPathNavigator QRulesDom
        {
            get;
            set;
        }

        /// <summary>
        /// Sets the run-time context for the action.
        /// </summary>
        /// <param name="application">The <see cref="Microsoft.Office.InfoPath.Application"/> the action is running on.</param>
        /// <param name="formHost">The <see cref="Microsoft.Office.InfoPath.XmlFormHostItem"/> the action is running on.</param>
        /// <param name="commandsNavigator">This navigator is positioned at the begining of the qdProcess block for the running command</param>
        internal void SetContext(Microsoft.Office.InfoPath.Application application, Microsoft.Office.InfoPath.XmlFormHostItem formHost, XPathNavigator commandsNavigator)
        {
            this.FormApplication = application;
            this.InstanceFormHost = formHost;
            this.QRulesDom = domQRules;
        }
        #endregion

        protected static string[] PrefixParams(IEnumerable<string> required, IEnumerable<string> optional)
        {
            IEnumerable<string> emptyRequired = required ?? new string[] { };
            IEnumerable<string> emptyOptional = optional ?? new string[] { };
            IEnumerable<string> prefixedOptional = emptyOptional.Select(i => "?" + i);
            return emptyRequired.Concat(prefixedOptional).ToArray();
        }

        private static void RunCommand(Commands command)
        {
            command.SetContext(Application, FormHost, domQRules);
            command.Run();
        }

        /// <summary>
        /// Gets the URI of the current form.
        /// </summary>
        internal string CurrentUri { get { return FormHost.Uri; } }

        /// <summary>
        /// Helper method to get SharePoint Urls
        /// </summary>
        /// <param name="key">The SharePoint url type, e.g. 'SharePointListUrl'</param>
        /// <returns></returns>
        protected string GetSharePointUrl(string key)
        {
            Uri resultUri = GetSharePointUrlObj(key);
            if (resultUri != null) { return resultUri.ToString(); }
            else { throw new RulesLibraryException("Unable to retrieve SharePoint URL type: " + key); }
        }

        /// <summary>
        /// Method to wrap a function call in a try/catch block to generate
        /// proper error messages for the user/administrator.
        /// </summary>
        /// <typeparam name="T">The type returned by the function.</typeparam>
        /// <param name="func">The function to execute.</param>
        /// <param name="messageGenerator">A function that when given an exception, returns the error message to display.</param>
        /// <returns></returns>
        internal static T TryFunction<T>(Func<T> func, Func<Exception, string> messageGenerator)
        {
            try
            {
                return func();
            }
            catch (RulesLibraryException)
            {
                throw;
            }
            catch (System.Security.SecurityException e)
            {
                throw new RulesLibraryException(GenerateSecurityError(e), e);
            }
            catch (Exception e)
            {
                throw new RulesLibraryException(messageGenerator(e), e);
            }
        }

        internal static T TryFunction<T>(Func<T> func, string errorMessage)
        {
            return TryFunction<T>(func, e => errorMessage);
        }

        internal static void TryAction(Action action, string errorMessage)
        {
            TryFunction<Object>(() => { action(); return null; }, errorMessage);
        }

        /// <summary>
        /// Get the Url of the SharePoint List Using specified key.
        /// </summary>
        /// <param name="key">The key of the url to use.</param>
        /// <returns>Url of the SharePoint list.</returns>
        protected static Uri GetSharePointUrlObj(string key)
        {
            ServerInfo info = FormHost.ServerInfo;
            switch (key)
            {
                case SharePointListUrl:
                    return info.SharePointListUrl;
                case SharePointServerRootUrl:
                    return info.SharePointServerRootUrl;
                case SharePointSiteCollectionUrl:
                    return info.SharePointSiteCollectionUrl;
                case SharePointSiteUrl:
                    return info.SharePointSiteUrl;
                default:
                    throw new RulesLibraryException("Invalid SharePoint URL type: " + key);
            }
        }
        #region Mirr()

        /// <summary>
        /// Runs the Mirr InfoPath function.
        /// The Mirr calculates the internal rate of return where positive and negative cash flows are financed at different rates.
        /// </summary>
        public static void Mirr()
        {
            string[] param_values = { "values", "frate", "rrate" };
            ValidateParameters(param_values, MIRR_ERROR_USAGE);

            string values = GetParamValue("values", null);
            string financial_rate = GetParamValue("frate", null);
            string reinvestment_rate = GetParamValue("rrate", null);

            try
            {
                double[] dblarr_values = ConvertValuesToDoubleArray(values);
                double dbl_financial_rate = double.Parse(financial_rate);
                double dbl_reinvestment_rate = double.Parse(reinvestment_rate);

                double result = Financial.MIRR(ref dblarr_values, dbl_financial_rate, dbl_reinvestment_rate);
                SetResult(result.ToString());
                SetSuccess(SUCCESS_TRUE);
            }
            catch (RulesLibraryException)
            {
                throw;
            }
            catch (FormatException)
            {
                throw new RulesLibraryException(ERROR_VALUE_NOT_A_NUMBER);
            }
            catch
            {
                throw new RulesLibraryException(MIRR_ERROR_FAILED);
            }
        }

        #endregion

        #region Irr()

        /// <summary>
        /// Runs the Irr InfoPath function.
        /// The Irr calculates the internal rate of return for a series of cash flows.
        /// </summary>
        public static void Irr()
        {
            string[] param_values = { "values", "?guess" };
            ValidateParameters(param_values, IRR_ERROR_USAGE);

            string values = GetParamValue("values", null);
            string guess = GetParamValue("guess", "0.1");

            try
            {
                double[] dblarr_values = ConvertValuesToDoubleArray(values);
                double dbl_guess = double.Parse(guess);

                double result = Financial.IRR(ref dblarr_values, dbl_guess);
                SetResult(result.ToString());
                SetSuccess(SUCCESS_TRUE);
            }
            catch (RulesLibraryException)
            {
                throw;
            }
            catch (FormatException)
            {
                throw new RulesLibraryException(ERROR_VALUE_NOT_A_NUMBER);
            }
            catch
            {
                throw new RulesLibraryException(IRR_ERROR_FAILED);
            }
        }

        /// <summary>
        /// Common function to convert and validate a values string to a double array.
        /// </summary>
        /// <param name="values">The comma seperated array of values to convert.</param>
        /// <returns>An Array of doubles converted from the values string.</returns>
        private static double[] ConvertValuesToDoubleArray(string values)
        {
            bool isPositive = false;
            bool isNegative = false;

            string[] valuearr = values.Split(',');

            if (valuearr.Length < 2)
            {
                throw new RulesLibraryException(VALUES_RANGE_ERROR);
            }

            double[] dblarr = new Double[valuearr.Length];

            var index = 0;
            foreach (string value in valuearr)
            {
                try
                {
                    double number = double.Parse(value);
                    dblarr[index] = number;

                    if (!isPositive)
                        isPositive = (number > 0) ? true : false;
                    if (!isNegative)
                        isNegative = (number < 0) ? true : false;

                    index++;
                }
                catch (FormatException)
                {
                    throw new RulesLibraryException(ERROR_VALUE_NOT_A_NUMBER);
                }
            }

            if (dblarr.Length > 1 && isPositive == true && isNegative == true)
            {
                return dblarr;
            }
            else
            {
                throw new RulesLibraryException(VALUES_RANGE_ERROR);
            }
        }

        #endregion

        #region Npv()

        /// <summary>
        /// Runs the Npv InfoPath function.
        /// The Npv calculates the net present value of an investment based on a discount rate and a series of future cash flows.
        /// </summary>
        public static void Npv()
        {
            string[] param_values = { "rate", "values" };
            ValidateParameters(param_values, NPV_ERROR_USAGE);

            string rate = GetParamValue("rate", null);
            string values = GetParamValue("values", null);

            try
            {
                double dbl_rate = double.Parse(rate);
                double[] dblarr_values = values.Split(',').Select(v => double.Parse(v)).ToArray();
                if (dblarr_values.Length < 2)
                {
                    throw new RulesLibraryException(VALUES_RANGE_ERROR);
                }

                double result = Financial.NPV(dbl_rate, ref dblarr_values);
                SetResult(result.ToString());
                SetSuccess(SUCCESS_TRUE);
            }
            catch (RulesLibraryException)
            {
                throw;
            }
            catch (FormatException)
            {
                throw new RulesLibraryException(ERROR_VALUE_NOT_A_NUMBER);
            }
            catch
            {
                throw new RulesLibraryException(NPV_ERROR_FAILED);
            }
        }

        #endregion

        #region Syd()

        /// <summary>
        /// Runs the Syd InfoPath function.
        /// The Syd calculates the sum-of-years' digits depreciation of an asset for a specific period.
        /// </summary>
        public static void Syd()
        {
            string[] param_values = { "cost", "salvage", "life", "period" };
            ValidateParameters(param_values, SYD_ERROR_USAGE);

            string cost = GetParamValue("cost", null);
            string salvage = GetParamValue("salvage", null);
            string life = GetParamValue("life", null);
            string period = GetParamValue("period", null);

            try
            {
                double dbl_cost = double.Parse(cost);
                double dbl_salvage = double.Parse(salvage);
                double dbl_life = double.Parse(life);
                double dbl_period = double.Parse(period);

                double result = Financial.SYD(dbl_cost, dbl_salvage, dbl_life, dbl_period);
                SetResult(result.ToString());
                SetSuccess(SUCCESS_TRUE);
            }
            catch (FormatException)
            {
                throw new RulesLibraryException(ERROR_VALUE_NOT_A_NUMBER);
            }
            catch
            {
                throw new RulesLibraryException("Failed to get depreciation.");
            }
        }

        #endregion

        #region Sln()

        /// <summary>
        /// Runs the Sln InfoPath function.
        /// The Sln calculates the straight line depreciation of an asset for one period.
        /// </summary>
        public static void Sln()
        {
            string[] param_values = { "cost", "salvage", "life", "?dsnamedest", "?xpathdest" };
            ValidateParameters(param_values, SLN_ERROR_USAGE);

            string cost = GetParamValue("cost", null);
            string salvage = GetParamValue("salvage", null);
            string life = GetParamValue("life", null);

            try
            {
                double dbl_cost = double.Parse(cost);
                double dbl_salvage = double.Parse(salvage);
                double dbl_life = double.Parse(life);

                double result = Financial.SLN(dbl_cost, dbl_salvage, dbl_life);

                SetResult(result.ToString());
                SetSuccess(SUCCESS_TRUE);
            }
            catch (FormatException)
            {
                throw new RulesLibraryException(ERROR_VALUE_NOT_A_NUMBER);
            }
            catch
            {
                throw new RulesLibraryException("Failed to get depreciation.");
            }
        }

        #endregion

        #region Rate()

        /// <summary>
        /// Runs the Rate InfoPath function.
        /// The Rate calculates the rate of an annuity, based on constant payments and a constant interest rate.
        /// </summary>
        public static void Rate()
        {
            string[] param_values = { "nper", "pmt", "pv", "?fv", "?due", "?guess" };
            ValidateParameters(param_values, RATE_ERROR_USAGE);

            string nper = GetParamValue("nper", null);
            string pmt = GetParamValue("pmt", null);
            string pv = GetParamValue("pv", null);
            string fv = GetParamValue("fv", "0");
            string due = GetParamValue("due", "end");
            string guess = GetParamValue("guess", "0.1");

            DueDate dueDate = GetDueDate(due);

            try
            {
                double dbl_nper = double.Parse(nper);
                double dbl_pmt = double.Parse(pmt);
                double dbl_pv = double.Parse(pv);
                double dbl_fv = double.Parse(fv);
                double dbl_guess = double.Parse(guess);

                double result = Financial.Rate(dbl_nper, dbl_pmt, dbl_pv, dbl_fv, dueDate, dbl_guess);
                SetResult(result.ToString());
                SetSuccess(SUCCESS_TRUE);
            }
            catch (FormatException)
            {
                throw new RulesLibraryException(ERROR_VALUE_NOT_A_NUMBER);
            }
            catch
            {
                throw new RulesLibraryException(RATE_ERROR_FAILED);
            }
        }

        #endregion

        #region Pv()

        /// <summary>
        /// Runs the Pv InfoPath function.
        /// The Pv calculates the present value of an annuity, based on periodic, constant payments to be paid in the future and a constant interest rate.
        /// </summary>
        public static void Pv()
        {
            string[] param_values = { "rate", "nper", "pmt", "?fv", "?due" };
            ValidateParameters(param_values, PV_ERROR_USAGE);

            string rate = GetParamValue("rate", null);
            string nper = GetParamValue("nper", null);
            string pmt = GetParamValue("pmt", null);
            string fv = GetParamValue("fv", "0");
            string due = GetParamValue("due", "end");

            DueDate dueDate = GetDueDate(due);

            try
            {
                double dbl_rate = double.Parse(rate);
                double dbl_nper = double.Parse(nper);
                double dbl_pmt = double.Parse(pmt);
                double dbl_fv = double.Parse(fv);

                double result = Financial.PV(dbl_rate, dbl_nper, dbl_pmt, dbl_fv, dueDate);
                SetResult(result.ToString());
                SetSuccess(SUCCESS_TRUE);
            }
            catch (FormatException)
            {
                throw new RulesLibraryException(ERROR_VALUE_NOT_A_NUMBER);
            }
            catch
            {
                throw new RulesLibraryException(PV_ERROR_FAILED);
            }
        }

        #endregion

        #region Ppmt()

        /// <summary>
        /// Runs the Ppmt InfoPath function.
        /// The Ppmt calculates the payment on the principal for a given investment period, based on periodic, constant payments and a constant interest rate.
        /// </summary>
        public static void Ppmt()
        {
            string[] param_values = { "rate", "per", "nper", "pv", "?fv", "?due" };
            ValidateParameters(param_values, PPMT_ERROR_USAGE);

            string rate = GetParamValue("rate", null);
            string per = GetParamValue("per", null);
            string nper = GetParamValue("nper", null);
            string pv = GetParamValue("pv", null);
            string fv = GetParamValue("fv", "0");
            string due = GetParamValue("due", "end");

            DueDate dueDate = GetDueDate(due);

            try
            {
                double dbl_rate = double.Parse(rate);
                double dbl_per = double.Parse(per);
                double dbl_nper = double.Parse(nper);
                double dbl_pv = double.Parse(pv);
                double dbl_fv = double.Parse(fv);

                if (dbl_per < 1 || dbl_per > dbl_nper)
                {
                    throw new RulesLibraryException(IPMT_ERROR_INVALID_PER);
                }

                double result = Financial.PPmt(dbl_rate, dbl_per, dbl_nper, dbl_pv, dbl_fv, dueDate);
                SetResult(result.ToString());
                SetSuccess(SUCCESS_TRUE);
            }
            catch (RulesLibraryException)
            {
                throw;
            }
            catch (FormatException)
            {
                throw new RulesLibraryException(ERROR_VALUE_NOT_A_NUMBER);
            }
            catch
            {
                throw new RulesLibraryException(PPMT_ERROR_FAILED);
            }
        }

        #endregion

        #region Pmt()

        /// <summary>
        /// Runs the Pmt InfoPath function.
        /// The Pmt calculates the payment for a loan based on constant payments and a constant interest rate.
        /// </summary>
        public static void Pmt()
        {
            string[] param_values = { "rate", "nper", "pv", "?fv", "?due" };
            ValidateParameters(param_values, PMT_ERROR_USAGE);

            string rate = GetParamValue("rate", null);
            string nper = GetParamValue("nper", null);
            string pv = GetParamValue("pv", null);
            string fv = GetParamValue("fv", "0");
            string due = GetParamValue("due", "end");

            DueDate dueDate = GetDueDate(due);

            try
            {
                double dbl_rate = double.Parse(rate);
                double dbl_nper = double.Parse(nper);
                double dbl_pv = double.Parse(pv);
                double dbl_fv = double.Parse(fv);

                double result = Financial.Pmt(dbl_rate, dbl_nper, dbl_pv, dbl_fv, dueDate);
                SetResult(result.ToString());
                SetSuccess(SUCCESS_TRUE);
            }
            catch (FormatException)
            {
                throw new RulesLibraryException(ERROR_VALUE_NOT_A_NUMBER);
            }
            catch
            {
                throw new RulesLibraryException(PMT_ERROR_FAILED);
            }
        }

        #endregion

        #region Nper()

        /// <summary>
        /// Runs the Nper InfoPath function.
        /// The Nper calculates the number of periods for an annuity, based on periodic, constant payments and a constant interest rate.
        /// </summary>
        public static void Nper()
        {
            string[] param_values = { "rate", "pmt", "pv", "?fv", "?due" };
            ValidateParameters(param_values, NPER_ERROR_USAGE);

            string rate = GetParamValue("rate", null);
            string pmt = GetParamValue("pmt", null);
            string pv = GetParamValue("pv", null);
            string fv = GetParamValue("fv", "0");
            string due = GetParamValue("due", "end");

            DueDate dueDate = GetDueDate(due);

            try
            {
                double dbl_rate = double.Parse(rate);
                double dbl_pmt = double.Parse(pmt);
                double dbl_pv = double.Parse(pv);
                double dbl_fv = double.Parse(fv);

                double result = Financial.NPer(dbl_rate, dbl_pmt, dbl_pv, dbl_fv, dueDate);
                SetResult(result.ToString());
                SetSuccess(SUCCESS_TRUE);
            }
            catch (FormatException)
            {
                throw new RulesLibraryException(ERROR_VALUE_NOT_A_NUMBER);
            }
            catch
            {
                throw new RulesLibraryException(NPER_ERROR_FAILED);
            }
        }

        #endregion

        #region Ipmt()

        /// <summary>
        /// Runs the Ipmt InfoPath function.
        /// The Ipmt calculates the interest payment for a given loan payment, based on periodic, constant payments and a constant interest rate.
        /// </summary>
        public static void Ipmt()
        {
            string[] param_values = { "rate", "per", "nper", "pv", "?fv", "?due" };
            ValidateParameters(param_values, IPMT_ERROR_USAGE);

            string rate = GetParamValue("rate", null);
            string per = GetParamValue("per", null);
            string nper = GetParamValue("nper", null);
            string pv = GetParamValue("pv", null);
            string fv = GetParamValue("fv", "0");
            string due = GetParamValue("due", "end");

            DueDate dueDate = GetDueDate(due);

            try
            {
                double dbl_rate = double.Parse(rate);
                double dbl_per = double.Parse(per);
                double dbl_nper = double.Parse(nper);
                double dbl_pv = double.Parse(pv);
                double dbl_fv = double.Parse(fv);

                if (dbl_per < 1 || dbl_per > dbl_nper)
                {
                    throw new RulesLibraryException(IPMT_ERROR_INVALID_PER);
                }

                double result = Financial.IPmt(dbl_rate, dbl_per, dbl_nper, dbl_pv, dbl_fv, dueDate);
                SetResult(result.ToString());
                SetSuccess(SUCCESS_TRUE);
            }
            catch (RulesLibraryException)
            {
                throw;
            }
            catch (FormatException)
            {
                throw new RulesLibraryException(ERROR_VALUE_NOT_A_NUMBER);
            }
            catch
            {
                throw new RulesLibraryException(IPMT_ERROR_FAILED);
            }
        }

        #endregion

        #region Fv()

        /// <summary>
        /// Runs the FV InfoPath function.
        /// The FV calculates the future value (FV) of an annuity, based on periodic, constant payments and a constant interest rate.
        /// </summary>
        public static void Fv()
        {
            string[] param_values = { "rate", "nper", "pmt", "?pv", "?due" };
            ValidateParameters(param_values, FV_ERROR_USAGE);

            string rate = GetParamValue("rate", null);
            string nper = GetParamValue("nper", null);
            string pmt = GetParamValue("pmt", null);
            string pv = GetParamValue("pv", "0");
            string due = GetParamValue("due", "end");

            DueDate dueDate = GetDueDate(due);

            try
            {
                double dbl_rate = double.Parse(rate);
                double dbl_nper = double.Parse(nper);
                double dbl_pmt = double.Parse(pmt);
                double dbl_pv = double.Parse(pv);

                double result = Financial.FV(dbl_rate, dbl_nper, dbl_pmt, dbl_pv, dueDate);
                SetResult(result.ToString());
                SetSuccess(SUCCESS_TRUE);
            }
            catch (FormatException)
            {
                throw new RulesLibraryException(ERROR_VALUE_NOT_A_NUMBER);
            }
            catch
            {
                throw new RulesLibraryException(FV_ERROR_FAILED);
            }
        }

        private static DueDate GetDueDate(string due)
        {
            if (due != "beg" && due != "end")
            {
                throw new RulesLibraryException(INVALID_DUE);
            }
            return (due == "end") ? DueDate.EndOfPeriod : DueDate.BegOfPeriod;
        }

        #endregion

        #region Ddb()

        /// <summary>
        /// Runs the Ddb InfoPath function.
        /// The Ddb calculates the double-declining balance depreciation of an asset for a specific period.
        /// </summary>
        public static void Ddb()
        {
            string[] param_values = { "cost", "salvage", "life", "period", "?factor" };
            ValidateParameters(param_values, DDB_ERROR_USAGE);

            string cost = GetParamValue("cost", null);
            string salvage = GetParamValue("salvage", null);
            string life = GetParamValue("life", null);
            string period = GetParamValue("period", null);
            string factor = GetParamValue("factor", "2");

            try
            {
                double dbl_cost = double.Parse(cost);
                double dbl_salvage = double.Parse(salvage);
                double dbl_life = double.Parse(life);
                double dbl_period = double.Parse(period);
                double dbl_factor = double.Parse(factor);

                double result = Financial.DDB(dbl_cost, dbl_salvage, dbl_life, dbl_period, dbl_factor);
                SetResult(result.ToString());
                SetSuccess(SUCCESS_TRUE);
            }
            catch (FormatException)
            {
                throw new RulesLibraryException(ERROR_VALUE_NOT_A_NUMBER);
            }
            catch
            {
                throw new RulesLibraryException("Failed to get depreciation.");
            }
        }

        #endregion

        #region AttachToSharePointList()
        /// <summary>
        /// AttachToSharePointList_Browser() - Attach the base64, rtf or txt encoded file specified by the XPath parameter to the specified SharePoint list.  
        /// </summary>
        /// <param name="dsname">The data source name which specifies a data connection of type SharePoint Library.</param>
        /// <param name="url">The destination SharePoint server URL.</param>
        /// <param name="listNameOrGuid">List GUID or display name to attach the file to.  After loading this into custom task pane, this value is then used to load the specific list.  Not required if using the dsname attribute.</param> 
        /// <param name="id">ID of the item within the specified list to attach the file to.</param> 
        /// <param name="attachmentXpath">Specifies the XPath of the field containing the encoded file to attach to the specified SharePoint list item.</param> 
        /// <param name="name">Specifies the name of the attachment.  If not specified the filename from mapi properties inside the field will be attempted to be extracted.  If for some reason this fails the name will be named using the QDAttachment_<GUID> syntax.</param> 
        /// <param name="namexpath">Xpath to use the name from.  This will override value of the name parameter.</param> 
        /// <param name="nameFormat">$ExistingFileName is the value that will be replaced with file name from the namexpath parameter, if applicable.  $ListName will be replaced with the List Display name.  $ItemID will be replaced with ID of the item.  e.g. When used with the defaults as  nameFormat="$ExistingFileName_$ListName_$ItemID", EmailAttachment.eml will become EmailAttachment_Projects_4.eml and so on for other attachments</param>
        /// <param name="clear">If true- the base64 node will be deleted after populating the list attachment if possible.  If it's a QDImage control, the attributes will be left and the link will be updated to the attachment path.  If it's a multi-valued/repeating node only the first value will be deleted or updated.</param>
        private static void AttachToSharePointList_Browser(string dsname, string url, string listNameOrGuid, int id, string attachmentXpath, string name, string namexpath, string nameFormat, bool clear)
        {
            System.Xml.XPath.XPathNodeIterator attachmentNode = GetValidNodeSet(GetDataSource(null), attachmentXpath, ERROR_INVALID_XPATH);

            String siteUrl = null;

            if (DataConnectionExists(dsname))
            {
                WebServiceConnection dataConnection = (WebServiceConnection)FormHost.DataConnections[dsname];
                siteUrl = dataConnection.ServiceUrl.ToString();
                if (string.IsNullOrEmpty(listNameOrGuid))
                {
                    GetListGuidFromDataConnection(dsname, ref listNameOrGuid);
                }
            }
            if (ValidUri(url))
            {
                siteUrl = url;
            }
            else if (siteUrl == null)
            {
                siteUrl = FormHost.ServerInfo.SharePointSiteUrl.ToString();
            }
            AttachToSharePointList_Browser(siteUrl, listNameOrGuid, id, attachmentNode, name, namexpath, nameFormat, clear);
        }

        private static void GetListGuidFromDataConnection(string dsname, ref string listNameOrGuid)
        {
            System.Xml.XPath.XPathNavigator dataConn = FormHost.DataSources[dsname].CreateNavigator();
            XPathNavigator nameNavigator = dataConn.SelectSingleNode("//*[starts-with(local-name(), 'listName')]");
            if (nameNavigator != null && !String.IsNullOrEmpty(nameNavigator.Value))
            {

                listNameOrGuid = nameNavigator.Value;
            }
        }

        /// <summary>
        /// AttachToSharepointList_Browser() - Attach the base64, rtf or txt encoded file specified by the XPath parameter to the specified SharePoint list item.  
        /// </summary>
        /// <param name="siteUrl">Destination SharePoint site URL.</param>  
        /// <param name="listNameOrGuid">List GUID or display name to attach the file to.</param> 
        /// <param name="id">ID of the item within the specified list to attach the file to.</param> 
        /// <param name="attachmentNodes">The base64/rft/txt encoded binary payload to use for the attachment</param>
        /// <param name="name">Specifies the name of the attachment.  If not specified the filename from mapi properties inside the field will be attempted to be extracted.  If for some reason this fails the name will be named using the QDAttachment_<GUID> syntax.</param> 
        /// <param name="namexpath">Xpath to use the name from.  This will override value of the name parameter.</param> 
        /// <param name="nameFormat">$ExistingFileName is the value that will be replaced with file name from the namexpath parameter, if applicable.  $ListName will be replaced with the List Display name.  $ItemID will be replaced with ID of the item.  e.g. When used with the defaults as  nameFormat="$ExistingFileName_$ListName_$ItemID", EmailAttachment.eml will become EmailAttachment_Projects_4.eml and so on for other attachments</param>
        /// <param name="clear">If true- the base64 node will be deleted after populating the list attachment if possible.  If it's a QDImage control, the attributes will be left and the link will be updated to the attachment path.  If it's a multi-valued/repeating node only the first value will be deleted or updated..</param>
        private static void AttachToSharePointList_Browser(String siteUrl, string listNameOrGuid, int id, System.Xml.XPath.XPathNodeIterator attachmentNodes, string name, string namexpath, String nameFormat, bool clear)
        {
            try
            {
                if (String.IsNullOrEmpty(siteUrl))
                {
                    String templateUrl = FormHost.Template.Uri.ToString();
                    String userDefinedSiteUrl = FormHost.Uri.ToString();
                    siteUrl = string.IsNullOrEmpty(userDefinedSiteUrl) ? templateUrl : userDefinedSiteUrl; 
                }

                SetResult("");
                using (Microsoft.SharePoint.SPSite site = new Microsoft.SharePoint.SPSite(siteUrl))
                {
                    site.AllowUnsafeUpdates = true;
                    using (Microsoft.SharePoint.SPWeb web = site.OpenWeb())
                    {
                        web.AllowUnsafeUpdates = true;

                        Microsoft.SharePoint.SPList list = SharePointCommon.GetList(web, listNameOrGuid);
                        AttachToSharePointList_Browser(list, id, attachmentNodes, name, namexpath, nameFormat, clear);
                        list.Update();
                    }
                }
            }
            catch (Exception e)
            {
                SetError(e, e.Message);
            }
        }
        
        /// <summary>
        /// AttachToSharePointList_Browser()
        /// </summary>
        /// <param name="list">Specifies the SPList to post the attachment to</param>  
        /// <param name="id">ID of the item within the specified list to attach the file to.</param> 
        /// <param name="attachmentNodes">The base64/rft/txt encoded binary payload to use for the attachment</param>
        /// <param name="name">Specifies the name of the attachment.  If not specified the filename from mapi properties inside the field will be attempted to be extracted.  If for some reason this fails the name will be named using the QDAttachment_<GUID> syntax.</param> 
        /// <param name="namexpath">Xpath to use the name from.  This will override value of the name parameter.</param> 
        /// <param name="nameFormat">$ExistingFileName is the value that will be replaced with file name from the namexpath parameter, if applicable.  $ListName will be replaced with the List Display name.  $ItemID will be replaced with ID of the item.  e.g. When used with the defaults as  nameFormat="$ExistingFileName_$ListName_$ItemID", EmailAttachment.eml will become EmailAttachment_Projects_4.eml and so on for other attachments</param>
        /// <param name="clear">If true- the base64 node will be deleted after populating the list attachment if possible.  If it's a QDImage control, the attributes will be left and the link will be updated to the attachment path.  If it's a multi-valued/repeating node only the first value will delete or the link updated.</param>
        internal static void AttachToSharePointList_Browser(Microsoft.SharePoint.SPList list, int id, System.Xml.XPath.XPathNodeIterator attachmentNodes, string name, string namexpath, string nameFormat, bool clear)
        {
            Microsoft.SharePoint.SPListItem listItem;
            try
            {
                listItem = list.GetItemById(id);
            }
            catch (ArgumentException)
            {
                throw new RulesLibraryException(String.Format(ATTACHTOSHAREPOINTLIST_ERROR_ID_DOES_NOT_EXIST, id));
            }
            AttachToSharePointList_Browser(listItem, attachmentNodes, name, namexpath, nameFormat, clear);
        }
        
        /// <summary>
        /// AttachToSharePointList_Browser()
        /// </summary>
        /// <param name="listItem">Specifies the SPListItem that will maintain the attachment</param>  
        /// <param name="attachmentNodes">The base64/rft/txt encoded binary payload to use for the attachment</param>
        /// <param name="nameFormat">$ExistingFileName is the value that will be replaced with file name from the namexpath parameter, if applicable.  $ListName will be replaced with the List Display name.  $ItemID will be replaced with ID of the item.  e.g. When used with the defaults as  nameFormat="$ExistingFileName_$ListName_$ItemID", EmailAttachment.eml will become EmailAttachment_Projects_4.eml and so on for other attachments</param>
        /// <param name="clear">If true- the base64 node will be deleted after populating the list attachment if possible.  If it's a QDImage control, the attributes will be left and the link will be updated to the attachment path.  If it's a multi-valued/repeating node only the first attachment will have the node deleted or updated.</param>
        /// <param name="name">Specifies the name of the attachment.  If not specified the filename from mapi properties inside the field will be attempted to be extracted.  If for some reason this fails the name will be named using the "Att<index>" syntax.</param> 
        private static void AttachToSharePointList_Browser(Microsoft.SharePoint.SPListItem listItem, System.Xml.XPath.XPathNodeIterator attachmentNodes, string name, string namexpath, String nameFormat, bool clear)
        {
            if (string.IsNullOrEmpty(nameFormat)) nameFormat = ATTACHTOSHAREPOINTLIST_FORMAT_DEFAULT;
            
            foreach (XPathNavigator attachmentNode in attachmentNodes)
            {
                if (String.IsNullOrEmpty(attachmentNode.Value))
                {
                    SetError(ATTACHTOSHAREPOINTLIST_BLANK_FIELD);
                    SetSuccess(SUCCESS_FALSE);
                    continue;
                }

                    //-- get the binary payload and origin filename
                string base64Payload = attachmentNode.Value;
                string truncatedPayload;
                string origFileName;
                int payloadByteCount;
                byte[] byteArray;
                GetBase64Values(base64Payload, out origFileName, out truncatedPayload, out payloadByteCount, out byteArray);

                string attachmentName = origFileName;

                    //-- add a filename to the attachment if one does not exist
                attachmentName = GenerateAttachmentName(name, namexpath, attachmentName, truncatedPayload, attachmentNode, nameFormat, out origFileName);
                
                    //-- add the atttachment to the SPListItem
                listItem.Attachments.AddNow(attachmentName, byteArray);

                    //-- return info to the invoker.
                string attachmentPath = listItem.Attachments.UrlPrefix + attachmentName;
                SetResult(attachmentPath);

                if (ImageAttributesExist(attachmentNode))
                {
                    // delete the previous image node and recreate as nil so the new image will display. 
                    // the QDImage custom control does not "watch" for changes, so this must be a new node.
                    if (clear)
                    {
                        attachmentNode.MoveToFirstChild();
                        attachmentNode.DeleteSelf();
                        attachmentNode.CreateAttribute("xsi", "nil", XSL_NAMESPACE_URI_NIL, SUCCESS_TRUE);
                    }

                    //-- set the common attributes to their new values
                    attachmentNode.SelectSingleNode(QDIMAGE_ATTRIBUTE_XPATH_QRULESFILENAME).SetValue(origFileName);
                    attachmentNode.SelectSingleNode(QDIMAGE_ATTRIBUTE_XPATH_QRULESLINK).SetValue(attachmentPath);
                }
                SetSuccess(SUCCESS_TRUE);
            }
        }
        #endregion

        #region GetGuidForListNameIPFS

        internal string GetGuidForListNameIPFS(WebServiceConnection dataConnection, string listname)
        {
            string output = String.Empty;
            using (Microsoft.SharePoint.SPSite site = new Microsoft.SharePoint.SPSite(dataConnection.ServiceUrl.ToString()))
            {
                using (Microsoft.SharePoint.SPWeb web = site.OpenWeb())
                {
                    Microsoft.SharePoint.SPList list = web.Lists[listname];

                    if (list != null)
                        output = list.ID.ToString();
                }
            }
            return output;
        } 
        #endregion

        #region SubmitAsUser()
        /// <summary>
        /// SubmitAsUser() - Validates the parameters and reports that submitting as another user
        /// is only available in admin deployed browser enabled forms.
        /// </summary>
        public static void SubmitAsUser()
        {
            string[] param_values = { PARAM_DSNAME, "username", "?overwrite" };
            ValidateParameters(param_values, SUBMITASUSER_ERROR_USAGE);

            string dsName = GetParamValue(PARAM_DSNAME, null);
            string userName = GetParamValue("username", null);
            bool overwrite = GetBoolParamValue(PARAM_OVERWRITE, false);

            throw new RulesLibraryException("SubmitAsUser is only available for admin deploy browser forms. Please re-inject with the Admin Deploy option selected in the Injector.");
        }

        private static void StandardSubmit(string dsName)
        {
            DataConnection dc = FormHost.DataConnections[dsName];
            if (dc == null)
                throw new RulesLibraryException("Data Source not found.");

            try
            {
                dc.Execute();
                SetSuccess(true);
            }
            catch (RulesLibraryException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new RulesLibraryException("Error submitting as user: " + e.Message);
            }

        }

        #endregion 

        #region CompareStrings()

        /// <summary>
        /// Runs the CompareStrings InfoPath function.
        /// The CompareStrings method returns an integer indicating whether the first string precedes, follows, or is in the same sort position as the second string.
        /// </summary>
        public static void CompareStrings()
        {
            string[] param_values = { "?dsname1", "xpath1", "?dsname2", "xpath2", "?compType" };
            ValidateParameters(param_values, COMPARESTRINGS_ERROR_USAGE);

            string dsname1 = GetParamValue("dsname1", null);
            string xpath1 = GetParamValue("xpath1", null);
            string dsname2 = GetParamValue("dsname2", null);
            string xpath2 = GetParamValue("xpath2", null);
            string compType = GetParamValue("compType", "CurrentCultureIgnoreCase");

            XPathNavigator node1 = GetValidNode(GetDataSource(dsname1), xpath1, COMPARESTRINGS_ERROR_FAILED_TO_SELECT_FIRST_NODE);
            XPathNavigator node2 = GetValidNode(GetDataSource(dsname2), xpath2, COMPARESTRINGS_ERROR_FAILED_TO_SELECT_SECOND_NODE);

            try
            {
                int result = 0;
                switch (compType)
                {
                    case "CurrentCultureIgnoreCase":
                        result = String.Compare(node1.Value, node2.Value, StringComparison.CurrentCultureIgnoreCase);
                        break;
                    case "CurrentCulture":
                        result = String.Compare(node1.Value, node2.Value, StringComparison.CurrentCulture);
                        break;
                    case "InvariantCulture":
                        result = String.Compare(node1.Value, node2.Value, StringComparison.InvariantCulture);
                        break;
                    case "InvariantCultureIgnoreCase":
                        result = String.Compare(node1.Value, node2.Value, StringComparison.InvariantCultureIgnoreCase);
                        break;
                    case "Ordinal":
                        result = String.Compare(node1.Value, node2.Value, StringComparison.Ordinal);
                        break;
                    case "OrdinalIgnoreCase":
                        result = String.Compare(node1.Value, node2.Value, StringComparison.OrdinalIgnoreCase);
                        break;
                    default:
                        throw new RulesLibraryException(COMPARESTRINGS_ERROR_INVALID_COMPARISON_TYPE);
                }
                SetResult(result.ToString());
                SetSuccess(SUCCESS_TRUE);
            }
            catch (RulesLibraryException)
            {
                throw;
            }
            catch
            {
                throw new RulesLibraryException(COMPARESTRINGS_ERROR);
            }
        }

        #endregion

        #region Atan2()
        /// <summary>
        /// Runs the Atan2 InfoPath function.
        /// The Atan2 method returns the angle in radians or degrees whose tangent is the quotient of the two specified numbers.
        /// </summary>

        public static void Atan2()
        {
            string[] param_values = { "value1", "value2", "?output" };
            ValidateParameters(param_values, ATAN2_ERROR_USAGE);

            string value1 = GetParamValue("value1", null);
            string value2 = GetParamValue("value2", null);
            string output = GetParamValue("output", "rad");

            VerifyTrigParamType(output, false);

            try
            {
                double dbl_value1 = double.Parse(value1);
                double dbl_value2 = double.Parse(value2);

                double result = Math.Atan2(dbl_value1, dbl_value2);
                double display = output == "rad" ? result : (result * TRIG_DEGREE_MULITPLIER);

                SetResult(display.ToString());
                SetSuccess(SUCCESS_TRUE);
            }
            catch (FormatException)
            {
                throw new RulesLibraryException(ERROR_VALUE_NOT_A_NUMBER);
            }
            catch
            {
                throw new RulesLibraryException("Failed to get angle.");
            }
        }
        #endregion

        #region BigMul()

        /// <summary>
        /// Runs the BigMul InfoPath function.
        /// The BigMul method creates a 64-bit signed integer from the product of two 32-bit signed integers.
        /// </summary>
        public static void BigMul()
        {
            string[] param_values = { "value1", "value2" };
            ValidateParameters(param_values, BIGMUL_ERROR_USAGE);

            string value1 = GetParamValue("value1", null);
            string value2 = GetParamValue("value2", null);

            try
            {
                int int_value1 = int.Parse(value1);
                int int_value2 = int.Parse(value2);

                long result = Math.BigMul(int_value1, int_value2);
                SetResult(result.ToString());
                SetSuccess(SUCCESS_TRUE);
            }
            catch (FormatException)
            {
                throw new RulesLibraryException(ERROR_VALUE_NOT_A_NUMBER);
            }
            catch
            {
                throw new RulesLibraryException("Failed to get product.");
            }
        }
        #endregion

        #region Ceiling()

        /// <summary>
        /// Runs the Ceiling InfoPath function.
        /// The Ceiling method returns the smallest integral value that is greater than or equal to the specified decimal number.
        /// </summary>
        public static void Ceiling()
        {
            string[] param_values = { PARAM_VALUE };
            ValidateParameters(param_values, CEILING_ERROR_USAGE);

            string value = GetParamValue(PARAM_VALUE, null);

            try
            {
                decimal decimal_value = decimal.Parse(value);

                decimal result = Math.Ceiling(decimal_value);
                SetResult(result.ToString());
                SetSuccess(SUCCESS_TRUE);
            }
            catch (FormatException)
            {
                throw new RulesLibraryException(ERROR_VALUE_NOT_A_NUMBER);
            }
            catch
            {
                throw new RulesLibraryException(CEILING_ERROR_FAILED);
            }
        }
        #endregion

        #region Tanh()

        /// <summary>
        /// Runs the Tanh InfoPath function.
        /// The Tanh method returns the tanh of specified number.
        /// </summary>
        public static void Tanh()
        {
            string[] param_values = { PARAM_VALUE };
            ValidateParameters(param_values, TANH_ERROR_USAGE);

            string value = GetParamValue(PARAM_VALUE, null);

            try
            {
                double dbl_value = double.Parse(value);

                double result = Math.Tanh(dbl_value);
                SetResult(result.ToString());
                SetSuccess(SUCCESS_TRUE);
            }
            catch (FormatException)
            {
                throw new RulesLibraryException(ERROR_VALUE_NOT_A_NUMBER);
            }
            catch
            {
                throw new RulesLibraryException(TANH_ERROR_FAILED);
            }
        }
        #endregion

        #region Sqrt()

        /// <summary>
        /// Runs the Sqrt InfoPath function.
        /// The Sqrt method returns the square root of specified number.
        /// </summary>
        public static void Sqrt()
        {
            string[] param_values = { PARAM_VALUE };
            ValidateParameters(param_values, SQRT_ERROR_USAGE);

            string value = GetParamValue(PARAM_VALUE, null);

            try
            {
                double dbl_value = double.Parse(value);

                double result = Math.Sqrt(dbl_value);
                SetResult(result.ToString());
                SetSuccess(SUCCESS_TRUE);
            }
            catch (FormatException)
            {
                throw new RulesLibraryException(ERROR_VALUE_NOT_A_NUMBER);
            }
            catch
            {
                throw new RulesLibraryException(SQRT_ERROR_FAILED);
            }
        }
        #endregion

        #region Sinh()

        /// <summary>
        /// Runs the Sinh InfoPath function.
        /// The Sinh method returns the hyperbolic sine of a specified angle.
        /// </summary>
        public static void Sinh()
        {
            string[] param_values = { PARAM_VALUE };
            ValidateParameters(param_values, SINH_ERROR_USAGE);

            string value = GetParamValue(PARAM_VALUE, null);

            try
            {
                double dbl_value = double.Parse(value);

                double result = Math.Sinh(dbl_value);
                SetResult(result.ToString());
                SetSuccess(SUCCESS_TRUE);
            }
            catch (FormatException)
            {
                throw new RulesLibraryException(ERROR_VALUE_NOT_A_NUMBER);
            }
            catch
            {
                throw new RulesLibraryException(SINH_ERROR_FAILED);
            }
        }
        #endregion

        #region Round()

        /// <summary>
        /// Runs the Round InfoPath function.
        /// The Round method rounds a value to a specified number of fractional digits.
        /// </summary>
        public static void Round()
        {
            string[] param_values = { PARAM_VALUE, "?scale", "?mode" };
            ValidateParameters(param_values, ROUND_ERROR_USAGE);

            string value = GetParamValue(PARAM_VALUE, null);
            string scale = GetParamValue("scale", "0");
            string mode = GetParamValue(PARAM_MODE, null);

            try
            {
                double result;
                double dbl_value = double.Parse(value);
                int int_scale = int.Parse(scale);

                if (string.IsNullOrEmpty(mode))
                {
                    result = Math.Round(dbl_value, int_scale);
                }
                else
                {
                    switch (mode)
                    {
                        case "ToEven":
                            result = Math.Round(dbl_value, int_scale, MidpointRounding.ToEven);
                            break;
                        case "AwayFromZero":
                            result = Math.Round(dbl_value, int_scale, MidpointRounding.AwayFromZero);
                            break;
                        default:
                            throw new RulesLibraryException(ROUND_ERROR_INVALID_MODE);
                    }
                }

                SetResult(result.ToString());
                SetSuccess(SUCCESS_TRUE);
            }
            catch (RulesLibraryException)
            {
                throw;
            }
            catch (ArgumentOutOfRangeException)
            {
                throw new RulesLibraryException(ROUND_ERROR_SCALE_OUT_OF_RANGE);
            }
            catch (FormatException)
            {
                throw new RulesLibraryException(ERROR_VALUE_NOT_A_NUMBER);
            }
            catch
            {
                throw new RulesLibraryException(ROUND_ERROR_FAILED);
            }
        }

        #endregion

        #region Pow()

        /// <summary>
        /// Runs the Pow InfoPath function.
        /// The Pow method returns a specified number raised to the specified power.
        /// </summary>
        public static void Pow()
        {
            string[] param_values = { PARAM_VALUE, "power" };
            ValidateParameters(param_values, POW_ERROR_USAGE);

            string value = GetParamValue(PARAM_VALUE, null);
            string power = GetParamValue("power", null);

            try
            {
                double dbl_value = double.Parse(value);
                double dbl_power = double.Parse(power);
                double result = Math.Pow(dbl_value, dbl_power);

                SetResult(result.ToString());
                SetSuccess(SUCCESS_TRUE);
            }
            catch (FormatException)
            {
                throw new RulesLibraryException(ERROR_VALUE_NOT_A_NUMBER);
            }
            catch
            {
                throw new RulesLibraryException(POW_ERROR_FAILED);
            }
        }
        #endregion
    }
}
