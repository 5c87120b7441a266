/*
 * Runs an XSLT stylesheet over a source node and stores the output in a destination node, and
 * supplies shared helpers for loading, caching and running compiled stylesheets. Execute reads the
 * command parameters, selects the source (a data source or a template file) and the destination,
 * loads the stylesheet, and hands a TransformCommandParameters object to PerformTransform.
 * PerformTransform normalizes that object's format and tostring values, checks them against the
 * destination and returns the output string. SetTransformResult then reads the same normalized
 * object to write that string as XML nodes, as text, or as a base64 attachment at the chosen
 * placement. Static state holds a cache of compiled stylesheets and a lazily compiled
 * pre-transform that rewrites view stylesheets before compilation, and the file also defines the
 * command result and parameter list types.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Xsl;
using System.Xml.XPath;
using Microsoft.Office.InfoPath;
using Norrevik.Tools.RulesLibrary.HelperCode;

namespace Norrevik.Tools.RulesLibrary
{
    /// <summary>
    /// Class for the Transform command. Used for:
    /// 
    /// - Transforming a source node with an XSLT transform and storing the result in the destination node
    /// - Transforming the view of a document
    /// 
    /// </summary>
    class Transform : CommandStarter
    {
        /// <summary>
        /// Carries every setting of one transform run from Execute into PerformTransform and on to
        /// SetTransformResult; PerformTransform rewrites ProduceStringResult and Format in place,
        /// so the later write step sees the normalized values.
        /// </summary>
        internal class TransformCommandParameters
        {
            internal XslCompiledTransform Transform { get; set; }
            internal XPathNavigator SourceNode { get; set; }
            internal XPathNavigator DestNode { get; set; }
            /// <summary>
            /// True when the output is stored as text; after normalization it is also true whenever
            /// Format is "string" or "base64".
            /// </summary>
            internal bool ProduceStringResult { get; set; }
            internal bool ExcludeRoot { get; set; }
            /// <summary>
            /// Null means the parameter was not given; PerformTransform replaces null with "string"
            /// or "xml" depending on ProduceStringResult.
            /// </summary>
            internal string Format { get; set; }
            /// <summary>
            /// Required, and used, only when Format is "base64".
            /// </summary>
            internal string ResultFilename { get; set; }
            internal Placement Placement { get; set; }
            internal bool UseDocument { get; set; }
        }

        #region Private member variables
        /// <summary>
        /// Compiled stylesheets keyed by file name, view flag and document() flag, compared with
        /// TransformProperties.Comparer; consulted only when GetTransform is called with useCache
        /// set to true.
        /// </summary>
        private static readonly Dictionary<TransformProperties, XslCompiledTransform> XslTransforms =
            new Dictionary<TransformProperties, XslCompiledTransform>(TransformProperties.Comparer);
        #endregion // Private member variables

        #region CommandStarter overrides

        /// <summary>
        /// Parameters required for this command.
        /// </summary>
        protected override IEnumerable<QRulesParameter> RequiredParameters
        {
            // The xsltfile value is a template file name that is later passed to GetTransform.
            get { return new QRulesParameterSet { { TRANSFORM_XSLTFILE, "Resource file name of XSL transform" } }; }
        }

        /// <summary>
        /// Parameters optional for this command.
        /// </summary>
        protected override IEnumerable<QRulesParameter> OptionalParameters
        {
            get
            {
                // Each entry goes through QRulesParameterSet.Add(name, description) via the
                // collection initializer; the defaults named in these descriptions (false,
                // replace) correspond to the defaults Execute passes to GetParamValue and
                // GetBoolParamValue.
                return new QRulesParameterSet
                {
                    { PARAM_SOURCEDS, "Source data source" },
                    { PARAM_SOURCEPATH, "Source node path" },
                    { PARAM_SOURCEFILE, "Source template file" },
                    { PARAM_DESTDS, "Destination data source" },
                    { PARAM_DESTPATH, "Destination node path" },
                    { TRANSFORM_TOSTRING, "(boolean, false by default) Store result as string value" },
                    { TRANSFORM_EXCLUDE_ROOT, "Omit root of transform result when transferring to destination" },
                    { PARAM_FORMAT, "Method for storing the result (xml, string, base64)" },
                    { TRANSFORM_RESULT_FILENAME,
                        "The filename to use for the resulting file when using the base64 format" },
                    { TRANSFORM_PLACEMENT,
                        "Location to place the transform result in the destination node. Possible values are: replace, prepend, append (default is replace)" },
                    { TRANSFORM_USE_DOCUMENT,
                        "(boolean, false by default) Allow using the document() function in the XSLT." },
                    { TRANSFORM_SET_RESULT, "(boolean, false by default) Set the transform result to the qRules Result field." },
                };
            }
        }

        /// <summary>
        /// Selects both nodes and loads the stylesheet before running anything, so a bad path or
        /// stylesheet fails before the destination is touched. Only a RulesLibraryException raised
        /// while writing the result becomes a Failed result; exceptions from node selection,
        /// stylesheet loading, validation or the transform itself propagate out of Execute.
        /// </summary>
        protected override ICommandResult Execute()
        {
            string transformFilename = Commands.GetParamValue(TRANSFORM_XSLTFILE);
            string sourceDsName = Commands.GetParamValue(PARAM_SOURCEDS);
            // An absent sourcepath selects the document root "/" of the source, so the whole
            // source document is transformed.
            string sourcePath = Commands.GetParamValue(PARAM_SOURCEPATH, "/");
            string sourceFile = Commands.GetParamValue(PARAM_SOURCEFILE);
            string destDsName = Commands.GetParamValue(PARAM_DESTDS);
            // The destination also defaults to its root, which then requires an XML result because
            // ValidateTransformSettings rejects tostring on a root node.
            string destPath = Commands.GetParamValue(PARAM_DESTPATH, "/");
            string format = Commands.GetParamValue(PARAM_FORMAT);
            string resultFilename = Commands.GetParamValue(TRANSFORM_RESULT_FILENAME);
            bool toString = Commands.GetBoolParamValue(TRANSFORM_TOSTRING, false);
            bool excludeRoot = Commands.GetBoolParamValue(TRANSFORM_EXCLUDE_ROOT, false);
            // Kept as text here and mapped by GetPlacement when the parameter object is built, so
            // an invalid value throws only after the nodes and stylesheet have been loaded.
            string placement = Commands.GetParamValue(TRANSFORM_PLACEMENT, PLACEMENT_REPLACE);
            bool useDocument = Commands.GetBoolParamValue(TRANSFORM_USE_DOCUMENT, false);
            bool setResult = Commands.GetBoolParamValue(TRANSFORM_SET_RESULT, false);

            // GetTransformSourceDs picks a template file or a data source; GetValidNode then
            // selects sourcePath inside it and fails with the given message when nothing is found.
            XPathNavigator sourceNode = Commands.GetValidNode(GetTransformSourceDs(sourceDsName, sourceFile),
                                                      sourcePath, TRANSFORM_ERROR_FAILED_TO_SELECT_SOURCE);
            XPathNavigator destNode = Commands.GetValidNode(Commands.GetDataSource(destDsName), destPath,
                                                    TRANSFORM_ERROR_FAILED_TO_SELECT_DESTINATION);
            var loadOptions = new LoadTransformOptions {UseDocument = useDocument};
            // useCache keeps its default of false, so the stylesheet file is read and compiled
            // again on every run of this command.
            var transform = GetTransform(transformFilename, this, loadOptions);

            var parameters = new TransformCommandParameters
            {
                Transform = transform,
                SourceNode = sourceNode,
                DestNode = destNode,
                ProduceStringResult = toString,
                ExcludeRoot = excludeRoot,
                Format = format,
                ResultFilename = resultFilename,
                Placement = GetPlacement(placement),
                UseDocument = useDocument,
            };

            // Also normalizes parameters.Format and ProduceStringResult; this has to run before
            // TrySetResult, whose format switch has no case for a null format.
            string result = PerformTransform(parameters, this);

            // The transform output is written to the destination either way; setresult only
            // controls whether it is also returned as the command's result text.
            var commandOutput = setResult ? result : string.Empty;

            try
            {
                TrySetResult(parameters, result);
            }
            catch (RulesLibraryException e)
            {
                // The output text is still attached to the failed result, so a caller that asked
                // for setresult gets it even when storing it failed.
                return CommandResult.Failed.WithException(e).WithResult(commandOutput);
            }

            return CommandResult.Succeeded.WithResult(commandOutput);
        }

        /// <summary>
        /// Runs SetTransformResult through Commands.TryAction with ERROR_SET_RESULT as its message,
        /// wrapped in Commands.DisableAutoUpdate.
        /// </summary>
        private static void TrySetResult(TransformCommandParameters parameters, string result)
        {
            Commands.DisableAutoUpdate(() =>
            {
                Commands.TryAction(() => SetTransformResult(parameters, result), ERROR_SET_RESULT);
            });
        }

        /// <summary>
        /// Maps the placement text to the enum without regard to case, e.g. "Append" or "APPEND"
        /// gives Placement.Append; any other value, including an empty string, throws with the
        /// allowed values listed.
        /// </summary>
        private Placement GetPlacement(string placement)
        {
            switch (placement.ToLowerInvariant())
            {
                case PLACEMENT_APPEND:
                    return Placement.Append;
                case PLACEMENT_PREPEND:
                    return Placement.Prepend;
                case PLACEMENT_REPLACE:
                    return Placement.Replace;
                default:
                    throw new RulesLibraryException("Invalid placement value: {0}. Allowed values are: {1}, {2}, {3}",
                        placement, PLACEMENT_APPEND, PLACEMENT_PREPEND, PLACEMENT_REPLACE);
            }
        }

        /// <summary>
        /// A non-empty sourcefile is used instead of a data source but may not be combined with a
        /// sourceds name; with no sourcefile, the sourceds value goes as is to
        /// Commands.GetDataSource.
        /// </summary>
        private XPathNavigator GetTransformSourceDs(string sourceDsName, string sourceFile)
        {
            if (!string.IsNullOrEmpty(sourceFile))
            {
                if (!string.IsNullOrEmpty(sourceDsName))
                {
                    throw new RulesLibraryException(ERROR_SOURCE_CONFLICT);
                }

                return LoadXmlTemplateFile(sourceFile);
            }

            return Commands.GetDataSource(sourceDsName);
        }

        /// <summary>
        /// Loads the template file into a new XmlDocument and returns a navigator over it; any load
        /// or parse failure is rethrown as RulesLibraryException carrying only the original
        /// message.
        /// </summary>
        private static XPathNavigator LoadXmlTemplateFile(string sourceFile)
        {
            try
            {
                var doc = new XmlDocument();
                doc.Load(Commands.GetTemplateFile(sourceFile));

                return doc.CreateNavigator();
            }
            catch (Exception e)
            {
                throw new RulesLibraryException("Error: Failed to load the specified file. Error: " + e.Message);
            }
        }

        #endregion // CommandStarter overrides

        #region Constants

        // Parameters
        private const string TRANSFORM_XSLTFILE = "xsltfile";
        private const string TRANSFORM_TOSTRING = "tostring";
        private const string TRANSFORM_EXCLUDE_ROOT = "excluderoot";
        private const string TRANSFORM_RESULT_FILENAME = "resultfilename";
        private const string TRANSFORM_PLACEMENT = "placement";
        private const string TRANSFORM_USE_DOCUMENT = "usedocument";
        private const string TRANSFORM_SET_RESULT = "setresult";

        // Other constants
        private const string NL = "\r\n";       // New line string
        private const string TAB = "\t";        // Tab string

        // Common errors
        private const string TRANSFORM_ERROR_FAILED_TO_SELECT_SOURCE = "Failed to select the source node.";
        private const string TRANSFORM_ERROR_FAILED_TO_SELECT_DESTINATION = "Failed to select the destination node.";
        private const string TRANSFORM_ERROR_FAILED_TO_SELECT_TRANSFORM = "Failed to open specified xslt file";

        private const string ERROR_SOURCE_CONFLICT = "/sourceds and /sourcefile cannot both be specified.";
        /// <summary>
        /// These values are compared with the lowercased placement parameter, so they must stay
        /// lowercase to ever match.
        /// </summary>
        private const string PLACEMENT_APPEND = "append";
        private const string PLACEMENT_PREPEND = "prepend";
        private const string PLACEMENT_REPLACE = "replace";
        private const string ERROR_TOSTRING_ON_ROOT = "The tostring argument cannot be 'true' when the destination node is a root node.";
        private const string ERROR_NOT_TOSTRING_NON_ELEMENT = "The tostring argument must be 'true' when the destination node is a non-element.";
        private const string ERROR_TRANSFORM_EXECUTE = "An error occurred applying the XSL transform.";
        private const string ERROR_SET_RESULT = "An error occurred setting the result of the transform.";
        private const string ERROR_LOAD_XSL = "An error occurred loading the XSL transform.";
        private const string ERROR_OMIT_XML_DECLARATION = "The XSL omit-xml-declaration option must be set unless the tostring or excluderoot option is specified as true.";

        #endregion Constants

        #region Helper methods

        /// <summary>
        /// Loads without a Commands instance and without the cache, so the compiled stylesheet
        /// resolves imports and includes with a plain XmlUrlResolver instead of qRulesXmlResolver.
        /// </summary>
        internal static XslCompiledTransform GetTransform(string fileName, LoadTransformOptions options = null)
        {
            return GetTransform(fileName, null, options);
        }

        /// <summary>
        /// Loads XSL Transform
        /// </summary>
        /// <param name="fileName">Transform file name</param>
        /// <param name="options">Additional optional transform options</param>
        /// <returns>Loaded Transform</returns>
        internal static XslCompiledTransform GetTransform(string fileName, Commands commands, LoadTransformOptions options = null, bool useCache = false)
        {
            // A null options falls back to LoadTransformOptions.Default; its IsView flag selects
            // view pre-processing and UseDocument controls permission for document().
            var opts = options ?? LoadTransformOptions.Default;
            // The cache key combines all three inputs, so the same file loaded as a view and as a
            // plain stylesheet is compiled and stored separately.
            var transformProperties = new TransformProperties(fileName, opts.IsView, opts.UseDocument);

            // Without useCache each call reads and compiles the file afresh, and the cache is
            // neither read nor filled.
            if (!useCache)
            {
                return LoadTransform(fileName, opts.IsView, opts.UseDocument, commands);
            }

            XslCompiledTransform result;
            try
            {
                // On a miss the stylesheet is compiled and then stored; a load that throws never
                // reaches Add, so nothing is stored for it.
                if (!XslTransforms.TryGetValue(transformProperties, out result))
                {
                    result = LoadTransform(fileName, opts.IsView, opts.UseDocument, commands);
                    XslTransforms.Add(transformProperties, result);
                }
            }
            catch (IOException e)
            {
                // Only IOException is mapped to the "failed to open" message, and only on the
                // cached path; other errors, such as the RulesLibraryException wrapping a compile
                // failure, pass through unchanged.
                throw new RulesLibraryException(TRANSFORM_ERROR_FAILED_TO_SELECT_TRANSFORM);
            }

            return result;
        }

        /// <summary>
        /// Reads the stylesheet file as XML, rewrites it first when it is a view, then compiles it
        /// through the IXPathNavigable overload of GetTransform; commands is passed on so
        /// xsl:import and xsl:include resolve through qRulesXmlResolver when it is given.
        /// </summary>
        private static XslCompiledTransform LoadTransform(string fileName, bool isView, bool useDocument, Commands commands = null)
        {
            var result = new XmlDocument();
            result.Load(Commands.GetTemplateFile(fileName));

            if (isView)
            {
                // The view stylesheet is itself the input of ViewPreTransform; that output is
                // parsed back into an XmlDocument, and this rewritten document is what gets
                // compiled.
                result = PerformTransform(result, ViewPreTransform).ToXmlDocument();
                // Patches the rewritten stylesheet's attribute values before it is compiled.
                FixFunctions(result);
            }
            return GetTransform(result, commands, useDocument);
        }

        /// <summary>
        /// Renames two extension calls wherever they appear inside any attribute value, e.g.
        /// select='p:get-DOM()' becomes select='p:getDOM()'; only the hyphen is removed and the
        /// prefix is kept, and text nodes are not searched.
        /// </summary>
        private static void FixFunctions(XmlDocument doc)
        {
            var nodesWithFunctions = doc.SelectNodes("//@*[contains(., ':get-DOM()') or contains(., ':get-UserName()')]");
            if (nodesWithFunctions != null)
                foreach (XmlNode node in nodesWithFunctions)
                {
                    node.InnerText = node.InnerText
                        .Replace(":get-DOM()", ":getDOM()")
                        .Replace(":get-UserName()", ":getUserName()");
                }
        }

        /// <summary>
        /// Normalizes the format pair, checks it against the destination and stylesheet, then runs
        /// the transform over the source node and strips redundant xmlns declarations from the
        /// output text. Nothing is written here; the caller stores the returned string.
        /// </summary>
        internal static string PerformTransform(TransformCommandParameters parameters, Commands commands)
        {
            // Order matters: tostring is derived from the raw format first, and the format default
            // then depends on that derived value.
            var toString = DetermineToString(parameters.Format, parameters.ProduceStringResult);
            parameters.ProduceStringResult = toString;
            parameters.Format = DetermineFormat(parameters.Format, parameters.ProduceStringResult);

            ValidateTransformSettings(parameters);

            return FixNamespaces(PerformTransform(parameters.SourceNode, parameters.Transform, commands, null, parameters.UseDocument));
        }

        /// <summary>
        /// Keeps an explicit format as given; a null one becomes "string" when toString is true and
        /// "xml" otherwise, e.g. format null with tostring true gives "string".
        /// </summary>
        private static string DetermineFormat(string format, bool toString)
        {
            return format ?? (toString ? "string" : "xml");
        }

        /// <summary>
        /// True when the format is exactly "string" or "base64" (case-sensitive) or when tostring
        /// was already true. Example: format "base64" with tostring false gives true; format "xml"
        /// with tostring true gives true while the format stays "xml".
        /// </summary>
        private static bool DetermineToString(string format, bool toString)
        {
            return format != null && (format.Equals("string") || format.Equals("base64")) || toString;
        }

        /// <summary>
        /// Verifies that the tostring and excluderoot parameters are valid for the given input
        /// </summary>
        /// <param name="parameters">Transform settings, including the destination node and the transform (used for checking omit-xml-declaration property)</param>
        /// <exception cref="Exception">Thrown when the input is invalid</exception>
        private static void ValidateTransformSettings(TransformCommandParameters parameters)
        {
            // Root means the document node itself, as selected by the default destpath "/".
            var isRootNode = parameters.DestNode.NodeType == XPathNodeType.Root;

            // Text output is rejected for a root destination; only node content can be placed
            // there.
            if (parameters.ProduceStringResult && isRootNode)
            {
                throw new RulesLibraryException(ERROR_TOSTRING_ON_ROOT);
            }

            // Covers attributes, text and any other node kind that is neither an element nor the
            // root; such destinations can only take a text value.
            var isNonElementNode = parameters.DestNode.NodeType !=
                                   XPathNodeType.Element && !isRootNode;

            if (!parameters.ProduceStringResult && isNonElementNode)
            {
                throw new RulesLibraryException(ERROR_NOT_TOSTRING_NON_ELEMENT);
            }

            // For node output, the stylesheet's xsl:output must set omit-xml-declaration unless
            // excluderoot is true; the flag is read from the compiled OutputSettings.
            if (!parameters.ProduceStringResult && !parameters.Transform.OutputSettings.OmitXmlDeclaration && !parameters.ExcludeRoot)
            {
                throw new RulesLibraryException(ERROR_OMIT_XML_DECLARATION);
            }

            // The base64 route names the attachment after resultfilename, so an empty or missing
            // value fails here, before any transform work is done.
            if (parameters.Format.Equals("base64") && string.IsNullOrEmpty(parameters.ResultFilename))
                throw new RulesLibraryException("resultfilename cannot be blank if format is base64");
        }

        /// <summary>
        /// Sets the result of a transform to a destination node
        /// </summary>
        /// <param name="parameters">Transform settings, including the destination node, format and placement</param>
        /// <param name="value">Transform result</param>
        private static void SetTransformResult(TransformCommandParameters parameters, string value)
        {
            var destNode = parameters.DestNode;

            // Dispatches on the normalized format; the comparisons are case-sensitive, so any
            // other spelling ends in the default branch.
            switch (parameters.Format)
            {
                case "xml":
                {
                    // The output text is parsed and its nodes are attached at the placement;
                    // excluderoot drops the outer element and keeps only its children.
                    AddNodeContent(
                        destNode,
                        parameters.Placement,
                        GetResultNodes(value, parameters.ExcludeRoot));
                    break;
                }

                case "string":
                {
                    // The text is combined with the node's current value according to the
                    // placement, see GetNewValue.
                    Commands.SetNodeValue(destNode, GetNewValue(destNode.Value, parameters.Placement, value));
                    break;
                }
                case "base64":
                {
                    // The whole output string becomes the content of a base64 attachment named by
                    // resultfilename and is set as the destination value; placement is not used
                    // here.
                    var attachmentDataXml = EncodeBase64.EncodeAttachment(parameters.ResultFilename, value);
                    Commands.SetNodeValue(destNode, attachmentDataXml);
                    break;
                }
                default:
                {
                    throw new RulesLibraryException("Invalid format value: " + parameters.Format);
                }
            }
        }

        /// <summary>
        /// Append adds after the existing children, Prepend before the first child, and any other
        /// placement, i.e. Replace, clears the children first.
        /// </summary>
        private static void AddNodeContent(
            XPathNavigator destNode,
            Placement placement,
            IEnumerable<XPathNavigator> newNodes)
        {
            if (destNode == null)
            {
                throw new RulesLibraryException("Could not locate the destination node");
            }

            switch (placement)
            {
                case Placement.Append:
                {
                    Commands.AppendNodes(destNode, newNodes);
                    break;
                }

                case Placement.Prepend:
                {
                    PrependNodeContent(destNode, newNodes);
                    break;
                }

                default:
                    ReplaceNodeContent(destNode, newNodes);
                    break;
            }
        }

        private static void ReplaceNodeContent(
            XPathNavigator destNode,
            IEnumerable<XPathNavigator> newNodes)
        {
            // Children are removed before appending, so the destination ends up holding only the
            // new nodes as children.
            Commands.RemoveChildren(destNode);
            Commands.AppendNodes(destNode, newNodes);
        }

        /// <summary>
        /// Inserts each new node before the original first child, which keeps their order: nodes A,
        /// B into a node with children X, Y give A, B, X, Y. An empty destination has no first
        /// child, so the nodes are appended instead.
        /// </summary>
        private static void PrependNodeContent(
            XPathNavigator destNode,
            IEnumerable<XPathNavigator> newNodes)
        {
            // "node()" picks the first child of any kind, including text, so prepended nodes also
            // go before leading text.
            var firstNode = destNode.SelectSingleNode("node()");
            if (firstNode == null)
            {
                Commands.AppendNodes(destNode, newNodes);
            }
            else
            {
                foreach (var newNode in newNodes)
                {
                    firstNode.InsertBefore(newNode);
                }
            }
        }

        /// <summary>
        /// Parses the output with LoadXml inside Commands.TryFunction, so malformed output is
        /// reported under the given message; the caller then attaches the selected nodes.
        /// </summary>
        private static IEnumerable<XPathNavigator> GetResultNodes(string value, bool excludeRoot)
        {
            return Commands.TryFunction(() =>
            {
                var xmlDocument = new XmlDocument();
                xmlDocument.LoadXml(value);
                var rootSelector = excludeRoot ? "/*" : "";
                return xmlDocument.CreateNavigator().Select(rootSelector + "/node()").OfType<XPathNavigator>();
            },
                "An error occurred trying to process the result as XML.");
        }

        /// <summary>
        /// Get new value to be assigned to a node (only works for non-XML values)
        /// </summary>
        /// <param name="oldValue">Existing node value</param>
        /// <param name="placement">Where to assign new value in destination</param>
        /// <param name="newValue">New value for node</param>
        /// <returns>The assigned value</returns>
        private static string GetNewValue(string oldValue, Placement placement, string newValue)
        {
            // Example with old value "ab" and new value "c": Replace gives "c", Prepend gives
            // "cab", and Append, the default branch, gives "abc".
            switch (placement)
            {
                case Placement.Replace:
                {
                    return newValue;
                }

                case Placement.Prepend:
                {
                    return newValue + oldValue;
                }

                default:
                    return oldValue + newValue;
            }
        }

        /// <summary>
        /// Fixes xmlns:xmlns declarations caused by the MSXSL transform
        /// </summary>
        /// <param name="value">xml to fix</param>
        /// <returns>fixed xml</returns>
        internal static string FixNamespaces(string value)
        {
            // Removes every xmlns:xmlns="..." attribute, e.g. <a xmlns:xmlns="u" b="1"> becomes <a
            // b="1">.
            if (value.Contains("xmlns:xmlns"))
            {
                value = XmlnsFixRegex.Replace(value, "");
            }

            // Each pass removes one default-namespace declaration that follows another in the same
            // start tag, e.g. <a xmlns="x" b="1" xmlns="y"> becomes <a xmlns="x" b="1" >; the loop
            // repeats until no tag holds two.
            while (RegexRemoveDoubleXmlns.IsMatch(value))
            {
                value = RegexRemoveDoubleXmlns.Replace(value, "$1");
            }
            return value;
        }

        /// <summary>
        /// Returns the markup inside the document element, e.g. "&lt;r&gt;&lt;a/&gt;&lt;/r&gt;"
        /// gives "&lt;a/&gt;"; parse errors are wrapped with the original exception as inner
        /// exception.
        /// </summary>
        private static string RemoveRoot(string xml)
        {
            try
            {
                var doc = new XmlDocument();
                doc.LoadXml(xml);
                return doc.DocumentElement.InnerXml;
            }
            catch (Exception e)
            {
                throw new RulesLibraryException(
                    "An error occurred trying to convert transform result to XML.",
                    e);
            }
        }

        /// <summary>
        /// Matches a whole xmlns:xmlns attribute with a double-quoted value; single-quoted values
        /// do not match.
        /// </summary>
        private static readonly Regex XmlnsFixRegex = new Regex("xmlns:xmlns=\"[^\"]*\"");
        /// <summary>
        /// Group 1 keeps the first default declaration and everything up to the later one; [^&gt;]*
        /// cannot cross a closing bracket, so both must sit in the same start tag.
        /// </summary>
        private static readonly Regex RegexRemoveDoubleXmlns = new Regex("(xmlns=\"[^\"]*\"[^>]*)xmlns=\"[^\"]*\"");

        /// <summary>
        /// Performs an XSL transform on the specified node by writing to a string
        /// </summary>
        /// <param name="transform">Transform to use</param>
        /// <param name="source">Source data source node</param>
        /// <returns>Transformed xml</returns>
        internal static string PerformTransform(IXPathNavigable source, XslCompiledTransform transform,
            Commands commands = null, XsltArgumentList args = null, bool useDocument = false)
        {
            // Picks the route by useDocument and reports any failure under ERROR_TRANSFORM_EXECUTE
            // through Commands.TryFunction.
            return Commands.TryFunction(() =>
                useDocument
                    ? PerformTransformInnerWithDocument(source, transform, args, commands)
                    : PerformTransformInner(source, transform, args),
                ERROR_TRANSFORM_EXECUTE);
        }

        /// <summary>
        /// Serializes the source, reads it back from UTF-8 bytes and runs the transform with a
        /// qRulesXmlResolver, so document() calls in the stylesheet resolve through the Commands
        /// instance; output goes through an XmlWriter built from the stylesheet's own
        /// OutputSettings.
        /// </summary>
        private static string PerformTransformInnerWithDocument(IXPathNavigable source, XslCompiledTransform transform, XsltArgumentList args, Commands commands)
        {
            var stringBuilder = new StringBuilder();
            // The input is the OuterXml of the selected node, so for an element source that
            // element becomes the document element of what the stylesheet sees.
            var sourceBytes = Encoding.UTF8.GetBytes(source.CreateNavigator().OuterXml);
            using (var memoryStream = new MemoryStream(sourceBytes))
            using(var xmlReader = XmlReader.Create(memoryStream))
            using(var xmlWriter = XmlWriter.Create(stringBuilder, transform.OutputSettings))
            {
                // The writer is disposed when the using block ends, which flushes it; the builder
                // is read only after that.
                transform.Transform(xmlReader, args, xmlWriter, new RulesLibrary.HelperCode.qRulesXmlResolver(commands));
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Transforms the navigator directly into a StringWriter; no resolver is passed on this
        /// route.
        /// </summary>
        private static string PerformTransformInner(IXPathNavigable source, XslCompiledTransform transform, XsltArgumentList args)
        {
            using (var sw = new StringWriter())
            {
                transform.Transform(source, args, sw);
                return sw.ToString();
            }
        }

        /// <summary>
        /// Loads XSL Transform from specified transform XML
        /// </summary>
        /// <param name="transformXml">XML describing an XSL transform</param>
        /// <param name="commands">Commands instance used to control the transform's access to external files</param>
        /// <returns>Loaded Transform</returns>
        internal static XslCompiledTransform GetTransform(IXPathNavigable transformXml, Commands commands = null,
            bool useDocument = false)
        {
            try
            {
                var transform = new XslCompiledTransform();
                // The first flag permits document() only when useDocument is true; embedded script
                // blocks are always refused.
                var settings = new XsltSettings(useDocument, false);
                XmlResolver resolver;
                // With a Commands instance, imports and includes are read through
                // qRulesXmlResolver; otherwise a plain XmlUrlResolver is used.
                if (commands == null)
                {
                    resolver = new XmlUrlResolver();
                }
                else
                {
                    resolver = new RulesLibrary.HelperCode.qRulesXmlResolver(commands);
                }

                transform.Load(transformXml, settings, resolver);
                return transform;
            }
            catch (Exception e)
            {
                // Any failure while compiling, including XSLT syntax errors, surfaces as a
                // RulesLibraryException with ERROR_LOAD_XSL and the original exception inside.
                throw new RulesLibraryException(ERROR_LOAD_XSL, e);
            }
        }

        #endregion // Helper methods

        #region Fields


        private static XslCompiledTransform ViewPreTransform
        {
            // Compiled on first use from ViewPreTransformString and kept in m_viewPreTransform for
            // later view loads; it goes through the IXPathNavigable GetTransform overload without
            // Commands, so it gets no document() permission.
            get { return m_viewPreTransform ?? 
                (m_viewPreTransform = GetTransform(ViewPreTransformString.ToXmlDocument())); }
        }

        /// <summary>Pre- and post-processing of the transform for transforming views </summary>
        private static XslCompiledTransform m_viewPreTransform;

        /// <summary>
        /// Copies the view stylesheet through while forcing xsl:output to method xml and adding a
        /// style block to head. ReadOnly keeps its default true, since no arguments are passed:
        /// text boxes keep their span without contentEditable, and selects, radios, checkboxes,
        /// buttons and date fields are disabled. Date picker buttons and insert buttons are
        /// dropped, ink pictures become images, and attachment controls keep only attributes.
        /// ReplaceParts recursively swaps or deletes style fragments for combo boxes. The out
        /// prefix is aliased to xsl so it can emit xsl:if and xsl:attribute.
        /// </summary>
        private const string ViewPreTransformString = "<?xml version='1.0' encoding='utf-8'?>" + NL +
            @"<xsl:stylesheet version='1.0'" + NL +
            @" xmlns:xsl='http://www.w3.org/1999/XSL/Transform'" + NL +
            @"    xmlns:msxsl='urn:schemas-microsoft-com:xslt' exclude-result-prefixes='msxsl'" + NL +
            @"  	xmlns:xd='http://schemas.microsoft.com/office/infopath/2003'" + NL +
            @"                xmlns:out='output.xsl'" + NL +
            @">" + NL +
            @"  <xsl:output method='xml' indent='yes'/>" + NL +
            @"  <xsl:namespace-alias stylesheet-prefix='out' result-prefix='xsl' />" + NL +
            NL +
            @"  <xsl:param name='ReadOnly' select='true()' />" + NL +
            NL +
            @"  <!-- Open and close brace for attribute values-->" + NL +
            @"  <xsl:variable name='OBrace' select='&quot;{&quot;' />" + NL +
            @"  <xsl:variable name='CBrace' select='&quot;}&quot;' />" + NL +
            NL +
            @"  <xsl:template match='@*'>" + NL +
            @"    <xsl:attribute name='{name()}'>" + NL +
            @"      <xsl:value-of select='.'/>" + NL +
            @"    </xsl:attribute>" + NL +
            @"  </xsl:template>" + NL +
            NL +
            @"  <xsl:template match='node()'>" + NL +
            @"    <xsl:copy>" + NL +
            @"      <xsl:apply-templates select='@* | node()'/>" + NL +
            @"    </xsl:copy>" + NL +
            @"  </xsl:template>" + NL +
            NL +
            @"  <xsl:template name='Disable'>" + NL +
            @"    <xsl:if test='$ReadOnly'>" + NL +
            @"      <xsl:attribute name='disabled'>disabled</xsl:attribute>" + NL +
            @"    </xsl:if>" + NL +
            @"  </xsl:template>" + NL +
            NL +
            @"  <!-- Case 36622 Change the output method to xml so results can be processed as XML -->" + NL +
            @"  <xsl:template match='xsl:output'>" + NL +
            @"    <xsl:copy>" + NL +
            @"      <xsl:apply-templates select='@*' />" + NL +
            @"      <xsl:attribute name='method'>xml</xsl:attribute>" + NL +
            @"    </xsl:copy>" + NL +
            @"  </xsl:template>" + NL +
            NL +
            @"  <xsl:template match='head'>" + NL +
            @"    <xsl:copy>" + NL +
            @"      <xsl:apply-templates select='@* | node()' />" + NL +
            @"      <style controlStyle='controlStyle'>" + NL +
            @"        body * {" + NL +
            @"        box-sizing: border-box;" + NL +
            @"        -moz-box-sizing: border-box;" + NL +
            @"        -webkit-box-sizing: border-box;" + NL +
            @"        overflow: hidden;" + NL +
            @"        height: auto !important;" + NL +
            @"        }" + NL +
            @"      </style>" + NL +
            @"    </xsl:copy>" + NL +
            @"  </xsl:template>" + NL +
            NL +
            @"  <!-- plainMultiline values need to be left unescaped -->" + NL +
            @"  <xsl:template match='span//xsl:value-of[not(contains(@select, &apos;plainMultiline&apos;))]/@disable-output-escaping' />" + NL +
            NL +
            @"  <!-- ========================================================================= -->" + NL +
            @"  <!-- Rule to handle text boxes -->" + NL +
            NL +
            @"  <xsl:template match='span[@xd:xctname = &quot;PlainText&quot;]'>" + NL +
            @"    <out:if test='1'>" + NL +
            @"      <xsl:choose>" + NL +
            @"        <xsl:when test='$ReadOnly'>" + NL +
            @"          <xsl:call-template name='ReadOnlyTextBox' />" + NL +
            @"        </xsl:when>" + NL +
            @"        <xsl:otherwise>" + NL +
            @"          <xsl:call-template name='TextBox' />" + NL +
            @"        </xsl:otherwise>" + NL +
            @"      </xsl:choose>" + NL +
            @"    </out:if>" + NL +
            @"  </xsl:template>" + NL +
            NL +
            @"  <xsl:template name='TextBox'>" + NL +
            @"    <input type='text'>" + NL +
            @"      <xsl:attribute name='value'>" + NL +
            @"        <xsl:choose>" + NL +
            @"          <xsl:when test='@xd:binding'>" + NL +
            @"            <xsl:value-of select='concat($OBrace, @xd:binding, $CBrace)' />" + NL +
            @"          </xsl:when>" + NL +
            @"          <xsl:otherwise />" + NL +
            @"        </xsl:choose>" + NL +
            @"      </xsl:attribute>" + NL +
            @"      <xsl:apply-templates select='@*[name() != &quot;value&quot;]'/>" + NL +
            @"    </input>" + NL +
            @"  </xsl:template>" + NL +
            NL +
            @"  <xsl:template name='ReadOnlyTextBox'>" + NL +
            @"    <xsl:copy>" + NL +
            @"      <xsl:apply-templates select='@*[not(name() = &quot;contentEditable&quot;)] | node()' />" + NL +
            @"      <!-- Prevent boxes from squishing -->" + NL +
            @"      <xsl:text>&#xA0;</xsl:text>" + NL +
            @"    </xsl:copy>" + NL +
            @"  </xsl:template>" + NL +
            NL +
            @"  <!-- Disable dropdowns, radios, checkboxes, buttons, and date pickers-->" + NL +
            @"  <xsl:template match='select | " + NL +
            @"                       input[@type = &quot;radio&quot; or @type = &quot;checkbox&quot; or @type = &quot;button&quot;] |" + NL +
            @"                       span[@xd:xctname = &quot;DTPicker_DTText&quot;]'>" + NL +
            @"    <xsl:copy>" + NL +
            @"      <xsl:call-template name='Disable' />" + NL +
            @"      <xsl:apply-templates select='@* | node()' />" + NL +
            @"    </xsl:copy>" + NL +
            @"  </xsl:template>" + NL +
            NL +
            @"  <xsl:template name='ReplaceParts'>" + NL +
            @"    <xsl:param name='value' />" + NL +
            @"    <xsl:param name='replacements' />" + NL +
            NL +
            @"    <xsl:if test='$value != &quot;&quot;'>" + NL +
            @"      <xsl:variable name='match' select='msxsl:node-set($replacements)/*[contains($value, @from)]' />" + NL +
            NL +
            @"      <xsl:choose>" + NL +
            @"        <xsl:when test='$match'>" + NL +
            @"          <xsl:call-template name='ReplaceParts'>" + NL +
            @"            <xsl:with-param name='value' select='substring-before($value, $match/@from)' />" + NL +
            @"            <xsl:with-param name='replacements' select='$replacements' />" + NL +
            @"          </xsl:call-template>" + NL +
            @"          <xsl:value-of select='$match[1]/@to'/>" + NL +
            @"          <xsl:call-template name='ReplaceParts'>" + NL +
            @"            <xsl:with-param name='value' select='substring-after($value, $match/@from)' />" + NL +
            @"            <xsl:with-param name='replacements' select='$replacements' />" + NL +
            @"          </xsl:call-template>" + NL +
            @"        </xsl:when>" + NL +
            @"        <xsl:otherwise>" + NL +
            @"          <xsl:value-of select='$value' />" + NL +
            @"        </xsl:otherwise>" + NL +
            @"      </xsl:choose>" + NL +
            NL +
            @"    </xsl:if>" + NL +
            @"  </xsl:template>" + NL +
            NL +
            @"  <xsl:template match='select[following-sibling::*[1][self::span and @xd:xctname = &apos;PlainText&apos;]]/@style[contains(., &quot;VISIBILITY:&quot;)]'>" + NL +
            @"    <xsl:attribute name='style'>" + NL +
            @"      <xsl:call-template name='ReplaceParts'>" + NL +
            @"        <xsl:with-param name='value' select='.' />" + NL +
            @"        <xsl:with-param name='replacements'>" + NL +
            @"          <r from='VISIBILITY:hidden;' to='display: none;' />" + NL +
            @"          <r from='VISIBILITY: hidden;' to='display: none;' />" + NL +
            @"        </xsl:with-param>" + NL +
            @"      </xsl:call-template>" + NL +
            @"    </xsl:attribute>" + NL +
            @"  </xsl:template>" + NL +
            NL +
            @"  <!-- Prevent the placeholder textbox for comboboxes from being hidden -->" + NL +
            @"  <xsl:template match='span[preceding-sibling::*[1][self::select] and @xd:xctname = &apos;PlainText&apos;]/xsl:attribute[@name = &apos;style&apos;]'>" + NL +
            @"    <out:attribute name='{@name}'>" + NL +
            @"      <xsl:call-template name='ReplaceParts'>" + NL +
            @"        <xsl:with-param name='value' select='.' />" + NL +
            @"        <xsl:with-param name='replacements'>" + NL +
            @"          <r from='POSITION:absolute;' />" + NL +
            @"          <r from='WIDTH:0px;' />" + NL +
            @"        </xsl:with-param>" + NL +
            @"      </xsl:call-template>" + NL +
            @"    </out:attribute>" + NL +
            @"  </xsl:template>" + NL +
            NL +
            @"  <!-- Omit datepicker buttons and repeating table add item buttons -->" + NL +
            @"  <xsl:template match='button[@xd:xctname = &quot;DTPicker_DTButton&quot;] | *[@xd:action = &quot;xCollection::insert&quot;]' />" + NL +
            NL +
            @"  <xsl:template match='object[@xd:xctname = &quot;inkpicture&quot;]'>" + NL +
            @"    <xsl:if test='@xd:binding != &quot;&quot;'>" + NL +
            @"      <out:if test='1'>" + NL +
            @"        <img src='{@src}' style='{@style}' />" + NL +
            @"      </out:if>" + NL +
            @"    </xsl:if>" + NL +
            @"  </xsl:template>" + NL +
            NL +
            @"  <xsl:template match='*[@xd:xctname = &quot;FileAttachment&quot;]'>" + NL +
            @"    <out:if test='1'>" + NL +
            @"      <xsl:copy>" + NL +
            @"        <xsl:apply-templates select='@*'/>" + NL +
            @"      </xsl:copy>" + NL +
            @"    </out:if>" + NL +
            @"  </xsl:template>" + NL +
            NL +
            @"</xsl:stylesheet>" + NL;


        #endregion // Fields
        
        /// <summary>
        /// Where new output goes relative to existing destination content; Replace is used when the
        /// parameter is absent.
        /// </summary>
        internal enum Placement
        {
            Append,
            Prepend,
            Replace
        }
    }

    #region Data classes

    /// <summary>
    /// The result of an individual command execution.
    /// </summary>
    public class CommandResult : ICommandResult
    {
        /// <summary>
        /// Starts with an empty Result, not null.
        /// </summary>
        public CommandResult()
        {
           Result = "";
        }

        /// <summary>
        /// The string result of the command (which will also have been assigned to qRulesResultValue).
        /// </summary>
        public string Result { get; set; }

        /// <summary>
        /// The success value of the result. Indicates whether the rule step or launch failed.
        /// </summary>
        public SuccessValue Success { get; set; }

        /// <summary>
        /// An error message that was produced while running the command.
        /// </summary>
        public string Error { get; set; }

        /// <summary>
        /// Used to indicate that an individual command execution failed.
        /// </summary>
        public static readonly CommandResultImmutable Failed = CommandResultImmutable.Failed;

        /// <summary>
        /// Used to indicate that an individual command execution succeeded.
        /// </summary>
        public static readonly CommandResultImmutable Succeeded = CommandResultImmutable.Succeeded;
    }

    /// <summary>
    /// Result value whose With methods return new instances instead of changing this one, so the
    /// shared Succeeded and Failed instances can be handed out without being altered.
    /// </summary>
    public class CommandResultImmutable : ICommandResult
    {
        private CommandResultImmutable(string result, SuccessValue success, string error)
        {
            Result = result;
            Success = success;
            Error = error;
        }
        public string Result { get; private set; }
        public SuccessValue Success { get; private set; }
        public string Error { get; private set; }

        public CommandResultImmutable WithError(string error)
        {
            return new CommandResultImmutable(Result, Success, error);
        }

        /// <summary>
        /// Stores the message text that Commands.GetExceptionMessageText produces for the
        /// exception, keeping the result and success value.
        /// </summary>
        internal CommandResultImmutable WithException(RulesLibraryException e)
        {
            return WithError(Commands.GetExceptionMessageText(e));
        }

        public CommandResultImmutable WithResult(string result)
        {
            return new CommandResultImmutable(result, Success, Error);
        }

        /// <summary>
        /// Shared starting points with empty result and error; callers build on them with
        /// WithResult and WithError, as Execute does.
        /// </summary>
        internal static readonly CommandResultImmutable Succeeded = 
            new CommandResultImmutable("",SuccessValue.True,"");

        internal static readonly CommandResultImmutable Failed =
            new CommandResultImmutable("", SuccessValue.False, "");
    }

    /// <summary>
    /// Contains information about a parameter passed to a command
    /// </summary>
    class QRulesCommandParameter
    {
        /// <summary>Parameter name</summary>
        internal string Name { get; set; }
        /// <summary>Value of the paramater</summary>
        internal string Value { get; set; }
        /// <summary>XPath of the data source node representing the parameter</summary>
        internal string XPath { get; set; }
        /// <summary>Name of the data source the parameter is located in</summary>
        internal string DSName { get; set; }
    }

    /// <summary>
    /// A parameter name with an optional description; the implicit conversions let a plain string
    /// be used where a parameter is expected, and a parameter where its name is.
    /// </summary>
    public class QRulesParameter
    {
        internal QRulesParameter(string name, string description = "")
        {
            Name = name;
            Description = description;
        }

        internal string Name { get; private set; }
        internal string Description { get; set; }

        /// <summary>
        /// Names converted this way get an empty description.
        /// </summary>
        public static implicit operator QRulesParameter(string name)
        {
            return new QRulesParameter(name);
        }

        public static implicit operator string(QRulesParameter param)
        {
            return param.Name;
        }
    }
    /// <summary>
    /// Ordered list of parameters that supports collection initializer syntax through its Add
    /// overloads; duplicates are kept and nothing is checked.
    /// </summary>
    public class QRulesParameterSet : IEnumerable<QRulesParameter>
    {
        public void Add(QRulesParameter parameter)
        {
            m_items.Add(parameter);
        }

        /// <summary>
        /// Backs the two-value entries { name, description } in collection initializers such as
        /// OptionalParameters.
        /// </summary>
        public void Add(string name, string description)
        {
            Add(new QRulesParameter(name, description));
        }

        public IEnumerator<QRulesParameter> GetEnumerator()
        {
            return m_items.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private readonly List<QRulesParameter> m_items = new List<QRulesParameter>();
    };

    #endregion Data classes

}
