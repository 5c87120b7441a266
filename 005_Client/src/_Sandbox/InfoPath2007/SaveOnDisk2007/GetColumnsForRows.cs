/*
 * Drives the GetColumnsForRows query data source. It gives the base class the paths of its query
 * and result nodes, and edits the filter part of the query before running it. Filter names and
 * values are kept as two parallel lists of tns:string elements. QueryWithFilters rebuilds both
 * lists and then calls the base Query.
 */
using System;
using Microsoft.Office.InfoPath;
using System.Xml.XPath;

namespace Norrevik
{
  internal class GetColumnsForRows : GetColumnsForRowsBase
  {
    public GetColumnsForRows(
      XPathNavigator dataSourceRoot,
      DataConnection dataConnection,
      XPathNavigator configRoot)
      : base(dataSourceRoot, dataConnection, configRoot)
    {
    }

    public override string GetQueryPath()
    {
      return "/dfs:myFields/dfs:queryFields/tns:GetColumnsForRows";
    }
    public override string GetResultsPath()
    {
      return
        "/dfs:myFields/dfs:dataFields/tns:GetColumnsForRowsResponse" +
        "/tns:GetColumnsForRowsResult";
    }


    /// <summary>
    /// Replaces the columns element with an empty one, which drops every column entry added before.
    /// </summary>
    public void ClearColumns()
    {
      XPathNavigator queryField = _dataSourceRoot.SelectSingleNode(
        "/dfs:myFields/dfs:queryFields/tns:GetColumnsForRows", NamespaceManager);
      queryField.SelectSingleNode("tns:columns", NamespaceManager).
        ReplaceSelf("<tns:columns/>");
    }

    /// <summary>
    /// Both lists must be emptied together, because a name and its value are paired only by
    /// position.
    /// </summary>
    public void ClearFilters()
    {
      XPathNavigator queryField = _dataSourceRoot.SelectSingleNode(
          "/dfs:myFields/dfs:queryFields/tns:GetColumnsForRows", NamespaceManager);
      queryField.SelectSingleNode("tns:filterColumns", NamespaceManager).
        ReplaceSelf("<tns:filterColumns/>");
      queryField.SelectSingleNode("tns:filterCriteria", NamespaceManager).
        ReplaceSelf("<tns:filterCriteria/>");
    }
    /// <summary>
    /// Appends one entry to each list. AddFilter("Status", "Open") on empty lists leaves Status at
    /// index 0 of filterColumns and Open at index 0 of filterCriteria.
    /// </summary>
    public void AddFilter(string filterName, string filterValue)
    {
      XPathNavigator queryField = _dataSourceRoot.SelectSingleNode("/dfs:myFields/dfs:queryFields/tns:GetColumnsForRows", NamespaceManager);

      XPathNavigator filterColumns = queryField.SelectSingleNode("tns:filterColumns", NamespaceManager);
      filterColumns.AppendChildElement("tns", "string", NamespaceManager.LookupNamespace("tns"), filterName);

      XPathNavigator filterValues = queryField.SelectSingleNode("tns:filterCriteria", NamespaceManager);
      filterValues.AppendChildElement("tns", "string", NamespaceManager.LookupNamespace("tns"), filterValue);
    }
    public void QueryWithFilters(string[] filterNames, string[] filterValues)
    {
      // Filters are cleared before the length check, so a mismatched call still leaves both lists
      // empty and runs no query.
      ClearFilters();
      if (filterNames.Length != filterValues.Length)
        throw new ArgumentException(
          "filterNames array length does not match the one of filterValues");
      for (int i = 0; i < filterNames.Length; i++)
        AddFilter(filterNames[i], filterValues[i]);
      Query();
    }

  }
}
