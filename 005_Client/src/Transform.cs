/*
 * Implements the transform command. It resolves a source node, taken from a data source or a
 * template file, and a destination node. It then compiles the named XSLT, runs it over the source
 * and writes the text result into the destination as XML nodes, a string or a base64 attachment.
 * Execute gathers the settings into a TransformCommandParameters object that flows through
 * PerformTransform, which normalizes and validates them, and then through TrySetResult, which
 * writes the output using the chosen placement. Loading can run a view stylesheet through a
 * built-in pre-transform first and can cache compiled transforms in a static dictionary, and
 * output text is cleaned of stray or duplicate xmlns declarations before it is stored.
 */
using Norrevik.Tools.RulesLibrary.HelperCode;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Xsl;
using System.Xml.XPath;
using System.Text.RegularExpressions;
using System.IO;

namespace Norrevik.Tools.RulesLibrary
{
    class Transform : CommandStarter
    {
        /// <summary>
        /// Carries everything from Execute through PerformTransform to SetTransformResult.
        /// PerformTransform overwrites ProduceStringResult and Format in place, so the writer sees
        /// the normalized values rather than the raw parameters.
        /// </summary>
        internal class TransformCommandParameters
        {
            internal XslCompiledTransform Transform { get; set; }
            internal XPathNavigator SourceNode { get; set; }
            internal XPathNavigator DestNode { get; set; }
            internal bool ProduceStringResult { get; set; }
            /// <summary>
            /// With xml format, places the children of the result's root element instead of the
            /// root element itself.
            /// </summary>
            internal bool ExcludeRoot { get; set; }
            internal string Format { get; set; }
            /// <summary>
            /// Only read for base64 output, where validation requires it to be non-empty.
            /// </summary>
            internal string ResultFilename { get; set; }
            internal Placement Placement { get; set; }
            internal bool UseDocument { get; set; }
        }

        /// <summary>
        /// Position of the result relative to existing content. For xml output it positions nodes
        /// among the destination's children, for string output it sets the concatenation order, and
        /// base64 output ignores it.
        /// </summary>
        internal enum Placement
        {
            Append,
            Prepend,
            Replace
        }

        #region protected overrides

        /// <summary>
        /// Names of the command's own parameters, looked up through Commands.GetParamValue and
        /// GetBoolParamValue in Execute.
        /// </summary>
        const string TRANSFORM_XSLTFILE = "xsltfile";
        const string TRANSFORM_TOSTRING = "tostring";
        const string TRANSFORM_EXCLUDE_ROOT = "excluderoot";
        const string TRANSFORM_RESULT_FILENAME = "resultfilename";
        const string TRANSFORM_PLACEMENT = "placement";
        const string TRANSFORM_USE_DOCUMENT = "usedocument";
        const string TRANSFORM_SET_RESULT = "setresult";

        const string NL = "\r\n";
        const string TAB = "\t";

        const string TRANSFORM_ERROR_FAILED_TO_SELECT_SOURCE = "Failed to select the source node.";
        const string TRANSFORM_ERROR_FAILED_TO_SELECT_DESTINATION = "Failed to select the destination node.";
        const string TRANSFORM_ERROR_FAILED_TO_SELECT_TRANSFORM = "Failed to open specified xslt file";
        const string ERROR_SOURCE_CONFLICT = "/sourceds and /sourcefile cannot both be specified.";

        /// <summary>
        /// Accepted placement words; GetPlacement lowercases its input before comparing, so any
        /// casing matches.
        /// </summary>
        const string PLACEMENT_APPEND = "append";
        const string PLACEMENT_PREPEND = "prepend";
        const string PLACEMENT_REPLACE = "replace";

        /// <summary>
        /// A new set is built on every read, and the initializer's {name, description} pair goes
        /// through QRulesParameterSet.Add(string, string).
        /// </summary>
        protected override IEnumerable<QRulesParameter> RequiredParameters
        {
            get
            {
                return new QRulesParameterSet 
                {
                    { TRANSFORM_XSLTFILE, "Resource file name of XSL transform" }
                };
            }
        }

        /// <summary>
        /// The defaults mentioned in these descriptions match what Execute passes: false for the
        /// booleans and replace for placement, while both paths fall back to "/".
        /// </summary>
        protected override IEnumerable<QRulesParameter> OptionalParameters
        {
            get
            {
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
                    { TRANSFORM_RESULT_FILENAME, "The filename to use for the resulting file when using the base64 format" },
                    { TRANSFORM_PLACEMENT, "Location to place the transform result in the destination node. Possible values are: replace, prepend, append (default is replace)" },
                    { TRANSFORM_USE_DOCUMENT, "(boolean, false by default) Allow using the document() function in the XSLT." },
                    { TRANSFORM_SET_RESULT, "(boolean, false by default) Set the transform result to the qRules Result field." }
                };
            }
        }

        /// <summary>
        /// Reads all parameters first, then resolves the source and destination nodes, loads the
        /// XSLT and builds the parameter bundle. An invalid placement throws from GetPlacement
        /// inside that initializer, before any transform runs. Only a RulesLibraryException raised
        /// while writing the result becomes a Failed CommandResult; exceptions from node lookup,
        /// loading, validation or the transform itself leave this method uncaught.
        /// </summary>
        protected override ICommandResult Execute()
        {
            string xsltfile = Commands.GetParamValue(TRANSFORM_XSLTFILE);
            string sourceDsName = Commands.GetParamValue(PARAM_SOURCEDS);
            // An absent path falls back to "/", so the source root is transformed.
            string sourcePath = Commands.GetParamValue(PARAM_SOURCEPATH, "/");
            string sourceFile = Commands.GetParamValue(PARAM_SOURCEFILE);
            string targetDsName = Commands.GetParamValue(PARAM_DESTDS);
            string targetPath = Commands.GetParamValue(PARAM_DESTPATH, "/");
            string format = Commands.GetParamValue(PARAM_FORMAT);
            string resultFilename = Commands.GetParamValue(TRANSFORM_RESULT_FILENAME);
            // A format of string or base64 forces this to true later in DetermineToString,
            // whatever value is passed here.
            bool toString = Commands.GetBoolParamValue(TRANSFORM_TOSTRING, false);
            bool excludeRoot = Commands.GetBoolParamValue(TRANSFORM_EXCLUDE_ROOT, false);
            string placement = Commands.GetParamValue(TRANSFORM_PLACEMENT, PLACEMENT_REPLACE);
            bool useDocument = Commands.GetBoolParamValue(TRANSFORM_USE_DOCUMENT, false);
            bool setResult = Commands.GetBoolParamValue(TRANSFORM_SET_RESULT, false);

            // Either the template file or the named data source feeds the transform. Giving both
            // throws ERROR_SOURCE_CONFLICT here, before the destination is looked up.
            XPathNavigator sourceNode = Commands.GetValidNode(
                GetTransformSourceDs(sourceDsName, sourceFile),
                sourcePath,
                TRANSFORM_ERROR_FAILED_TO_SELECT_SOURCE);
            XPathNavigator destNode = Commands.GetValidNode(
                Commands.GetDataSource(targetDsName),
                targetPath,
                TRANSFORM_ERROR_FAILED_TO_SELECT_DESTINATION);

            LoadTransformOptions options = new LoadTransformOptions { UseDocument = useDocument };
            // useCache is left at false, so the XSLT file is read and compiled on every run. This
            // instance is the Commands used to build the resolver.
            var transform = GetTransform(xsltfile, this, options);
            var p = new TransformCommandParameters
            {
                Transform = transform,
                SourceNode = sourceNode,
                DestNode = destNode,
                ProduceStringResult = toString,
                ExcludeRoot = excludeRoot,
                Format = format,
                ResultFilename = resultFilename,
                Placement = GetPlacement(placement),
                UseDocument = useDocument
            };

            // Produces the transformed, namespace-cleaned text; nothing has been written to the
            // destination yet.
            string result = PerformTransform(p, this);
            // The command's Result carries the transform output only when setresult is true.
            // Otherwise it is empty, in the failed case as well.
            string resultParameterValue = setResult ? result : string.Empty;
            try
            {
                TrySetResult(p, result);
            }
            catch (RulesLibraryException e)
            {
                // The failure is returned rather than thrown and still carries
                // resultParameterValue.
                return CommandResult.Failed.WithException(e).WithResult(resultParameterValue);
            }
            return CommandResult.Succeeded.WithResult(resultParameterValue);
        }

        /// <summary>
        /// Runs SetTransformResult inside Commands.DisableAutoUpdate, with ERROR_SET_RESULT as the
        /// message given to TryAction. Execute catches RulesLibraryException coming out of this
        /// call.
        /// </summary>
        private static void TrySetResult(TransformCommandParameters parameters, string result)
        {
            Commands.DisableAutoUpdate(() =>
            {
                Commands.TryAction(() => { SetTransformResult(parameters, result); }, ERROR_SET_RESULT);
            });
        }

        /// <summary>
        /// Maps the placement text case-insensitively, so "Prepend" gives Placement.Prepend.
        /// Anything other than append, prepend or replace throws, and the message lists the allowed
        /// words.
        /// </summary>
        private Placement GetPlacement(string placement)
        {
            switch (placement.ToLowerInvariant())
            {
                case PLACEMENT_APPEND: return Placement.Append;
                case PLACEMENT_PREPEND: return Placement.Prepend;
                case PLACEMENT_REPLACE: return Placement.Replace;
                default:
                    throw new RulesLibraryException(
                        "Invalid placement value: {0}. Allowed values are: {1}, {2}, {3}",
                        placement,
                        PLACEMENT_APPEND,
                        PLACEMENT_PREPEND,
                        PLACEMENT_REPLACE);
            }
        }

        /// <summary>
        /// sourcefile takes priority. If it is set, sourceds must be empty and the file is loaded
        /// instead of any data source. If sourcefile is null or empty, sourceDsName goes to
        /// GetDataSource as is, even when it is empty too.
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
            else
            {
                return Commands.GetDataSource(sourceDsName);
            }
        }

        /// <summary>
        /// Parses the template file with no XmlResolver, so external DTDs and entities are not
        /// fetched. Any failure, including a missing file, becomes a RulesLibraryException that
        /// keeps only the original message text.
        /// </summary>
        private static XPathNavigator LoadXmlTemplateFile(string sourceFile)
        {
            try
            {
                XmlDocument sourceFileTransform = new XmlDocument();
                sourceFileTransform.XmlResolver = null;
                sourceFileTransform.Load(Commands.GetTemplateFile(sourceFile));
                return sourceFileTransform.CreateNavigator();
            }
            catch (Exception e)
            {
                throw new RulesLibraryException("Error: Failed to load the specified file. Error: " + e.Message);
            }
        }

        #endregion private

        #region transform loader

        /// <summary>
        /// Overload with no Commands instance: compiling then uses an XmlUrlResolver for includes
        /// and imports, and caching stays off.
        /// </summary>
        internal static XslCompiledTransform GetTransform(string fileName, LoadTransformOptions options = null)
        {
            return GetTransform(fileName, null, options);
        }

        /// <summary>
        /// A null options value means LoadTransformOptions.Default, which is not a view and has
        /// document() off. With useCache false the stylesheet is loaded and compiled on each call.
        /// With true, a compiled transform is looked up by file name, IsView and UseDocument, and a
        /// miss loads it and stores it. Only the cached path turns an IOException from reading the
        /// file into TRANSFORM_ERROR_FAILED_TO_SELECT_TRANSFORM.
        /// </summary>
        internal static XslCompiledTransform GetTransform(string fileName, Commands commands, LoadTransformOptions options = null, bool useCache = false)
        {
            LoadTransformOptions loadOptions = options ?? LoadTransformOptions.Default;
            // The key has no Commands part, so a cached entry reflects whatever the first caller's
            // resolver supplied while compiling.
            var properties = new TransformProperties(fileName, loadOptions.IsView, loadOptions.UseDocument);

            if (!useCache)
            {
                return LoadTransform(fileName, loadOptions.IsView, loadOptions.UseDocument, commands);
            }
            else
            {
                XslCompiledTransform transform;
                if (!XslTransforms.TryGetValue(properties, out transform))
                {
                    try
                    {
                        transform = LoadTransform(fileName, loadOptions.IsView, loadOptions.UseDocument, commands);
                        XslTransforms.Add(properties, transform);
                    }
                    catch (System.IO.IOException)
                    {
                        throw new RulesLibraryException(TRANSFORM_ERROR_FAILED_TO_SELECT_TRANSFORM);
                    }
                }
                return transform;
            }
        }

        /// <summary>
        /// Static cache shared by every instance and filled only by GetTransform with useCache
        /// true. Entries are never removed.
        /// </summary>
        static readonly Dictionary<TransformProperties, XslCompiledTransform> XslTransforms = new Dictionary<TransformProperties, XslCompiledTransform>(TransformProperties.Comparer);

        /// <summary>
        /// Reads the XSLT from the template file with no XmlResolver. For a view, the stylesheet is
        /// first rewritten by ViewPreTransform, re-parsed into a document and has its function
        /// names adjusted, and only then is it compiled.
        /// </summary>
        private static XslCompiledTransform LoadTransform(string fileName, bool isView, bool useDocument, Commands commands = null)
        {
            XmlDocument transformDoc = new XmlDocument();
            transformDoc.XmlResolver = null;
            transformDoc.Load(Commands.GetTemplateFile(fileName));

            if (isView)
            {
                transformDoc = PerformTransform(transformDoc, ViewPreTransform).ToXmlDocument();
                FixFunctions(transformDoc);
            }

            return GetTransform(transformDoc, commands, useDocument);
        }

        /// <summary>
        /// In attribute values only, rewrites prefixed calls ':get-DOM()' and ':get-UserName()' to
        /// ':getDOM()' and ':getUserName()'. For example, select="x:get-DOM()/a" becomes
        /// select="x:getDOM()/a". Text nodes and unprefixed forms are left alone.
        /// </summary>
        private static void FixFunctions(XmlDocument doc)
        {
            foreach (XmlNode node in doc.SelectNodes("//@*[contains(., ':get-DOM()') or contains(., ':get-UserName()')]"))
            {
                node.InnerText = node.InnerText.Replace(":get-DOM()", ":getDOM()")
                                               .Replace(":get-UserName()", ":getUserName()");
            }
        }

        #endregion transform loader

        /// <summary>
        /// Order matters. Tostring is settled from the format before the format is defaulted from
        /// tostring. The pair is then checked against the destination and the stylesheet, and only
        /// after that does the XSLT run, so a bad combination fails before the source is touched.
        /// For example, format base64 with tostring false ends as tostring true and format base64.
        /// </summary>
        internal static string PerformTransform(TransformCommandParameters parameters, Commands commands)
        {
            parameters.ProduceStringResult = DetermineToString(parameters.Format, parameters.ProduceStringResult);
            parameters.Format = DetermineFormat(parameters.Format, parameters.ProduceStringResult);
            ValidateTransformSettings(parameters);
            string result = Transform.PerformTransform(parameters.SourceNode, parameters.Transform, commands, useDocument: parameters.UseDocument);
            // The cleanup happens here, so both the stored value and the setresult output are the
            // cleaned text.
            result = FixNamespaces(result);
            return result;
        }

        /// <summary>
        /// A null format falls back to string or xml according to tostring. A given format is kept
        /// verbatim, so "XML" passes validation but then hits the invalid-format error in
        /// SetTransformResult.
        /// </summary>
        private static string DetermineFormat(string format, bool toString)
        {
            return format ?? (toString ? "string" : "xml");
        }

        /// <summary>
        /// The check is case-sensitive: only "string" or "base64" force true. Any other format,
        /// including null or "xml", keeps the caller's value, so format xml with tostring true
        /// still counts as a string result during validation.
        /// </summary>
        private static bool DetermineToString(string format, bool toString)
        {
            bool newToString = new string[] { "string", "base64" }.Any(f => f.Equals(format));
            return newToString ? true : toString;
        }

        /// <summary>
        /// Checks these rules in order. A string result may not target the root. An XML result
        /// needs an element or root destination, and it needs omit-xml-declaration unless
        /// excluderoot is set. Base64 needs a non-empty resultfilename. For example, tostring false
        /// with an attribute as the destination fails the second rule.
        /// </summary>
        private static void ValidateTransformSettings(TransformCommandParameters parameters)
        {
            bool isRoot = parameters.DestNode.NodeType == XPathNodeType.Root;
            if (parameters.ProduceStringResult && isRoot)
            {
                throw new RulesLibraryException(ERROR_TOSTRING_ON_ROOT);
            }
            bool mayProduceXml = parameters.DestNode.NodeType == XPathNodeType.Element || isRoot;
            if (!parameters.ProduceStringResult && !mayProduceXml)
            {
                throw new RulesLibraryException(ERROR_NOT_TOSTRING_NON_ELEMENT);
            }
            // Reads omit-xml-declaration from the compiled stylesheet's own xsl:output settings.
            if (!parameters.ProduceStringResult && 
                parameters.Transform.OutputSettings.OmitXmlDeclaration == false &&
                parameters.ExcludeRoot == false)
            {
                throw new RulesLibraryException(ERROR_OMIT_XML_DECLARATION);
            }
            // Format cannot be null here because DetermineFormat has already run.
            if (parameters.Format.Equals("base64") && string.IsNullOrEmpty(parameters.ResultFilename))
            {
                throw new RulesLibraryException("resultfilename cannot be blank if format is base64");
            }
        }

        const string ERROR_TOSTRING_ON_ROOT = "The tostring argument cannot be 'true' when the destination node is a root node.";
        const string ERROR_NOT_TOSTRING_NON_ELEMENT = "The tostring argument must be 'true' when the destination node is a non-element.";
        const string ERROR_TRANSFORM_EXECUTE = "An error occurred applying the XSL transform.";
        const string ERROR_SET_RESULT = "An error occurred setting the result of the transform.";
        const string ERROR_LOAD_XSL = "An error occurred loading the XSL transform.";
        const string ERROR_OMIT_XML_DECLARATION = "The XSL omit-xml-declaration option must be set unless the tostring or excluderoot option is specified as true.";

        /// <summary>
        /// Writes according to the normalized Format. With xml, the result is parsed and its nodes
        /// are placed. With string, the text is combined with the destination's current value by
        /// placement. With base64, the value is replaced by the encoded attachment and placement is
        /// ignored. Any other format text throws.
        /// </summary>
        private static void SetTransformResult(TransformCommandParameters parameters, string value)
        {
            XPathNavigator dest = parameters.DestNode;
            switch (parameters.Format)
            {
                case "xml":
                    AddNodeContent(dest, parameters.Placement, GetResultNodes(value, parameters.ExcludeRoot));
                    break;
                case "string":
                    Commands.SetNodeValue(parameters.DestNode,
                                          GetNewValue(dest.Value, parameters.Placement, value));
                    break;
                case "base64":
                    Commands.SetNodeValue(parameters.DestNode, EncodeBase64.EncodeAttachment(parameters.ResultFilename, value));
                    break;
                default:
                    throw new RulesLibraryException("Invalid format value: " + parameters.Format);
            }
        }

        /// <summary>
        /// Append and Prepend are handled explicitly; Replace and any other value fall through to
        /// removing the existing children and then appending.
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
                default:
                    ReplaceNodeContent(destNode, newNodes);
                    break;
            }
        }

        private static void ReplaceNodeContent(XPathNavigator destNode, IEnumerable<XPathNavigator> newNodes)
        {
            Commands.RemoveChildren(destNode);
            Commands.AppendNodes(destNode, newNodes);
        }

        /// <summary>
        /// Each new node is inserted before the original first child, which keeps its position, so
        /// order is kept: new [x, y] into children [c] gives x, y, c. Because node() also matches
        /// text and comments, only a destination with no children at all falls back to appending.
        /// </summary>
        private static void PrependNodeContent(XPathNavigator destNode, IEnumerable<XPathNavigator> newNodes)
        {
            XPathNavigator firstChild = destNode.SelectSingleNode("node()");
            if (firstChild == null)
            {
                Commands.AppendNodes(destNode, newNodes);
                return;
            }

            foreach (XPathNavigator node in newNodes)
            {
                firstChild.InsertBefore(node);
            }
        }

        /// <summary>
        /// Parses the whole result, which must therefore be one well-formed document with a single
        /// root element. It selects either the top-level nodes or, with excludeRoot, the children
        /// of the root element. For example, "&lt;r&gt;&lt;a/&gt;&lt;b/&gt;&lt;/r&gt;" gives [r]
        /// normally and [a, b] with excludeRoot.
        /// </summary>
        private static IEnumerable<XPathNavigator> GetResultNodes(string value, bool excludeRoot)
        {
            return Commands.TryFunction(() =>
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(value);
                string xpath = (excludeRoot ? "/*" : "") + "/node()";
                return doc.CreateNavigator().Select(xpath).OfType<XPathNavigator>();
            }, "An error occurred trying to process the result as XML.");
        }

        /// <summary>
        /// Text placement, with old "ab" and new "X": Prepend gives "Xab", Append gives "abX", and
        /// Replace or anything else gives "X".
        /// </summary>
        private static string GetNewValue(string oldValue, Placement placement, string newValue)
        {
            switch(placement)
            {
                case Placement.Prepend: return newValue + oldValue;
                case Placement.Append: return oldValue + newValue;
                default: return newValue;
            }
        }

      
        /// <summary>
        /// Matches a whole xmlns:xmlns="..." attribute so that FixNamespaces can delete it.
        /// </summary>
        private static Regex XmlnsFixRegex = new Regex("xmlns:xmlns=\"[^\"]*\"");
        /// <summary>
        /// Captures a default xmlns="..." declaration and the text after it, up to a second
        /// xmlns="..." before any '&gt;'. Replacing with $1 keeps the first declaration and drops
        /// the second.
        /// </summary>
        private static Regex RegexRemoveDoubleXmlns = new Regex("(xmlns=\"[^\"]*\"[^>]*)xmlns=\"[^\"]*\"");

        /// <summary>
        /// Removes every xmlns:xmlns declaration, then repeats the duplicate removal until no match
        /// is left, because one pass only handles non-overlapping pairs. For example, &lt;a
        /// xmlns="u1" b="1" xmlns="u2"&gt; becomes &lt;a xmlns="u1" b="1" &gt;. A null value throws
        /// at Contains.
        /// </summary>
        internal static string FixNamespaces(string value)
        {
            if (value.Contains(@"xmlns:xmlns"))
            {
                value = XmlnsFixRegex.Replace(value, "");
            }
            while(RegexRemoveDoubleXmlns.IsMatch(value))
            {
                value = RegexRemoveDoubleXmlns.Replace(value, "$1");
            }
            return value;
        }

        private static string RemoveRoot(string xml)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(xml);
                return doc.DocumentElement.InnerXml;
            }
            catch(Exception e)
            {
                throw new RulesLibraryException("An error occurred trying to convert transform result to XML.", e);
            }
        }

        /// <summary>
        /// Returns the serialized output as text. With useDocument it takes the resolver path so
        /// that document() calls go through commands; otherwise the plain path is used. Failures
        /// are routed through TryFunction with ERROR_TRANSFORM_EXECUTE.
        /// </summary>
        internal static string PerformTransform(IXPathNavigable source, XslCompiledTransform transform, Commands commands = null, XsltArgumentList args = null, bool useDocument = false)
        {
            return Commands.TryFunction(() =>
                useDocument ? PerformTransformInnerWithDocument(source, transform, args, commands) : PerformTransformInner(source, transform, args),
                ERROR_TRANSFORM_EXECUTE);
        }

        /// <summary>
        /// Serializes the source to UTF-8 bytes and reads them back through an XmlReader. Output is
        /// written to a StringBuilder using the stylesheet's xsl:output settings, and a
        /// qRulesXmlResolver built from commands handles document() lookups.
        /// </summary>
        private static string PerformTransformInnerWithDocument(IXPathNavigable source, XslCompiledTransform transform, XsltArgumentList args, Commands commands)
        {
            StringBuilder builder = new StringBuilder();
            byte[] bytes = Encoding.UTF8.GetBytes(source.CreateNavigator().OuterXml);
            using (var stream = new MemoryStream(bytes))
            using (XmlReader sourceReader = XmlReader.Create(stream))
            using (XmlWriter resultWriter = XmlWriter.Create(builder, transform.OutputSettings))
            {
                transform.Transform(sourceReader, args, resultWriter, new qRulesXmlResolver(commands));
            }

            return builder.ToString();
        }

        private static string PerformTransformInner(IXPathNavigable source, XslCompiledTransform transform, XsltArgumentList args)
        {
            using (StringWriter writer = new StringWriter())
            {
                transform.Transform(source, args, writer);
                return writer.ToString();
            }
        }


        /// <summary>
        /// Compiles a stylesheet with document() enabled only on request and embedded script always
        /// disabled. Includes and imports resolve through qRulesXmlResolver when commands is given,
        /// otherwise through XmlUrlResolver. Any compile failure becomes a RulesLibraryException
        /// with ERROR_LOAD_XSL and the original as inner exception.
        /// </summary>
        internal static XslCompiledTransform GetTransform(IXPathNavigable transformXml, Commands commands = null, bool useDocument = false)
        {
            try
            {
                XslCompiledTransform compiledTransform = new XslCompiledTransform();
                XsltSettings settings = new XsltSettings(useDocument, false);
                XmlResolver resolver = commands == null ? new XmlUrlResolver() : new qRulesXmlResolver(commands);
                compiledTransform.Load(transformXml, settings, resolver);
                return compiledTransform;
            }
            catch(Exception e)
            {
                throw new RulesLibraryException(ERROR_LOAD_XSL, e);
            }
        }

        /// <summary>
        /// Rewrites a view stylesheet. It copies everything, forces xsl:output to method xml, adds
        /// a sizing style to head, and emits out: elements as xsl: elements through
        /// namespace-alias. Because LoadTransform passes no arguments, $ReadOnly stays true:
        /// PlainText spans become read-only copies with a trailing no-break space, and selects,
        /// radios, checkboxes, buttons and date text are disabled. It drops date picker buttons and
        /// insert-action elements. It turns hidden visibility into display: none on a select
        /// followed by a PlainText span, and strips POSITION:absolute and WIDTH:0px from that
        /// span's style.
        /// </summary>
        const string ViewPreTransformString = @"<?xml version='1.0' encoding='utf-8'?>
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

        static XslCompiledTransform m_viewPreTransform;

        /// <summary>
        /// Compiled once on first use through the commands-less overload, so it uses XmlUrlResolver
        /// with document() off, and the same instance is reused afterwards.
        /// </summary>
        private static XslCompiledTransform ViewPreTransform
        {
            get
            {
                if (m_viewPreTransform == null)
                {
                    m_viewPreTransform = Transform.GetTransform(ViewPreTransformString.ToXmlDocument());
                }
                return m_viewPreTransform;
            }
        }
    }
}
