/*
 * Defines the RenderForm command with its output types, parameter names, usage text and messages.
 * Run always throws, reporting that rendering is unavailable for sandboxed browser forms and
 * naming the injector options to choose instead.
 */
using Microsoft.Office.InfoPath;
using XPathException=Microsoft.Office.InfoPath.XPathException;

namespace Norrevik.Tools.RulesLibrary
{
	internal class RenderForm : Commands
	{
		#region enum
		/// <summary>
		/// Raw and Base64 correspond to the raw and base64 /output strings, and base64 is the
		/// documented default.
		/// </summary>
		private enum FileOutputType
		{
			Raw,
			Base64,
			Unknown
		}
		#endregion
		#region const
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

		private const string ERROR_VIEWS_CONFLICT = "/allviews cannot be true if /views is specified.";
		private const string ERROR_OUTPUT_TYPE = "Unknown output type: ";
		private const string ERROR_UNKNOWN_VIEW1 = "No view with the name {0} was found.  View names are case sensitive.";
		#endregion
		#region field
		/// <summary>
		/// Used as the separator array when the /views list is split on ampersands.
		/// </summary>
		internal static readonly string[] VIEW_SEPARATOR = new[] {"&"}; //required for pulling out the string
		#endregion
		#region method
		/// <summary>
		/// This is set at type initialization; null is passed for the required names, and the four
		/// names given include the shared filename parameter.
		/// </summary>
		private static readonly string[] ParamList = PrefixParams( null, new[]{ PARAM_ALLVIEWS, PARAM_VIEWS, PARAM_OUTPUT, PARAM_FILENAME});

		internal override void Run()
		{
			throw new RulesLibraryException(
				"RenderForm is not available for sandboxed browser forms. Please re-inject with the Admin Deploy or Rich Client option selected in the Injector.");
		}
		#endregion
	}
}
