using System;
using System.Linq;
using System.Xml.XPath;

namespace Norrevik.Tools.RulesLibrary
{
    public abstract partial class Commands
    {
        /// <summary>
        /// Modified Internal Rate of Return
        /// 
        /// declaration: double MIRR(double[] ByRef values, double finance_rate, double reinvest_rate)
        ///  
        /// comments: Both the payments and the returns are specified by value, expressed as a 
        /// double-precision number.The finance_rate property specifies the interest rate being 
        /// paid on the money invested, expressed as a double-precision number. 
        /// The reinvest_rate property specifies the interest rate received on the cash flows as they
        /// are reinvested, expressed as a double-precision number. 
        /// </summary>
        public static void Mirr()
        {
            string[] allParams = new string[]{"values","frate","rrate"};
            ValidateParameters(allParams, MIRR_ERROR_USAGE);

            string values = GetParamValue("values", null);
            string frate = GetParamValue("frate", null);
            string rrate = GetParamValue("rrate", null);

            try
            {
                //convert values to array
                double[] dValues = ConvertValuesToDoubleArray(values);

                //convert to double
                double dFRate = Double.Parse(frate);
                double dRRate = Double.Parse(rrate);

                double retVal = Microsoft.VisualBasic.Financial.MIRR(ref dValues, dFRate, dRRate);

                SetResult(retVal.ToString());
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

        /// <summary>
        /// Internal Rate of Return
        /// 
        /// declaration: double IRR(double[] ByRef values, double Optional guess)
        ///  
        /// comments: The payments and receipts are specified by value, expressed as a double-precision float.
        /// Payments are represented by negative values; receipts, by positive values. Guess specifies the 
        /// caller’s guess about what the internal rate of return will be, expressed as a double-precision float.
        /// </summary>
        public static void Irr()
        {
            string[] allParams = new string[] { "values", "?guess" };
            ValidateParameters(allParams, IRR_ERROR_USAGE);

            string values = GetParamValue("values", null);
            string guess = GetParamValue("guess", "0.1");

            try
            {
                //convert values to array
                double[] dValues = ConvertValuesToDoubleArray(values);

                //convert to double
                double dGuess = Double.Parse(guess);

                double retVal = Microsoft.VisualBasic.Financial.IRR(ref dValues, dGuess);

                SetResult(retVal.ToString());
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
        /// Converts string to double array
        /// </summary>
        /// <param name="values">Values to convert</param>
        /// <returns>Array of converted values</returns>
        private static double[] ConvertValuesToDoubleArray(string values)
        {
            bool valueHasPositiveNumbers = false;
            bool valueHasNegativeNumbers = false;

            string[] valueArray = values.Split(',');

            if (valueArray.Length < 2)
            {
                throw new RulesLibraryException(VALUES_RANGE_ERROR);
            }

            int index = 0;

            double[] dValueArray = new double[valueArray.Length];

            foreach (string value in valueArray)
            {
                try
                {
                    double dValue = Double.Parse(value);
                    dValueArray[index] = dValue;

                    if (valueHasPositiveNumbers == false)
                    {
                        valueHasPositiveNumbers = dValue > 0;
                    }

                    if (valueHasNegativeNumbers == false)
                    {
                        valueHasNegativeNumbers = dValue < 0;
                    }

                    index++;
                }
                catch (FormatException)
                {
                    throw new RulesLibraryException(ERROR_VALUE_NOT_A_NUMBER);
                }
            }

            if ((dValueArray.Length > 1) && (valueHasPositiveNumbers == true) &&
                (valueHasNegativeNumbers == true))
            {
                return dValueArray;
            }
            throw new RulesLibraryException(VALUES_RANGE_ERROR);
        }

        /// <summary>
        /// Net Present Value
        /// 
        /// declaration: double NPV(double Rate, double[] ByRef values)
        ///  
        /// comments: Both the rate and the payments and receipts are specified by value, expressed as 
        /// double-precision floats. Payments (withdrawals) are represented by negative values; receipts
        /// (deposits), by positive values.
        /// </summary>
        public static void Npv()
        {
            string[] allParams = new string[] { "rate", "values" };
            ValidateParameters(allParams, NPV_ERROR_USAGE);

            string rate = GetParamValue("rate", null);
            string values = GetParamValue("values", null);

            try
            {
                //convert to double
                double dRate = Double.Parse(rate);

                //convert values to array
                double[] dValues = values.Split(',').Select(v => Double.Parse(v)).ToArray();
                if (dValues.Length < 2)
                {
                    throw new RulesLibraryException(VALUES_RANGE_ERROR);
                }

                double retVal = Microsoft.VisualBasic.Financial.NPV(dRate,ref dValues);

                SetResult(retVal.ToString());
                SetSuccess(SUCCESS_TRUE);
            }
            catch (RulesLibraryException)
            {
                throw;
            }
            catch(FormatException)
            {
                throw new RulesLibraryException(ERROR_VALUE_NOT_A_NUMBER);
            }
            catch
            {
                throw new RulesLibraryException(NPV_ERROR_FAILED);
            }
        }

        /// <summary>
        /// Sum-of-Years Digits Depreciation
        /// 
        /// declaration: double SYD(double cost, double salvage, double life, double period)
        ///  
        /// comments: Depreciation is based on the asset’s useful life, which identifies the period 
        /// during which assets are expected to be productive. 
        /// The cost parameter specifies the initial cost of the asset. 
        /// The salvage parameter specifies the value of the asset at the end of its useful life. 
        /// The life parameter specifies the length of the asset’s useful life. 
        /// The period parameter specifies the period for which to calculate the depreciation.
        /// </summary>
        public static void Syd()
        {
            string[] allParams = new string[] { "cost", "salvage", "life", "period" };
            ValidateParameters(allParams, SYD_ERROR_USAGE);

            string cost = GetParamValue("cost", null);
            string salvage = GetParamValue("salvage", null);
            string life = GetParamValue("life", null);
            string period = GetParamValue("period", null);

            try
            {
                //convert to double
                double dCost= Double.Parse(cost);
                double dSalvage = Double.Parse(salvage);
                double dLife = Double.Parse(life);
                double dPeriod = Double.Parse(period);

                double retVal = Microsoft.VisualBasic.Financial.SYD(dCost,dSalvage,dLife,dPeriod);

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
        /// Straight-Line Depreciation
        /// 
        /// declaration: double SLN(double cost, double salvage, double life)
        ///  
        /// comments: Depreciation is based on the asset’s useful life, which identifies the period during  
        /// which assets are expected to be productive. 
        /// Depreciating the value at a constant rate generates a schedule that identifies the value at each 
        /// period of the asset’s useful life.
        /// 
        /// The cost parameter specifies the initial cost of the asset. 
        /// The salvage parameter specifies the value of the asset at the end of its useful life. 
        /// The life parameter specifies the length of the asset’s useful life.
        /// </summary>
        public static void Sln()
        {
            string[] allParams = new string[] { 
                "cost", 
                "salvage", 
                "life",
                "?dsnamedest",
                "?xpathdest"
            };
            ValidateParameters(allParams, SLN_ERROR_USAGE);

            string cost = GetParamValue("cost", null);
            string salvage = GetParamValue("salvage", null);
            string life = GetParamValue("life", null);

            try
            {
                //convert to double
                double dCost = Double.Parse(cost);
                double dSalvage = Double.Parse(salvage);
                double dLife = Double.Parse(life);

                double retVal = Microsoft.VisualBasic.Financial.SLN(dCost,dSalvage,dLife);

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
        /// Rate
        /// 
        /// declaration: double Rate(double nper, double PMT, double PV, double FV, [DueDate.EndOfPeriod], [double guess = 0.1])
        ///  
        /// comments: Target rate is the number of periods over which an annuity is payable or the periodic payable amount.
        /// 
        /// The nper parameter specifies the total number of payment periods. 
        ///  The PMT parameter specifies how much is paid each period. 
        ///  The PV parameter specifies the present value—that is, the amount that a series of future payments is 
        ///  worth right now. PV is always calculated at the beginning of the first period and is a single sum, such 
        ///  as the cost of a car. 
        ///  Subsequent payments are figured at the end of each period, unless the type parameter is specified as 
        ///  DueDate.BegOfPeriod. 
        ///  The FV parameter specifies the future value of the annuity at the beginning of the first period, 
        ///  which would be paid if no more payments were made. 
        /// </summary>
        public static void Rate()
        {
            string[] allParams = new string[] {
                "nper", 
                "pmt", 
                "pv",
                "?fv",
                "?due",
                "?guess"
            };
            ValidateParameters(allParams, RATE_ERROR_USAGE);

            string nper = GetParamValue("nper", null);
            string pmt = GetParamValue("pmt", null);
            string pv = GetParamValue("pv", null);
            string fv = GetParamValue("fv", "0");
            string dueDate = GetParamValue("due", "end");
            string guess = GetParamValue("guess", "0.1");

            Microsoft.VisualBasic.DueDate dDueDate = GetDueDate(dueDate);

            try
            {
                //convert to double
                double dNPer = Double.Parse(nper);
                double dPMT = Double.Parse(pmt);
                double dPV = Double.Parse(pv);
                double dFV = Double.Parse(fv);
                
                double dGuess = Double.Parse(guess);

                double retVal = Microsoft.VisualBasic.Financial.Rate(dNPer,dPMT,dPV,dFV,dDueDate,dGuess);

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
        /// Present Value
        /// 
        /// declaration: double PV(double Rate, double nper, double PMT, double FV, [DueDate.EndOfPeriod])
        ///  
        /// comments: Present value is the total amount that a series of future payments is worth now. For example,
        /// when you borrow money, the loan amount is the present value to the lender.
        /// 
        /// The rate parameter specifies the interest rate per period. 
        /// The nper parameter specifies the total number of payment periods. 
        /// The PMT parameter specifies the payment to be made each period. 
        /// The FV parameter specifies the future value or cash balance that you want after making the last payment.
        /// If FV is omitted,  it is assumed to be 0. 
        /// </summary>
        public static void Pv()
        {
            string[] allParams = new string[] {
                "rate", 
                "nper",
                "pmt",
                "?fv",
                "?due"
            };
            ValidateParameters(allParams, PV_ERROR_USAGE);

            string rate = GetParamValue("rate", null);
            string nper = GetParamValue("nper", null);
            string pmt = GetParamValue("pmt", null);
            string fv = GetParamValue("fv", "0");
            string dueDate = GetParamValue("due", "end");

            Microsoft.VisualBasic.DueDate dDueDate = GetDueDate(dueDate);

            try
            {
                //convert to double
                double dRate = Double.Parse(rate);
                double dNPer = Double.Parse(nper);
                double dPMT = Double.Parse(pmt);
                double dFV = Double.Parse(fv);

                double retVal = Microsoft.VisualBasic.Financial.PV(dRate, dNPer, dPMT, dFV, dDueDate);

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
        /// Principle
        /// 
        /// declaration: double PPmt(double Rate, double per, double nper, double PV, [double FV = 0], [DueDate.EndOfPeriod])
        ///  
        /// comments: The principal payment is a predetermined amount that is subtracted from the original principal 
        /// with each payment.
        /// 
        /// The rate parameter specifies the interest rate per period. 
        /// The per parameter specifies which payment period to calculate. 
        /// The nper parameter specifies the total number of payment periods. 
        /// The PV parameter specifies the present value—that is, the total amount that a series of future payments 
        /// is worth now. PV is always calculated at the beginning of the first period and is a single sum, 
        /// such as the cost of a car. 
        /// The FV parameter specifies the future value—that is, the cash balance you want to attain after the last payment
        /// has been made. 0 is the default. 
        /// The type parameter specifies when payments are due. DueDate.EndOfPeriod is the default.
        /// </summary>
        public static void Ppmt()
        {
            string[] allParams = new string[] {
                "rate", 
                "per",
                "nper",
                "pv",
                "?fv",
                "?due"
            };
            ValidateParameters(allParams, PPMT_ERROR_USAGE);

            string rate = GetParamValue("rate", null);
            string per = GetParamValue("per", null);
            string nper = GetParamValue("nper", null);
            string pv = GetParamValue("pv", null);
            string fv = GetParamValue("fv", "0");
            string dueDate = GetParamValue("due", "end");

            Microsoft.VisualBasic.DueDate dDueDate = GetDueDate(dueDate);

            try
            {
                //convert to double
                double dRate = Double.Parse(rate);
                double dPer = Double.Parse(per);
                double dNPer = Double.Parse(nper);
                double dPV = Double.Parse(pv);
                double dFV = Double.Parse(fv);

                if (dPer < 1 || dPer > dNPer)
                {
                    throw new RulesLibraryException(IPMT_ERROR_INVALID_PER);
                }

                double retVal = Microsoft.VisualBasic.Financial.PPmt(dRate, dPer, dNPer, dPV, dFV, dDueDate);

                SetResult(retVal.ToString());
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

        /// <summary>
        /// Payment
        /// 
        /// declaration: double PMT(double Rate, double nper, double PV, double FV, [DueDate.EndOfPeriod])
        ///  
        /// comments: A payment is a predetermined amount that is paid periodically. 
        /// Payments can be made monthly, quarterly, yearly, or over any other agreed-upon period. 
        /// 
        /// The rate parameter specifies the interest rate per period. 
        /// The nper parameter specifies the total number of payment periods. 
        /// The PV parameter specifies the present value—that is, the amount that a series of future payments is worth now. 
        /// PV is always calculated at the beginning of the first period and is a single sum, such as the cost of a car. 
        /// The FV parameter specifies the future value—that is, the cash balance you want after you’ve made the last payment.
        /// (Loans have a future value of 0, because the object of having a loan is to pay it off.) 
        /// Omitting FV is the same as specifying a value of 0.
        /// The type parameter specifies when payments are due. DueDate.EndOfPeriod is the default. 
        /// </summary>
        public static void Pmt()
        {
            string[] allParams = new string[] {
                "rate", 
                "nper",
                "pv",
                "?fv",
                "?due"
            };
            ValidateParameters(allParams, PMT_ERROR_USAGE);

            string rate = GetParamValue("rate", null);
            string nper = GetParamValue("nper", null);
            string pv = GetParamValue("pv", null);
            string fv = GetParamValue("fv", "0");
            string dueDate = GetParamValue("due", "end");

            Microsoft.VisualBasic.DueDate dDueDate = GetDueDate(dueDate);

            try
            {
                //convert to double
                double dRate = Double.Parse(rate);
                double dNPer = Double.Parse(nper);
                double dPV = Double.Parse(pv);
                double dFV = Double.Parse(fv);
                
                double retVal = Microsoft.VisualBasic.Financial.Pmt(dRate, dNPer, dPV, dFV, dDueDate);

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
        /// Number of Periods
        /// 
        /// declaration: double NPer(double Rate, double PMT, double PV, double FV, [DueDate.EndOfPeriod])
        ///  
        /// comments: An annuity is a series of fixed payments or receipts that occur over a period of time. 
        /// A mortgage or a car loan are examples of annuities.Periodic inflows and outflows that do not 
        /// have the same amount are not categorized as annuities. The NPer function calculates how many 
        /// periods an annuity has from the PMT, PV, and FV parameters.
        /// 
        /// The rate parameter specifies the interest rate the lender is charging per period for financing the loan. 
        /// The PMT parameter specifies the amount paid each period. 
        /// The PV parameter specifies the present value—that is, the amount that a series of future payments is worth now. 
        ///  PV is always calculated at the beginning of the first period. 
        /// The FV parameter specifies the future value—that is, the cash balance you want to attain after the payment
        /// has been made. (Loans have a future value of 0, because the object of having a loan is to pay it off.) Omitting
        /// FV is the same as specifying a value of 0. 
        /// The type parameter specifies when payments are due. DueDate.EndOfPeriod is the default. 
        /// </summary>
        public static void Nper()
        {
            string[] allParams = new string[] {
                "rate", 
                "pmt",
                "pv",
                "?fv",
                "?due"
            };
            ValidateParameters(allParams, NPER_ERROR_USAGE);

            string rate = GetParamValue("rate", null);
            string pmt = GetParamValue("pmt", null);
            string pv = GetParamValue("pv", null);
            string fv = GetParamValue("fv", "0");
            string dueDate = GetParamValue("due", "end");

            Microsoft.VisualBasic.DueDate dDueDate = GetDueDate(dueDate);

            try
            {
                //convert to double
                double dRate = Double.Parse(rate);
                double dPMT = Double.Parse(pmt);
                double dPV = Double.Parse(pv);
                double dFV = Double.Parse(fv);

                double retVal = Microsoft.VisualBasic.Financial.NPer(dRate,dPMT,dPV,dFV, dDueDate);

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
        /// Interest Portion Of Payment
        /// 
        /// declaration: double IPmt(double Rate, double per, double nper, double PV, [double FV = 0], [DueDate.EndOfPeriod])
        ///  
        /// comments: The interest portion of a payment is the part of the principal and interest payment amount that is 
        /// applied toward interest on the original principal.
        /// 
        /// The rate parameter specifies the fixed periodic interest rate over the term. 
        /// The per parameter specifies which period to calculate. 
        /// The nper parameter specifies the total number of payment periods over the term. 
        /// The PV parameter specifies the present value—the amount that a series of future payments is worth now. 
        /// PV is always calculated at the beginning of the first period. 
        /// The FV parameter specifies the future value—that is, the cash balance you want to attain after the last payment
        /// has been made. (A loan has a future value of 0, because that is the object of having a loan.) Omitting 
        /// FV is the same as specifying a value of 0. 
        /// The type parameter specifies when payments are due. DueDate.EndOfPeriod is the default.
        /// </summary>
        public static void Ipmt()
        {
            string[] allParams = new string[] {
                "rate", 
                "per",
                "nper",
                "pv",
                "?fv",
                "?due"
            };
            ValidateParameters(allParams, IPMT_ERROR_USAGE);

            string rate = GetParamValue("rate", null);
            string per = GetParamValue("per", null);
            string nper = GetParamValue("nper", null);
            string pv = GetParamValue("pv", null);
            string fv = GetParamValue("fv", "0");
            string dueDate = GetParamValue("due", "end");

            Microsoft.VisualBasic.DueDate dDueDate = GetDueDate(dueDate);

            try
            {
                //convert to double
                double dRate = Double.Parse(rate);
                double dPer = Double.Parse(per);
                double dNPer = Double.Parse(nper);
                double dPV = Double.Parse(pv);
                double dFV = Double.Parse(fv);

                if (dPer < 1 || dPer > dNPer)
                {
                    throw new RulesLibraryException(IPMT_ERROR_INVALID_PER);
                }

                double retVal = Microsoft.VisualBasic.Financial.IPmt(dRate, dPer, dNPer, dPV, dFV, dDueDate);

                SetResult(retVal.ToString());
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

        /// <summary>
        /// Future Value
        /// 
        /// declaration: double FV(double Rate, double nper, double PMT, [double PV = 0], [DueDate.EndOfPeriod])
        ///  
        /// comments: A study of the growth of an annuity over time is based on a principle known as future value.
        /// 
        /// Future value is the total value that a series of future payments is worth at a given date in the future,
        /// assuming a certain interest rate. For example, a series of payments made into a savings account that earns
        /// interest over time grows to a future value that is equal to the original payments plus the interest.
        /// 
        /// The rate parameter specifies the interest rate the lender is charging per period. 
        /// The nper parameter specifies the total number of payment periods. 
        /// The PMT parameter specifies the payment to be made each period. Payments usually contain principal and interest 
        /// that never change over the life of the annuity.
        /// The PV parameter specifies the present value—that is, the amount that a series of future payments is worth now. 
        /// PV is always calculated at the beginning of the first period. 
        /// The type parameter specifies when payments are due. DueDate.EndOfPeriod is the default. 
        /// </summary>
        public static void Fv()
        {
            string[] allParams = new string[] {
                "rate", 
                "nper",
                "pmt",
                "?pv",
                "?due"
            };
            ValidateParameters(allParams, FV_ERROR_USAGE);

            string rate = GetParamValue("rate", null);
            string nper = GetParamValue("nper", null);
            string pmt = GetParamValue("pmt", null);
            string pv = GetParamValue("pv", "0");
            string dueDate = GetParamValue("due", "end");

            Microsoft.VisualBasic.DueDate dDueDate = GetDueDate(dueDate);

            try
            {
                //convert to double
                double dRate = Double.Parse(rate);
                double dNPer = Double.Parse(nper);
                double dPMT = Double.Parse(pmt);
                double dPV = Double.Parse(pv);

                double retVal = Microsoft.VisualBasic.Financial.FV(dRate, dNPer, dPMT, dPV, dDueDate);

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
        /// Get DueDate from provided string
        /// </summary>
        /// <param name="due">beg or end</param>
        /// <returns>Microsoft.VisualBasic.DueDate</returns>
        private static Microsoft.VisualBasic.DueDate GetDueDate(string due)
        {
            Microsoft.VisualBasic.DueDate dDueDate;

            if (due != "beg" && due != "end")
            {
                throw new RulesLibraryException(INVALID_DUE);
            }
            else if (due == "end")
            {
                dDueDate = Microsoft.VisualBasic.DueDate.EndOfPeriod;
            }
            else
            {
                dDueDate = Microsoft.VisualBasic.DueDate.BegOfPeriod;
            }

            return dDueDate;
        }

        /// <summary>
        /// Double-Declining Balance
        /// 
        /// declaration: double DDB(double cost, double salvage, double life, double period, [double factor = 2])
        ///  
        /// comments: Depreciation is based on the asset’s useful life, which identifies the period during which 
        /// assets are expected to be productive. 
        /// The acceleration factor is that part of the depreciation that is charged at a rate accelerated from 
        /// a straight-line revenue amortization amount.
        /// 
        /// The cost parameter specifies the initial cost of the asset. 
        /// The salvage parameter specifies the value of the asset at the end of its useful life. 
        /// The life parameter specifies the length of the asset’s useful life. 
        /// The period parameter specifies the period for which to calculate the depreciation. 
        /// The factor parameter specifies the rate at which the balance declines. If factor is omitted, 2 (the default) is assumed. 
        /// </summary>
        public static void Ddb()
        {
            string[] allParams = new string[] { 
                "cost", 
                "salvage", 
                "life",
                "period",
                "?factor"
            };
            ValidateParameters(allParams, DDB_ERROR_USAGE);

            string cost = GetParamValue("cost", null);
            string salvage = GetParamValue("salvage", null);
            string life = GetParamValue("life", null);
            string period = GetParamValue("period", null);
            string factor = GetParamValue("factor", "2");

            try
            {
                //convert to double
                double dCost = Double.Parse(cost);
                double dSalvage = Double.Parse(salvage);
                double dLife = Double.Parse(life);
                double dPeriod = Double.Parse(period);
                double dFactor = Double.Parse(factor);

                double retVal = Microsoft.VisualBasic.Financial.DDB(dCost, dSalvage, dLife, dPeriod, dFactor);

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
    }
}
