/*
 * Reads a value from a form data source, either the text of one field or the result of an XPath
 * expression, and reports it as the command result. Run validates parameter names, stores /default
 * as the result up front, and checks parameter combinations. It then takes one of two paths.
 * Without /reldest a single value is fetched; with /reldest each node of a selected set gets its
 * own value written into a field relative to it, and the result becomes the count of fields
 * written. Success is set only once a path finishes its work.
 */
using System;
using System.Xml.XPath;

namespace Norrevik.Tools.RulesLibrary
{
	class GetValue : Commands
	{

		#region Error Messages

		const string GETVALUE_ERROR_USAGE = @"Usage is: " + EOL + EOL +
			"GetValue " + EOL +
			"\t[/dsname=Data Source Name] " + EOL +
			"\t[/xpath=XPath to field to get value] " + EOL +

			"\t[/xpathnode=Relative XPath to node with XPath to evaluate - can only be used if /eval is true and reldest is included.]" + EOL +
			"\t[/eval=(boolean) evaluate the xpath as an expression rather than retrieving a node value.]" + EOL +
			"\t[/xpathsrc=XPath used with eval to indicate node to evaluate. Required if /eval is true and /reldest is included.]" + EOL +
			"\t[/contextnode=Context node for evaluation - can only be used if /eval is true and reldest is included.]" + EOL +
			"\t[/reldest=XPath relative to the value of the /xpath parameter. When specified, qRules will place results of this command in the field indicated by reldest.]" + EOL +
			"\t[/append=true|false. If true, the result of the string replacement is appended to the current value of the field indicated by the /reldest parameter rather than replacing it. Defaults to false.]" + EOL +
			"\t[/default=Default value to return to the results node if no value is returned]" + EOL +
			"\t[/resultdestds]=Data Source Name for result destination." + EOL +
			"\t[/resultxpath]=XPath for result destination field - if no destination is provided, result is returned to Result node only." + EOL + "\t";

		const string GETVALUE_PARAM_EVAL = "eval";
		const string GETVALUE_ERROR_BLANK_XPATH_SRC = "If /eval is true and a /reldest is provided, /xpathsrc is required.";

		const string GETVALUE_ERROR_FAILED_TO_SELECT_NODE = "Failed to select field.";
		const string GETVALUE_ERROR_BLANK_XPATH = "No /xpath or /xpathsrc provided for field selection.";
		const string GETVALUE_ERROR = "Failed to get value.";
		const string GETVALUE_SINGLE_PARAM_ERROR = "/{0} cannot be used without including /{1}.";

		#endregion

		internal override void Run()
		{

			string[] validParams = new string[] { "?dsname", "?xpath", "?xpathnode", "?default", "?eval", "?xpathsrc", "?contextnode", "?reldest", "?append" };
			ValidateParameters(validParams, GETVALUE_ERROR_USAGE);

			string dsname = GetParamValue(PARAM_DSNAME, null);
			string xpath = GetParamValue(PARAM_XPATH, null);
			string xpathnode = GetParamValue("xpathnode", null);
			string xpathsrc = GetParamValue("xpathsrc", null);
			string defaultValue = GetParamValue("default", String.Empty);
			bool eval = GetBoolParamValue(GETVALUE_PARAM_EVAL, false);
			string contextnode = GetParamValue("contextnode", null);

			string reldest = GetParamValue(PARAM_RELDEST, null);
			bool append = GetBoolParamValue("append", false);

			// The default becomes the result before any lookup, so it stays the result when
			// GetSingleValue finds an empty value.
			SetResult(defaultValue);
			
			ValidateGetValueParams(dsname, xpath, xpathnode, xpathsrc, defaultValue, eval, contextnode, reldest, append);

			if (String.IsNullOrEmpty(reldest))
			{
				GetSingleValue(dsname, xpath, xpathsrc, defaultValue, eval);
			}
			else
			{
				GetMultiValue(dsname, contextnode, xpathsrc, xpath, xpathnode, defaultValue, eval, reldest, append);
			}
		}

		/// <summary>
		/// Rejects combinations the chosen path cannot use. A field or expression source is always
		/// required, and /xpathnode, /contextnode and /append are only accepted with /reldest.
		/// Evaluating with /reldest also needs /xpathsrc to select the nodes.
		/// </summary>
		private void ValidateGetValueParams(string dsname, string xpath, string xpathnode, string xpathsrc, string defaultValue, bool eval, string contextnode, string reldest, bool append)
		{
			if (String.IsNullOrEmpty(xpath) && String.IsNullOrEmpty(xpathsrc))
				throw new RulesLibraryException(GETVALUE_ERROR_BLANK_XPATH + EOL + EOL + GETVALUE_ERROR_USAGE);
			
			if (String.IsNullOrEmpty(reldest))
			{
				if (!String.IsNullOrEmpty(xpathnode))
				{
					throw new RulesLibraryException(String.Format(GETVALUE_SINGLE_PARAM_ERROR, "xpathnode", PARAM_RELDEST));
				}
				if (!String.IsNullOrEmpty(contextnode))
				{
					throw new RulesLibraryException(String.Format(GETVALUE_SINGLE_PARAM_ERROR, "contextnode", PARAM_RELDEST));
				}
				if (append)
				{
					throw new RulesLibraryException(String.Format(GETVALUE_SINGLE_PARAM_ERROR, "append", PARAM_RELDEST));
				}
			}
			else
			{
				if (String.IsNullOrEmpty(xpathsrc) && eval) throw new RulesLibraryException(GETVALUE_ERROR_BLANK_XPATH_SRC + EOL + EOL + GETVALUE_ERROR_USAGE);
			}
		}

		/// <summary>
		/// Selects the repeating nodes with /xpathsrc when evaluating and with /xpath otherwise,
		/// then writes one value into the /reldest field under each node. When evaluating, the
		/// expression is /xpath, or else the text of the field that /xpathnode selects under the
		/// current node. It runs against /contextnode if that is given, otherwise against the
		/// current node. Empty values fall back to the default.
		/// </summary>
		private static void GetMultiValue(string dsname, string xpathcontextnode, string xpathsrc, string xpath, string xpathnode, string defaultValue, bool eval, string reldest, bool append)
		{
			XPathNodeIterator parent = GetValidNodeSet(GetDataSource(dsname), eval ? xpathsrc : xpath, ERROR_FAILED_TO_SELECT_SOURCE);
			XPathNavigator contextNode = null;
			if (!String.IsNullOrEmpty(xpathcontextnode))
			{
				contextNode = GetValidNode(GetDataSource(dsname), xpathcontextnode, GETVALUE_ERROR_FAILED_TO_SELECT_NODE);
			}

			// Counts the fields written; three matching rows give a result of "3".
			int fields = 0;

			try
			{
				foreach (XPathNavigator node in parent)
				{
					string value = "";

					if (eval)
					{
						string evalXpath = String.IsNullOrEmpty(xpathnode) ? xpath : GetValidNode(node, xpathnode, GETVALUE_ERROR_FAILED_TO_SELECT_NODE).Value;
						value = GetEvaluatedValue(evalXpath, contextNode == null ? node : contextNode);
					}
					else
					{
						value = GetNodeValue(node);
					}

					if (String.IsNullOrEmpty(value)) value = defaultValue;

					XPathNavigator destinationNode = GetValidNode(node, reldest, ERROR_FAILED_TO_SELECT_DESTINATION);

                    // With append, an existing "ab" and a value "c" leave "abc"; without it the
                    // field is overwritten.
                    if (append)
                    {
                        destinationNode.SetValue(destinationNode.Value + value);
                    }
                    else
                    {
                        destinationNode.SetValue(value);
                    }

					fields++;
				}
                SetResult(fields.ToString());
				SetSuccess(SuccessValue.True);
			}
			catch (RulesLibraryException ex)
			{
				// Library errors are rethrown with their message only, and any other error becomes
				// the generic failure message, so the original exception is not carried on.
				throw new RulesLibraryException(ex.Message);
			}
			catch
			{
				throw new RulesLibraryException(GETVALUE_ERROR);
			}
		}

		/// <summary>
		/// With eval, /xpath is evaluated against the node /xpathsrc selects, or else against the
		/// data source itself; without eval, the field at /xpath is read. If /xpath is empty, the
		/// expression becomes string(), which yields the text of the context node. Only a non-empty
		/// value replaces the default set in Run.
		/// </summary>
		static void GetSingleValue(string dsname, string xpath, string xpathsrc, string defaultValue, bool eval)
		{
			XPathNavigator ds = GetDataSource(dsname);
			string value = "";

			if (eval)
			{
				XPathNavigator evalNode = null;
				if (!String.IsNullOrEmpty(xpathsrc))
				{
					evalNode = GetValidNode(ds, xpathsrc, GETVALUE_ERROR_FAILED_TO_SELECT_NODE);
				}

				value = GetEvaluatedValue(xpath, evalNode == null ? ds : evalNode);
			}
			else
			{
				XPathNavigator node = GetValidNode(ds, xpath, GETVALUE_ERROR_FAILED_TO_SELECT_NODE);
				value = GetNodeValue(node);
			}

			if (!String.IsNullOrEmpty(value))
			{
				SetResult(value);
			}
			SetSuccess(SuccessValue.True);
		}

		static string GetNodeValue(XPathNavigator node)
		{
			// A null node reads as empty text, which lets callers fall back to the default.
			return node == null ? "" : node.Value;
		}

		static string GetEvaluatedValue(string xpath, XPathNavigator node)
		{
			// Wrapping the expression in string() makes Evaluate return a string for any
			// expression, so the cast below holds. For example, "count(row)" becomes
			// "string(count(row))" and yields text such as "3" rather than a number.
			string evalString = String.Format("string({0})", xpath);

			try
			{
				// FormHost.NamespaceManager resolves the namespace prefixes used in the
				// expression.
				string result = (string)node.Evaluate(evalString, FormHost.NamespaceManager);
				return result;
			}
			catch (Exception ex)
			{
				// Any evaluation failure is rethrown with the expression text in the message and
				// the original as the inner exception.
				throw new RulesLibraryException(String.Format("An error occurred evaluating the xpath '{0}'", xpath), ex);
			}
		}
	}
}
