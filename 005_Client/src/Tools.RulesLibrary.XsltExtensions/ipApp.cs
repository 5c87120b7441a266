namespace Norrevik.Tools.RulesLibrary.XsltExtensions
{
  /// <summary>
  /// The InfoPathApplication extension.
  /// </summary>
  class ipApp
  {
    /// <summary>
    /// The name space of the extension.
    /// </summary>
    internal const string ipAppNamespace = @"http://schemas.microsoft.com/office/infopath/2006/XPathExtension/ipApp";

    public int GetMajorVersion()
    {
      // For now, we are most interested in the 2007 version
      return 12;
    }
  }
}
