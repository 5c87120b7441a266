/*
 * Encodes or decodes the `/text` parameter in one of several styles (url, html, uri, uriComponent,
 * sharePointFilename), chosen by `/type`, with url as the default. `Execute` reads the parameters,
 * and `PerformEncodeDecode` routes to a case-sensitive switch for each direction. For url and uri,
 * decoding and url encoding fall back to `Uri` escaping methods when the primary call throws. A
 * `SecurityException` propagates unchanged, while any other exception becomes a failed command
 * result carrying the exception's message.
 */
using System;
using System.Security;
using System.Web;

namespace Norrevik.Tools.RulesLibrary
{
    internal class Encode : CommandStarter
    {
        private const string ENCODE_ERROR = "Could not encode text. Message {0}";
        private const string ENCODE_ERROR_DECODE = "Could not decode text. Message {0}";

        protected override System.Collections.Generic.IEnumerable<QRulesParameter> RequiredParameters
        {
            get
            {
                return new QRulesParameterSet()
                {
                    { "text", "text to encode" }
                };

            }
        }
        protected override System.Collections.Generic.IEnumerable<QRulesParameter> OptionalParameters
        {
            get
            {
                return new QRulesParameterSet()
                {
                    { "decode", "Decodes the text (true | false) Defaults to false" },
                    { PARAM_TYPE, "Encoding type (url | html | uri | uriComponent | sharePointFilename) Defaults to url" },
                };
            }
        }

        protected override ICommandResult Execute()
        {
            var text = Commands.GetParamValue("text", null);
            var decode = Commands.GetBoolParamValue("decode", false);
            var type = Commands.GetParamValue(PARAM_TYPE, PARAM_URL);

            // The error for an unknown `/type` is raised inside this `try`, so it ends up as a
            // failed result, not a thrown error, as long as it is not a `SecurityException`.
            try
            {
                var result = PerformEncodeDecode(text, decode, type);
                return CommandResult.Succeeded.WithResult(result);
            }
            catch (SecurityException)
            {
                // Rethrown with its original stack, so security failures are not folded into the
                // generic failure result below.
                throw;
            }
            catch (Exception ex)
            {
                string errorMessage = decode ? string.Format(ENCODE_ERROR_DECODE, ex.Message) : string.Format(ENCODE_ERROR, ex.Message);
                return CommandResult.Failed.WithError(errorMessage);
            }
        }

        private static string PerformEncodeDecode(string text, bool decode, string type)
        {
            if (!decode)
            {
                return PerformEncode(text, type);
            }

            return PerformDecode(text, type);
        }

        /// <summary>
        /// Url and uri decoding both use `HttpUtility.UrlDecode`, which also turns "+" into a
        /// space. uriComponent uses `Uri.UnescapeDataString`, which leaves "+" alone and has no
        /// fallback. SharePoint filenames can only be encoded.
        /// </summary>
        private static string PerformDecode(string text, string type)
        {
            switch (type)
            {
                case PARAM_URL:
                    return TryDecode(text, DecodeUrl);
                case "html":
                    return DecodeHtml(text);
                case "uri":
                    return TryDecode(text, DecodeUri);
                case "uriComponent":
                    return DecodeUriComponent(text);
                case "sharePointFilename":
                    throw new RulesLibraryException("Decoding SharePoint filenames is not supported.");
                default:
                    throw PrepareTypeParamError(type);
            }
        }

        private static string PerformEncode(string text, string type)
        {
            switch (type)
            {
                case PARAM_URL:
                    return TryEncodeUrl(text);
                case "html":
                    return EncodeHtml(text);
                case "uri":
                    return EncodeUri(text);
                case "uriComponent":
                    return EncodeUriComponent(text);
                case "sharePointFilename":
                    return SharePointCommon.MakeSharePointFileName(text);
                default:
                    throw PrepareTypeParamError(type);
            }
        }

        private static Exception PrepareTypeParamError(string type)
        {
            return new RulesLibraryException("Unknown value for /type parameter: " + type);
        }

        private static string EncodeUriComponent(string text)
        {
            return Uri.EscapeDataString(text);
        }

        /// <summary>
        /// An absolute URI is returned in its normalised, escaped `AbsoluteUri` form. A relative
        /// one is escaped as a URI string. Text that `Uri` cannot parse throws, and `Execute` turns
        /// that into a failed result.
        /// </summary>
        private static string EncodeUri(string text)
        {
            var uri = new Uri(text, UriKind.RelativeOrAbsolute);
            return uri.IsAbsoluteUri ? uri.AbsoluteUri : Uri.EscapeUriString(text);
        }

        /// <summary>
        /// Any exception from `UrlPathEncode` is swallowed and replaced by `Uri.EscapeUriString` on
        /// the same text.
        /// </summary>
        private static string TryEncodeUrl(string text)
        {
            try
            {
                return EncodeUrl(text);
            }
            catch
            {
                return Uri.EscapeUriString(text);
            }
        }

        private static string EncodeUrl(string text)
        {
            string url = HttpUtility.UrlPathEncode(text);
            return url;
        }

        private static string EncodeHtml(string text)
        {
            string html = HttpUtility.HtmlEncode(text);
            return html;
        }

        private static string TryDecode(string text, Func<string, string> decodeOperation)
        {
            try
            {
                return decodeOperation(text);
            }
            catch
            {
                return DecodeAlternate(text);
            }
        }

        /// <summary>
        /// Unescapes repeatedly until a pass changes nothing, which undoes layered encoding. For
        /// example, "%2520" becomes "%20", then " ", and a third pass returns " " unchanged, ending
        /// the loop.
        /// </summary>
        private static string DecodeAlternate(string text)
        {
            string result = text;

            do
            {
                text = result;
                result = Uri.UnescapeDataString(text);
            } while (!result.Equals(text));

            return result;
        }

        private static string DecodeUrl(string text)
        {
            string url = HttpUtility.UrlDecode(text);
            return url;
        }

        private static string DecodeHtml(string text)
        {
            string html = HttpUtility.HtmlDecode(text);
            return html;
        }

        private static string DecodeUri(string text)
        {
            string uri = HttpUtility.UrlDecode(text);
            return uri;
        }

        private static string DecodeUriComponent(string text)
        {
            string uriComponent = Uri.UnescapeDataString(text);
            return uriComponent;
        }
    }
}
