/*
 * Shared logic for a form data connection that returns table rows. A subclass supplies the XPath
 * of its query node and its result node; the base reads and writes query fields, runs the
 * connection and reads the rows back. Query reports failure in the form's configuration document
 * under /ECOConfig/ErrorHandling and keeps the exception for GetError. The static ClearDataSource
 * methods empty the row data of any data source and need no instance.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.XPath;
using Microsoft.Office.InfoPath;

namespace Norrevik
{
  internal abstract class GetColumnsForRowsBase
  {
    /// <summary>
    /// Cloned in the constructor, so selections made here never move the navigator the caller
    /// passed in.
    /// </summary>
    protected XPathNavigator _dataSourceRoot;
    protected DataConnection _dataConnection;
    protected XPathNavigator _configRoot;
    protected Exception _exception;

    /// <summary>
    /// Static and shared by every instance; all prefixed XPath in this class resolves dfs and tns
    /// through it.
    /// </summary>
    public static XmlNamespaceManager NamespaceManager = CreateNamespaceManager();

    private static XmlNamespaceManager CreateNamespaceManager()
    {
      XmlNamespaceManager retVal =
        new XmlNamespaceManager(new NameTable());
      retVal.AddNamespace("dfs", "http://schemas.microsoft.com/office/infopath/2003/dataFormSolution");
      retVal.AddNamespace("tns", "http://norrevik.com/databaseservice");
      return retVal;
    }

    protected GetColumnsForRowsBase(
      XPathNavigator dataSourceRoot,
      DataConnection dataConnection,
      XPathNavigator configRoot)
    {
      _dataSourceRoot = dataSourceRoot.Clone();
      _dataConnection = dataConnection;
      _configRoot = configRoot;
    }

    public abstract string GetQueryPath();
    public abstract string GetResultsPath();

    /// <summary>
    /// Both accessors first find the subclass's query node and then the named child under it. A
    /// missing child makes the call throw NullReferenceException.
    /// </summary>
    protected void SetQueryValue(string xpath, string value)
    {
      XPathNavigator queryField = _dataSourceRoot.SelectSingleNode(
        GetQueryPath(), NamespaceManager);
      queryField.SelectSingleNode(xpath, NamespaceManager).SetValue(value);

    }
    protected string GetQueryValue(string xpath)
    {
      XPathNavigator queryField = _dataSourceRoot.SelectSingleNode(
        GetQueryPath(), NamespaceManager);
      return queryField.SelectSingleNode(xpath, NamespaceManager).Value;
    }

    public string Database
    {
      get { return GetQueryValue("tns:database"); }
      set { SetQueryValue("tns:database", value); }
    }

    public string Table
    {
      get { return GetQueryValue("tns:table"); }
      set { SetQueryValue("tns:table", value); }
    }

    /// <summary>
    /// The error message is cleared before executing, so a success leaves no stale text. On failure
    /// the message names the table from the current query field and the details hold the exception
    /// chain from GetError. The method then returns false instead of throwing.
    /// </summary>
    public bool Query()
    {
      try
      {
        _exception = null;
        _configRoot.CreateNavigator().
          SelectSingleNode("/ECOConfig/ErrorHandling/Message").SetValue(String.Empty);
        _dataConnection.Execute();
        return true;
      }
      catch (Exception ex)
      {
        _exception = ex;
        _configRoot.CreateNavigator().
          SelectSingleNode("/ECOConfig/ErrorHandling/Message").
          SetValue("Could not enumerate table " + Table);
        _configRoot.CreateNavigator().
          SelectSingleNode("/ECOConfig/ErrorHandling/Details").
          SetValue(GetError());
      }
      return false;
    }

    public static void ClearDataSources(XmlFormHostItem form, params string[] dataSourceNames)
    {
      foreach (string dataSourceName in dataSourceNames)
      {
        ClearDataSource(form.DataSources[dataSourceName].CreateNavigator());
      }
    }
    /// <summary>
    /// Deletes the whole range from the first row element under any Rows element to the last one;
    /// when there is no row nothing is touched.
    /// </summary>
    public static void ClearDataSource(XPathNavigator dataSourceRoot)
    {
      XPathNavigator fromRow = dataSourceRoot.SelectSingleNode("//Rows/row", NamespaceManager);
      if (fromRow != null)
      {
        XPathNavigator toRow = dataSourceRoot.SelectSingleNode("//Rows/row[position()=last()]", NamespaceManager);
        fromRow.DeleteRange(toRow);
      }
    }

    public XPathNavigator GetRowsNavigator()
    {
      return _dataSourceRoot.SelectSingleNode(
        GetResultsPath() + "/Rows", NamespaceManager);
    }

    /// <summary>
    /// Each row becomes a dictionary from child element name to text. For example,
    /// &lt;row&gt;&lt;Id&gt;3&lt;/Id&gt;&lt;Name&gt;x&lt;/Name&gt;&lt;/row&gt; gives {Id: "3",
    /// Name: "x"}. Two children with the same name make Dictionary.Add throw ArgumentException.
    /// </summary>
    public List<Dictionary<string, string>> GetRows()
    {
      List<Dictionary<string, string>> retVal =
        new List<Dictionary<string, string>>();
      foreach (XPathNavigator rowNav in _dataSourceRoot.Select(
        GetResultsPath() + "/Rows/row", NamespaceManager))
      {
        Dictionary<string, string> row = new Dictionary<string, string>();
        retVal.Add(row);
        foreach (XPathNavigator colNav in rowNav.SelectChildren(XPathNodeType.Element))
        {
          row.Add(colNav.Name, colNav.Value);
        }
      }
      return retVal;
    }

    /// <summary>
    /// Returns an empty string when the last Query succeeded or when none has run.
    /// </summary>
    public string GetError()
    {
      if (_exception != null)
      {
        return Utilities.GetError(_exception);
      }
      else
        return String.Empty;
    }

  }
}
