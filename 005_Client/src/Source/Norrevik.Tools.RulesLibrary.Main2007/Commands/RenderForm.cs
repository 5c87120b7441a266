/*
 * Renders one or more form views into a single HTML document and returns it either as raw text or
 * as a base64 attachment. Run validates the parameters and picks the views: all views, an
 * &-separated list, or only the current view. RenderViewsToString then runs each view's XSL
 * transform over the data source from GetDataSource(null). The first view's output becomes the
 * document, and the body content of each later view is appended to its body. Empty elements of
 * certain tags then get an empty comment child before the markup is serialized and converted.
 */
using System;
using System.Xml;
using System.Xml.Xsl;
using System.Xml.XPath;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using Norrevik.Tools.RulesLibrary.HelperCode;
using Norrevik.Tools.RulesLibrary.XsltExtensions;

namespace Norrevik.Tools.RulesLibrary
{
    internal class RenderForm : Commands
    {
        private const string RAW = "raw";
        private const string BASE64 = "base64";

        private const string PARAM_ALLVIEWS = "allviews";
        private const string PARAM_VIEWS = "views";
        private const string PARAM_OUTPUT = "output";

        private const string USAGE = @"Usage: RenderForm
	[/views=List of views to render, separated by &]
	[/allviews=(boolean) render all views]
	[/output=Output encoding - Choices are raw (unencoded) or base64 (base64 encoded), base64 by default]
	[/filename=Filename for the output file (only applies when using base64 encoding)]";

        const string ERROR_VIEWS_CONFLICT = "/allviews cannot be true if /views is specified.";
        const string ERROR_OUTPUT_TYPE = "Unknown output type: ";
        const string ERROR_UNKNOWN_VIEW1 = "No view with the name {0} was found.  View names are case sensitive.";

        private static string[] ParamList = PrefixParams(null, PARAM_ALLVIEWS, PARAM_VIEWS, PARAM_OUTPUT, PARAM_FILENAME);

        /// <summary>
        /// Used by GetViewList to split the views parameter.
        /// </summary>
        internal static readonly string[] VIEW_SEPARATOR = new string[] { "&" };

        enum FileOutputType { Raw, Base64, Unknown }

        internal override void Run()
        {
            ValidateParameters(ParamList, USAGE);

            bool outputAllViews = GetBoolParamValue(PARAM_ALLVIEWS, false);
            string viewList = GetParamValue(PARAM_VIEWS, null);
            // Output defaults to base64, and the file name matters only for base64 output.
            string output = GetParamValue(PARAM_OUTPUT, BASE64);
            string fileName = GetParamValue(PARAM_FILENAME, "rendered.htm");

            FileOutputType outputType;
            // Runs before any rendering, so a bad combination fails without transforming anything.
            ValidateRenderParameters(outputAllViews, viewList, output, out outputType);

            var views = GetViewList(outputAllViews, viewList);

            var outputHtml = RenderViewsToString(views);
            var result = ConvertOutput(outputHtml, outputType, fileName);

            SetResult(result);
            SetSuccess(SuccessValue.True);
        }

        static readonly string[] UnallowedEmptyNodes = { "font", "p", "h1", "div", "span", "strong", "em", "b", "i", "object", "select" };
        static readonly string UnallowedNodesList = string.Join(" | ", UnallowedEmptyNodes.Select(v => "//" + v).ToArray());
        /// <summary>
        /// Produces "(//font | //p | ... | //select)[not(node())]", which selects each listed
        /// element that has no child node of any kind, text included.
        /// </summary>
        static readonly string BadEmptyNodeSelector = string.Format("({0})[not(node())]", UnallowedNodesList);

        private void FixEmptyNodes(XmlDocument doc)
        {
            var badNodes = doc.SelectNodes(BadEmptyNodeSelector);
            foreach (XmlNode node in badNodes) {
                // With a child comment the element can't be written in self-closed form such as
                // <div/>, so it is written with a separate end tag.
                node.AppendChild(doc.CreateComment(""));
            }
        }

        private string ConvertOutput(string rendered, FileOutputType outputType, string fileName)
        {
            switch (outputType)
            {
                case FileOutputType.Raw: return rendered;
                // Unknown never reaches the default case from Run, because
                // ValidateRenderParameters throws for it first.
                case FileOutputType.Base64: return Base64.GetBase64Attachment(GetBytes(rendered), fileName);
                default: throw new RulesLibraryException(ERROR_OUTPUT_TYPE + outputType.ToString());
            }
        }

        /// <summary>
        /// Returns the UTF-8 bytes of str preceded by the UTF-8 byte order mark, because
        /// Encoding.GetBytes on its own doesn't emit the preamble.
        /// </summary>
        private static Byte[] GetBytes(string str)
        {
            UTF8Encoding encoding = new System.Text.UTF8Encoding(true);
            byte[] preamble = encoding.GetPreamble();
            byte[] original = encoding.GetBytes(str);
            byte[] final = new byte[preamble.Length + original.Length];
            Array.Copy(preamble, final, preamble.Length);
            Array.Copy(original, 0, final, preamble.Length, original.Length);
            return final;
        }

        private void ValidateRenderParameters(bool allViews, string views, string output, out FileOutputType outputType)
        {
            // An empty views value does not conflict with allviews=true.
            if (allViews && !string.IsNullOrEmpty(views))
            {
                throw new RulesLibraryException(ERROR_VIEWS_CONFLICT);
            }

            outputType = GetOutputType(output);

            if (outputType == FileOutputType.Unknown)
            {
                throw new RulesLibraryException(ERROR_OUTPUT_TYPE + output);
            }
        }

        private FileOutputType GetOutputType(string output)
        {
            // Case-insensitive, so RAW and Base64 are both accepted; anything else maps to
            // Unknown.
            switch(output.ToLowerInvariant())
            {
                case RAW: return FileOutputType.Raw;
                case BASE64: return FileOutputType.Base64;
                default: return FileOutputType.Unknown;
            }
        }

        private string[] GetViewList(bool allViews, string views)
        {
            if (allViews)
            {
                return TemplateUtility.GetAllViewNames(GetManifest());
            }

            if (!string.IsNullOrEmpty(views))
            {
                // Empty entries are dropped: "A&&B" gives A and B, while "&" gives no views at
                // all, which RenderViewsToString then rejects.
                return views.Split(VIEW_SEPARATOR, StringSplitOptions.RemoveEmptyEntries);
            }

            // With neither option set, only the view currently shown is rendered.
            return new[] { GetCurrentView().ViewInfo.Name };
        }

        /// <summary>
        /// Registers extension objects under the namespaces that view stylesheets call, so their
        /// extension functions resolve during the transform.
        /// </summary>
        private static void AddXslExtensions(XsltArgumentList args)
        {
            args.AddExtensionObject("http://schemas.microsoft.com/office/infopath/2003/xslt/xImage", xdImageFunctions.CreateBase64InlineHandler());
            args.AddExtensionObject("http://schemas.microsoft.com/office/infopath/2006/xslt/environment", new xdEnvironment(IsBrowser, IsMobile));
            args.AddExtensionObject("http://schemas.microsoft.com/office/infopath/2003/xslt/xDocument", new xdXDocument(FormHost));
            args.AddExtensionObject("http://schemas.microsoft.com/office/infopath/2003/xslt/Date", new xdDate());
            args.AddExtensionObject("http://schemas.microsoft.com/office/infopath/2003/xslt/Math", new xdMath());
            args.AddExtensionObject("http://schemas.microsoft.com/office/infopath/2003/xslt/formatting", new xdFormattingFunctions());
            args.AddExtensionObject("http://schemas.microsoft.com/office/infopath/2006/xslt/User", new xdUser());
            args.AddExtensionObject("http://schemas.microsoft.com/office/infopath/2006/XPathExtension/ipApp", new ipApp());
        }

        internal string RenderViewsToString(IEnumerable<string> viewNames)
        {
            // Null comes back only when the view list was empty, because the first rendered view
            // always creates the document.
            XmlDocument html = PerformRenderViews(viewNames);
            if (html == null)
            {
                throw new RulesLibraryException("No views were specified to render.");
            }
            FixEmptyNodes(html);
            return html.OuterXml;
        }

        internal static XmlDocument PerformRenderViews(IEnumerable<string> views)
        {
            // One data source and one argument list are reused for every view.
            var data = GetDataSource(null);
            XmlDocument ret = null;

            XsltArgumentList xslArgs = new XsltArgumentList();
            AddXslExtensions(xslArgs);

            // Select is lazy, so an unknown view name throws only when the loop reaches it, inside
            // the try and after earlier views have been transformed. The general catch then makes
            // it the inner exception of a generic render error.
            var viewFileNames = GetViewFileNames(views);

            try
            {
                foreach (var viewFile in viewFileNames)
                {
                    LoadTransformOptions options = new LoadTransformOptions()
                    {
                        IsView = true
                    };

                    var xform = Transform.GetTransform(viewFile, options);

                    var newHtml = Transform.PerformTransform(data, xform, null, xslArgs, false);
                    newHtml = Transform.FixNamespaces(newHtml);

                    // The first view's output is loaded whole and becomes the result; later views
                    // contribute only their body content.
                    if (ret == null)
                    {
                        ret = new XmlDocument();
                        ret.LoadXml(newHtml);
                    }
                    else
                    {
                        IncludeView(ret, newHtml);
                    }
                }
            }
            catch (System.Security.SecurityException)
            {
                // Security failures, whether caught directly here or found nested by
                // HasExceptionAncestorOrSelf below, are reported with the full-trust message and
                // without the original exception.
                throw new RulesLibraryException("An error occurred rendering the form.  The RenderForm command requires full trust.");
            }
            catch (Exception ex)
            {
                if (Utilities.HasExceptionAncestorOrSelf<System.Security.SecurityException>(ex))
                {
                    throw new RulesLibraryException("An error occurred rendering the form.  The RenderForm command requires full trust.");
                }

                // Any other failure keeps the original as the inner exception.
                throw new RulesLibraryException("An error occurred rendering the form.", ex);
            }

            return ret;
        }

        private static IEnumerable<string> GetViewFileNames(IEnumerable<string> views)
        {
            var manifest = GetManifest();

            return views.Select(name =>
            {
                // A null file name means the manifest has no view with that name.
                var ret = TemplateUtility.GetViewFileName(manifest, name);
                if (ret == null)
                {
                    throw new RulesLibraryException(string.Format(ERROR_UNKNOWN_VIEW1, name));
                }

                return ret;
            });
        }

        private static void IncludeView(XmlDocument htmlDoc, string newHtml)
        {
            XmlDocument htmlNew = new XmlDocument();
            htmlNew.LoadXml(newHtml);

            // Both documents are expected to have an html root element with a body child.
            XmlNode bodyPrimary = htmlDoc.SelectSingleNode("/html/body");
            XmlNode bodySecond = htmlNew.SelectSingleNode("/html/body");

            // ImportNode makes a deep copy owned by htmlDoc, so bodySecond's child list isn't
            // changed while it is iterated. The later view's head and anything outside its body
            // are not kept.
            foreach (XmlNode child in bodySecond.ChildNodes)
            {
                bodyPrimary.AppendChild(htmlDoc.ImportNode(child, true));
            }
        }
    }
}
