using System;
using System.Xml;
using System.Xml.XPath;

namespace Norrevik.Tools.RulesLibrary
{
    public partial class Commands
    {
        /// <summary>
        /// Compare two strings.
        /// 
        /// declaration: int StrComp(XmlNode node1, XmlNode node2, optional string compType = "CurrentCultureIgnoreCase");
        ///
        /// Comp Type:
        /// CurrentCultureIgnoreCase Compares strings using culture-sensitive sorting rules, the current culture, and ignoring the case of the strings being compared.
        /// CurrentCulture	Compares strings using culture-sensitive sorting rules and the current culture.
        /// InvariantCulture	Compares strings using culture-sensitive sorting rules and the invariant culture.
        /// InvariantCultureIgnoreCase	Compares strings using culture-sensitive sorting rules, the invariant culture, and ignoring the case of the strings being compared.
        /// Ordinal	Compares strings using ordinal (binary) sorting rules.
        /// OrdinalIgnoreCase	Compares strings using ordinal (binary) sorting rules and ignoring the case of the strings being compared.
        /// </summary>
        public static void CompareStrings()
        {
            string[] allParams = new string[] 
            { 
                "?dsname1",
                "xpath1", 
                "?dsname2",
                "xpath2",
                "?compType"
            };
            ValidateParameters(allParams, COMPARESTRINGS_ERROR_USAGE);

            string dsName1 = GetParamValue("dsname1", null);
            string xpath1 = GetParamValue("xpath1", null);
            string dsName2 = GetParamValue("dsname2", null);
            string xpath2 = GetParamValue("xpath2", null);
            string compType = GetParamValue("compType", "CurrentCultureIgnoreCase");

            // Verify the nodes are valid
            XPathNavigator node1 = GetValidNode(GetDataSource(dsName1),xpath1,COMPARESTRINGS_ERROR_FAILED_TO_SELECT_FIRST_NODE);
            XPathNavigator node2 = GetValidNode(GetDataSource(dsName2), xpath2, COMPARESTRINGS_ERROR_FAILED_TO_SELECT_SECOND_NODE);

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
    }
}
