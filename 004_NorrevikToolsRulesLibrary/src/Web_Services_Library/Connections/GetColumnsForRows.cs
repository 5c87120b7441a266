/*
 * Wraps the GetColumnsForRows web-service data connection so that form code can fill in its query
 * fields, run it and read back the returned rows. The abstract base holds the cloned data-source
 * navigator, the connection and a config navigator, and reads and writes query fields under the
 * path a subclass supplies. Query executes the connection and records failures both in _exception
 * and in the config's ErrorHandling nodes, where GetError can report them. The concrete class
 * supplies the service's query and result paths and builds the filter lists from parallel name and
 * value arrays.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.XPath;
using Microsoft.Office.InfoPath;

namespace Norrevik
{
    abstract class GetColumnsForRowsBase
    {
        /// <summary>
        /// Shared by all instances and static helpers; "tns" maps to the database-service
        /// namespace, which every query and result path here is written against.
        /// </summary>
        public static XmlNamespaceManager NamespaceManager = CreateNamespaceManager();

        protected XPathNavigator _dataSourceRoot;
        protected DataConnection _dataConnection;
        protected XPathNavigator _configRoot;
        protected Exception _exception;

        public abstract string GetQueryPath();
        public abstract string GetResultsPath();

        private static XmlNamespaceManager CreateNamespaceManager()
        {
            XmlNameTable nameTable = new NameTable();
            XmlNamespaceManager namespaceManager = new XmlNamespaceManager(nameTable);

            namespaceManager.AddNamespace("dfs", "http://schemas.microsoft.com/office/infopath/2003/dataFormSolution");
            namespaceManager.AddNamespace("tns", "http://norrevik.com/databaseservice");

            return namespaceManager;
        }

        protected GetColumnsForRowsBase(XPathNavigator dataSourceRoot, DataConnection dataConnection, XPathNavigator configRoot)
        {
            // Works on a clone, so moving this navigator never disturbs the caller's navigator;
            // edits made through it still reach the same underlying data source.
            _dataSourceRoot = dataSourceRoot.Clone();
            _dataConnection = dataConnection;
            _configRoot = configRoot;
        }

        /// <summary>
        /// The xpath is evaluated relative to the subclass's query element, for example "tns:table"
        /// under GetQueryPath().
        /// </summary>
        protected void SetQueryValue(string xpath, string value)
        {
            XPathNavigator root = _dataSourceRoot.SelectSingleNode(GetQueryPath(), NamespaceManager);
            XPathNavigator element = root.SelectSingleNode(xpath, NamespaceManager);
            element.SetValue(value);
        }

        protected string GetQueryValue(string xpath)
        {
            XPathNavigator root = _dataSourceRoot.SelectSingleNode(GetQueryPath(), NamespaceManager);
            XPathNavigator element = root.SelectSingleNode(xpath, NamespaceManager);
            return element.Value;
        }

        public string Database
        {
            get
            {
                return GetQueryValue("tns:database");
            }
            set
            {
                SetQueryValue("tns:database", value);
            }
        }

        public string Table
        {
            get
            {
                return GetQueryValue("tns:table");
            }
            set
            {
                SetQueryValue("tns:table", value);
            }
        }

        /// <summary>
        /// Returns false instead of throwing; callers read the reason through GetError or from the
        /// ErrorHandling nodes in the config.
        /// </summary>
        public bool Query()
        {
            try
            {
                _exception = null;

                // Clears the previous error message before executing, so a successful run leaves
                // no stale message behind.
                _configRoot.CreateNavigator().SelectSingleNode("/ECOConfig/ErrorHandling/Message").SetValue(String.Empty);

                _dataConnection.Execute();

                return true;
            }
            catch (Exception e)
            {
                _exception = e;

                // Table is read from the query fields, so the message names the table this query
                // asked for, e.g. "Could not enumerate table Orders".
                _configRoot.CreateNavigator().SelectSingleNode("/ECOConfig/ErrorHandling/Message").SetValue("Could not enumerate table " + Table);
                _configRoot.CreateNavigator().SelectSingleNode("/ECOConfig/ErrorHandling/Details").SetValue(GetError());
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
        /// Removes every row in one DeleteRange, from the first matching row through the last; when
        /// no row exists it does nothing. The unprefixed names only match elements that have no
        /// namespace.
        /// </summary>
        public static void ClearDataSource(XPathNavigator dataSourceRoot)
        {
            XPathNavigator rows = dataSourceRoot.SelectSingleNode("//Rows/row", NamespaceManager);

            if (rows != null)
            {
                rows.DeleteRange(dataSourceRoot.SelectSingleNode("//Rows/row[position()=last()]", NamespaceManager));
            }
        }
        /// <summary>
        /// Returns null when the results contain no Rows element, for example before any query has
        /// run.
        /// </summary>
        public XPathNavigator GetRowsNavigator()
        {
            return _dataSourceRoot.SelectSingleNode(GetResultsPath() + "/Rows", NamespaceManager);
        }

        /// <summary>
        /// Builds one dictionary per returned row, keyed by each child element's qualified name. A
        /// row with two columns of the same name would make Dictionary.Add throw.
        /// </summary>
        public List<Dictionary<string, string>> GetRows()
        {
            List<Dictionary<string, string>> result = new List<Dictionary<string, string>>();

            foreach (XPathNavigator row in _dataSourceRoot.Select(GetResultsPath() + "/Rows/row", NamespaceManager))
            {
                Dictionary<string, string> rowResult = new Dictionary<string, string>();
                result.Add(rowResult);

                foreach (XPathNavigator column in row.SelectChildren(XPathNodeType.Element))
                {
                    rowResult.Add(column.Name, column.Value);
                }
            }

            return result;
        }

        public string GetError()
        {
            // Utilities.GetError joins the message of the exception and of each inner exception,
            // one per line.
            return (_exception == null) ? string.Empty : Utilities.GetError(_exception);
        }
    }

    /// <summary>
    /// Binds the base class to the GetColumnsForRows operation by supplying its query and response
    /// paths.
    /// </summary>
    class GetColumnsForRows : GetColumnsForRowsBase
    {
        public GetColumnsForRows(XPathNavigator dataSourceRoot, DataConnection dataConnection, XPathNavigator configRoot)
            : base(dataSourceRoot, dataConnection, configRoot)
        {

        }

        public override string GetQueryPath()
        {
            return @"/dfs:myFields/dfs:queryFields/tns:GetColumnsForRows";
        }

        public override string GetResultsPath()
        {
            return @"/dfs:myFields/dfs:dataFields/tns:GetColumnsForRowsResponse/tns:GetColumnsForRowsResult";
        }

        /// <summary>
        /// Replaces the columns list with an empty element, which drops every column name added
        /// earlier.
        /// </summary>
        public void ClearColumns()
        {
            XPathNavigator root = _dataSourceRoot.SelectSingleNode("/dfs:myFields/dfs:queryFields/tns:GetColumnsForRows", NamespaceManager);
            root.SelectSingleNode("tns:columns", NamespaceManager).ReplaceSelf("<tns:columns/>");
        }

        /// <summary>
        /// Both filter lists are emptied together, because names and values are matched by
        /// position.
        /// </summary>
        public void ClearFilters()
        {
            XPathNavigator root = _dataSourceRoot.SelectSingleNode("/dfs:myFields/dfs:queryFields/tns:GetColumnsForRows", NamespaceManager);
            root.SelectSingleNode("tns:filterColumns", NamespaceManager).ReplaceSelf("<tns:filterColumns/>");
            root.SelectSingleNode("tns:filterCriteria", NamespaceManager).ReplaceSelf("<tns:filterCriteria/>");
        }

        /// <summary>
        /// Appends one tns:string child to each of the parallel lists. Name and value pair up by
        /// position, so the i-th name goes with the i-th value.
        /// </summary>
        public void AddFilter(string filterName, string filterValue)
        {
            XPathNavigator root = _dataSourceRoot.SelectSingleNode("/dfs:myFields/dfs:queryFields/tns:GetColumnsForRows", NamespaceManager);
            XPathNavigator filterNamesNode = root.SelectSingleNode("tns:filterColumns", NamespaceManager);
            filterNamesNode.AppendChildElement("tns", "string", GetColumnsForRowsBase.NamespaceManager.LookupNamespace("tns"), filterName);

            XPathNavigator filterValuesNode = root.SelectSingleNode("tns:filterCriteria", NamespaceManager);
            filterValuesNode.AppendChildElement("tns", "string", GetColumnsForRowsBase.NamespaceManager.LookupNamespace("tns"), filterValue);            
        }

        /// <summary>
        /// Example: names {"Status","Region"} with values {"Open","North"} leave two string
        /// children in each list before the query runs. The bool result of Query is dropped, so
        /// callers must check GetError for failures.
        /// </summary>
        public void QueryWithFilters(string[] filterNames, string[] filterValues)
        {
            // Clearing happens before the length check, so a mismatched call still leaves both
            // filter lists empty before it throws.
            ClearFilters();

            if (filterNames.Length != filterValues.Length)
            {
                throw new ArgumentException("filterNames array length does not match the one of filterValues");
            }

            for (int i = 0; i < filterNames.Length; i++)
            {
                AddFilter(filterNames[i], filterValues[i]);
            }

            Query();
        }
    }

}
