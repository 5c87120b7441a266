/*
 * Implements a set of rule commands on the partial Commands class: math functions, string edits on
 * a form node, a SQL call, term set lookup and user profile lookup. Each public command follows
 * the same path. It checks its parameter names with ValidateParameters, reads them with
 * GetParamValue (the names given a "?" prefix are the ones read with a fallback or allowed to be
 * absent), and does its work. It then reports through SetResult and SetSuccess, turning failures
 * into RulesLibraryException. The term set and user profile commands branch on UseBrowserAPIs: one
 * path reads SharePoint through its object model, the other runs the form's own data connections,
 * and both write into the form's query or data fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.XPath;
using Microsoft.Office.InfoPath;
using Microsoft.SharePoint;

namespace Norrevik.Tools.RulesLibrary
{
	public abstract partial class Commands
	{
		#region Command:Log
		/// <summary>
		/// Returns the logarithm of a number, natural or in the specified base.
		/// </summary>
		[Description(Resources.LogCommandDescription)]
		public static void Log()
		{
			// Param names
			const string paramValue = PARAM_VALUE;
			// newBase is optional; when it is absent or empty the natural logarithm is taken
			// instead.
			const string paramNewBase = "newBase";

			// Check parameters and throw exception if parameter is missing
			string[] paramNames = { paramValue, "?" + paramNewBase };
			ValidateParameters(paramNames, LOG_ERROR_USAGE);

			// Get params
			string value = GetParamValue(paramValue, null);
			string newBase = GetParamValue(paramNewBase, null);

			// Calculate logarithm
			try
			{
				double log;
				// double.Parse uses the current culture; a FormatException maps to
				// ERROR_VALUE_NOT_A_NUMBER, while any other failure (such as a null value) falls
				// to the general catch and LOG_ERROR_FAILED.
				double valueDouble = double.Parse(value);
				if (string.IsNullOrEmpty(newBase))
				{
					// Math.Log does not throw on bad input: 0 gives negative infinity and a
					// negative value gives NaN, and both are returned as text with success set,
					// not reported as errors.
					log = System.Math.Log(valueDouble);
				}
				else
				{
					double baseDouble = double.Parse(newBase);
					// Example: value "8" with newBase "2" gives 3. A base of 1 or a non-positive
					// base yields NaN rather than an exception.
					log = System.Math.Log(valueDouble, baseDouble);
				}
				// ToString uses the current culture, so the decimal separator in the result
				// follows the culture the form runs under.
				SetResult(log.ToString());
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
		#endregion

		#region Command:Floor
		[Description(Resources.FloorCommandDescription)]

        /// <summary>
		/// Returns the largest integer that is less than or equal to the specified decimal number.
		/// </summary>
		public static void Floor()
		{
			// Param names
			const string paramValue = PARAM_VALUE;


			// Check parameters and throw exception if parameter is missing
			string[] paramNames = { paramValue };
			ValidateParameters(paramNames, FLOOR_ERROR_USAGE);

			// Get params
			string value = GetParamValue(paramValue, null);

			// Calculate floor
			try
			{
				// Parsed as decimal, not double, so values beyond decimal's range raise
				// OverflowException and are reported as FLOOR_ERROR_FAILED. Example: "-2.5" floors
				// to -3, because Floor moves toward negative infinity.
				decimal valueDecimal = decimal.Parse(value);
				decimal floor = System.Math.Floor(valueDecimal);
				SetResult(floor.ToString());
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
		#endregion

		#region Command:Exp
		[Description(Resources.ExpCommandDescription)]
		/// <summary>
		/// Returns e raised to the specified power.
		/// </summary>
		public static void Exp()
		{
			// Param names
			const string paramValue = PARAM_VALUE;


			// Check parameters and throw exception if parameter is missing
			string[] paramNames = { paramValue };
			ValidateParameters(paramNames, EXP_ERROR_USAGE);

			// Get params
			string value = GetParamValue(paramValue, null);

			// Calculate exponent
			try
			{
				double valueDouble = double.Parse(value);
				// Large inputs overflow to positive infinity instead of throwing, and 0 gives 1.
				double exp = System.Math.Exp(valueDouble);
				SetResult(exp.ToString());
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
		#endregion

		#region Command:DivRem
		[Description(Resources.DivRemCommandDescription)]
		/// <summary> 
		/// Returns the quotient of two 64-bit signed integers along with the remainder in an output parameter. 
		/// </summary>
		/// <param name="paramValue1">
		/// The dividend.
		/// </param>
		/// <param name="paramValue2">
		/// The divisor.
		/// </param>
		public static void DivRem()
		{
			// Param names
			const string paramValue1 = "value1";
			const string paramValue2 = "value2";
			// Check parameters and throw exception if parameter is missing
			string[] paramNames = { paramValue1,
                paramValue2 };
			ValidateParameters(paramNames, DIVREM_ERROR_USAGE);

			// Get params
			string value1 = GetParamValue(paramValue1, null);
			string value2 = GetParamValue(paramValue2, null);

			try
			{
				// long.Parse rejects fractional text such as "7.5" with FormatException; text
				// outside the long range raises OverflowException, which ends in
				// DIVREM_ERROR_FAILED.
				long dividend = long.Parse(value1);
				long divisor = long.Parse(value2);
				// A zero divisor is checked up front so it gets its own message; the
				// RulesLibraryException catch below rethrows it instead of letting the general
				// catch rewrap it.
				if (divisor == 0L)
					throw new RulesLibraryException(DIVREM_ERROR_FAILED_ZERO);

				long remainder;
				// Math.DivRem truncates toward zero and the remainder takes the dividend's sign:
				// -7 and 2 give quotient -3, remainder -1. long.MinValue divided by -1 overflows
				// and ends in DIVREM_ERROR_FAILED.
				long quotient = System.Math.DivRem(dividend, divisor, out remainder);
				// Both numbers come back in one string, quotient first: 17 and 5 give "3, 2".
				string result = quotient.ToString() + ", " + remainder.ToString();
				SetResult(result);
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
				throw new RulesLibraryException(DIVREM_ERROR_FAILED);
			}
		}
		#endregion

		#region Command:Cosh
		[Description(Resources.CoshCommandDescription)]
		/// <summary>
        /// Returns the hyperbolic cosine of the specified angle.
		/// </summary>
		public static void Cosh()
		{
			// Param names
			const string paramValue = PARAM_VALUE;

			// Check parameters and throw exception if parameter is missing
			string[] paramNames = { paramValue };
			ValidateParameters(paramNames, COSH_ERROR_USAGE);

			// Get params
			string value = GetParamValue(paramValue, null);

			// Calculate Cosh
			try
			{
				double valueDouble = double.Parse(value);
				// Cosh is at least 1 for every finite input: 0 gives 1, and very large magnitudes
				// give infinity rather than an error.
				double exp = System.Math.Cosh(valueDouble);
				SetResult(exp.ToString());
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
		#endregion

		#region Command:GetIndex
		[Description(Resources.GetIndexCommandDescription)]
		/// <summary>
        /// Reports the index of the first or last occurrence of the string
        /// </summary>
		public static void GetIndex()
		{
			// Param names
			const string paramNameSource = "dsnamesrc";
			const string paramXPathSource = "xpathsrc";
            const string paramString = "string";
            const string paramPos = "pos";


			// Check parameters and throw exception if parameter is missing
			string[] paramNames = { "?" + paramNameSource, paramXPathSource, paramString,
								   "?" + paramPos };
			ValidateParameters(paramNames, GETINDEX_ERROR_USAGE);

			// Get params
			string dsNameSource = GetParamValue(paramNameSource, null);
			string xPath = GetParamValue(paramXPathSource, null);
			string strSearch = GetParamValue(paramString, null);
			// pos defaults to "First"; only the exact, case-sensitive strings "First" and "Last"
			// are accepted.
			string strPos = GetParamValue(paramPos, "First");
            
			// Get source node
			XPathNavigator nodeSource = GetValidNode(GetDataSource(dsNameSource),
								  xPath,
								  "Failed to select the source node.");

			// Find the string

			try
			{
				int index;
				switch (strPos)
				{
					case "First":
						// IndexOf returns -1 when the text is absent. Example: in "abcabc",
						// searching "bc" gives 1 for First and 4 for Last. A null search string
						// throws and is reported as GETINDEX_ERROR.
						index = nodeSource.Value.IndexOf(strSearch);
						break;
					case "Last":
						index = nodeSource.Value.LastIndexOf(strSearch);
						break;

					default:
						// Thrown inside the try, so the RulesLibraryException catch passes it
						// through unchanged instead of rewrapping it as GETINDEX_ERROR.
						throw new RulesLibraryException(GETINDEX_ERROR_INVALID_POS);
				}

				SetResult(index.ToString());
				SetSuccess(SUCCESS_TRUE);
			}
			catch (RulesLibraryException)
			{
				throw;
			}
			catch
			{
				throw new RulesLibraryException(GETINDEX_ERROR);
			}

		}
		#endregion

		#region Command:RemoveFromString
		[Description(Resources.RemoveFromStringCommandDescription)]
		/// <summary>
        /// Deletes a substring from a string
		/// </summary>
		public static void RemoveFromString()
		{
			// Param names
			const string paramNameSource = "dsnamesrc";
			const string paramXPathSource = "xpathsrc";
			const string paramStart = "start";
            const string paramCount = "count";
			

			// Check parameters and throw exception if parameter is missing
			string[] paramNames = {
                "?" + paramNameSource, 
                paramXPathSource, 
                paramStart,
                "?" + paramCount
            };
			ValidateParameters(paramNames, REMOVEFROMSTRING_ERROR_USAGE);

			// Get params
			string dsNameSource = GetParamValue(paramNameSource, null);
			string xPath = GetParamValue(paramXPathSource, null);
			string strStart = GetParamValue(paramStart, null);
			string strCount = GetParamValue(paramCount, null);
			

			// Get source node
			XPathNavigator nodeSource = GetValidNode(GetDataSource(dsNameSource),
								  xPath,
								  "Failed to select the source node.");


			int start;
			// start and count are validated outside the try so their specific messages reach the
			// caller instead of REMOVEFROMSTRING_ERROR.
			if (!int.TryParse(strStart, out start))
				throw new RulesLibraryException(REMOVEFROMSTRING_ERROR_INVALID_START);
			int count = 0;
			if (strCount != null)
				if (!int.TryParse(strCount, out count))
					throw new RulesLibraryException(REMOVEFROMSTRING_INVALID_COUNT);

			string value = nodeSource.Value;

			// length is the number of characters from start to the end. It is negative only when
			// start lies past the end; a start equal to the length gives 0 and removes nothing.
			int length = value.Length - start;
			if (length < 0)
				throw new RulesLibraryException(REMOVEFROMSTRING_INVALID_LENGTH);

			// An omitted count removes everything from start on, and a given count is clamped to
			// what remains. Example: "Hello World" with start 5 and no count gives length 6 and
			// result "Hello"; count 100 is clamped to 6 the same way. A negative start or count is
			// not filtered here and makes Remove throw, which ends in REMOVEFROMSTRING_ERROR.
			int normalizedCount = (strCount != null) ?
				((count <= length) ? count : length) : length;

			string result = "";

			try
			{
				result = value.Remove(start, normalizedCount);
				SetResult(result);
				SetSuccess(SUCCESS_TRUE);
			}
			catch
			{
				throw new RulesLibraryException(REMOVEFROMSTRING_ERROR);
			}
			
		}
		#endregion

		#region Command:TrimString
		[Description(Resources.TrimStringCommandDescription)]
		/// <summary>
        /// Removes all leading and/or trailing occurrences of a set of characters specified in an array from the string.
		/// </summary>
		public static void TrimString()
		{
			// Param names
			const string paramSourceDsName = "dsnamesrc";
			const string paramSourceXPath = "xpathsrc";
			const string paramSide = "side";

			const string paramChars = "chars";


			// Check parameters and throw exception if parameter is missing
			string[] paramNames = { "?" + paramSourceDsName, paramSourceXPath, "?" + paramChars,
								   "?" + paramSide };
			ValidateParameters(paramNames, TRIMSTRING_ERROR_USAGE);

			// Get params
			string dsNameSource = GetParamValue(paramSourceDsName, null);
			string xPathSource = GetParamValue(paramSourceXPath, null);
			string strChars = GetParamValue(paramChars, null);
			// side defaults to "Both"; chars may be absent.
			string strSide = GetParamValue(paramSide, "Both");
			

			// Get source node
			XPathNavigator nodeSource = GetValidNode(GetDataSource(dsNameSource),
								  xPathSource,
								  "Failed to select the source node.");


			// Trim the string

			char[] chars = (strChars != null) ? strChars.ToCharArray() : null;

			string result = "";

			try
			{
				switch (strSide)
				{
					case "Both":
						// With a null or empty chars array Trim removes white space; otherwise
						// each character of the chars string is trimmed on its own, in any order,
						// so "xyhixy" with chars "xy" becomes "hi".
						result = nodeSource.Value.Trim(chars);
						break;
					// "Right" maps to TrimEnd and "Left" to TrimStart; any other side value is
					// rejected in the default case.
					case "Right":
						result = nodeSource.Value.TrimEnd(chars);
						break;
					case "Left":
						result = nodeSource.Value.TrimStart(chars);
						break;
					default:
						throw new RulesLibraryException(TRIMSTRING_ERROR_INVALID_SIDE);
				}
				SetResult(result);
				SetSuccess(SUCCESS_TRUE);
			}
			catch (RulesLibraryException)
			{
				throw;
			}
			catch
			{
				throw new RulesLibraryException(TRIMSTRING_ERROR);
			}
			
		}
		#endregion

		#region Command:PadString
		[Description(Resources.PadStringCommandDescription)]
		/// <summary>
        /// Pads a string with spaces or a specified padding character on the left and right of the string, as needed.
		/// </summary>
		public static void PadString()
		{
			// Param names
			const string paramSourceDsName = "dsnamesrc";
			const string paramSourceXPath = "xpathsrc";
            const string paramPad = "pad";
			const string paramWidth = "width";
			const string paramSide = "side";


			// Check parameters and throw exception if parameter is missing
			string[] paramNames = { "?" + paramSourceDsName, paramSourceXPath, "?" + paramPad,
								   paramWidth, "?" + paramSide };
			ValidateParameters(paramNames, PADSTRING_ERROR_USAGE);

			// Get params
			string dsNameSource = GetParamValue(paramSourceDsName, null);
			string xPathSource = GetParamValue(paramSourceXPath, null);
			// The pad character defaults to a single space, and side (read below) defaults to
			// "Left".
			string strPad = GetParamValue(paramPad, " ");
			string strWidth = GetParamValue(paramWidth, null);
			string strSide = GetParamValue(paramSide, "Left");

			// Get source node
			XPathNavigator nodeSource = GetValidNode(GetDataSource(dsNameSource),
								  xPathSource,
								  "Failed to select the source node.");



			int width;
			// width must parse and be positive. Padding only adds characters, so a width not
			// greater than the current length returns the value unchanged. Example: "42", width 5,
			// pad "0", side Left gives "00042".
			if (!int.TryParse(strWidth, out width) || width <= 0)
				throw new RulesLibraryException(PADSTRING_ERROR_INVALID_WIDTH);

			char padChar;
			// char.TryParse accepts exactly one character, so an empty pad or one like "ab" fails
			// here.
			if (!char.TryParse(strPad, out padChar))
				throw new RulesLibraryException(PADSTRING_ERROR_INVALID_PAD);

			// Pad the string

			string result = "";

			try
			{
				// Only "Right" and "Left" are accepted; unlike TrimString there is no "Both".
				switch (strSide)
				{
					case "Right":
						result = nodeSource.Value.PadRight(width, padChar);
						break;
					case "Left":
						result = nodeSource.Value.PadLeft(width, padChar);
						break;
					default:
						throw new RulesLibraryException(PADSTRING_ERROR_INVALID_SIDE);
				}
				SetResult(result);
				SetSuccess(SUCCESS_TRUE);
			}
			catch (RulesLibraryException)
			{
				throw;
			}
			catch
			{
				throw new RulesLibraryException(PADSTRING_ERROR);
			}
			
		}
		#endregion

		#region Command:SetCase
		[Description(Resources.SetCaseCommandDescription)]
        /// <summary>
        /// Converts a string to uppercase, lowercase, or to punctuation case.
        /// </summary>
		public static void SetCase()
		{
			// Param names
			const string paramDsName = "dsnamesrc";
			const string paramXPath = "xpathsrc";
            const string paramCase = "case";

			// Check parameters and throw exception if parameter is missing
			string[] paramNames = { "?" + paramDsName, paramXPath,
                                    "?" + paramCase };
			ValidateParameters(paramNames, SETCASE_ERROR_USAGE);

			// Get params
			string dsName = GetParamValue(paramDsName, null);
		    string xpath = GetParamValue(paramXPath, null);
			// The case parameter defaults to "Upper".
			string strCase = GetParamValue(paramCase, "Upper");

			// Get XPath navigator class for accessing the strings

			XPathNavigator nodeSource = GetValidNode(GetDataSource(dsName),
								  xpath,
								  "Failed to select the source node.");

			// Set case

			string value = "";

			try
			{
			    // The TextInfo comes from a CultureInfo built from the current culture's name, so
			    // upper, lower and title casing follow that culture's rules.
			    var info = new System.Globalization.CultureInfo(System.Globalization.CultureInfo.CurrentCulture.Name).TextInfo;

                switch (strCase)
				{
					case "Upper":
                        value = info.ToUpper(nodeSource.Value);
						break;
					case "Lower":
                        value = info.ToLower(nodeSource.Value);
						break;
                    case "Title":
                        // ToTitleCase capitalizes the first letter of each word and lowercases the
                        // rest, but leaves words that are entirely upper case as they are: "hello
                        // WORLD" becomes "Hello WORLD".
                        value = info.ToTitleCase(nodeSource.Value);
						break;
					default:
						// An unknown case value reports the usage text and passes unchanged
						// through the RulesLibraryException catch.
						throw new RulesLibraryException(SETCASE_ERROR_USAGE);
				}

				SetResult(value);
				SetSuccess(SUCCESS_TRUE);
			}
			catch (RulesLibraryException)
			{
				throw;
			}
			catch
			{
                // Any other failure is reported with the requested case name formatted into
                // SETCASE_ERROR.
                throw new RulesLibraryException(string.Format(SETCASE_ERROR, strCase));
			}

		}
		#endregion

		

		#region Command:DeleteFile
		/// <summary>
		/// Always throws a RulesLibraryException; no file is touched.
		/// </summary>
		private static void DeleteFile()
		{
			throw new RulesLibraryException("DeleteFile is not available for browser " +
				"forms.");
		}
		#endregion

		#region Command:ExecuteSqlQuery
		[Description(Resources.ExecuteSqlQueryCommandDescription)]
		/// <summary>
		/// Executes the specified SQL command against the instance of SQL Server that 
		/// this data connection refers to. Should only be used from code where you have 
		/// full control over the sql syntax and the input parameters where you cannot 
		/// have SQL injection issues to avoid SQL injection issues. 
		/// </summary>
		public static void ExecuteSqlQuery()
		{
			/// Param names
			const string paramDsName = PARAM_DSNAME;
			// Both the connection name and the SQL text are required.
			const string paramSql = "sql";

			// Check parameters and throw exception if parameter is missing
			string[] paramNames = { paramDsName, paramSql };
			ValidateParameters(paramNames, EXECUTESQLQUERY_ERROR_USAGE);

			// Get params
			string dsName = GetParamValue(paramDsName, null);
			string sqlCommand = GetParamValue(paramSql, null);

			// Get data connection object
			DataConnection connection = null;

			try
			{
				// Any exception from the DataConnections indexer becomes "Data Source not found.";
				// a null result instead fails the type check below and gives the unsupported-type
				// error.
				connection = FormHost.DataConnections[dsName];
			}

			catch (Exception)
			{
				throw new RulesLibraryException("Data Source not found.");
			}

			// Verify that data connection is an AdoQueryConnection
			if (connection is AdoQueryConnection)
			{
				AdoQueryConnection adoConnection = (AdoQueryConnection)connection;

				if (adoConnection != null)
				{
					// Saves the connection's current command so the finally block can put it back.
					// The connection belongs to the form, so without the restore later queries
					// through it would run the SQL passed here.
					string originalSql = adoConnection.Command;

					try
					{
						adoConnection.Command = sqlCommand;
						// Only the success flag is set; no result text is produced. Any error from
						// Execute is wrapped with its message into EXECUTESQLQUERY_ERROR.
						adoConnection.Execute();
						SetSuccess(SUCCESS_TRUE);
					}
					catch (Exception ex)
					{
						throw new RulesLibraryException(string.Format(
							EXECUTESQLQUERY_ERROR, ex.Message));
					}
					finally
					{
						// Runs whether Execute succeeded or threw, so the original command is
						// always restored.
						adoConnection.Command = originalSql;
					}
				}


			}
			else
			{
				throw new RulesLibraryException(
					EXECUTESQLQUERY_UNSUPPORTED_CONNECTION_TYPE_ERROR);
			}



		}

	#endregion
		
		#region Command:GetTermSetIds
		/// <summary>
		/// Fills the GetTermSets query fields with the term set and shared service IDs of a list's
		/// managed metadata fields, choosing the browser or client path.
		/// </summary>
		[Description(Resources.GetTermSetIdsCommandDescription)]
		public static void GetTermSetIds()
		{
			// Parameters
			const string paramListName = "list";

			const string paramDsNameSrc = "dsnamesrc";
			const string paramDsNameDest = "dsnamedest";
			const string paramTimeout = "timeout";

			string[] paramNames = { "?" + paramListName, "?" + paramDsNameSrc,
									"?" + paramDsNameDest, "?" + paramTimeout };
			// All four parameters may be absent.
			ValidateParameters(paramNames, GETTERMSETIDS_ERROR_USAGE);

			// Get params
			string listName = GetParamValue(paramListName, "");
			// Defaults: list "", source data source "GetList", destination data source
			// "GetTermSets".
			string dsNameSrc = GetParamValue(paramDsNameSrc, "GetList");
			string dsNameDest = GetParamValue(paramDsNameDest, "GetTermSets");
			string strTimeout = GetParamValue(paramTimeout, null);

			int timeout;
			// A missing or non-numeric timeout falls back to 30, since int.TryParse returns false
			// for null.
			if (!int.TryParse(strTimeout, out timeout))
			{
				timeout = 30;
			}

			// The browser path reads SharePoint directly and does not use dsNameSrc or timeout;
			// the client path runs the source data connection.
			if (UseBrowserAPIs())
			{
				// Browser-Hosted Form

				UpdateTaxonomyIds_Browser(dsNameDest, listName);
			}
			else
			{
				// Client-Hosted Form

				GetTermSetIds_Client(dsNameSrc, dsNameDest, listName, timeout);
			}
		}

		/// <summary>
		/// Rebuilds the GetTermSets query fields from SharePoint only when HasEmptyTermSetIds or
		/// HasEmptySspIds reports the current values as empty; otherwise it leaves them alone. It
		/// does not call SetSuccess.
		/// </summary>
		private static void UpdateTaxonomyIds_Browser(string dsnamedest, string listName)
		{
			XPathNavigator domGetTermSets = GetDataSource(dsnamedest);

			// The XPaths are built with whatever prefix the form's namespace manager maps to the
			// taxonomy namespace, so they match the form's own declarations.
			string prefix = FormHost.NamespaceManager.LookupPrefix(SHAREPOINT_TAXONOMY_NAMESPACE);
			string xpathSSPIds = string.Format("/dfs:myFields/dfs:queryFields/{0}:GetTermSets/{0}:sharedServiceIds", prefix);
			string xpathTermSetIds = string.Format("/dfs:myFields/dfs:queryFields/{0}:GetTermSets/{0}:termSetIds", prefix);

			string sspIds, termsetIds;
			XPathNavigator nodeSSPIds = domGetTermSets.SelectSingleNode(xpathSSPIds, FormHost.NamespaceManager);
			// A missing node yields null, which is passed to the emptiness checks below.
			if (nodeSSPIds != null) sspIds = nodeSSPIds.Value; else sspIds = null;
			XPathNavigator nodeTermSetIds = domGetTermSets.SelectSingleNode(xpathTermSetIds, FormHost.NamespaceManager);
			if (nodeTermSetIds != null) termsetIds = nodeTermSetIds.Value; else termsetIds = null;

			if (HasEmptyTermSetIds(termsetIds) || HasEmptySspIds(sspIds))
			{
				string siteUrl = null;
				// The lookup runs against the site the form is hosted on.
				siteUrl = FormHost.ServerInfo.SharePointSiteUrl.ToString();

				List<TermSetInfo> infos = GetMetadataIDs(siteUrl, listName);
				SetTermSetParams(domGetTermSets, infos);
			}
		}

		private static void GetTermSetIds_Client(string dsnamesrc, string dsnamedest, string list, int timeout)
		{
			// On this path an empty list name defaults to "Shared Documents", while the browser
			// path with an empty name scans every list.
			if (string.IsNullOrEmpty(list))
				list = "Shared Documents";

			XPathNavigator domList = GetDataSource(dsnamesrc);
			// If the source data source is null, nothing is written and success is not set.
			if (domList != null)
			{
				// A separate manager with fixed "ns2" and "dfs" prefixes is used because the
				// XPaths in this method hard-code those prefixes.
				XmlNamespaceManager nsmgr = new XmlNamespaceManager(domList.NameTable);
				nsmgr.AddNamespace("ns2", SHAREPOINT_SOAP_NAMESPACE);
				nsmgr.AddNamespace("dfs", DFS_NAMESPACE);

				string xpath1 = "/dfs:myFields/dfs:queryFields/ns2:GetList/ns2:listName";
				XPathNavigator nodeListName = domList.SelectSingleNode(xpath1, nsmgr);
				if (nodeListName != null)
				{
					// The list name must be written into the query field before QueryData runs. If
					// the node is missing, the query uses whatever value the field already held.
					nodeListName.SetValue(list);
				}

				// The response read below under dataFields is produced by this query, so it must
				// run first.
				QueryData(dsnamesrc, null, timeout);

				// Get termset info
				List<TermSetInfo> lstInfos = new List<TermSetInfo>();
				// Selects only the list fields whose Type attribute is TaxonomyFieldType.
				xpath1 = "/dfs:myFields/dfs:dataFields/ns2:GetListResponse/ns2:GetListResult/ns2:List/ns2:Fields/ns2:Field[@Type='TaxonomyFieldType']";
				XPathNodeIterator coll = domList.Select(xpath1, nsmgr);

				foreach (XPathNavigator e in coll)
				{
					// {0} is filled with TermSetId, AnchorId or SspId inside
					// GetTermSetInfoFromSchemaXml, selecting the Value of the Property with that
					// Name.
					string xpfilter = "//ns2:Property/ns2:Value[../ns2:Name = '{0}']";
					TermSetInfo info;
					GetTermSetInfoFromSchemaXml(nsmgr, e.OuterXml, xpfilter, out info);
					// Contains skips an entry equal to one already collected (by TermSetInfo's
					// equality), so fields sharing a term set add one entry.
					if (!lstInfos.Contains(info)) lstInfos.Add(info);
				}

				XPathNavigator domGetTermSets = GetDataSource(dsnamedest);
				SetTermSetParams(domGetTermSets, lstInfos);
				SetSuccess(SUCCESS_TRUE);
			}
		}

		/// <summary>
		/// Parses the given XML into a new document and reads three property values by formatting
		/// each name into xpathFilter. A property that is not found stays null, and info is always
		/// assigned. Malformed XML makes LoadXml throw, and the exception reaches the caller.
		/// </summary>
		private static void GetTermSetInfoFromSchemaXml(XmlNamespaceManager nsmgr,
			string xml, string xpathFilter, out TermSetInfo info)
		{
			string sspId = null;
			string termSetId = null;
			string anchorId = null;

			XmlDocument doc = new XmlDocument();
			doc.LoadXml(xml);

			// A null manager comes from the object-model path, whose filter has no prefixes, so an
			// empty manager on the document's name table is enough.
			if (nsmgr == null)
				nsmgr = new XmlNamespaceManager(doc.NameTable);

			// Example: the filter "//Property/Value[../Name = '{0}']" becomes
			// "//Property/Value[../Name = 'TermSetId']".
			XmlNode node = doc.SelectSingleNode(string.Format(xpathFilter, "TermSetId"), nsmgr);
			if (node != null)
			{
				termSetId = node.InnerText;
			}

			XmlNode nodeAnchor = doc.SelectSingleNode(string.Format(xpathFilter, "AnchorId"), nsmgr);
			if (nodeAnchor != null)
			{
				anchorId = nodeAnchor.InnerText;
			}

			XmlNode nodeSsp = doc.SelectSingleNode(string.Format(xpathFilter, "SspId"), nsmgr);
			if (nodeSsp != null)
			{
				sspId = nodeSsp.InnerText;
			}

			info = new TermSetInfo(sspId, termSetId, anchorId);
		}

		/// <summary>
		/// Writes four lists into the GetTermSets query fields, one entry per info in list order.
		/// Any target node that is missing is skipped without error.
		/// </summary>
		private static void SetTermSetParams(XPathNavigator domGetTermSets, List<TermSetInfo> infos)
		{

			string prefix = FormHost.NamespaceManager.LookupPrefix(SHAREPOINT_TAXONOMY_NAMESPACE);
			string xpathSSPIds = string.Format("/dfs:myFields/dfs:queryFields/{0}:GetTermSets/{0}:sharedServiceIds", prefix);
			string xpathTermSetIds = string.Format("/dfs:myFields/dfs:queryFields/{0}:GetTermSets/{0}:termSetIds", prefix);
			string xpathClientVersions = string.Format("/dfs:myFields/dfs:queryFields/{0}:GetTermSets/{0}:clientVersions", prefix);
			string xpathClientTimeStamps = string.Format("/dfs:myFields/dfs:queryFields/{0}:GetTermSets/{0}:clientTimeStamps", prefix);
			string xpathLCID = string.Format("/dfs:myFields/dfs:queryFields/{0}:GetTermSets/{0}:lcid", prefix);

			StringBuilder sbSSPIds = new StringBuilder();
			StringBuilder sbTermSetIds = new StringBuilder();
			StringBuilder sbDateTimes = new StringBuilder();
			StringBuilder sbVersions = new StringBuilder();

			// Example: two infos A and B produce
			// "<sspIds><sspId>A.SspId</sspId><sspId>B.SspId</sspId></sspIds>". The date and
			// version lists get one fixed placeholder per info, so all four lists have the same
			// count. An empty list gives "<sspIds></sspIds>".
			sbSSPIds.Append("<sspIds>");
			sbTermSetIds.Append("<termSetIds>");
			sbDateTimes.Append("<dateTimes>");
			sbVersions.Append("<versions>");

			for (int i = 0; i < infos.Count; i++)
			{
				sbSSPIds.AppendFormat("<sspId>{0}</sspId>", infos[i].SspId);
				sbTermSetIds.AppendFormat("<termSetId>{0}</termSetId>", infos[i].TermSetId);
				// Every entry gets the same constant timestamp and version 0; nothing here
				// reflects the real term set versions.
				sbDateTimes.AppendFormat("<dateTime>1900-01-01T00:00:00</dateTime>");
				sbVersions.AppendFormat("<version>0</version>");
			}

			sbSSPIds.Append("</sspIds>");
			sbTermSetIds.Append("</termSetIds>");
			sbDateTimes.Append("</dateTimes>");
			sbVersions.Append("</versions>");

			XPathNavigator nodeLcid = domGetTermSets.SelectSingleNode(xpathLCID, FormHost.NamespaceManager);
			// lcid is filled with 1033 only when the node exists and is empty; an existing value
			// is kept.
			if (nodeLcid != null && string.IsNullOrEmpty(nodeLcid.Value))
			{
				nodeLcid.SetValue("1033");
			}

			XPathNavigator nodeSSPIds = domGetTermSets.SelectSingleNode(xpathSSPIds, FormHost.NamespaceManager);
			// SetValue stores the built markup as the node's text value, not as child elements.
			if (nodeSSPIds != null) nodeSSPIds.SetValue(sbSSPIds.ToString());

			XPathNavigator nodeTermSetIds = domGetTermSets.SelectSingleNode(xpathTermSetIds, FormHost.NamespaceManager);
			if (nodeTermSetIds != null) nodeTermSetIds.SetValue(sbTermSetIds.ToString());

			XPathNavigator nodeClientVersions = domGetTermSets.SelectSingleNode(xpathClientVersions, FormHost.NamespaceManager);
			if (nodeClientVersions != null) nodeClientVersions.SetValue(sbVersions.ToString());

			XPathNavigator nodeClientTimeStamps = domGetTermSets.SelectSingleNode(xpathClientTimeStamps, FormHost.NamespaceManager);
			if (nodeClientTimeStamps != null) nodeClientTimeStamps.SetValue(sbDateTimes.ToString());
		}

		/// <summary>
		/// Runs the source query, then passes the rebuild of the GetTermSets query fields to
		/// DisableAutoUpdate as a delegate. The rebuild builds entries from the taxonomy fields in
		/// the GetList response.
		/// </summary>
		public static void GetTermSets_Browser(string dsnamesrc, string dsnamedest, int iTimeout)
		{
			// Runs before the delegate so the response data exists when the delegate reads it.
			QueryData(dsnamesrc, null, iTimeout);
			DisableAutoUpdate(delegate
			{
				XPathNavigator domGetTermSets = GetDataSource(dsnamedest);
				XPathNavigator domGetListResponse = GetDataSource(dsnamesrc);

				string prefix = FormHost.NamespaceManager.LookupPrefix(SHAREPOINT_TAXONOMY_NAMESPACE);
				string xpathSsp = string.Format("/dfs:myFields/dfs:queryFields/{0}:GetTermSets/{0}:sharedServiceIds", prefix);
				string xpathTerm = string.Format("/dfs:myFields/dfs:queryFields/{0}:GetTermSets/{0}:termSetIds", prefix);

				XPathNavigator nodeSsp = domGetTermSets.SelectSingleNode(xpathSsp, FormHost.NamespaceManager);
				string sspSsp = nodeSsp == null ? null : nodeSsp.Value;

				XPathNavigator nodeTerm = domGetTermSets.SelectSingleNode(xpathTerm, FormHost.NamespaceManager);
				string termSetIds = nodeTerm == null ? null : nodeTerm.Value;

				// Returns without changes unless both values are non-empty and the shared service
				// IDs text contains the string form of Guid.Empty.
				if (string.IsNullOrEmpty(sspSsp) || string.IsNullOrEmpty(termSetIds) || !sspSsp.Contains(Guid.Empty.ToString()))
					return;

				// string.Format with no arguments returns the string as is; the ns0 prefix is
				// resolved by the form's namespace manager.
				string xpath = string.Format("/dfs:myFields/dfs:dataFields/ns0:GetListResponse/ns0:GetListResult/ns0:List/ns0:Fields/ns0:Field[@Type='TaxonomyFieldType']");
				XPathNodeIterator fields = domGetListResponse.Select(xpath, FormHost.NamespaceManager);

				// Without any taxonomy fields there is nothing to rebuild, so the existing values
				// stay.
				if ((fields == null) || (fields.Count == 0))
					return;

				// Fill the client cache
				Dictionary<string, TermInfo> dtermSets = new Dictionary<string, TermInfo>();
				foreach (XPathNavigator n in fields)
				{
					// TermSetLocProp and TermSetRemProp are filters with a {0} placeholder, so
					// each field contributes two TermInfo entries, one per filter.
					string xpfilter1 = Resources.TermSetLocProp;

					// domField is parsed only to supply a name table for nsmgrField; the field XML
					// is parsed again inside GetTermSetInfoFromSchemaXml.
					XPathNavigator domField = GetXPathNavigatorForInnerXml(n.OuterXml);
					XmlNamespaceManager nsmgrField = new XmlNamespaceManager(domField.NameTable);
					// Copies the form's local namespace declarations so the resource filters can
					// use the form's prefixes.
					AddFields(nsmgrField);

					TermSetInfo info;
					GetTermSetInfoFromSchemaXml(nsmgrField, n.OuterXml, xpfilter1, out info);
					TermInfo term = new TermInfo(info);
					// Keyed by TermInfo.ToString(), so an entry with the same text replaces the
					// earlier one, removing duplicates across fields and both filters.
					dtermSets[term.ToString()] = term;

					string xpfilter2 = Resources.TermSetRemProp;
					GetTermSetInfoFromSchemaXml(nsmgrField, n.OuterXml, xpfilter2, out info);
					term = new TermInfo(info);
					dtermSets[term.ToString()] = term;
				}


				System.Text.StringBuilder sspIds = new System.Text.StringBuilder();
				System.Text.StringBuilder clientTimeStamps = new System.Text.StringBuilder();
				System.Text.StringBuilder termSetIdsNew = new System.Text.StringBuilder();
				System.Text.StringBuilder clientVersions = new System.Text.StringBuilder();

				sspIds.Append("<sspIds>");
				clientTimeStamps.Append("<dateTimes>");
				termSetIdsNew.Append("<termSetIds>");
				clientVersions.Append("<versions>");

				// Entries follow the dictionary's enumeration order, which the framework does not
				// specify, so the list order may differ from the field order.
				foreach (TermInfo term in dtermSets.Values)
				{
					sspIds.AppendFormat("<sspId>{0}</sspId>", term.SspId);
					clientTimeStamps.AppendFormat("<dateTime>1900-01-01T00:00:00</dateTime>");
					termSetIdsNew.AppendFormat("<termSetId>{0}</termSetId>", term.TermSetId);
					clientVersions.AppendFormat("<version>0</version>");
				}

				sspIds.Append("</sspIds>");
				clientTimeStamps.Append("</dateTimes>");
				termSetIdsNew.Append("</termSetIds>");
				clientVersions.Append("</versions>");


				string xpathSspNew = string.Format("/dfs:myFields/dfs:queryFields/{0}:GetTermSets/{0}:sharedServiceIds", prefix);
				string xpathTermNew = string.Format("/dfs:myFields/dfs:queryFields/{0}:GetTermSets/{0}:termSetIds", prefix);
				string xpathClientVersions = string.Format("/dfs:myFields/dfs:queryFields/{0}:GetTermSets/{0}:clientVersions", prefix);
				string xpathClientTimeStamps = string.Format("/dfs:myFields/dfs:queryFields/{0}:GetTermSets/{0}:clientTimeStamps", prefix);

				// During a save, the first match of each resource pattern against the built lists
				// is stored in PrefillFormDataFilesForSave, keyed by target XPath. Match.Value is
				// the empty string when nothing matches.
				if (FormHost.SaveObject.SaveInProgress)
				{
					string xpathSspValue = Resources.TermSetIdsOnSave0MarkUpPattern;
					string sspIdValue = Regex.Match(sspIds.ToString(), xpathSspValue).Value;

					string xpathTermValue = Resources.TermSetIdsOnSave1MarkUpPattern;
					string termIdValue = Regex.Match(termSetIdsNew.ToString(), xpathTermValue).Value;

					FormHost.SaveObject.PrefillFormDataFilesForSave["NewTermSetIds"] = new Dictionary<string, string> { { xpathTermNew, termIdValue } };
					FormHost.SaveObject.PrefillFormDataFilesForSave["NewSspIds"] = new Dictionary<string, string> { { xpathSspNew, sspIdValue } };
				}

				// Set New SSPIds/TermSetIds in the clien cache 
				XmlNamespaceManager nsmgr = new XmlNamespaceManager(domGetTermSets.NameTable);
				// The manager uses the GetTermSets name table plus the form's prefixes so the
				// XPaths built with the taxonomy prefix resolve.
				AddFields(nsmgr);

				XPathNavigator nodeSspTerm = domGetTermSets.SelectSingleNode(xpathSspNew, nsmgr);
				// As in SetTermSetParams, the lists are written as text. Unlike there, lcid is not
				// touched.
				if (nodeSspTerm != null) nodeSspTerm.SetValue(sspIds.ToString());
				XPathNavigator nodeTermTerm = domGetTermSets.SelectSingleNode(xpathTermNew, nsmgr);
				if (nodeTermTerm != null) nodeTermTerm.SetValue(termSetIdsNew.ToString());
				XPathNavigator nodeClientTimeStampsTerm = domGetTermSets.SelectSingleNode(xpathClientTimeStamps, nsmgr);
				if (nodeClientTimeStampsTerm != null) nodeClientTimeStampsTerm.SetValue(clientTimeStamps.ToString());
				XPathNavigator nodeClientVersionsTerm = domGetTermSets.SelectSingleNode(xpathClientVersions, nsmgr);
				if (nodeClientVersionsTerm != null) nodeClientVersionsTerm.SetValue(clientVersions.ToString());
			});
		}

		/// <summary>
		/// Opens the site at siteUrl and collects term set info from Managed Metadata fields: from
		/// every list when listName is empty, otherwise from the one list named by GUID or by
		/// title. The using blocks dispose the site and web.
		/// </summary>
		private static List<TermSetInfo> GetMetadataIDs(string siteUrl, string listName)
		{
			List<TermSetInfo> infos = new List<TermSetInfo>();

			using (SPSite spSite = new SPSite(siteUrl))
			{
				using (SPWeb spWeb = spSite.OpenWeb())
				{
					if (string.IsNullOrEmpty(listName))
					{
						foreach (SPList list in spWeb.Lists)
						{
							GetTermSetsForList(list, infos);
						}
					}
					else
					{
						Guid listGuid = Guid.Empty;
                        try
                        {
                            // A listName that does not parse as a GUID leaves Guid.Empty and is
                            // then treated as a list title.
                            listGuid = new Guid(listName);
                        }
                        catch (Exception) 
                        { 
                        }
						if (listGuid != Guid.Empty)
						{
							SPList foundList = null;
							try
							{
								// An exception from the GUID indexer leaves foundList null, so an
								// unknown GUID adds nothing rather than failing.
								foundList = spWeb.Lists[listGuid];
							}
							catch (Exception)
							{
								// the list does not exist in the web
							}
							if (foundList != null)
							{
								GetTermSetsForList(foundList, infos);
							}
						}
						else
						{
							// The title lookup has no catch, so any exception from the indexer
							// reaches the caller.
							GetTermSetsForList(spWeb.Lists[listName], infos);
						}
					}
				}
			}

			return infos;
		}

		private static void GetTermSetsForList(SPList list, List<TermSetInfo> infos)
		{
			foreach (SPField field in list.Fields)
			{
				// Fields are chosen by their type display name, "Managed Metadata", not by type.
				if (field.TypeDisplayName == "Managed Metadata")
				{
					TermSetInfo info;
					GetTermSetInfo(field, out info);
					// Duplicates by TermSetInfo equality are skipped, also across lists when every
					// list is scanned.
					if (!infos.Contains(info)) infos.Add(info);
				}
			}
		}

		private static void GetTermSetInfo(SPField field, out TermSetInfo info)
		{
			// The field schema XML has no prefixes here, so the filter is unprefixed and no
			// namespace manager is passed.
			string xpfilter = "//Property/Value[../Name = '{0}']";
			GetTermSetInfoFromSchemaXml(null, field.SchemaXml, xpfilter, out info);
		}

		private static XPathNavigator GetXPathNavigatorForInnerXml(string xml)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(xml);
			return doc.CreateNavigator();
		}

		/// <summary>
		/// Adds the namespaces of the form's data sources (dfs, the SharePoint and taxonomy prefixes) to the given manager.
		/// </summary>
		private static void AddFields(XmlNamespaceManager nsmgr)
		{
			// Only the namespaces declared locally in the form's manager are copied.
			foreach (KeyValuePair<string, string> ns in FormHost.NamespaceManager.GetNamespacesInScope(XmlNamespaceScope.Local))
			{
				nsmgr.AddNamespace(ns.Key, ns.Value);
			}
		}

		#endregion
		
		#region Command:GetUserProfileByName

		/// <summary>
		/// Fills the GetUserProfileByName data source for the given account, either from the
		/// SharePoint object model or by running the data connection.
		/// </summary>
		[Description(Resources.GetUserProfileByNameCommandDescription)]
		public static void GetUserProfileByName()
		{
			// Parameters
			const string paramDsName = PARAM_DSNAME;
			const string paramUser = "user";

			string[] paramNames = { 
				"?" + paramDsName, 
				"?" + paramUser
			};
			ValidateParameters(paramNames, GETUSERPROFILE_ERROR_USAGE);

			// Get params
			string dsname = GetParamValue(paramDsName, "GetUserProfileByName");
			string user = GetParamValue(paramUser, "");

			// Checked before branching, so both paths need the named connection to exist.
			VerifyDataConnectionExists(dsname);

			if (UseBrowserAPIs())
			{
				// Browser-Hosted Form
				GetUserProfile_Browser(dsname, user);
			}
			else
			{
				// Client-Hosted Form

				try
				{
					// Set the account name to query
					if (!string.IsNullOrEmpty(dsname))
					{
						// The account name must be written before Execute so the query asks for
						// that account; an empty user writes an empty account name.
						SetUserProfileName(dsname, user);
					}

					// Execute query
					DataConnection dataConnection = FormHost.DataConnections[dsname];

					// A null connection is reported as a library error and rethrown by the catch
					// below.
					if (dataConnection == null)
					{
						throw new RulesLibraryException("Data Source not found.");
					}

					dataConnection.Execute();
					SetSuccess(SUCCESS_TRUE);

				}
				catch (RulesLibraryException)
				{
					throw;
				}
				catch (Exception ex)
				{
					// Unlike library errors, other failures are not rethrown: the error is
					// recorded and success set to false, so the rule can go on.
					SetError(ex, ex.Message);
					SetSuccess(SUCCESS_FALSE);
				}
			}
		}

		/// <summary>
		/// Writes the account name into the GetUserProfileByName query field. It throws if the data
		/// source or the AccountName node is missing.
		/// </summary>
		private static void SetUserProfileName(string dsname, string user)
		{
			// Get the XPathNavigator for working with the form's data
			DataSource dataSource = FormHost.DataSources[dsname];

			if (dataSource == null)
				throw new RulesLibraryException("Data Source not found.");

			XPathNavigator root = dataSource.CreateNavigator();
			XmlNamespaceManager nsmgr = new XmlNamespaceManager(root.NameTable);
			nsmgr.AddNamespace("dfs", DFS_NAMESPACE);
			nsmgr.AddNamespace("tns", "http://microsoft.com/webservices/SharePointPortalServer/UserProfileService");

			string xpath = "/dfs:myFields/dfs:queryFields/tns:GetUserProfileByName/tns:AccountName";
			XPathNavigator node = root.SelectSingleNode(xpath, nsmgr);
			if (node == null)
				throw new RulesLibraryException(GETUSERPROFILE_ERROR_DSERROR);

			node.SetValue(user);
		}

		private static void GetUserProfile_Browser(string dsname, string username)
		{
            // The account name is written first, so a data source without the AccountName node
            // fails here before any SharePoint call.
            SetUserProfileName(dsname, username);

			// Get Data source
			DataSource dt = null;
			XPathNavigator source = null;
			if (!string.IsNullOrEmpty(dsname))
			{
					dt = FormHost.DataSources[dsname];
			}
			if (dt == null)
				throw new RulesLibraryException("Data Source not found.");
			source = dt.CreateNavigator();

			// Data to input
			XmlNamespaceManager nsmgr = new XmlNamespaceManager(source.NameTable);
			nsmgr.AddNamespace("dfs", DFS_NAMESPACE);
			nsmgr.AddNamespace("tns", "http://microsoft.com/webservices/SharePointPortalServer/UserProfileService");
			string xpath = "/dfs:myFields/dfs:dataFields/tns:GetUserProfileByNameResponse/tns:GetUserProfileByNameResult/*";
            // Removes earlier result children because UpdateValues only appends; without this,
            // repeated calls would pile up properties.
            DeleteNodes(source.Select(xpath, nsmgr));

			//build the user profiles.
			string siteUrl = null;
			siteUrl = FormHost.ServerInfo.SharePointSiteUrl.ToString();
			using (SPSite spSite = new SPSite(siteUrl))
			{
				using (SPWeb spWeb = spSite.OpenWeb())
				{
					SPUser spUser = spWeb.CurrentUser;
					// A different user is resolved only when a name is given that differs,
					// ignoring case, from the current user's login. An empty name returns the
					// current user's profile.
					if (!String.IsNullOrEmpty(username) && (spUser == null || !String.Equals(spUser.LoginName, username, StringComparison.InvariantCultureIgnoreCase)))
					{
						// AllowUnsafeUpdates is turned on around EnsureUser, which may add the
						// user to the site, and is restored to its previous value in finally.
						bool aus = spWeb.AllowUnsafeUpdates;
						spWeb.AllowUnsafeUpdates = true;
						try
						{
							spUser = spWeb.EnsureUser(username);
						}
						catch (Exception)
						{
							// Any failure to resolve the name is treated as user not found.
							spUser = null;
						}
						finally
						{
							spWeb.AllowUnsafeUpdates = aus;
						}
					}

					if (spUser == null)
					{
						// A missing user is reported through the result text and a false success
						// flag, not an exception.
						SetResult(string.Format(GETUSERPROFILE_ERROR_USERNOTFOUND0, username));
						SetSuccess(SUCCESS_FALSE);
					}
					else
					{
						UpdateValues(null, spUser, source, nsmgr);
						SetSuccess(SUCCESS_TRUE);
					}
				}
			}
		}

		#region Browser-hosted

		/// <summary>
		/// Appends one PropertyData element per value under GetUserProfileByNameResult. With an
		/// item it adds one element per item field; otherwise it adds seven fixed user properties.
		/// GetUserProfile_Browser passes a null item.
		/// </summary>
		private static void UpdateValues(SPListItem item, SPUser user, XPathNavigator root, XmlNamespaceManager nsmgr)
		{
			root = root.SelectSingleNode("/dfs:myFields/dfs:dataFields/tns:GetUserProfileByNameResponse/tns:GetUserProfileByNameResult", nsmgr);

			if (item != null)
			{
			    foreach (SPField field in item.Fields)
			    {
			        string xml = GetFieldXml(field.Title, item[field.Title]);
			        root.AppendChild(xml);
			    }
			}
			else
			{
				root.AppendChild(GetFieldXml("Email", GetUserProperty(user, "Email")));
				root.AppendChild(GetFieldXml("LoginName", GetUserProperty(user, "LoginName")));
				// The PreferredName element takes the user's Name property.
				root.AppendChild(GetFieldXml("PreferredName", GetUserProperty(user, "Name")));
				root.AppendChild(GetFieldXml("Notes", GetUserProperty(user, "Notes")));
				root.AppendChild(GetFieldXml("IsSiteAdmin", GetUserProperty(user, "IsSiteAdmin")));
				root.AppendChild(GetFieldXml("IsDomainGroup", GetUserProperty(user, "IsDomainGroup")));
				root.AppendChild(GetFieldXml("IsSiteAuditor", GetUserProperty(user, "IsSiteAuditor")));
			}
		}

		/// <summary>
		/// Unknown property names and any exception while reading give "". Boolean properties
		/// become SUCCESS_TRUE or SUCCESS_FALSE text.
		/// </summary>
		private static string GetUserProperty(SPUser user, string propName)
		{
			string value = "";
			try
			{
				switch (propName)
				{
					case "Email":
						value = user.Email;
						break;
					case "LoginName":
						value = user.LoginName;
						break;
					case "Name":
						value = user.Name;
						break;
					case "Notes":
						value = user.Notes;
						break;
					case "IsSiteAdmin":
						value = user.IsSiteAdmin ? SUCCESS_TRUE : SUCCESS_FALSE;
						break;
					case "IsDomainGroup":
						value = user.IsDomainGroup ? SUCCESS_TRUE : SUCCESS_FALSE;
						break;
					case "IsSiteAuditor":
						value = user.IsSiteAuditor ? SUCCESS_TRUE : SUCCESS_FALSE;
						break;
					default:
						break;
				}
			}
			catch (Exception) { }
			return value;
		}

		/// <summary>
		/// Fills a copy of the emptyXml template, which must contain tns:PropertyData with Name and
		/// Values/ValueData/Value, and returns its markup for AppendChild. A null value becomes "".
		/// If SetTypedValue fails, the exception message is stored as the value instead.
		/// </summary>
		private static string GetFieldXml(string fieldName, object fieldValue)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(emptyXml);
			XPathNavigator root = doc.CreateNavigator();
			XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
			nsmgr.AddNamespace("tns", "http://microsoft.com/webservices/SharePointPortalServer/UserProfileService");

			XPathNavigator nodeName = root.SelectSingleNode(
				"/tns:PropertyData/tns:Name", nsmgr);
			nodeName.SetValue(fieldName);

			try
			{
				object value = (fieldValue != null) ? fieldValue : "";
				XPathNavigator nodeValue = root.SelectSingleNode(
					"/tns:PropertyData/tns:Values/tns:ValueData/tns:Value", nsmgr);
				nodeValue.SetTypedValue(value);
			}
			catch (Exception ex)
			{
				XPathNavigator nodeValue = root.SelectSingleNode(
					"/tns:PropertyData/tns:Values/tns:ValueData/tns:Value", nsmgr);
				nodeValue.SetTypedValue(ex.Message);
			}
			return doc.OuterXml;
		}

		/// <summary>
		/// Converts DateTime (round-trip kind), double, int and long to XML text through
		/// XmlConvert, so the output is culture-independent: 1.5 becomes "1.5". A null value writes
		/// an empty string, and a missing node is left alone.
		/// </summary>
		private static void SetValue(XPathNavigator baseNode, string xpath, object value)
		{
			XPathNavigator node = baseNode.SelectSingleNode(xpath);
			if (node != null)
			{
				string temp = "";
				if (value != null)
				{
					if (value is DateTime)
						temp = XmlConvert.ToString((DateTime)value, XmlDateTimeSerializationMode.RoundtripKind);
					else if (value is double)
						temp = XmlConvert.ToString((double)value);
					else if (value is int)
						temp = XmlConvert.ToString((int)value);
					else if (value is long)
						temp = XmlConvert.ToString((long)value);
				}
				node.SetValue(temp);
			}
		}
		#endregion

		#endregion

		#region Command:ListDirectory
		/// <summary>
		/// Always throws a RulesLibraryException; no directory is read.
		/// </summary>
		private static void ListDirectory()
		{
			throw new RulesLibraryException("ListDirectory is not available for " +
				"browser forms.");
		}
		#endregion
	}
}
