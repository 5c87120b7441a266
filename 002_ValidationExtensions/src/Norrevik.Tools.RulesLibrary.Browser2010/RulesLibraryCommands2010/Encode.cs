/*
 * Encodes or decodes one text parameter with the scheme named by the type parameter and returns
 * the converted string as the command result. Execute reads the parameters, PerformEncodeDecode
 * picks the direction, and a switch maps the type to a library call. Url and uri decoding fall
 * back to repeated data unescaping if the first decoder throws, and url encoding falls back to
 * Uri.EscapeUriString. Any exception from the conversion other than a SecurityException becomes a
 * Failed result carrying its message, including an unknown type or an unsupported decode.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Office.InfoPath;
using System.Web;
using System.Security;

namespace Norrevik.Tools.RulesLibrary
{
    class Encode : CommandStarter
    {
        private const string ENCODE_ERROR = "Could not encode text. Message {0}";
        private const string ENCODE_ERROR_DECODE = "Could not decode text. Message {0}";

        protected override IEnumerable<QRulesParameter> RequiredParameters
        {
            get
            {
                return new QRulesParameterSet()
                {
					{ "text", "text to encode" }
                };
            }
        }

        protected override IEnumerable<QRulesParameter> OptionalParameters
        {
            get
            {
                return new QRulesParameterSet()
                {
                    { "decode", "Decodes the text (true | false) Defaults to false" },
                    { PARAM_TYPE, "Encoding type (url | html | uri | uriComponent | sharePointFilename) Defaults to url" }
                };
            }
        }

        /// <summary>
        /// Text defaults to null, so a missing value reaches the library calls; those that throw on
        /// null end up in the general catch below and yield a Failed result.
        /// </summary>
        protected override ICommandResult Execute()
        {
            string text = Commands.GetParamValue("text", null);
            bool decode = Commands.GetBoolParamValue("decode", false);
            string type = Commands.GetParamValue(PARAM_TYPE, PARAM_URL);

            try
            {
                string result = PerformEncodeDecode(text, decode, type);
                return CommandResult.Succeeded.WithResult(result);
            }
            catch (SecurityException)
            {
                // Security failures are rethrown rather than reported as an ordinary encode or
                // decode error.
                throw;
            }
            catch (Exception e)
            {
                var errorMessage = (decode
                                    ? String.Format(ENCODE_ERROR_DECODE, e.Message)
                                    : String.Format(ENCODE_ERROR, e.Message));
                return CommandResult.Failed.WithError(errorMessage);
            }
        }

        private static string PerformEncodeDecode(string text, bool decode, string type)
        {
            return decode ? PerformDecode(text, type) : PerformEncode(text, type);
        }

        private static string PerformDecode(string text, string type)
        {
            // Only url and uri decoding get the unescaping fallback; html and uriComponent errors
            // go straight to Execute's catch.
            switch (type)
            {
                case Encode.PARAM_URL:
                    return TryDecode(text, DecodeUrl);
                case "html":
                    return DecodeHtml(text);
                case "uri":
                    return TryDecode(text, DecodeUri);
                case "uriComponent":
                    return DecodeUriComponent(text);
                case "sharePointFilename":
                    // Thrown as an exception so Execute reports it as a Failed result with the
                    // decode wording.
                    throw new RulesLibraryException("Decoding SharePoint filenames is not supported.");
                default:
                    throw PrepareTypeParamError(type);
            }
        }

        private static string PerformEncode(string text, string type)
        {
            switch (type)
            {
                case Encode.PARAM_URL:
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
        /// The Uri constructor throws on relative or malformed input, so this type only succeeds
        /// for absolute URIs; AbsoluteUri then returns the escaped canonical form.
        /// </summary>
        private static string EncodeUri(string text)
        {
            Uri uri = new Uri(text);
            return uri.AbsoluteUri;
        }

        /// <summary>
        /// If UrlPathEncode throws, Uri.EscapeUriString is used instead, so url encoding fails only
        /// when both throw.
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
            return HttpUtility.UrlPathEncode(text);
        }

        private static string EncodeHtml(string text)
        {
            return HttpUtility.HtmlEncode(text);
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
        /// Unescapes repeatedly until a pass changes nothing, undoing multiple levels of escaping:
        /// "%2541" becomes "%41", then "A", then "A" again, which ends the loop.
        /// </summary>
        private static string DecodeAlternate(string text)
        {
            //try unescaping the entire string until it gets no result.

            string newText = Uri.UnescapeDataString(text);
            while (!newText.Equals(text, StringComparison.Ordinal))
            {
                text = newText;
                newText = Uri.UnescapeDataString(text);
            }
            return newText;
        }

        private static string DecodeUrl(string text)
        {
            return HttpUtility.UrlDecode(text);
        }

        private static string DecodeHtml(string text)
        {
            return HttpUtility.HtmlDecode(text);
        }

        /// <summary>
        /// Same call as DecodeUrl, so uri and url decoding differ only in their shared fallback
        /// path, not in the first attempt.
        /// </summary>
        private static string DecodeUri(string text)
        {
            return HttpUtility.UrlDecode(text);
        }

        private static string DecodeUriComponent(string text)
        {
            return Uri.UnescapeDataString(text);
        }
    }
}
