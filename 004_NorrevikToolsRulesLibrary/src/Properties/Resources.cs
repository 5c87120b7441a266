/*
 * Keeps the library's fixed strings in one place: a description for each of the thirteen commands
 * listed here, two XPath expressions that select a named Customization property value, and two
 * regular expressions for term set id mark-up. In the XPath strings {0} marks where the property
 * name goes, and the ns0 prefix in the first one must be bound to a namespace by whoever evaluates
 * it, or the query fails.
 */
namespace Norrevik.Tools.RulesLibrary
{
	/// <summary>
	/// Command descriptions and the taxonomy mark-up patterns. Constants, as [Description] takes them.
	/// </summary>
	internal static class Resources
	{
		internal const string LogCommandDescription = "Returns the logarithm of a number, natural or in the specified base.";
		internal const string FloorCommandDescription = "Returns the largest integer less than or equal to a number.";
		internal const string ExpCommandDescription = "Returns e raised to the specified power.";
		internal const string DivRemCommandDescription = "Returns the quotient of two integers and the remainder.";
		internal const string CoshCommandDescription = "Returns the hyperbolic cosine of an angle.";
		internal const string GetIndexCommandDescription = "Returns the position of a node among its siblings of the same name.";
		internal const string RemoveFromStringCommandDescription = "Removes characters from a string.";
		internal const string TrimStringCommandDescription = "Removes leading and trailing characters from a string.";
		internal const string PadStringCommandDescription = "Pads a string with a character to the specified length.";
		internal const string SetCaseCommandDescription = "Changes a string to upper, lower or title case.";
		internal const string ExecuteSqlQueryCommandDescription = "Runs a SQL query through a database data connection.";
		internal const string GetTermSetIdsCommandDescription = "Gets the term set ids of the managed metadata fields of a list.";
		internal const string GetUserProfileByNameCommandDescription = "Gets the user profile properties of a user.";

		/// <summary>A Customization property of a taxonomy field in a GetList response (SharePoint soap namespace).</summary>
		internal const string TermSetLocProp = "//ns0:Property/ns0:Value[../ns0:Name = '{0}']";
		/// <summary>The same property, whatever namespace the service wrote it in.</summary>
		internal const string TermSetRemProp = "//*[local-name() = 'Property']/*[local-name() = 'Value'][../*[local-name() = 'Name'] = '{0}']";
		/// <summary>
		/// Unless the caller passes RegexOptions.Singleline, the greedy .* stops at line breaks, so
		/// on one line it spans from the first &lt;sspIds&gt; to the last &lt;/sspIds&gt;: in
		/// "&lt;sspIds&gt;a&lt;/sspIds&gt;&lt;sspIds&gt;b&lt;/sspIds&gt;" the single match is the
		/// whole text.
		/// </summary>
		internal const string TermSetIdsOnSave0MarkUpPattern = "<sspIds>.*</sspIds>";
		/// <summary>
		/// Same shape as the pattern above, for the termSetIds element; an empty
		/// &lt;termSetIds&gt;&lt;/termSetIds&gt; still matches, since .* allows zero characters.
		/// </summary>
		internal const string TermSetIdsOnSave1MarkUpPattern = "<termSetIds>.*</termSetIds>";
	}
}
