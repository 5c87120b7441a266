/*
 * Reads user properties returned by a user-info data connection. One constructor can set the
 * username query field. PerformQuery executes the connection and records whether it succeeded, and
 * the indexer then looks up a property by key among the ns2:ADProp entries of the first result
 * node. Failures are stored in one exception field that GetError formats.
 */
using System;
using System.Xml;
using System.Xml.XPath;
using Microsoft.Office.InfoPath;
using System.Security;

namespace Norrevik
{
  class GetUserInfo
  {
    private XPathNavigator _dataSourceRoot;
    private DataConnection _dataConnection;
    private Exception _exception;
    private bool _querySucceeded;

    internal bool QuerySucceeded { get { return _querySucceeded; } private set { _querySucceeded = value; } }

    internal string this[string key] { get { return GetPropertyValue(key); } }

    /// <summary>
    /// Returns null in three cases: no successful query, no result node, or no entry with that key.
    /// The first two also store an explanatory exception for GetError.
    /// </summary>
    private string GetPropertyValue(string key)
    {
      if (!QuerySucceeded)
      {
        _exception =
          new ApplicationException(
            "No query has been successfully performed.  The data is not available");
        return null;
      }

      // Takes the first child of the first child of dataFields, whatever its name, relative to the
      // cloned root.
      XPathNavigator userNameNode =
        _dataSourceRoot.SelectSingleNode(
        "dfs:myFields/dfs:dataFields/node()/node()",
        NamespaceManager);
      if (userNameNode == null)
      {
        _exception = new ApplicationException(
          "No data was found for the specified user.");
        return null;
      }

      // The key is passed through SecurityElement.Escape before it is placed in the quoted XPath
      // literal. For example, key "mail" gives ns2:ADProp[ns2:Key = 'mail']/ns2:Value.
      string propName = string.Format("ns2:ADProp[ns2:Key = '{0}']/ns2:Value", 
        System.Security.SecurityElement.Escape(key));
      userNameNode = userNameNode.SelectSingleNode(propName, NamespaceManager);

      if (userNameNode != null)
        return userNameNode.Value;
      return null;
    }

    public static XmlNamespaceManager NamespaceManager = CreateNamespaceManager();

    private static XmlNamespaceManager CreateNamespaceManager()
    {
      XmlNamespaceManager retVal =
        new XmlNamespaceManager(new NameTable());
      retVal.AddNamespace("dfs", "http://schemas.microsoft.com/office/infopath/2003/dataFormSolution");
      retVal.AddNamespace("tns", "http://norrevik.com/databaseservice");
      retVal.AddNamespace("ns2", "http://norrevik.com/webservices/");
      return retVal;
    }

    internal GetUserInfo(
      XPathNavigator dataSourceRoot,
      DataConnection dataConnection)
    {
      _dataSourceRoot = dataSourceRoot.Clone();
      _dataConnection = dataConnection;
    }

    internal GetUserInfo(
      XPathNavigator dataSourceRoot,
      DataConnection dataConnection,
      string userName)
      : this(dataSourceRoot, dataConnection)
    {
      SetQueryValue("username", userName);
    }

    /// <summary>
    /// Writes into the ns2 child named by queryParameter under the first child of queryFields. The
    /// second argument is the value written, whatever the field.
    /// </summary>
    private void SetQueryValue(string queryParameter, string userName)
    {
      XPathNavigator queryField = _dataSourceRoot.
        SelectSingleNode("dfs:myFields/dfs:queryFields/node()", NamespaceManager);
      queryField = queryField.SelectSingleNode("ns2:" + queryParameter, NamespaceManager);
      queryField.SetValue(userName);
    }

    public bool PerformQuery()
    {
      try
      {
        _dataConnection.Execute();
        QuerySucceeded = true;
        return true;
      }
      catch (Exception ex)
      {
        QuerySucceeded = false;
        _exception = ex;
        return false;
      }
    }

    /// <summary>
    /// With no recorded exception this returns an empty string, because Utilities.GetError walks an
    /// empty chain.
    /// </summary>
    public string GetError()
    {
      return Utilities.GetError(_exception);
    }
  }
}
