/*
 * Math rule commands that each validate their parameter list, parse the string parameters, call
 * System.Math and write the answer as a string through SetResult with a true success flag. A
 * FormatException becomes ERROR_VALUE_NOT_A_NUMBER, and any other exception, such as overflow
 * during parsing, becomes a fixed failure message.
 */
using System;
using System.Xml.XPath;

namespace Norrevik.Tools.RulesLibrary
{
    public abstract partial class Commands
    {
        public static void Atan2()
        {
            string[] allParams = new string[] { "value1", "value2", "?output"};
            ValidateParameters(allParams, ATAN2_ERROR_USAGE);

            string value1 = GetParamValue("value1", null);
            string value2 = GetParamValue("value2", null);
            // Output defaults to "rad". Any other accepted value is converted with the degree
            // multiplier.
            string output = GetParamValue("output", "rad");

            VerifyTrigParamType(output, false);

            try
            {
                double dValue1 = Double.Parse(value1);
                double dValue2 = Double.Parse(value2);

                // value1 is passed as the y argument and value2 as x, so value1=1 and value2=1
                // give about 0.7854 radians.
                double retVal = Math.Atan2(dValue1,dValue2);

                double retValConvert = output == "rad" ? retVal : retVal * TRIG_DEGREE_MULITPLIER;

                SetResult(retValConvert.ToString());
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

        public static void BigMul()
        {
            string[] allParams = new string[] { "value1", "value2" };
            ValidateParameters(allParams, BIGMUL_ERROR_USAGE);

            string value1 = GetParamValue("value1", null);
            string value2 = GetParamValue("value2", null);

            try
            {
                // Values outside the Int32 range throw OverflowException, which the general catch
                // handles.
                int dValue1 = Int32.Parse(value1);
                int dValue2 = Int32.Parse(value2);

                // The 64-bit product cannot overflow: 2147483647 × 2 gives 4294967294.
                long retVal = Math.BigMul(dValue1, dValue2);

                SetResult(retVal.ToString());
                SetSuccess(SUCCESS_TRUE);
            }
            catch(FormatException)
            {
                throw new RulesLibraryException(ERROR_VALUE_NOT_A_NUMBER);
            }
            catch
            {
                throw new RulesLibraryException("Failed to get angle.");
            }
        }

        public static void Ceiling()
        {
            string[] allParams = new string[] { PARAM_VALUE };
            ValidateParameters(allParams, CEILING_ERROR_USAGE);

            string value = GetParamValue(PARAM_VALUE, null);

            try
            {
                // Decimal parsing keeps exact digits. Ceiling rounds toward positive infinity, so
                // 2.1 gives 3 and -2.5 gives -2.
                decimal dValue = decimal.Parse(value);

                decimal retVal = Math.Ceiling(dValue);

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

        public static void Tanh()
        {
            string[] allParams = new string[] { PARAM_VALUE };
            ValidateParameters(allParams, TANH_ERROR_USAGE);

            string value = GetParamValue(PARAM_VALUE, null);
            try
            {
                double dValue = Double.Parse(value);
                // Tanh always falls between -1 and 1, so an input of 100 gives 1.
                double retVal = Math.Tanh(dValue);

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
    }
}
