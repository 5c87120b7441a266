/*
 * Submits a form's XML on behalf of a named user through a data connection. Every property reads
 * and writes a child of the SubmitDocumentAsUser query node. QuerySubmitDocumentAsUser sets these
 * properties, executes the connection and interprets the response. GetError then explains a false
 * result from either the caught exception or the Errors element of the response, and reflects only
 * the most recent submit.
 */
using System.Xml;
using System.Xml.XPath;
using System;
using Microsoft.Office.InfoPath;

namespace Norrevik
{
  internal class SubmitDocumentAsUser
  {
    /// <summary>
    /// Static and shared by every instance. Here tns is bound to a different namespace from the tns
    /// used by GetColumnsForRowsBase.
    /// </summary>
    public static XmlNamespaceManager NamespaceManager = CreateNamespaceManager();

    private static XmlNamespaceManager CreateNamespaceManager()
    {
      XmlNamespaceManager retVal =
        new XmlNamespaceManager(new NameTable());
      retVal.AddNamespace("dfs", "http://schemas.microsoft.com/office/infopath/2003/dataFormSolution");
      retVal.AddNamespace("tns", "http://norrevik.com/webservices/");
      return retVal;
    }

    private XPathNavigator _dataSourceRoot;
    private DataConnection _dataConnection;
    private Exception _exception;

    public SubmitDocumentAsUser(
      XPathNavigator dataSourceRoot,
      DataConnection dataConnection)
    {
      _dataSourceRoot = dataSourceRoot.Clone();
      _dataConnection = dataConnection;
    }

    /// <summary>
    /// A missing query node or child makes these accessors throw NullReferenceException, so the
    /// data source must contain every field the properties name.
    /// </summary>
    private void SetQueryValue(string xpath, string value)
    {
      XPathNavigator queryField = _dataSourceRoot.SelectSingleNode(
        "/dfs:myFields/dfs:queryFields/tns:SubmitDocumentAsUser", NamespaceManager);
      queryField.SelectSingleNode(xpath, NamespaceManager).SetValue(value);

    }
    private string GetQueryValue(string xpath)
    {
      XPathNavigator queryField = _dataSourceRoot.SelectSingleNode(
        "/dfs:myFields/dfs:queryFields/tns:SubmitDocumentAsUser", NamespaceManager);
      return queryField.SelectSingleNode(xpath, NamespaceManager).Value;
    }


    public string DocTypeName
    {
      get { return GetQueryValue("tns:docTypeName"); }
      set { SetQueryValue("tns:docTypeName", value); }
    }

    public string UserName
    {
      get { return GetQueryValue("tns:submitAsUser"); }
      set { SetQueryValue("tns:submitAsUser", value); }
    }

    public string Xml
    {
      get { return GetQueryValue("tns:xml"); }
      set { SetQueryValue("tns:xml", value); }
    }

    public string Name
    {
      get { return GetQueryValue("tns:name"); }
      set { SetQueryValue("tns:name", value); }
    }

    public string Author
    {
      get { return GetQueryValue("tns:author"); }
      set { SetQueryValue("tns:author", value); }
    }

    public string Description
    {
      get { return GetQueryValue("tns:description"); }
      set { SetQueryValue("tns:description", value); }
    }

    /// <summary>
    /// True only when the response's Success element reads "true" in any letter case. It throws
    /// NullReferenceException if the response has no such element, for example before any submit.
    /// </summary>
    public bool Success
    {
      get
      {
        return _dataSourceRoot.SelectSingleNode(
          "/dfs:myFields/dfs:dataFields/tns:SubmitDocumentAsUserResponse/tns:SubmitDocumentAsUserResult/tns:Success",
          NamespaceManager).
          Value.Equals("true", StringComparison.InvariantCultureIgnoreCase);
      }
    }


    /// <summary>
    /// Returns true only when the connection ran and the service returned a docId other than "-1".
    /// A rejected submit gives docId "-1" with an empty refId, and an exception gives the same out
    /// values, so callers can tell the two cases apart only through GetError.
    /// </summary>
    public bool QuerySubmitDocumentAsUser(
      string docType, string user, string xml,
      string name, string author, string description,
      out string docId, out string refId)
    {
      DocTypeName = docType;
      UserName = user;
      Xml = xml;
      Name = name;
      Author = author;
      Description = description;

      try
      {
        // Reset before executing, so GetError does not report an exception from an earlier call.
        _exception = null;
        _dataConnection.Execute();
      }
      catch (Exception ex)
      {
        _exception = ex;
      }

      if (_exception == null)
      {
        docId = _dataSourceRoot.SelectSingleNode(
          "/dfs:myFields/dfs:dataFields/tns:SubmitDocumentAsUserResponse/tns:docId",
          NamespaceManager).Value;
        // "-1" marks a document the service did not store, and in that case refId is not read from
        // the response.
        if (docId == "-1")
        {
          refId = String.Empty;
          return false;
        }
        else
        {
          refId = _dataSourceRoot.SelectSingleNode(
            "/dfs:myFields/dfs:dataFields/tns:SubmitDocumentAsUserResponse/tns:refId",
            NamespaceManager).Value;
          return true;
        }
      }
      else
      {
        docId = "-1";
        refId = String.Empty;
        return false;
      }
    }


    /// <summary>
    /// When no exception was caught, the failure reason comes from the response's Errors element,
    /// or a fixed text if the response has none.
    /// </summary>
    public string GetError()
    {
      if (_exception == null)
      {
        System.Xml.XPath.XPathNavigator n = _dataSourceRoot.SelectSingleNode(
            "/dfs:myFields/dfs:dataFields/tns:SubmitDocumentAsUserResponse/tns:SubmitDocumentAsUserResult/tns:Errors",
            NamespaceManager);
        if (n == null)
          return "Error data unavailable";
        else
          return n.Value;
      }
      else
      {
        return Utilities.GetError(_exception);
      }
    }
  }
}
