/*
 * Defines the RenderForm command's parameter names, usage text and view separator, while Run
 * always throws because rendering is unavailable for sandboxed browser forms.
 */
using Microsoft.Office.InfoPath;

namespace Norrevik.Tools.RulesLibrary
{
    internal class RenderForm : Commands
    {
        private const string RAW = "raw";
        private const string BASE64 = "base64";
        private const string PARAM_ALLVIEWS = "allviews";
        private const string PARAM_VIEWS = "views";
        private const string PARAM_OUTPUT = "output";

        private const string USAGE = "Usage: RenderForm\r\n"
                                   + "\t[/views=List of views to render, separated by &]\r\n"
                                   + "\t[/allviews=(boolean) render all views]\r\n"
                                   + "\t[/output=Output encoding - Choices are raw (unencoded) or base64 (base64 encoded), base64 by default]\r\n"
                                   + "\t[/filename=Filename for the output file (only applies when using base64 encoding)]";
        
        /// <summary>
        /// Built once when the class is initialised from the four parameter names; null is passed
        /// as the first argument, where other commands pass their required names.
        /// </summary>
        private static string[] ParamList = PrefixParams(null, PARAM_ALLVIEWS, PARAM_VIEWS, PARAM_OUTPUT, PARAM_FILENAME);
      
        private const string ERROR_VIEWS_CONFLICT = "/allviews cannot be true if /views is specified.";
        private const string ERROR_OUTPUT_TYPE = "Unknown output type: ";
        private const string ERROR_UNKNOWN_VIEW1 = "No view with the name {0} was found.  View names are case sensitive.";

        private enum FileOutputType
        {
            Raw,
            Base64,
            Unknown
        }

        /// <summary>
        /// Also used by SendEmail to split its views value, so A&amp;B gives the views A and B.
        /// </summary>
        internal static readonly string[] VIEW_SEPARATOR = {"&"};

        internal override void Run()
        {
            throw new RulesLibraryException(
                "RenderForm is not available for sandboxed browser forms. Please re-inject with the Admin Deploy or Rich Client option selected in the Injector.");
        }
    }
}
