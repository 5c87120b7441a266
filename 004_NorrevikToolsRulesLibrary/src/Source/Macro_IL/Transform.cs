/*
 * Runs an XSLT command. Execute reads the parameters, finds a source node from a data source or a
 * template file, finds a destination node, and loads and compiles the named stylesheet. It then
 * runs the stylesheet over the source and writes the text result into the destination as XML
 * nodes, a string value or a base64 attachment, placed by replace, append or prepend. One
 * parameter object passes first through PerformTransform, which normalizes and validates format
 * and tostring, and then through SetTransformResult, so the transform must run before the result
 * is set. Static helpers load stylesheets, optionally from a cache, and view stylesheets are first
 * rewritten by an embedded stylesheet that is compiled once on first use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Xsl;
using System.Xml.XPath;
using System.IO;
using System.Text;
using Norrevik.Tools.RulesLibrary.HelperCode;

namespace Norrevik.Tools.RulesLibrary
{
    /// <summary>
    /// Besides the Execute override, the internal static GetTransform, PerformTransform and
    /// FixNamespaces members can be called without running the command; a Commands object is passed
    /// to them only when includes or document() calls must resolve through qRulesXmlResolver.
    /// </summary>
    internal class Transform : CommandStarter
    {
        #region Constants

        /// <summary>
        /// Parameter names looked up in Execute; the required and optional parameter sets below
        /// advertise the same names with their descriptions.
        /// </summary>
        private const string TRANSFORM_XSLTFILE = "xsltfile";
        private const string TRANSFORM_TOSTRING = "tostring";
        private const string TRANSFORM_EXCLUDE_ROOT = "excluderoot";
        private const string TRANSFORM_RESULT_FILENAME = "resultfilename";
        private const string TRANSFORM_PLACEMENT = "placement";
        private const string TRANSFORM_USE_DOCUMENT = "usedocument";
        private const string TRANSFORM_SET_RESULT = "setresult";

        private const string NL = "\r\n";
        private const string TAB = "\t";

        private const string TRANSFORM_ERROR_FAILED_TO_SELECT_SOURCE = "Failed to select the source node.";
        private const string TRANSFORM_ERROR_FAILED_TO_SELECT_DESTINATION = "Failed to select the destination node.";
        private const string TRANSFORM_ERROR_FAILED_TO_SELECT_TRANSFORM = "Failed to open specified xslt file";

        private const string ERROR_SOURCE_CONFLICT = "/sourceds and /sourcefile cannot both be specified.";

        /// <summary>
        /// Where the result goes relative to the destination's existing content: for XML results it
        /// decides where nodes are inserted, and for string results it decides how the result is
        /// joined to the old value.
        /// </summary>
        internal enum Placement
        {
            Append,
            Prepend,
            Replace
        }

        /// <summary>
        /// Accepted placement texts; GetPlacement lowercases its input first, so 'Append' and
        /// 'APPEND' also match.
        /// </summary>
        private const string PLACEMENT_APPEND = "append";
        private const string PLACEMENT_PREPEND = "prepend";
        private const string PLACEMENT_REPLACE = "replace";

        /// <summary>
        /// Raised by ValidateTransformSettings when string output is selected and the destination
        /// path resolves to the document root.
        /// </summary>
        private const string ERROR_TOSTRING_ON_ROOT =
            "The tostring argument cannot be 'true' when the destination node is a root node.";

        private const string ERROR_NOT_TOSTRING_NON_ELEMENT =
            "The tostring argument must be 'true' when the destination node is a non-element.";

        private const string ERROR_TRANSFORM_EXECUTE = "An error occurred applying the XSL transform.";
        private const string ERROR_SET_RESULT = "An error occurred setting the result of the transform.";
        private const string ERROR_LOAD_XSL = "An error occurred loading the XSL transform.";

        /// <summary>
        /// Enforced only for node output without excluderoot; string output or excluderoot skips
        /// the check on the stylesheet's omit-xml-declaration setting.
        /// </summary>
        private const string ERROR_OMIT_XML_DECLARATION =
            "The XSL omit-xml-declaration option must be set unless the tostring or excluderoot option is specified as true.";

        /// <summary>
        /// Carries settings from Execute into PerformTransform and then into SetTransformResult.
        /// PerformTransform overwrites ProduceStringResult and Format with normalized values, so
        /// the same instance must reach SetTransformResult afterwards for the result to be written
        /// in the format that was validated.
        /// </summary>
        internal class TransformCommandParameters
        {
            internal XslCompiledTransform Transform { get; set; }
            internal XPathNavigator SourceNode { get; set; }
            internal XPathNavigator DestNode { get; set; }
            /// <summary>
            /// True when the result is written as text rather than parsed into nodes;
            /// PerformTransform recomputes it from Format before it is used.
            /// </summary>
            internal bool ProduceStringResult { get; set; }
            internal bool ExcludeRoot { get; set; }
            /// <summary>
            /// After normalization this is 'xml', 'string' or 'base64' unless the caller gave some
            /// other text, which SetTransformResult rejects; null beforehand means it is chosen
            /// from ProduceStringResult.
            /// </summary>
            internal string Format { get; set; }
            internal string ResultFilename { get; set; }
            internal Placement Placement { get; set; }
            internal bool UseDocument { get; set; }
        }

        // Used to ensure transforms only have to be loaded once
        private static readonly Dictionary<TransformProperties, XslCompiledTransform> XslTransforms =
            new Dictionary<TransformProperties, XslCompiledTransform>(TransformProperties.Comparer);

        #endregion Constants

        #region Parameters

        /// <summary>
        /// Only xsltfile is mandatory; it is a resource name that Commands.GetTemplateFile opens
        /// when the stylesheet is loaded.
        /// </summary>
        protected override IEnumerable<QRulesParameter> RequiredParameters => new QRulesParameterSet {
                { TRANSFORM_XSLTFILE, "Resource file name of XSL transform" }
            };

        /// <summary>
        /// Execute supplies '/' as the default for both paths and 'replace' for placement; the
        /// boolean flags are read with GetBoolParamValue.
        /// </summary>
        protected override IEnumerable<QRulesParameter> OptionalParameters => new QRulesParameterSet {
                { PARAM_SOURCEDS, "Source data source" },
                { PARAM_SOURCEPATH, "Source node path" },
                { PARAM_SOURCEFILE, "Source template file" },
                { PARAM_DESTDS, "Destination data source" },
                { PARAM_DESTPATH, "Destination node path" },
                { TRANSFORM_TOSTRING, "(boolean, false by default) Store result as string value" },
                { TRANSFORM_EXCLUDE_ROOT, "Omit root of transform result when transferring to destination" },
                { PARAM_FORMAT, "Method for storing the result (xml, string, base64)" },
                { TRANSFORM_RESULT_FILENAME, "The filename to use for the resulting file when using the base64 format" },
                { TRANSFORM_PLACEMENT, "Location to place the transform result in the destination node. Possible values are: replace, prepend, append (default is replace)" },
                { TRANSFORM_USE_DOCUMENT, "(boolean, false by default) Allow using the document() function in the XSLT." },
                { TRANSFORM_SET_RESULT, "(boolean, false by default) Set the transform result to the qRules Result field." },
            };

        #endregion Parameters
        #region Execute

        /// <summary>
        /// Gathers parameters, resolves both nodes, loads the stylesheet, runs the transform and
        /// writes the result. Errors raised before TrySetResult propagate out of Execute as
        /// exceptions: conflicting sources, a bad placement, load failures and validation failures.
        /// Only errors raised while setting the result become a failed CommandResult.
        /// </summary>
        protected override ICommandResult Execute()
        {
            // Get Parameters
            var xsltFile = Commands.GetParamValue(TRANSFORM_XSLTFILE);

            var sourceDsName = Commands.GetParamValue(PARAM_SOURCEDS);
            // The default '/' selects the root of the source, so the whole data source or file is
            // transformed.
            var sourcePath = Commands.GetParamValue(PARAM_SOURCEPATH, defaultValue: "/");
            var sourceFile = Commands.GetParamValue(PARAM_SOURCEFILE);

            var destDsName = Commands.GetParamValue(PARAM_DESTDS);
            // The default '/' targets the destination root, which ValidateTransformSettings
            // accepts only for node output, because tostring on a root is rejected.
            var destPath = Commands.GetParamValue(PARAM_DESTPATH, defaultValue: "/");

            var format = Commands.GetParamValue(PARAM_FORMAT);
            var resultFileName = Commands.GetParamValue(TRANSFORM_RESULT_FILENAME);
            var produceStringResult = Commands.GetBoolParamValue(TRANSFORM_TOSTRING);
            var excludeRoot = Commands.GetBoolParamValue(TRANSFORM_EXCLUDE_ROOT);
            // The text is converted by GetPlacement when the parameter object is built; an unknown
            // value throws there, after the stylesheet has loaded but before it runs.
            var placementText = Commands.GetParamValue(TRANSFORM_PLACEMENT, defaultValue: PLACEMENT_REPLACE);

            var useDocument = Commands.GetBoolParamValue(TRANSFORM_USE_DOCUMENT);
            var setResult = Commands.GetBoolParamValue(TRANSFORM_SET_RESULT);

            // Set some variables
            var sourceNav = Commands.GetValidNode(GetTransformSourceDs(sourceDsName, sourceFile), sourcePath, TRANSFORM_ERROR_FAILED_TO_SELECT_SOURCE);
            var destNav = Commands.GetValidNode(Commands.GetDataSource(destDsName), destPath, TRANSFORM_ERROR_FAILED_TO_SELECT_DESTINATION);

            // useDocument enables document() when the stylesheet is compiled, and it also selects
            // the reader-and-resolver path when the stylesheet is run.
            var loadTransformOptions = new LoadTransformOptions { UseDocument = useDocument };
            // The cache flag is left false, so the stylesheet is loaded and compiled on every
            // execution; passing this command makes includes resolve through qRulesXmlResolver.
            var transform = GetTransform(xsltFile, this, loadTransformOptions);
            
            var parameters = new TransformCommandParameters
            {
                Transform = transform,
                SourceNode = sourceNav,
                DestNode = destNav,
                ProduceStringResult = produceStringResult,
                ExcludeRoot = excludeRoot,
                Format = format,
                ResultFilename = resultFileName,
                Placement = GetPlacement(placementText),
                UseDocument = useDocument
            };

            // Besides producing the text, this call normalizes Format and ProduceStringResult on
            // parameters, and TrySetResult depends on those values.
            var result = PerformTransform(parameters, this);
            // The transformed text becomes the command result only when setresult is true;
            // otherwise an empty string is returned, on failure as well as on success.
            var commandResult = setResult ? result : string.Empty;
            
            try
            {
                // A RulesLibraryException raised while writing the result gives a failed command
                // that still carries commandResult; other exception types are not caught here.
                TrySetResult(parameters, result);
            }
            catch (RulesLibraryException e)
            {
                return CommandResult.Failed.WithException(e).WithResult(commandResult);
            }

            return CommandResult.Succeeded.WithResult(commandResult);
        }

        /// <summary>
        /// Runs SetTransformResult through Commands.TryAction with ERROR_SET_RESULT as the error
        /// message, inside Commands.DisableAutoUpdate.
        /// </summary>
        private static void TrySetResult(TransformCommandParameters parameters, string result)
        {
            Commands.DisableAutoUpdate(() => Commands.TryAction(
                () => SetTransformResult(parameters, result),
                ERROR_SET_RESULT));
        }

        /// <summary>
        /// Maps the placement text to the enum without regard to case. For example 'Prepend'
        /// becomes Placement.Prepend, while 'before' throws a RulesLibraryException that lists the
        /// three allowed values.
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
        /// Return the data source to be used as the source for the transform command.
        /// </summary>
        /// <param name="sourceDsName">The name of the data source to transform</param>
        /// <param name="sourceFile">The path to the source file to transform. If both this
        /// and sourceDsName are passed, an exception will be thrown.</param>
        /// <returns>The data source to transform</returns>
        /// <exception cref="RulesLibraryException">Thrown if both sourceDsName and sourceFile are passed.</exception>
        private XPathNavigator GetTransformSourceDs(string sourceDsName, string sourceFile)
        {
            // A source file is used only when no data source name is given; giving both is an
            // error rather than a silent choice of one.
            if (!string.IsNullOrEmpty(sourceFile))
            {
                if (!string.IsNullOrEmpty(sourceDsName))
                {
                    throw new RulesLibraryException(ERROR_SOURCE_CONFLICT);
                }

                return LoadXmlTemplateFile(sourceFile);
            }
            else
            {
                return Commands.GetDataSource(sourceDsName);
            }
        }

        /// <summary>
        /// Load the specified XML file into a data source.
        /// </summary>
        /// <param name="sourceFile">The path to the file that should be loaded.</param>
        /// <returns>The data source loaded from the file</returns>
        /// <exception cref="RulesLibraryException">Thrown if an exception occurs loading the xml file.</exception>
        private static XPathNavigator LoadXmlTemplateFile(string sourceFile)
        {
            try
            {
                var xmlDocument = new XmlDocument();
                // With the resolver cleared, the loader does not fetch external DTDs or entities
                // that the file refers to.
                xmlDocument.XmlResolver = null;
                // The stream is opened from the template store by resource name and disposed as
                // soon as the document has loaded.
                using (Stream stream = Commands.GetTemplateFile(sourceFile))
                {
                    xmlDocument.Load(stream);
                }
                // The navigator starts at the document root, so the default sourcePath of '/'
                // selects the whole file.
                return xmlDocument.CreateNavigator();
            }
            catch (Exception e)
            {
                // Every failure, including a missing file or malformed XML, is rethrown as a
                // RulesLibraryException that carries only the original message.
                throw new RulesLibraryException("Error: Failed to load the specified file. Error: " + e.Message);
            }
        }

        #endregion Execute
        #region GetTransform

        /// <summary>
        /// Get the compiled transform, this version assumes no caching is wanted.
        /// </summary>
        /// <param name="fileName">The XSLT resource name</param>
        /// <param name="options">Options that specify how to process the transform (optional)</param>
        /// <returns>The compiled transform</returns>
        internal static XslCompiledTransform GetTransform(string fileName, LoadTransformOptions options = null)
        {
            // Passes no Commands, so includes resolve through XmlUrlResolver, and caching stays
            // off.
            return GetTransform(fileName, null, options);
        }

        /// <summary>
        /// Get the compiled transform, this version will assume that the commands will
        /// have access to code behind code and allow running code behind code in the XSLT.
        /// </summary>
        /// <param name="fileName">The XSLT resource name</param>
        /// <param name="commands">The commands that should be used to resolve the xslt (this allows the xslt to run codebehind code)</param>
        /// <param name="options">Options that specify how to process the transform (optional)</param>
        /// <param name="useCache">Specifies whether the transform results should be cached</param>
        /// <returns></returns>
        internal static XslCompiledTransform GetTransform(string fileName, Commands commands,
            LoadTransformOptions options = null, bool useCache = false)
        {
            // The cache key combines file name, view flag and document() flag, so one file loaded
            // with different options is compiled and stored separately.
            var opt = options ?? LoadTransformOptions.Default;
            var properties = new TransformProperties(fileName, opt.IsView, opt.UseDocument);
            // Without caching the stylesheet is compiled fresh, and an IOException from reading
            // the file passes through untranslated.
            if (!useCache)
            {
                return LoadTransform(fileName, opt.IsView, opt.UseDocument, commands);
            }
            else
            {
                // On a cache miss the stylesheet is loaded and then stored; if loading throws,
                // nothing is added, so a later call tries again.
                if (!XslTransforms.TryGetValue(properties, out var transform))
                {
                    try
                    {
                        transform = LoadTransform(fileName, opt.IsView, opt.UseDocument, commands);
                        XslTransforms.Add(properties, transform);
                    }
                    catch (IOException)
                    {
                        // Only read failures map to TRANSFORM_ERROR_FAILED_TO_SELECT_TRANSFORM;
                        // compile errors already arrive wrapped by GetTransform(IXPathNavigable).
                        throw new RulesLibraryException(TRANSFORM_ERROR_FAILED_TO_SELECT_TRANSFORM);
                    }
                }

                return transform;
            }
        }

        /// <summary>
        /// Load the XSLT specified by the filename 
        /// </summary>
        /// <param name="fileName">The resource name of the XSLT file to load</param>
        /// <param name="isView">Indicates whether the XSLT is a view XSLT</param>
        /// <param name="useDocument">Indicates whether the XSLT should be allowed to use the document() function</param>
        /// <param name="commands">Passed if the commands needs to have access to codebehind code in the XSLT</param>
        /// <returns>The Xsl compiled transform loaded from the resource</returns>
        /// <exception cref="IOException">Thrown if an error occurs reading the xslt from file.</exception>
        private static XslCompiledTransform LoadTransform(string fileName, bool isView, bool useDocument, Commands commands = null)
        {
            // Reads the stylesheet as plain XML first, so it can be rewritten before it is
            // compiled.
            var transformXml = new XmlDocument();
            transformXml.XmlResolver = null;
            using (Stream stream = Commands.GetTemplateFile(fileName))
            {
                transformXml.Load(stream);
            }
            // A view stylesheet is itself run through the embedded pre-transform, which yields a
            // new stylesheet document; hyphenated function calls in that output are then renamed.
            if (isView)
            {
                // Files generated from the builder view the transform on another page, pre transform them to make the relative resource references work properly.
                transformXml = PerformTransform(transformXml, ViewPreTransform).ToXmlDocument();
                FixFunctions(transformXml);
            }

            // Compiles the final document: commands decides which resolver is used, and
            // useDocument decides whether document() is enabled.
            return GetTransform(transformXml, commands, useDocument);
        }

        /// <summary>
        /// Fix the namespaces to ensure they resolve properly after the transform.
        /// </summary>
        /// <param name="doc"></param>
        private static void FixFunctions(XmlDocument doc)
        {
            // Selects every attribute anywhere in the stylesheet whose value contains either
            // hyphenated call; element text is left as it is.
            var nodes = doc.SelectNodes("//@*[contains(., ':get-DOM()') or contains(., ':get-UserName()')]");
            foreach (XmlNode node in nodes)
            {
                // Rewrites the names in place, so select='p:get-DOM()' becomes
                // select='p:getDOM()'; each occurrence within the value is replaced.
                node.InnerText = node.InnerText.Replace(":get-DOM()", ":getDOM()")
                    .Replace(":get-UserName()", ":getUserName()");
            }
        }

        #endregion GetTransform
        #region PerformTransform

        /// <summary>
        /// Normalizes the settings, checks them against the destination and the stylesheet, runs
        /// the stylesheet over the source node, and then cleans namespace declarations in the text.
        /// For string output with excluderoot the root element is stripped here; for node output
        /// excluderoot is applied later, in GetNodes.
        /// </summary>
        internal static string PerformTransform(TransformCommandParameters parameters, Commands commands)
        {
            var originalFormat = parameters.Format;
            var originalToString = parameters.ProduceStringResult;
            // Order matters: tostring is derived first from the caller's format, and the format is
            // then derived from that result.
            parameters.ProduceStringResult = DetermineToString(parameters.Format, parameters.ProduceStringResult);
            parameters.Format = DetermineFormat(parameters.Format, parameters.ProduceStringResult);

            ValidateTransformSettings(parameters);

            var result = PerformTransform(parameters.SourceNode, parameters.Transform, commands, null, parameters.UseDocument);

            result = FixNamespaces(result);

            if (parameters.ExcludeRoot && parameters.ProduceStringResult)
            {
                result = RemoveRoot(result);
            }

            return result;
        }

        /// <summary>
        /// Keeps an explicit format; otherwise it picks 'string' when a string result is wanted and
        /// 'xml' when it is not.
        /// </summary>
        private static string DetermineFormat(string format, bool toString)
        {
            return format ?? (toString ? "string" : "xml");
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this reads (format is 'string' or 'base64') or
        /// toString. For example, format 'base64' with tostring false gives true, and format 'xml'
        /// with tostring true also gives true. The comparisons are case-sensitive, so 'String' does
        /// not count; DetermineFormat then keeps it, and SetTransformResult rejects it.
        /// </summary>
        private static bool DetermineToString(string format, bool toString)
        {
            return format != null && (format.Equals("string") || format.Equals("base64"))|| toString;
        }

        // Check for logic errors
        private static void ValidateTransformSettings(TransformCommandParameters parameters)
        {
            // Checks run in this order: string output cannot target the root; node output needs an
            // element or the root; node output without excluderoot needs omit-xml-declaration;
            // base64 needs a result filename.
            var destRoot = parameters.DestNode.NodeType == XPathNodeType.Root;

            if (parameters.ProduceStringResult && destRoot)
            {
                throw new RulesLibraryException(ERROR_TOSTRING_ON_ROOT);
            }

            // The root counts as a valid target for node output, so nodes may be inserted directly
            // under the document root.
            var destElement = parameters.DestNode.NodeType == XPathNodeType.Element || destRoot;

            if (!parameters.ProduceStringResult && !destElement)
            {
                throw new RulesLibraryException(ERROR_NOT_TOSTRING_NON_ELEMENT);
            }

            // OutputSettings come from the compiled stylesheet's xsl:output, so this check reads
            // the loaded transform rather than any command parameter.
            if (!parameters.ProduceStringResult && !parameters.Transform.OutputSettings.OmitXmlDeclaration && !parameters.ExcludeRoot)
            {
                throw new RulesLibraryException(ERROR_OMIT_XML_DECLARATION);
            }

            // Format cannot be null here, because DetermineFormat has already run.
            if (parameters.Format.Equals("base64") && string.IsNullOrEmpty(parameters.ResultFilename))
            {
                throw new RulesLibraryException("resultfilename cannot be blank if format is base64");
            }
        }

        /// <summary>
        /// Dispatches on the normalized format. 'xml' parses the result into nodes and inserts them
        /// by placement, and 'string' joins it to the old value by placement. 'base64' replaces the
        /// value with an attachment encoded under ResultFilename and ignores placement.
        /// </summary>
        private static void SetTransformResult(TransformCommandParameters parameters, string value)
        {
            var destNode = parameters.DestNode;
            switch (parameters.Format)
            {
                case "xml":
                    AddNodeContent(destNode, parameters.Placement, GetResultNodes(value, parameters.ExcludeRoot));
                    break;
                case "string":
                    // destNode.Value supplies the current text, so append and prepend keep the
                    // existing content around the new text.
                    Commands.SetNodeValue(parameters.DestNode, GetNewValue(destNode.Value, parameters.Placement, value));
                    break;
                case "base64":
                    Commands.SetNodeValue(parameters.DestNode, EncodeBase64.EncodeAttachment(parameters.ResultFilename, value));
                    break;
                default:
                    throw new RulesLibraryException("Invalid format value: " + parameters.Format);
            }
        }

        /// <summary>
        /// Inserts the parsed nodes by placement; any value other than Append or Prepend falls
        /// through to a replace.
        /// </summary>
        private static void AddNodeContent(XPathNavigator destNode, Placement placement, IEnumerable<XPathNavigator> newNodes)
        {
            if (destNode == null)
            {
                throw new RulesLibraryException("Could not locate the destination node");
            }

            switch (placement)
            {
                case Placement.Append:
                    Commands.AppendNodes(destNode, newNodes);
                    break;
                case Placement.Prepend:
                    PrependNodeContent(destNode, newNodes);
                    break;
                default: // No placement or Placement.Replace
                    ReplaceNodeContent(destNode, newNodes);
                    break;
            }
        }

        /// <summary>
        /// Removes all existing children first, so the new nodes become the destination's only
        /// content.
        /// </summary>
        private static void ReplaceNodeContent(XPathNavigator destNode, IEnumerable<XPathNavigator> newNodes)
        {
            Commands.RemoveChildren(destNode);
            Commands.AppendNodes(destNode, newNodes);
        }

        private static void PrependNodeContent(XPathNavigator destNode, IEnumerable<XPathNavigator> newNodes)
        {
            // node() matches any child, text and comments included, so prepended content goes
            // before whatever child comes first.
            var firstChild = destNode.SelectSingleNode("node()");
            if (firstChild == null)
            {
                Commands.AppendNodes(destNode, newNodes);
            }
            else
            {
                foreach (var node in newNodes)
                {
                    // Each new node is inserted before the same original first child, which keeps
                    // their order: new A and B in front of existing C give A, B, C.
                    firstChild.InsertBefore(node);
                }
            }
        }

        private static IEnumerable<XPathNavigator> GetResultNodes(string value, bool excludeRoot)
        {
            // Any parsing failure is reported with a message about processing the result as XML.
            return Commands.TryFunction(() => GetNodes(value, excludeRoot), "An error occurred trying to process the result as XML.");
        }

        /// <summary>
        /// Example: with old 'abc' and new 'X', Prepend gives 'Xabc', Append gives 'abcX', and
        /// Replace gives 'X'.
        /// </summary>
        private static string GetNewValue(string oldValue, Placement placement, string newValue)
        {
            switch (placement)
            {
                case Placement.Prepend:
                    return newValue + oldValue;
                case Placement.Append:
                    return oldValue + newValue;
                default:
                    return newValue;
            }
        }

        private static IEnumerable<XPathNavigator> GetNodes(string value, bool excludeRoot)
        {
            var xmlDocument = new XmlDocument();
            xmlDocument.XmlResolver = null;
            xmlDocument.LoadXml(value);
            var path = (excludeRoot ? "/*" : "") + "/node()";
            return xmlDocument.CreateNavigator().Select(path).OfType<XPathNavigator>();
        }

        /// <summary>
        /// Matches a declaration that binds the prefix xmlns itself; such declarations are removed
        /// outright.
        /// </summary>
        private static readonly Regex XmlnsFixRegex = new Regex(@"xmlns:xmlns=""[^""]*""");
        /// <summary>
        /// Captures the first default-namespace declaration and everything up to a later one within
        /// the same tag, so the replacement keeps the first declaration and drops the later one.
        /// </summary>
        private static readonly Regex RegexRemoveDoubleXmlns = new Regex("(xmlns=\"[^\"]*\"[^>]*)xmlns=\"[^\"]*\"");
        internal static string FixNamespaces(string value)
        {
            if (value.Contains("xmlns:xmlns"))
            {
                value = XmlnsFixRegex.Replace(value, "");
            }

            // The greedy capture removes only the last duplicate per pass, so the loop repeats
            // until none remain. Example: <a xmlns="x" b="1" xmlns="y"> becomes <a xmlns="x" b="1"
            // >, and a tag with three declarations needs two passes.
            while (RegexRemoveDoubleXmlns.IsMatch(value))
            {
                value = RegexRemoveDoubleXmlns.Replace(value, "$1");
            }
           
            return value;
        }

        /// <summary>
        /// Returns the inner markup of the document element, so &lt;r&gt;&lt;a/&gt;text&lt;/r&gt;
        /// becomes &lt;a/&gt;text. A result that does not parse as one well-formed document fails,
        /// and the error is wrapped.
        /// </summary>
        private static string RemoveRoot(string xml)
        {
            try
            {
                var doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(xml);
                return doc.DocumentElement.InnerXml;
            }
            catch (Exception e)
            {
                throw new RulesLibraryException("An error occurred trying to convert transform result to XML.", e);
            }
        }

        /// <summary>
        /// Transform the provided XML with the supplied transform.
        /// </summary>
        /// <param name="source">The XML to transform</param>
        /// <param name="transform">The transform to apply to the source</param>
        /// <param name="commands">Optional - needed if the transform needs access to codebehind code.</param>
        /// <param name="args">Optional - arguments for the transform</param>
        /// <param name="useDocument">Optional - Indicates whether the document() function should be allowed in the transform</param>
        /// <returns></returns>
        internal static string PerformTransform(IXPathNavigable source, XslCompiledTransform transform,
            Commands commands = null, XsltArgumentList args = null, bool useDocument = false)
        {
            // Either path runs through Commands.TryFunction with ERROR_TRANSFORM_EXECUTE as the
            // error message.
            return Commands.TryFunction(() =>
            {
                // When document() is allowed, the source is reread through an XmlReader and a
                // qRulesXmlResolver is supplied at run time to resolve document() URIs.
                if(useDocument)
                {
                    return PerformTransformInnerWithDocument(source, transform, args, commands);
                }
                return PerformTransformInner(source, transform, args);
            }, ERROR_TRANSFORM_EXECUTE);
        }

        /// <summary>
        /// Perform the transform with allowing document() to function, this 
        /// is done as follows: http://stackoverflow.com/questions/2769534/xsltransform-issue-document-calls
        /// </summary>
        /// <param name="source">The xml to transform</param>
        /// <param name="transform">The transform to apply</param>
        /// <param name="args">Any arguments for the transform</param>
        /// <param name="commands">Can be used if the transform requires any access to codebehind code</param>
        /// <returns></returns>
        private static string PerformTransformInnerWithDocument(IXPathNavigable source, XslCompiledTransform transform,
            XsltArgumentList args, Commands commands)
        {
            var sb = new StringBuilder();
            // The source is serialized to its outer XML, encoded as UTF-8 and reread, so the
            // transform receives a fresh reader instead of the navigator.
            var bytes = Encoding.UTF8.GetBytes(source.CreateNavigator().OuterXml);
            using (var stream = new MemoryStream(bytes))
            {
                using (var xmlReader = XmlReader.Create(stream))
                {
                    // Writing with the stylesheet's OutputSettings carries its indentation,
                    // declaration and method choices into the text result.
                    using (var xmlWriter = XmlWriter.Create(sb, transform.OutputSettings))
                    {
                        // This resolver serves document() calls while the stylesheet runs; it is
                        // separate from the resolver used at compile time.
                        transform.Transform(xmlReader, args, xmlWriter, new HelperCode.qRulesXmlResolver(commands));
                    }
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Perform the transform without allowing document() to work
        /// </summary>
        /// <param name="source">The xml to transform</param>
        /// <param name="transform">The transform to apply</param>
        /// <param name="args">Any arguments for the transform</param>
        /// <returns></returns>
        private static string PerformTransformInner(IXPathNavigable source, XslCompiledTransform transform,
            XsltArgumentList args)
        {
            // Writes through the stylesheet's own output settings into an in-memory string, with
            // no resolver supplied for the run.
            using (var writer = new StringWriter())
            {
                transform.Transform(source, args, writer);
                return writer.ToString();
            }
        }

        /// <summary>
        /// Compiles a stylesheet document. Scripts are never enabled, and document() follows
        /// useDocument. Any failure, including invalid XSLT, is rethrown with ERROR_LOAD_XSL and
        /// the original exception attached.
        /// </summary>
        internal static XslCompiledTransform GetTransform(IXPathNavigable transformXml, Commands commands = null, bool useDocument = false)
        {
            try
            {
                var transform = new XslCompiledTransform();
                // The first argument enables document(); the second, left false, would enable
                // embedded script blocks.
                var loadSettings = new XsltSettings(useDocument, false);
                XmlResolver xmlResolver;
                // Includes and imports resolve through the standard URL resolver when no commands
                // object is given, and otherwise through a qRulesXmlResolver built on it.
                if (commands == null)
                {
                    xmlResolver = new XmlUrlResolver();
                }
                else
                {
                    xmlResolver = new qRulesXmlResolver(commands);
                }

                // http://stackoverflow.com/questions/16709133/xsl-include-doesnt-work-in-debug-mode
                transform.Load(transformXml, loadSettings, xmlResolver);

                return transform;
            }
            catch (Exception e)
            {
                throw new RulesLibraryException(ERROR_LOAD_XSL, e);
            }
        }
        #endregion PerformTransform
        #region View Pre-Transform
        
        // Pre-XSLT for all view XSLTs in QRules
        private const string ViewPreTransformString =
            @"<?xml version='1.0' encoding='utf-8'?>
<xsl:stylesheet version='1.0'
 xmlns:xsl='http://www.w3.org/1999/XSL/Transform'
    xmlns:msxsl='urn:schemas-microsoft-com:xslt' exclude-result-prefixes='msxsl'
  	xmlns:xd='http://schemas.microsoft.com/office/infopath/2003'
                xmlns:out='output.xsl'
>
  <xsl:output method='xml' indent='yes'/>
  <xsl:namespace-alias stylesheet-prefix='out' result-prefix='xsl' />

  <xsl:param name='ReadOnly' select='true()' />

  <!-- Open and close brace for attribute values-->
  <xsl:variable name='OBrace' select='&quot;{&quot;' />
  <xsl:variable name='CBrace' select='&quot;}&quot;' />

  <xsl:template match='@*'>
    <xsl:attribute name='{name()}'>
      <xsl:value-of select='.'/>
    </xsl:attribute>
  </xsl:template>

  <xsl:template match='node()'>
    <xsl:copy>
      <xsl:apply-templates select='@* | node()'/>
    </xsl:copy>
  </xsl:template>

  <xsl:template name='Disable'>
    <xsl:if test='$ReadOnly'>
      <xsl:attribute name='disabled'>disabled</xsl:attribute>
    </xsl:if>
  </xsl:template>

  <!-- Case 36622 Change the output method to xml so results can be processed as XML -->
  <xsl:template match='xsl:output'>
    <xsl:copy>
      <xsl:apply-templates select='@*' />
      <xsl:attribute name='method'>xml</xsl:attribute>
    </xsl:copy>
  </xsl:template>

  <xsl:template match='head'>
    <xsl:copy>
      <xsl:apply-templates select='@* | node()' />
      <style controlStyle='controlStyle'>
        body * {
        box-sizing: border-box;
        -moz-box-sizing: border-box;
        -webkit-box-sizing: border-box;
        overflow: hidden;
        height: auto !important;
        }
      </style>
    </xsl:copy>
  </xsl:template>

  <!-- plainMultiline values need to be left unescaped -->
  <xsl:template match='span//xsl:value-of[not(contains(@select, &apos;plainMultiline&apos;))]/@disable-output-escaping' />

  <!-- ========================================================================= -->
  <!-- Rule to handle text boxes -->

  <xsl:template match='span[@xd:xctname = &quot;PlainText&quot;]'>
    <out:if test='1'>
      <xsl:choose>
        <xsl:when test='$ReadOnly'>
          <xsl:call-template name='ReadOnlyTextBox' />
        </xsl:when>
        <xsl:otherwise>
          <xsl:call-template name='TextBox' />
        </xsl:otherwise>
      </xsl:choose>
    </out:if>
  </xsl:template>

  <xsl:template name='TextBox'>
    <input type='text'>
      <xsl:attribute name='value'>
        <xsl:choose>
          <xsl:when test='@xd:binding'>
            <xsl:value-of select='concat($OBrace, @xd:binding, $CBrace)' />
          </xsl:when>
          <xsl:otherwise />
        </xsl:choose>
      </xsl:attribute>
      <xsl:apply-templates select='@*[name() != &quot;value&quot;]'/>
    </input>
  </xsl:template>

  <xsl:template name='ReadOnlyTextBox'>
    <xsl:copy>
      <xsl:apply-templates select='@*[not(name() = &quot;contentEditable&quot;)] | node()' />
      <!-- Prevent boxes from squishing -->
      <xsl:text>&#xA0;</xsl:text>
    </xsl:copy>
  </xsl:template>

  <!-- Disable dropdowns, radios, checkboxes, buttons, and date pickers-->
  <xsl:template match='select | 
                       input[@type = &quot;radio&quot; or @type = &quot;checkbox&quot; or @type = &quot;button&quot;] |
                       span[@xd:xctname = &quot;DTPicker_DTText&quot;]'>
    <xsl:copy>
      <xsl:call-template name='Disable' />
      <xsl:apply-templates select='@* | node()' />
    </xsl:copy>
  </xsl:template>

  <xsl:template name='ReplaceParts'>
    <xsl:param name='value' />
    <xsl:param name='replacements' />

    <xsl:if test='$value != &quot;&quot;'>
      <xsl:variable name='match' select='msxsl:node-set($replacements)/*[contains($value, @from)]' />

      <xsl:choose>
        <xsl:when test='$match'>
          <xsl:call-template name='ReplaceParts'>
            <xsl:with-param name='value' select='substring-before($value, $match/@from)' />
            <xsl:with-param name='replacements' select='$replacements' />
          </xsl:call-template>
          <xsl:value-of select='$match[1]/@to'/>
          <xsl:call-template name='ReplaceParts'>
            <xsl:with-param name='value' select='substring-after($value, $match/@from)' />
            <xsl:with-param name='replacements' select='$replacements' />
          </xsl:call-template>
        </xsl:when>
        <xsl:otherwise>
          <xsl:value-of select='$value' />
        </xsl:otherwise>
      </xsl:choose>

    </xsl:if>
  </xsl:template>

  <xsl:template match='select[following-sibling::*[1][self::span and @xd:xctname = &apos;PlainText&apos;]]/@style[contains(., &quot;VISIBILITY:&quot;)]'>
    <xsl:attribute name='style'>
      <xsl:call-template name='ReplaceParts'>
        <xsl:with-param name='value' select='.' />
        <xsl:with-param name='replacements'>
          <r from='VISIBILITY:hidden;' to='display: none;' />
          <r from='VISIBILITY: hidden;' to='display: none;' />
        </xsl:with-param>
      </xsl:call-template>
    </xsl:attribute>
  </xsl:template>

  <!-- Prevent the placeholder textbox for comboboxes from being hidden -->
  <xsl:template match='span[preceding-sibling::*[1][self::select] and @xd:xctname = &apos;PlainText&apos;]/xsl:attribute[@name = &apos;style&apos;]'>
    <out:attribute name='{@name}'>
      <xsl:call-template name='ReplaceParts'>
        <xsl:with-param name='value' select='.' />
        <xsl:with-param name='replacements'>
          <r from='POSITION:absolute;' />
          <r from='WIDTH:0px;' />
        </xsl:with-param>
      </xsl:call-template>
    </out:attribute>
  </xsl:template>

  <!-- Omit datepicker buttons and repeating table add item buttons -->
  <xsl:template match='button[@xd:xctname = &quot;DTPicker_DTButton&quot;] | *[@xd:action = &quot;xCollection::insert&quot;]' />

  <xsl:template match='object[@xd:xctname = &quot;inkpicture&quot;]'>
    <xsl:if test='@xd:binding != &quot;&quot;'>
      <out:if test='1'>
        <img src='{@src}' style='{@style}' />
      </out:if>
    </xsl:if>
  </xsl:template>

  <xsl:template match='*[@xd:xctname = &quot;FileAttachment&quot;]'>
    <out:if test='1'>
      <xsl:copy>
        <xsl:apply-templates select='@*'/>
      </xsl:copy>
    </out:if>
  </xsl:template>

</xsl:stylesheet>
";

        /// <summary>
        /// Holds the compiled pre-transform; it stays null until ViewPreTransform is first read.
        /// </summary>
        private static XslCompiledTransform m_viewPreTransform;

        /// <summary>
        /// Compiles the embedded stylesheet on first use and reuses it afterwards. It copies a view
        /// stylesheet nearly unchanged, except that it forces xsl:output to xml and adds a
        /// box-sizing style to head. It turns plain-text spans into inputs or read-only copies,
        /// disables selects, radios, checkboxes, buttons and date fields, and drops date picker and
        /// insert buttons. The out prefix is aliased to xsl, so out:if becomes xsl:if in the
        /// output. LoadTransform passes no arguments, so ReadOnly keeps its default of true.
        /// </summary>
        private static XslCompiledTransform ViewPreTransform
        {
            get
            {
                if (m_viewPreTransform == null)
                {
                    // Compiled with no commands, so includes resolve through XmlUrlResolver, and
                    // document() stays disabled.
                    m_viewPreTransform = GetTransform(ViewPreTransformString.ToXmlDocument());
                }

                return m_viewPreTransform;
            }
        }

        #endregion View Pre-Transform
    }
}
