/*
 * Runs the rule commands of an InfoPath 2007 form as static methods that read named parameters,
 * compute a value and report it through SetResult and SetSuccess. Most commands share one shape:
 * ValidateParameters checks the parameter list against a usage message, GetParamValue reads each
 * value (optionally with a default), the text is parsed and passed to a
 * Microsoft.VisualBasic.Financial or System.Math routine, and the result is written back as a
 * string. Failures are turned into RulesLibraryException, with format errors mapped to a shared
 * not-a-number message. Instance state (application, form host, rules navigator) is filled by
 * SetContext before Run is called. In this 2007 build, SharePoint URL lookups and SubmitAsUser end
 * in a RulesLibraryException.
 */
using System;
using System.Linq;
using System.Xml.XPath;
using System.Collections.Generic;
using Microsoft.VisualBasic;

namespace Norrevik.Tools.RulesLibrary
{
    /// <summary>
    /// Class containing all rules library commands. These commands are split into partial
    /// classes for organization.
    /// </summary>
    public abstract partial class Commands
    {
        /// <summary>
        /// InfoPath application handed in by SetContext, so code running inside Run can reach the
        /// host application.
        /// </summary>
        private Microsoft.Office.InfoPath.Application FormApplication { get; set; }
        /// <summary>
        /// Form host of the form instance being processed, assigned in SetContext alongside the
        /// other two properties.
        /// </summary>
        private Microsoft.Office.InfoPath.XmlFormHostItem InstanceFormHost { get; set; }
        /// <summary>
        /// Navigator over the rule commands document, passed in as the third argument of
        /// SetContext.
        /// </summary>
        private XPathNavigator QRulesDom { get; set; }

        // Called by the rules engine when processing rules. Sets context to commands.
        internal void SetContext(Microsoft.Office.InfoPath.Application application, Microsoft.Office.InfoPath.XmlFormHostItem formHost, XPathNavigator commandsNavigator)
        {
            // The three values are assigned together, so a command sees either a full context or
            // the one from the previous SetContext call.
            this.FormApplication = application;
            this.InstanceFormHost = formHost;
            this.QRulesDom = commandsNavigator;
        }

        // Takes two enumerables, required parameters and optional parameters, and combines them into
        // a single list with every optional parameter name prefixed with "?"
        protected static string[] PrefixParams(IEnumerable<string> required, IEnumerable<string> optional)
        {
            // A null optional list is treated as empty, and each optional name gets a "?" prefix,
            // the same marker the command parameter lists below use for optional names.
            IEnumerable<string> prefOpt = (optional ?? new string[] { }).Select(i => "?" + i);
            // Required names come first, then the prefixed optional ones, each group keeping its
            // order: required {"a"} and optional {"b","c"} give {"a","?b","?c"}.
            return (required ?? new string[] { }).Concat(prefOpt).ToArray();
        }

        // Called by the rules engine to run the desired rule
        private static void RunCommand(Commands command)
        {
            // Context must be installed before Run, otherwise Run would see the instance
            // properties unset or left over from an earlier command.
            command.SetContext(Application, FormHost, domQRules);
            command.Run();
        }

        /// <summary>
        /// Reads FormHost.Uri on every access rather than keeping a copy.
        /// </summary>
        internal string CurrentUri { get { return FormHost.Uri; } }

        /// <summary>
        /// Turns the Uri from GetSharePointUrlObj into text, and raises a RulesLibraryException
        /// naming the key when that Uri is null. Here GetSharePointUrlObj throws first, so its
        /// exception is what reaches the caller.
        /// </summary>
        protected string GetSharePointUrl(string key)
        {
            Uri retVal = GetSharePointUrlObj(key);
            if (retVal != null)
            {
                return retVal.ToString();
            }
            else
            {
                throw new RulesLibraryException("Unable to retrieve SharePoint URL type: " + key);
            }
        }

        // Takes a function that returns a generic type T, and then tries to execute it. The message
        // produced by "messageGenerator" is used as the error message in case of an exception. If a
        // RulesLibraryException is thrown it is thrown as is.
        internal static T TryFunction<T>(Func<T> func, Func<Exception, string> messageGenerator)
        {
            // RulesLibraryException passes through untouched so a message already chosen deeper
            // down is not replaced by messageGenerator's text.
            try
            {
                return func();
            }
            catch (RulesLibraryException) { throw; }
            catch (System.Security.SecurityException e)
            {
                // Security failures get their message from GenerateSecurityError and
                // messageGenerator is not called; the original exception is kept as the inner
                // exception.
                throw new RulesLibraryException(GenerateSecurityError(e), e);
            }
            catch (Exception e)
            {
                // Any other exception is wrapped with the generated message, keeping the original
                // as inner exception for diagnostics.
                throw new RulesLibraryException(messageGenerator(e), e);
            }
        }
        /// <summary>
        /// Convenience overload: a fixed message is used whatever the exception was, by ignoring
        /// the exception in the generator lambda.
        /// </summary>
        internal static T TryFunction<T>(Func<T> func, string errorMessage) { return TryFunction<T>(func, e => errorMessage); }

        internal static void TryAction(Action action, string errorMessage)
        {
            // The action is wrapped in a function returning null so it gets the same catch rules
            // as TryFunction; the null result is discarded.
            TryFunction<Object>(() => { action(); return null; }, errorMessage);
        }

        protected static Uri GetSharePointUrlObj(string key)
        {
            // Throws on every call, so GetSharePointUrl and any other caller end with this
            // exception.
            throw new RulesLibraryException("SharePoint URLs are not available in 2007 forms.");
        }


        #region Financial Commands
        /// <summary>
        /// Modified internal rate of return over a comma-separated cash-flow list, with finance
        /// rate frate and reinvestment rate rrate.
        /// </summary>
        public static void Mirr()
        {
            String[] reqParams = { "values", "frate", "rrate" };
            // Parameter names are checked against the list; a "?" prefix marks an optional name,
            // and failures use the command's usage message.
            ValidateParameters(reqParams, MIRR_ERROR_USAGE);

            String values = GetParamValue("values");
            String frate = GetParamValue("frate");
            String rrate = GetParamValue("rrate");

            try
            {
                // The values must contain at least two entries with at least one positive and one
                // negative number, or the helper throws a RulesLibraryException.
                double[] valuesDouble = ConvertValuesToDoubleArray(values); 
                double frateDoulbe = Double.Parse(frate);
                double rrateDouble = Double.Parse(rrate);

                // The VisualBasic Financial functions take the array by ref, which is why it is
                // held in a local variable.
                double result = Financial.MIRR(ref valuesDouble, frateDoulbe, rrateDouble);
                SetResult(result.ToString());
                SetSuccess(SUCCESS_TRUE);
            }
            catch (RulesLibraryException) { throw; }
            catch (FormatException)
            {
                // Only frate or rrate can raise FormatException here, since bad numbers in the
                // values list are already converted to RulesLibraryException by the helper.
                throw new RulesLibraryException(ERROR_VALUE_NOT_A_NUMBER);
            }
            catch
            {
                // Any other exception from the library call collapses into the generic MIRR
                // failure message.
                throw new RulesLibraryException(MIRR_ERROR_FAILED);
            }
        }

        /// <summary>
        /// Internal rate of return over a comma-separated cash-flow list, with an optional starting
        /// guess for the iteration.
        /// </summary>
        public static void Irr()
        {
            String[] reqParams = { "values", "?guess" };
            ValidateParameters(reqParams, IRR_ERROR_USAGE);

            String values = GetParamValue("values");
            // Without a guess parameter the iteration starts from 0.1.
            String guess = GetParamValue("guess", "0.1");

            try
            {
                double[] valuesDouble = ConvertValuesToDoubleArray(values);
                double guessDouble = Double.Parse(guess);

                // The library iterates from the guess; a failure is reported through the generic
                // IRR message below.
                double result = Financial.IRR(ref valuesDouble, guessDouble);
                SetResult(result.ToString());
                SetSuccess(SUCCESS_TRUE);
            }
            catch (RulesLibraryException) { throw; }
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
        /// Converts a string of comma separated doubles to a double array. Throws if there are not at least two values
        /// given and if all values are not at least once positive and once negative.
        /// </summary>
        private static double[] ConvertValuesToDoubleArray(String values)
        {
            // Each flag records whether any parsed value so far was above or below zero; zero sets
            // neither.
            Boolean hasPosVal = false, hasNegVal = false;
            // Splits on commas without trimming; Double.Parse with default styles accepts
            // surrounding spaces, but an empty item such as in "1,,2" fails as not a number.
            String[] stringArray = values.Split(',');

            // An empty string splits into one empty item, so it is rejected here with the range
            // error before any parsing.
            if (stringArray.Length < 2)
            {
                throw new RulesLibraryException(VALUES_RANGE_ERROR);
            }

            double[] valuesDouble = new double[stringArray.Length];

            int i = 0;
            double value;
            foreach (String val in stringArray)
            {
                try
                {
                    // Double.Parse uses the current culture, so the decimal separator follows the
                    // user's settings while the list separator stays a comma.
                    value = Double.Parse(val);
                    valuesDouble[i] = value;

                    // Once a flag is true it is not reset, so the check means at least one such
                    // value anywhere in the list.
                    if (!hasPosVal)
                    {
                        hasPosVal = value > 0;
                    }

                    if (!hasNegVal)
                    {
                        hasNegVal = value < 0;
                    }

                    // The index advances only after a successful parse; a failed parse throws, so
                    // the array is never returned half-filled.
                    i++;
                }
                catch (FormatException)
                {
                    throw new RulesLibraryException(ERROR_VALUE_NOT_A_NUMBER);
                }
            }

            // Example: "-100,30,80" sets the negative flag on the first item and the positive flag
            // on the second, so it passes; "10,20" has no negative value and throws the range
            // error.
            if (valuesDouble.Length <= 1 ||
                !hasPosVal ||
                !hasNegVal) 
            {
                throw new RulesLibraryException(VALUES_RANGE_ERROR);
            }

            // The returned array has exactly one entry per comma-separated item, in input order.
            return valuesDouble;
        }

        /// <summary>
        /// Net present value at a given rate; because it uses the shared helper, the cash flows
        /// must also hold at least two values of mixed sign.
        /// </summary>
        public static void Npv()
        {
            String[] reqParams = { "rate", "values" };
            ValidateParameters(reqParams, NPV_ERROR_USAGE);

            String rate = GetParamValue("rate");
            String values = GetParamValue("values");

            try
            {
                // The rate is parsed before the values, so a bad rate reports not-a-number even
                // when the list is also invalid.
                double rateDouble = Double.Parse(rate);
                double[] valuesDouble = ConvertValuesToDoubleArray(values);

                // NPV also takes the values array by ref.
                double result = Financial.NPV(rateDouble, ref valuesDouble);
                SetResult(result.ToString());
                SetSuccess(SUCCESS_TRUE);
            }
            catch (RulesLibraryException) { throw; }
            catch (FormatException)
            {
                throw new RulesLibraryException(ERROR_VALUE_NOT_A_NUMBER);
            }
            catch
            {
                throw new RulesLibraryException(NPV_ERROR_FAILED);
            }
        }

        /// <summary>
        /// Sum-of-years'-digits depreciation of cost down to salvage over life, for the given
        /// period.
        /// </summary>
        public static void Syd()
        {
            String[] reqParams = { "cost", "salvage", "life", "period" };
            ValidateParameters(reqParams, SYD_ERROR_USAGE);

            String cost = GetParamValue("cost");
            String salvage = GetParamValue("salvage");
            String life = GetParamValue("life");
            String period = GetParamValue("period");

            try
            {
                // All four inputs are parsed before the calculation, so one bad number stops the
                // command with the not-a-number message.
                double costDouble = Double.Parse(cost);
                double salvageDouble = Double.Parse(salvage);
                double lifeDouble = Double.Parse(life);
                double periodDouble = Double.Parse(period);

                // Errors raised by the library for invalid combinations fall to the generic
                // depreciation message below.
                double retVal = Financial.SYD(costDouble, salvageDouble, lifeDouble, periodDouble);

                SetResult(retVal.ToString());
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

        /// <summary>
        /// Straight-line depreciation per period from cost, salvage and life.
        /// </summary>
        public static void Sln()
        {
            String[] reqParams = { "cost", "salvage", "life", "?dsnamedest", "?xpathdest" };
            ValidateParameters(reqParams, SLN_ERROR_USAGE);

            String cost = GetParamValue("cost");
            String salvage = GetParamValue("salvage");
            String life = GetParamValue("life");

            try
            {
                double costDouble = Double.Parse(cost);
                double salvageDouble = Double.Parse(salvage);
                double lifeDouble = Double.Parse(life);

                // Any exception other than a format error becomes the generic depreciation
                // failure.
                double retVal = Microsoft.VisualBasic.Financial.SLN(costDouble, salvageDouble, lifeDouble);

                SetResult(retVal.ToString());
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

        /// <summary>
        /// Interest rate per period of an annuity from number of periods, payment and present
        /// value.
        /// </summary>
        public static void Rate()
        {
            String[] reqParams = { "nper", "pmt", "pv", "?fv", "?due", "?guess" };
            ValidateParameters(reqParams, RATE_ERROR_USAGE);

            String nper = GetParamValue("nper");
            String pmt = GetParamValue("pmt");
            String pv = GetParamValue("pv");
            // Future value defaults to 0, payment timing to end of period and the starting guess
            // to 0.1.
            String fv = GetParamValue("fv", "0");
            String due = GetParamValue("due", "end");
            String guess = GetParamValue("guess", "0.1");

            // The due value is checked before the try block, so an invalid value leaves with
            // INVALID_DUE rather than the generic rate failure.
            DueDate dueDate = GetDueDate(due);

            try
            {
                double nperDouble = Double.Parse(nper);
                double pmtDouble = Double.Parse(pmt);
                double pvDouble = Double.Parse(pv);
                double fvDouble = Double.Parse(fv);
                double guessDouble = Double.Parse(guess);

                // The library searches for the rate starting from the guess; when it cannot find
                // one, the generic RATE message is used.
                double retVal = Microsoft.VisualBasic.Financial.Rate(nperDouble, pmtDouble, pvDouble, fvDouble, dueDate, guessDouble);
                SetResult(retVal.ToString());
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

        /// <summary>
        /// Present value of an annuity from rate, number of periods and payment, with optional
        /// future value and timing.
        /// </summary>
        public static void Pv()
        {
            String[] reqParams = { "rate", "nper", "pmt", "?fv", "?due" };
            ValidateParameters(reqParams, PV_ERROR_USAGE);

            String rate = GetParamValue("rate");
            String nper = GetParamValue("nper");
            String pmt = GetParamValue("pmt");
            String fv = GetParamValue("fv", "0");
            String due = GetParamValue("due", "end");

            // Converted outside the try block so its own error message is kept.
            DueDate dueDate = GetDueDate(due);

            try
            {
                double rateDouble = Double.Parse(rate);
                double nperDouble = Double.Parse(nper);
                double pmtDouble = Double.Parse(pmt);
                double fvDouble = Double.Parse(fv);

                // Any library error becomes PV_ERROR_FAILED.
                double retVal = Microsoft.VisualBasic.Financial.PV(rateDouble, nperDouble, pmtDouble, fvDouble, dueDate);
                SetResult(retVal.ToString());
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

        /// <summary>
        /// Principal part of the payment for period per of an annuity.
        /// </summary>
        public static void Ppmt()
        {
            String[] reqParams = { "rate", "per", "nper", "pv", "?fv", "?due" };
            ValidateParameters(reqParams, PPMT_ERROR_USAGE);

            String rate = GetParamValue("rate");
            String per = GetParamValue("per");
            String nper = GetParamValue("nper");
            String pv = GetParamValue("pv");
            String fv = GetParamValue("fv", "0");
            String due = GetParamValue("due", "end");

            DueDate dueDate = GetDueDate(due);

            try
            {
                double rateDouble = Double.Parse(rate);
                double perDouble = Double.Parse(per);
                double nperDouble = Double.Parse(nper);
                double pvDouble = Double.Parse(pv);
                double fvDouble = Double.Parse(fv);

                // per must lie in 1..nper: with nper 12, per 0 or 13 is rejected. The check reuses
                // the IPMT message text.
                if (perDouble < 1 || perDouble > nperDouble)
                {
                    throw new RulesLibraryException(IPMT_ERROR_INVALID_PER);
                }

                // The catch for RulesLibraryException below is what lets the per-range message
                // reach the caller instead of PPMT_ERROR_FAILED.
                double retVal = Microsoft.VisualBasic.Financial.PPmt(rateDouble, perDouble, nperDouble, pvDouble, fvDouble, dueDate);
                SetResult(retVal.ToString());
                SetSuccess(SUCCESS_TRUE);
            }
            catch (RulesLibraryException) { throw; }
            catch (FormatException)
            {
                throw new RulesLibraryException(ERROR_VALUE_NOT_A_NUMBER);
            }
            catch
            {
                throw new RulesLibraryException(PPMT_ERROR_FAILED);
            }
        }

        /// <summary>
        /// Payment per period of an annuity from rate, number of periods and present value.
        /// </summary>
        public static void Pmt()
        {
            String[] reqParams = { "rate", "nper", "pv", "?fv", "?due" };
            ValidateParameters(reqParams, PMT_ERROR_USAGE);

            String rate = GetParamValue("rate");
            String nper = GetParamValue("nper");
            String pv = GetParamValue("pv");
            String fv = GetParamValue("fv", "0");
            String due = GetParamValue("due", "end");

            // Only "beg" and "end" are accepted; the default is "end".
            DueDate dueDate = GetDueDate(due);

            try
            {
                double rateDouble = Double.Parse(rate);
                double nperDouble = Double.Parse(nper);
                double pvDouble = Double.Parse(pv);
                double fvDouble = Double.Parse(fv);

                // Every library error is reported as PMT_ERROR_FAILED.
                double retVal = Microsoft.VisualBasic.Financial.Pmt(rateDouble, nperDouble, pvDouble, fvDouble, dueDate);
                SetResult(retVal.ToString());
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

        /// <summary>
        /// Number of periods of an annuity from rate, payment and present value.
        /// </summary>
        public static void Nper()
        {
            String[] reqParams = { "rate", "pmt", "pv", "?fv", "?due" };
            ValidateParameters(reqParams, NPER_ERROR_USAGE);

            String rate = GetParamValue("rate");
            String pmt = GetParamValue("pmt");
            String pv = GetParamValue("pv");
            String fv = GetParamValue("fv", "0");
            String due = GetParamValue("due", "end");

            DueDate dueDate = GetDueDate(due);

            try
            {
                double rateDouble = Double.Parse(rate);
                double pmtDouble = Double.Parse(pmt);
                double pvDouble = Double.Parse(pv);
                double fvDouble = Double.Parse(fv);

                // When no period count can be found for the inputs, the library error becomes
                // NPER_ERROR_FAILED.
                double retVal = Microsoft.VisualBasic.Financial.NPer(rateDouble, pmtDouble, pvDouble, fvDouble, dueDate);
                SetResult(retVal.ToString());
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

        /// <summary>
        /// Interest part of the payment for period per, the counterpart of Ppmt.
        /// </summary>
        public static void Ipmt()
        {
            String[] reqParams = { "rate", "per", "nper", "pv", "?fv", "?due" };
            ValidateParameters(reqParams, IPMT_ERROR_USAGE);

            String rate = GetParamValue("rate");
            String per = GetParamValue("per");
            String nper = GetParamValue("nper");
            String pv = GetParamValue("pv");
            String fv = GetParamValue("fv", "0");
            String due = GetParamValue("due", "end");

            DueDate dueDate = GetDueDate(due);

            try
            {
                double rateDouble = Double.Parse(rate);
                double perDouble = Double.Parse(per);
                double nperDouble = Double.Parse(nper);
                double pvDouble = Double.Parse(pv);
                double fvDouble = Double.Parse(fv);

                // Same range rule as in Ppmt: per below 1 or above nper is refused before the
                // library is called.
                if (perDouble < 1 || perDouble > nperDouble)
                {
                    throw new RulesLibraryException(IPMT_ERROR_INVALID_PER);
                }

                // Rethrown unchanged by the RulesLibraryException catch, so the per-range message
                // survives.
                double retVal = Microsoft.VisualBasic.Financial.IPmt(rateDouble, perDouble, nperDouble, pvDouble, fvDouble, dueDate);
                SetResult(retVal.ToString());
                SetSuccess(SUCCESS_TRUE);
            }
            catch (RulesLibraryException) { throw; }
            catch (FormatException)
            {
                throw new RulesLibraryException(ERROR_VALUE_NOT_A_NUMBER);
            }
            catch
            {
                throw new RulesLibraryException(IPMT_ERROR_FAILED);
            }
        }

        /// <summary>
        /// Future value of an annuity; here pv is the optional argument and defaults to 0.
        /// </summary>
        public static void Fv()
        {
            String[] reqParams = { "rate", "nper", "pmt", "?pv", "?due" };
            ValidateParameters(reqParams, FV_ERROR_USAGE);

            String rate = GetParamValue("rate");
            String nper = GetParamValue("nper");
            String pmt = GetParamValue("pmt");
            String pv = GetParamValue("pv", "0");
            String due = GetParamValue("due", "end");

            // Converted outside the try block, so INVALID_DUE is not replaced by FV_ERROR_FAILED.
            Microsoft.VisualBasic.DueDate dueDate = GetDueDate(due);

            try
            {
                double rateDouble = Double.Parse(rate);
                double nperDouble = Double.Parse(nper);
                double pmtDouble = Double.Parse(pmt);
                double pvDouble = Double.Parse(pv);

                // Any library error becomes FV_ERROR_FAILED.
                double retVal = Microsoft.VisualBasic.Financial.FV(rateDouble, nperDouble, pmtDouble, pvDouble, dueDate);
                SetResult(retVal.ToString());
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

        /// <summary>
        /// Maps the due text to the VisualBasic DueDate enum; the match is exact and
        /// case-sensitive.
        /// </summary>
        private static DueDate GetDueDate(String due)
        {
            // "End" or "BEG" are rejected, as is any other text.
            if (due != "beg" &&
                due != "end")
            {
                throw new RulesLibraryException(INVALID_DUE);
            }

            // "end" gives EndOfPeriod and "beg" gives BegOfPeriod, the only two values that pass
            // the check above.
            return (due == "end") ? DueDate.EndOfPeriod : DueDate.BegOfPeriod;
        }

        /// <summary>
        /// Declining-balance depreciation for one period, with an optional rate factor.
        /// </summary>
        public static void Ddb()
        {
            String[] reqParams = { "cost", "salvage", "life", "period", "?factor" };
            ValidateParameters(reqParams, DDB_ERROR_USAGE);

            String cost = GetParamValue("cost");
            String salvage = GetParamValue("salvage");
            String life = GetParamValue("life");
            String period = GetParamValue("period");
            // A missing factor is read as 2, so the default is the double-declining method.
            String factor = GetParamValue("factor", "2");


            try
            {
                double costDouble = Double.Parse(cost);
                double salvageDouble = Double.Parse(salvage);
                double lifeDouble = Double.Parse(life);
                double periodDouble = Double.Parse(period);
                double factorDouble = Double.Parse(factor);

                // Library errors, including invalid argument combinations, fall to the generic
                // depreciation message.
                double retVal = Microsoft.VisualBasic.Financial.DDB(costDouble, salvageDouble, lifeDouble, periodDouble, factorDouble);

                SetResult(retVal.ToString());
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
        #endregion //Financial Commands

        /// <summary>
        /// Throws on every call in this build; no submission is attempted.
        /// </summary>
        public static void SubmitAsUser()
        {
            throw new RulesLibraryException("SubmitAsUser is only available for admin deploy browser forms.");
        }

        // Submits using the given data connection.
        private static void StandardSubmit(string dsName)
        {
            // The data connection is looked up by name on the form host; a null lookup is reported
            // as a missing data source.
            var dataConnection = FormHost.DataConnections[dsName];
            if (dataConnection == null)
            {
                throw new RulesLibraryException("Data Source not found.");
            }

            try
            {
                // Success is set only after Execute returns without throwing.
                dataConnection.Execute();
                SetSuccess(true);
            }
            catch (RulesLibraryException) { throw; }
            catch (Exception e)
            {
                // Only the message text of the original exception is kept; it is not attached as
                // an inner exception.
                throw new RulesLibraryException("Error submitting as user: " + e.Message);
            }
        }

        /// <summary>
        /// Compares the text values of two nodes chosen by XPath, each optionally from a named data
        /// source, and stores the sign-bearing comparison result.
        /// </summary>
        public static void CompareStrings()
        {
            String[] reqParams = { "?dsname1", "xpath1", "?dsname2", "xpath2", "?compType" };
            ValidateParameters(reqParams, COMPARESTRINGS_ERROR_USAGE);

            String dsname1 = GetParamValue("dsname1");
            String xpath1 = GetParamValue("xpath1");
            String dsname2 = GetParamValue("dsname2");
            String xpath2 = GetParamValue("xpath2");
            // With no compType given the comparison is culture-aware and ignores case.
            String compType = GetParamValue("compType", "CurrentCultureIgnoreCase");

            // Both nodes are resolved before the try block, so selection errors keep their own
            // first-node or second-node messages.
            XPathNavigator xPathNav1 = GetValidNode(GetDataSource(dsname1), xpath1, COMPARESTRINGS_ERROR_FAILED_TO_SELECT_FIRST_NODE);
            XPathNavigator xPathNav2 = GetValidNode(GetDataSource(dsname2), xpath2, COMPARESTRINGS_ERROR_FAILED_TO_SELECT_SECOND_NODE);

            try
            {
                int compResult = 0;
                // The name must match a StringComparison member exactly. Example: "apple" against
                // "Apple" gives 0 with CurrentCultureIgnoreCase but a positive number with
                // Ordinal, since lowercase code points are higher.
                switch (compType)
                {
                    case "CurrentCultureIgnoreCase":
                        compResult = String.Compare(xPathNav1.Value, xPathNav2.Value, StringComparison.CurrentCultureIgnoreCase);
                        break;
                    case "CurrentCulture":
                        compResult = String.Compare(xPathNav1.Value, xPathNav2.Value, StringComparison.CurrentCulture);
                        break;
                    case "InvariantCulture":
                        compResult = String.Compare(xPathNav1.Value, xPathNav2.Value, StringComparison.InvariantCulture);
                        break;
                    case "InvariantCultureIgnoreCase":
                        compResult = String.Compare(xPathNav1.Value, xPathNav2.Value, StringComparison.InvariantCultureIgnoreCase);
                        break;
                    case "Ordinal":
                        compResult = String.Compare(xPathNav1.Value, xPathNav2.Value, StringComparison.Ordinal);
                        break;
                    case "OrdinalIgnoreCase":
                        compResult = String.Compare(xPathNav1.Value, xPathNav2.Value, StringComparison.OrdinalIgnoreCase);
                        break;
                    default:
                        // An unknown comparison name is rethrown unchanged by the
                        // RulesLibraryException catch below.
                        throw new RulesLibraryException(COMPARESTRINGS_ERROR_INVALID_COMPARISON_TYPE);
                }

                // The result is negative, zero or positive; only its sign is meaningful, not its
                // size.
                SetResult(compResult.ToString());
                SetSuccess(SUCCESS_TRUE);
            }
            catch (RulesLibraryException) { throw; }
            catch { throw new RulesLibraryException(COMPARESTRINGS_ERROR); }
        }

        #region Trig Commands
        /// <summary>
        /// Angle whose tangent is value1 / value2, using the signs of both to pick the quadrant,
        /// returned in radians or converted.
        /// </summary>
        public static void Atan2()
        {
            String[] reqParams = { "value1", "value2", "?output" };
            ValidateParameters(reqParams, ATAN2_ERROR_USAGE);

            String value1 = GetParamValue("value1");
            String value2 = GetParamValue("value2");
            String output = GetParamValue("output", "rad");

            /* Verify output */
            VerifyTrigParamType(output, false);

            // VerifyTrigParamType runs before parsing, so an unsupported output value fails before
            // any number is read.
            try
            {
                double value1Double = Double.Parse(value1);
                double value2Double = Double.Parse(value2);

                // Math.Atan2 takes y first and x second, so value1 is the y coordinate: value1 1
                // and value2 1 give about 0.785398 radians.
                double retVal = Math.Atan2(value1Double, value2Double);
                // Any output other than "rad" that passed the check is scaled by the degree
                // multiplier.
                double retValDegRad = (output == "rad") ? retVal : retVal*TRIG_DEGREE_MULITPLIER;

                SetResult(retValDegRad.ToString());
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
        #endregion //Trig Commands

        // Misc commands
        #region Misc Commands
        public static void BigMul()
        {
            // Multiplies two 32-bit integers into a 64-bit result.
            String[] reqParams = { "value1", "value2" };
            ValidateParameters(reqParams, BIGMUL_ERROR_USAGE);

            String value1 = GetParamValue("value1");
            String value2 = GetParamValue("value2");

            try
            {
                // Inputs must fit in Int32; a value such as 2147483648 throws OverflowException,
                // which falls to the generic catch.
                int val1 = Int32.Parse(value1);
                int val2 = Int32.Parse(value2);

                // Math.BigMul cannot overflow: even 2147483647 squared, 4611686014132420609, fits
                // in Int64.
                Int64 retVal = Math.BigMul(val1, val2);

                SetResult(retVal.ToString());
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

        /// <summary>
        /// Smallest whole number not below the input.
        /// </summary>
        public static void Ceiling()
        {
            String[] reqParams = { PARAM_VALUE };
            ValidateParameters(reqParams, CEILING_ERROR_USAGE);

            String value1 = GetParamValue(PARAM_VALUE);

            try
            {
                // Parsed as decimal so the value is kept exactly as written, without binary
                // rounding; values too large for decimal fall to the generic failure.
                decimal value = Decimal.Parse(value1);

                // Example: 2.1 gives 3 and -2.1 gives -2.
                decimal retVal = Math.Ceiling(value);

                SetResult(retVal.ToString());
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

        /// <summary>
        /// Hyperbolic tangent of the input; every result lies in -1..1.
        /// </summary>
        public static void Tanh()
        {
            String[] reqParams = { PARAM_VALUE };
            ValidateParameters(reqParams, TANH_ERROR_USAGE);

            String value1 = GetParamValue(PARAM_VALUE);

            try
            {
                Double value = Double.Parse(value1);

                Double retVal = Math.Tanh(value);

                SetResult(retVal.ToString());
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

        /// <summary>
        /// Square root of the input.
        /// </summary>
        public static void Sqrt()
        {
            String[] reqParams = { PARAM_VALUE };
            ValidateParameters(reqParams, SQRT_ERROR_USAGE);

            String value1 = GetParamValue(PARAM_VALUE);

            try
            {
                Double value = Double.Parse(value1);

                // A negative input yields NaN rather than an exception, so success is still set
                // and the NaN text is stored as the result.
                Double retVal = Math.Sqrt(value);

                SetResult(retVal.ToString());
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

        /// <summary>
        /// Hyperbolic sine of the input; large inputs produce infinity instead of throwing.
        /// </summary>
        public static void Sinh()
        {
            String[] reqParams = { PARAM_VALUE };
            ValidateParameters(reqParams, SINH_ERROR_USAGE);

            String value1 = GetParamValue(PARAM_VALUE);

            try
            {
                Double value = Double.Parse(value1);

                Double retVal = Math.Sinh(value);

                SetResult(retVal.ToString());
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

        /// <summary>
        /// Rounds to a number of decimal places, with an optional midpoint rule.
        /// </summary>
        public static void Round()
        {
            String[] reqParams = { PARAM_VALUE, "?scale", "?mode" };
            ValidateParameters(reqParams, ROUND_ERROR_USAGE);

            String value1 = GetParamValue(PARAM_VALUE);
            // Scale defaults to 0, giving a whole number.
            String scale = GetParamValue("scale", "0");
            // Mode is read with no default, so a missing mode follows the null-or-empty branch
            // below.
            String mode = GetParamValue(PARAM_MODE);
            
            try
            {
                Double value = Double.Parse(value1);
                Int32 scaleInt = Int32.Parse(scale);

                double retVal;
                if (String.IsNullOrEmpty(mode))
                {
                    // Without a mode Math.Round uses banker's rounding: 2.5 becomes 2 and 3.5
                    // becomes 4.
                    retVal = Math.Round(value, scaleInt);
                }
                else
                {
                    switch (mode)
                    {
                        case "ToEven": retVal = Math.Round(value, scaleInt, MidpointRounding.ToEven); break;
                        // AwayFromZero turns 2.5 into 3 and -2.5 into -3; mode names are matched
                        // case-sensitively.
                        case "AwayFromZero": retVal = Math.Round(value, scaleInt, MidpointRounding.AwayFromZero); break;
                        default: throw new RulesLibraryException(ROUND_ERROR_INVALID_MODE);
                    }
                }
                SetResult(retVal.ToString());
                SetSuccess(SUCCESS_TRUE);
            }
            catch (RulesLibraryException) { throw; }
            catch (ArgumentOutOfRangeException)
            {
                // Math.Round throws ArgumentOutOfRangeException when the scale is outside 0..15,
                // reported here as a scale error.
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

        /// <summary>
        /// Raises value to the given power.
        /// </summary>
        public static void Pow()
        {
            String[] reqParams = { PARAM_VALUE, "power" };
            ValidateParameters(reqParams, POW_ERROR_USAGE);

            String value1 = GetParamValue(PARAM_VALUE);
            String pow = GetParamValue("power");

            try
            {
                Double valueDouble = Double.Parse(value1);
                Double powDouble = Double.Parse(pow);

                // Math.Pow returns NaN or infinity for cases such as a negative base with a
                // fractional power instead of throwing, and that text becomes the result.
                Double retVal = Math.Pow(valueDouble, powDouble);

                SetResult(retVal.ToString());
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

        /// <summary>
        /// Logarithm of the value, natural when no base is given.
        /// </summary>
        public static void Log()
        {
            String[] reqParams = { PARAM_VALUE, "?newBase" };
            ValidateParameters(reqParams, LOG_ERROR_USAGE);

            String value1 = GetParamValue(PARAM_VALUE);
            String newBase = GetParamValue("newBase");

            try
            {
                Double retVal;
                Double valueDouble = Double.Parse(value1);

                // An empty base counts as missing and gives the natural log, so Log(1) is 0.
                if(String.IsNullOrEmpty(newBase))
                {
                    retVal = Math.Log(valueDouble);
                }
                else
                {
                    Double newBaseDouble = Double.Parse(newBase);
                    // Example: value 8 with base 2 gives 3. A zero value gives negative infinity
                    // rather than an error.
                    retVal = Math.Log(valueDouble, newBaseDouble);
                }

                SetResult(retVal.ToString());
                SetSuccess(SUCCESS_TRUE);
            }
            catch (FormatException)
            {
                throw new RulesLibraryException(ERROR_VALUE_NOT_A_NUMBER);
            }
            catch
            {
                throw new RulesLibraryException(LOG_ERROR_FAILED);
            }
        }

        /// <summary>
        /// Largest whole number not above the input, computed in decimal like Ceiling.
        /// </summary>
        public static void Floor()
        {
            String[] reqParams = { PARAM_VALUE };
            ValidateParameters(reqParams, FLOOR_ERROR_USAGE);

            String value1 = GetParamValue(PARAM_VALUE);

            try
            {
                decimal value = Decimal.Parse(value1);

                // Example: 2.9 gives 2 and -2.1 gives -3.
                decimal retVal = Math.Floor(value);

                SetResult(retVal.ToString());
                SetSuccess(SUCCESS_TRUE);
            }
            catch (FormatException)
            {
                throw new RulesLibraryException(ERROR_VALUE_NOT_A_NUMBER);
            }
            catch
            {
                throw new RulesLibraryException(FLOOR_ERROR_FAILED);
            }
        }

        /// <summary>
        /// e raised to the input; large inputs give infinity rather than an exception.
        /// </summary>
        public static void Exp()
        {
            String[] reqParams = { PARAM_VALUE };
            ValidateParameters(reqParams, EXP_ERROR_USAGE);

            String value1 = GetParamValue(PARAM_VALUE);

            try
            {
                Double value = Double.Parse(value1);

                Double retVal = Math.Exp(value);

                SetResult(retVal.ToString());
                SetSuccess(SUCCESS_TRUE);
            }
            catch (FormatException)
            {
                throw new RulesLibraryException(ERROR_VALUE_NOT_A_NUMBER);
            }
            catch
            {
                throw new RulesLibraryException(EXP_ERROR_FAILED);
            }
        }

        /// <summary>
        /// Integer quotient and remainder of value1 divided by value2, as 64-bit integers.
        /// </summary>
        public static void DivRem()
        {
            String[] reqParams = { "value1", "value2" };
            ValidateParameters(reqParams, DIVREM_ERROR_USAGE);

            String value1 = GetParamValue("value1");
            String value2 = GetParamValue("value2");

            try
            {
                Int64 value1Int = Int64.Parse(value1);
                Int64 value2Int = Int64.Parse(value2);

                // A zero divisor is refused up front so the caller gets the specific zero-division
                // message instead of DIVREM_ERROR_FAILED.
                if (value2Int == 0)
                {
                    throw new RulesLibraryException(DIVREM_ERROR_FAILED_ZERO);
                }

                long remainder;
                // Division truncates toward zero and the remainder takes the dividend's sign: 17
                // and 5 give 3 and 2, -17 and 5 give -3 and -2.
                Int64 quotient = Math.DivRem(value1Int, value2Int, out remainder);

                // Both numbers are joined into one string, e.g. "3, 2".
                String retVal = quotient.ToString()+", "+remainder.ToString();

                SetResult(retVal);
                SetSuccess(SUCCESS_TRUE);
            }
            catch (RulesLibraryException) { throw; }
            catch (FormatException)
            {
                throw new RulesLibraryException(ERROR_VALUE_NOT_A_NUMBER);
            }
            catch
            {
                throw new RulesLibraryException(DIVREM_ERROR_FAILED);
            }
        }

        /// <summary>
        /// Hyperbolic cosine of the input; the result is at least 1.
        /// </summary>
        public static void Cosh()
        {
            String[] reqParams = { PARAM_VALUE };
            ValidateParameters(reqParams, COSH_ERROR_USAGE);

            String value1 = GetParamValue(PARAM_VALUE);

            try
            {
                Double value = Double.Parse(value1);

                Double retVal = Math.Cosh(value);

                SetResult(retVal.ToString());
                SetSuccess(SUCCESS_TRUE);
            }
            catch (FormatException)
            {
                throw new RulesLibraryException(ERROR_VALUE_NOT_A_NUMBER);
            }
            catch
            {
                throw new RulesLibraryException(COSH_ERROR_FAILED);
            }
        }

        /// <summary>
        /// Finds the first or last position of a search string inside a node's text value.
        /// </summary>
        public static void GetIndex()
        {
            String[] reqParams = { "?dsnamesrc", "xpathsrc", "string", "?pos" };
            ValidateParameters(reqParams, GETINDEX_ERROR_USAGE);

            String dsnamesrc = GetParamValue("dsnamesrc");
            String xpathsrc = GetParamValue("xpathsrc");
            String strings = GetParamValue("string");
            // Position defaults to "First"; only "First" and "Last" are accepted,
            // case-sensitively.
            String pos = GetParamValue("pos", "First");

            // Node selection happens before the try block, so its failure message is not replaced
            // by GETINDEX_ERROR.
            XPathNavigator nodeSrc = GetValidNode(GetDataSource(dsnamesrc), xpathsrc, "Failed to select the source node.");

            try
            {
                int retVal;

                switch (pos)
                {
                    // Positions are zero-based and -1 means not found: "banana" searched for "an"
                    // gives 1 with First and 3 with Last.
                    case "First": retVal = nodeSrc.Value.IndexOf(strings); break;
                    case "Last": retVal = nodeSrc.Value.LastIndexOf(strings); break;
                    default: throw new RulesLibraryException(GETINDEX_ERROR_INVALID_POS);
                }

                SetResult(retVal.ToString());
                SetSuccess(SUCCESS_TRUE);
            }
            catch (RulesLibraryException) { throw; }
            catch
            {
                throw new RulesLibraryException(GETINDEX_ERROR);
            }
        }

        /// <summary>
        /// Removes a run of characters from a node's text starting at a zero-based index, by
        /// default through the end.
        /// </summary>
        public static void RemoveFromString()
        {
            String[] reqParams = { "?dsnamesrc", "xpathsrc", "start", "?count" };
            ValidateParameters(reqParams, REMOVEFROMSTRING_ERROR_USAGE);

            String dsnamesrc = GetParamValue("dsnamesrc");
            String xpathsrc = GetParamValue("xpathsrc");
            String start = GetParamValue("start");
            String count = GetParamValue("count");

            XPathNavigator nodeSrc = GetValidNode(GetDataSource(dsnamesrc), xpathsrc, "Failed to select the source node.");

            int startInt;
            // TryParse is used, so a non-numeric start gets its own message rather than the shared
            // not-a-number text.
            if (!Int32.TryParse(start, out startInt))
            {
                throw new RulesLibraryException(REMOVEFROMSTRING_ERROR_INVALID_START);
            }

            int countInt = 0;
            // A null count means no count was given; a given but unparsable count is rejected.
            if (count != null && !Int32.TryParse(count, out countInt))
            {
                throw new RulesLibraryException(REMOVEFROMSTRING_INVALID_COUNT);
            }

            String subValueToRemove = nodeSrc.Value;

            // maxCount is how many characters remain from start to the end of the text.
            int maxCount = subValueToRemove.Length - startInt;

            // A start past the end makes maxCount negative and is refused; a start equal to the
            // length gives 0 and the text comes back unchanged.
            if (maxCount < 0)
            {
                throw new RulesLibraryException(REMOVEFROMSTRING_INVALID_LENGTH);
            }

            // The count is clamped to what remains: with "Hello World" and start 5, no count or
            // count 100 both remove 6 characters and give "Hello", while count 3 gives "Hellorld".
            int substringLength = (count != null && countInt < maxCount) ? countInt : maxCount;

            String retVal = "";
            try
            {
                // A negative start or negative count makes Remove throw, which the catch turns
                // into REMOVEFROMSTRING_ERROR.
                retVal = subValueToRemove.Remove(startInt, substringLength);

                SetResult(retVal);
                SetSuccess(SUCCESS_TRUE);
            }
            catch
            {
                throw new RulesLibraryException(REMOVEFROMSTRING_ERROR);
            }
        }

        /// <summary>
        /// Trims characters from one or both ends of a node's text value.
        /// </summary>
        public static void TrimString()
        {
            String[] reqParams = { "?dsnamesrc", "xpathsrc", "?chars", "?side" };
            ValidateParameters(reqParams, TRIMSTRING_ERROR_USAGE);

            String dsnamesrc = GetParamValue("dsnamesrc");
            String xpathsrc = GetParamValue("xpathsrc");
            String chars = GetParamValue("chars");
            String side = GetParamValue("side", "Both");

            XPathNavigator nodeSrc = GetValidNode(GetDataSource(dsnamesrc), xpathsrc, "Failed to select the source node.");

            // A null character array makes the Trim methods remove white space; otherwise each
            // character given is trimmed on its own, so "ab" strips any run of a and b, not the
            // pair.
            Char[] charsSplit = (chars == null) ? null : chars.ToCharArray();

            String retVal = "";
            try
            {
                // Side defaults to "Both"; "Right" trims the end and "Left" the start. Example:
                // "xxabcxx" with chars "x" and side Left gives "abcxx".
                switch (side)
                {
                    case "Both": retVal = nodeSrc.Value.Trim(charsSplit); break;
                    case "Right": retVal = nodeSrc.Value.TrimEnd(charsSplit); break;
                    case "Left": retVal = nodeSrc.Value.TrimStart(charsSplit); break;
                    // An unknown side is rethrown unchanged by the RulesLibraryException catch,
                    // keeping its specific message.
                    default: throw new RulesLibraryException(TRIMSTRING_ERROR_INVALID_SIDE);
                }

                SetResult(retVal);
                SetSuccess(SUCCESS_TRUE);
            }
            catch (RulesLibraryException) { throw; }
            catch
            {
                throw new RulesLibraryException(TRIMSTRING_ERROR);
            }
        }
        #endregion //Misc Commands
    }
}
