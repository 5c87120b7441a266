/*
 * Encodes or decodes the /text parameter in one of several URL, URI, HTML or SharePoint file-name
 * schemes chosen by /type. With no options given, it url-encodes. Execute routes the work through
 * PerformEncodeDecode, which dispatches to PerformDecode or PerformEncode by exact, case-sensitive
 * type name. Any exception other than SecurityException becomes a failed result carrying its
 * message, including the unknown-type and unsupported-decode errors.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Security;

namespace Norrevik.Tools.RulesLibrary
{
	class Encode : CommandStarter
	{
		const string ENCODE_ERROR = "Could not encode text. Message {0}";
		const string ENCODE_ERROR_DECODE = "Could not decode text. Message {0}";

		protected override IEnumerable<QRulesParameter> RequiredParameters
		{
			get
			{
				return new QRulesParameterSet
								{
									{ "text", "text to encode" }
								};
			}
		}

		protected override IEnumerable<QRulesParameter> OptionalParameters
		{
			get
			{
				return new QRulesParameterSet
                                {
									{ "decode", "Decodes the text (true | false) Defaults to false" },
									{ PARAM_TYPE, "Encoding type (url | html | uri | uriComponent | sharePointFilename) Defaults to url" }
                                };
			}
		}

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
				// Security exceptions are rethrown so the general handler below does not turn them
				// into an ordinary failed result.
				throw;
			}
			catch (Exception ex)
			{
				// The prefix follows the direction, e.g. "Could not decode text. Message ..." when
				// decode is true.
				string error = decode ? string.Format(ENCODE_ERROR_DECODE, ex.Message) : string.Format(ENCODE_ERROR, ex.Message);
				return CommandResult.Failed.WithError(error);
			}
		}

		static string PerformEncodeDecode(string text, bool decode, string type)
		{
			return decode ? PerformDecode(text, type) : PerformEncode(text, type);
		}

		static string PerformDecode(string text, string type)
		{
			switch (type)
			{
				case PARAM_URL:
					// Both url and uri use HttpUtility.UrlDecode, which also turns '+' into a
					// space; if it throws, DecodeAlternate is used instead.
					return TryDecode(text, DecodeUrl);
				case "html":
					return DecodeHtml(text);
				case "uri":
					return TryDecode(text, DecodeUri);
				case "uriComponent":
					// uriComponent decodes once with Uri.UnescapeDataString and has no fallback,
					// so its exceptions reach Execute.
					return DecodeUriComponent(text);
				case "sharePointFilename":
					throw new RulesLibraryException("Decoding SharePoint filenames is not supported.");
				default:
					throw PrepareTypeParamError(type);
			}
		}

		static string PerformEncode(string text, string type)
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

		static Exception PrepareTypeParamError(string type)
		{
			return new RulesLibraryException("Unknown value for /type parameter: " + type);
		}

		static string EncodeUriComponent(string text)
		{
			// EscapeDataString also escapes reserved characters such as '/', '?' and '&', which
			// EscapeUriString in EncodeUri leaves in place.
			return Uri.EscapeDataString(text);
		}

		private static string EncodeUri(string text)
		{
			return Uri.EscapeUriString(text);
		}

		/// <summary>
		/// If UrlPathEncode throws, the text is escaped with Uri.EscapeUriString instead.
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
			return System.Web.HttpUtility.UrlPathEncode(text);
		}

		private static string EncodeHtml(string text)
		{
			return System.Web.HttpUtility.HtmlEncode(text);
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
		/// Unescapes again and again until a pass changes nothing, so text encoded several times is
		/// fully decoded: "%2541" becomes "%41" and then "A". Text without escapes returns after
		/// one pass.
		/// </summary>
		private static string DecodeAlternate(string text)
		{
			string decodedText = text;
			do
			{
				text = decodedText;
				decodedText = Uri.UnescapeDataString(text);
			} while (!decodedText.Equals(text));

			return decodedText;
		}

		private static string DecodeUrl(string text)
		{
			return System.Web.HttpUtility.UrlDecode(text);
		}

		private static string DecodeHtml(string text)
		{
			return System.Web.HttpUtility.HtmlDecode(text);
		}

		private static string DecodeUri(string text)
		{
			return System.Web.HttpUtility.UrlDecode(text);
		}

		private static string DecodeUriComponent(string text)
		{
			return Uri.UnescapeDataString(text);
		}
	}
}
