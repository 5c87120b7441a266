/*
 * Reads a value from a data source and returns it as the command result, with a default used
 * whenever the value is empty. `Run` validates the parameters, stores the default as the result
 * first, and then takes one of two paths. Without `/reldest`, `GetSingleValue` reads one field or
 * evaluates one XPath expression. With `/reldest`, `GetMultiValue` visits every selected node and
 * writes each value into a field relative to that node. In eval mode, `GetEvaluatedValue` wraps
 * the expression in `string()` and evaluates it with the form's namespace manager.
 */
using System;
using System.Xml.XPath;

namespace Norrevik.Tools.RulesLibrary
{
    internal class GetValue : Commands
    {

        private const string GETVALUE_ERROR_USAGE = @"Usage is: 

GetValue 
	[/dsname=Data Source Name] 
	[/xpath=XPath to field to get value] 
	[/xpathnode=Relative XPath to node with XPath to evaluate - can only be used if /eval is true and reldest is included.]
	[/eval=(boolean) evaluate the xpath as an expression rather than retrieving a node value.]
	[/xpathsrc=XPath used with eval to indicate node to evaluate. Required if /eval is true and /reldest is included.]
	[/contextnode=Context node for evaluation - can only be used if /eval is true and reldest is included.]
	[/reldest=XPath relative to the value of the /xpath parameter. When specified, qRules will place results of this command in the field indicated by reldest.]
	[/append=true|false. If true, the result of the string replacement is appended to the current value of the field indicated by the /reldest parameter rather than replacing it. Defaults to false.]
	[/default=Default value to return to the results node if no value is returned]
	[/resultdestds]=Data Source Name for result destination.
	[/resultxpath]=XPath for result destination field - if no destination is provided, result is returned to Result node only.
	";
        private const string GETVALUE_PARAM_EVAL = "eval";
        private const string GETVALUE_ERROR_BLANK_XPATH_SRC = "If /eval is true and a /reldest is provided, /xpathsrc is required.";
        private const string GETVALUE_ERROR_FAILED_TO_SELECT_NODE = @"Failed to select field.";
        private const string GETVALUE_ERROR_BLANK_XPATH = "No /xpath or /xpathsrc provided for field selection.";
        private const string GETVALUE_ERROR = "Failed to get value.";
        private const string GETVALUE_SINGLE_PARAM_ERROR = "/{0} cannot be used without including /{1}.";

        internal override void Run()
        {

            // Every parameter is optional at this level. The rules that tie them together are
            // enforced by `ValidateGetValueParams`.
            var allowedParameters = new[] { "?dsname", "?xpath", "?xpathnode", "?default", "?eval", "?xpathsrc", "?contextnode", "?reldest", "?append" };
            ValidateParameters(allowedParameters, GETVALUE_ERROR_USAGE);
            var dsName = GetParamValue(PARAM_DSNAME, null);
            var xpath = GetParamValue(PARAM_XPATH, null);
            var xPathNode = GetParamValue("xpathnode", null);
            var xPathSrc = GetParamValue("xpathsrc", null);
            var defaultValue = GetParamValue("default", "");
            var eval = GetBoolParamValue(GETVALUE_PARAM_EVAL, false);
            var contextNode = GetParamValue("contextnode", null);
            var relDest = GetParamValue(PARAM_RELDEST, null);
            var append = GetBoolParamValue("append", false);
            // Set before any lookup, so the single-value path only needs to overwrite the result
            // when it finds a non-empty value.
            SetResult(defaultValue);

            ValidateGetValueParams(dsName, xpath, xPathNode, xPathSrc, defaultValue, eval, contextNode, relDest, append);

            if (string.IsNullOrEmpty(relDest))
            {
                GetSingleValue(dsName, xpath, xPathSrc, defaultValue, eval);
            }
            else
            {
                GetMultiValue(dsName, contextNode, xPathSrc, xpath, xPathNode, defaultValue, eval, relDest, append);
            }

        }

        /// <summary>
        /// Needs at least one of `/xpath` or `/xpathsrc`. The per-node options (`/xpathnode`,
        /// `/contextnode`, `/append`) are rejected without `/reldest`. With `/reldest` and eval,
        /// `/xpathsrc` is required, because it selects the nodes to iterate. `dsname` and
        /// `defaultValue` are accepted but not checked.
        /// </summary>
        private void ValidateGetValueParams(string dsname, string xpath, string xpathnode, string xpathsrc, string defaultValue, bool eval, string contextNode, string reldest, bool append)
        {
            if (string.IsNullOrEmpty(xpath) && string.IsNullOrEmpty(xpathsrc))
            {
                throw new RulesLibraryException(GETVALUE_ERROR_BLANK_XPATH + "\r\n\r\n" + GETVALUE_ERROR_USAGE);
            }

            if (string.IsNullOrEmpty(reldest))
            {
                if (!string.IsNullOrEmpty(xpathnode))
                {
                    throw new RulesLibraryException(string.Format(GETVALUE_SINGLE_PARAM_ERROR, "xpathnode", PARAM_RELDEST));
                }

                if (!string.IsNullOrEmpty(contextNode))
                {
                    throw new RulesLibraryException(string.Format(GETVALUE_SINGLE_PARAM_ERROR, "contextnode", PARAM_RELDEST));
                }

                if (append)
                {
                    throw new RulesLibraryException(string.Format(GETVALUE_SINGLE_PARAM_ERROR, "append", PARAM_RELDEST));
                }
            }
            else
            {
                if (string.IsNullOrEmpty(xpathsrc) && eval)
                {
                    throw new RulesLibraryException(GETVALUE_ERROR_BLANK_XPATH_SRC + "\r\n\r\n" + GETVALUE_ERROR_USAGE);
                }
            }
        }

        /// <summary>
        /// The iterated set comes from `/xpathsrc` in eval mode and from `/xpath` otherwise. The
        /// result becomes the number of nodes written, not any value. For example, three matching
        /// rows give the result "3", each with its own destination field filled.
        /// </summary>
        private static void GetMultiValue(string dsname, string xpathcontextnode, string xpathsrc, string xpath, string xpathnode, string defaultValue, bool eval, string reldest, bool append)
        {
            XPathNodeIterator nodeIterator = GetValidNodeSet(GetDataSource(dsname), eval ? xpathsrc : xpath, ERROR_FAILED_TO_SELECT_SOURCE);
            XPathNavigator contextNode = null;
            if (!string.IsNullOrEmpty(xpathcontextnode))
            {
                contextNode = GetValidNode(GetDataSource(dsname), xpathcontextnode, GETVALUE_ERROR_FAILED_TO_SELECT_NODE);
            }
            int resultCount = 0;
            try
            {
                var enumerator = nodeIterator.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    var current = enumerator.Current as XPathNavigator;
                    var value = "";
                    if (eval)
                    {
                        // Without `/xpathnode`, the same `/xpath` expression is evaluated for
                        // every node. With it, the expression text is itself read from a field
                        // relative to the current node, so each row can carry its own XPath.
                        var evalXPath = string.IsNullOrEmpty(xpathnode)
                                            ? xpath
                                            : GetValidNode(current, xpathnode, GETVALUE_ERROR_FAILED_TO_SELECT_NODE).Value;

                        // A `/contextnode` fixes one evaluation context for all rows. Otherwise
                        // each row is its own context, so relative expressions give per-row
                        // results.
                        value = GetEvaluatedValue(evalXPath, contextNode == null ? current : contextNode);
                    }
                    else
                    {
                        value = GetNodeValue(current);
                    }

                    if (string.IsNullOrEmpty(value))
                    {
                        value = defaultValue;
                    }

                    // The destination is resolved relative to the current source node, and a
                    // missing destination fails the whole command with that error.
                    var destNode = GetValidNode(current, reldest, ERROR_FAILED_TO_SELECT_DESTINATION);

                    if (append)
                    {
                        destNode.SetValue(destNode.Value + value);
                    }
                    else
                    {
                        destNode.SetValue(value);
                    }

                    resultCount++;
                }
                SetResult(resultCount.ToString());
                SetSuccess(SuccessValue.True);
            }
            catch (RulesLibraryException rex)
            {
                throw new RulesLibraryException(rex.Message);
            }
            catch
            {
                throw new RulesLibraryException(GETVALUE_ERROR);
            }
        }

        /// <summary>
        /// In eval mode, `/xpathsrc` (if given) selects the evaluation context, and the data source
        /// root is used otherwise. Outside eval mode, `/xpathsrc` is not used and `/xpath` must
        /// select a node. Success is always set once a value has been read, even an empty one that
        /// leaves the default in place.
        /// </summary>
        private static void GetSingleValue(string dsname, string xpath, string xpathsrc, string defaultValue, bool eval)
        {
            XPathNavigator node;
            var dataSource = GetDataSource(dsname);
            string value = "";
            if (eval)
            {
                XPathNavigator contextNode = null;
                if (!string.IsNullOrEmpty(xpathsrc))
                {
                    contextNode = GetValidNode(dataSource, xpathsrc, GETVALUE_ERROR_FAILED_TO_SELECT_NODE);
                }
                value = GetEvaluatedValue(xpath, contextNode == null ? dataSource : contextNode);
            }
            else
            {
                node = GetValidNode(dataSource, xpath, GETVALUE_ERROR_FAILED_TO_SELECT_NODE);
                value = GetNodeValue(node);
            }

            if (!string.IsNullOrEmpty(value))
            {
                SetResult(value);
            }

            SetSuccess(SuccessValue.True);
        }

        private static string GetNodeValue(XPathNavigator node)
        {
            if (node != null)
            {
                return node.Value;
            }

            return "";
        }

        private static string GetEvaluatedValue(string xpath, XPathNavigator node)
        {
            // Wrapping in `string()` makes `Evaluate` return a string for any expression, so the
            // cast holds. For example, "count(//row)" becomes "string(count(//row))" and yields
            // text such as "4". Without the wrap, a numeric result would come back as a double and
            // the cast would throw.
            var xpathEval = string.Format("string({0})", xpath);
            try
            {
                var evaluatedValue = (string)node.Evaluate(xpathEval, FormHost.NamespaceManager);
                return evaluatedValue;
            }
            catch (Exception exception)
            {
                throw new RulesLibraryException(string.Format("An error occurred evaluating the xpath '{0}'", xpath), exception);
            }
        }
    }
}
