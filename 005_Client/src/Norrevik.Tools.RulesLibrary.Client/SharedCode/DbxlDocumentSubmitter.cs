/*
 * Base for submitters that fill the query fields of an InfoPath web-service data source, run its
 * data connection and read the reply. Element names come from the method name given at
 * construction: the query element is named after it, the response element adds "Response", and the
 * result element inside that adds "Result". A derived class sets the query properties, calls
 * PerformSubmit, then reads Success, the returned ids or GetError; GetError reports on the latest
 * PerformSubmit because that call resets the stored exception.
 */
using System;
using System.Collections.Generic;
using System.Xml.XPath;
using Microsoft.Office.InfoPath;
using Norrevik.Tools.RulesLibrary.SharedCode;

namespace Norrevik.Tools.RulesLibrary.SharedCode
{
  internal abstract class DbxlDocumentSubmitter : WebServiceWrapper
  {
    private static readonly Dictionary<string, string> Namespaces =
      new Dictionary<string, string>()
      {
        { "qws", "http://norrevik.com/webservices/" },
        { "quk", "http://norrevik.com/querydbxldocumentwithuserkey" }
      };
    
    private string MethodName { get; set; }
    private DataConnection _dataConnection;
    private Exception _exception;

    protected DbxlDocumentSubmitter(XPathNavigator dataSourceRoot, DataConnection dataConnection, string methodName)
      : base(dataSourceRoot, Namespaces)
    {
      _dataConnection = dataConnection;
      MethodName = methodName;
    }

    protected override XPathNavigator QueryFieldsNode()
    {
      return GetServiceElement(DfsQueryFields(), MethodName);
    }

    protected XPathNavigator ResponseNode()
    {
      return GetServiceElement(DfsDataFields(), MethodName + "Response");
    }

    protected XPathNavigator ResultNode()
    {
      return GetServiceElement(ResponseNode(), MethodName + "Result");
    }

    /// <summary>
    /// Setting a field that is not in the data source is silently ignored, and reading one returns
    /// null.
    /// </summary>
    protected void SetQueryValue(string fieldName, string value)
    {
      var field = GetQueryField(fieldName);
      if (field != null)
      {
        field.SetValue(value);
      }
    }

    protected XPathNavigator GetQueryField(string name)
    {
      return GetServiceElement(QueryFieldsNode(), name);
    }

    protected string GetQueryValue(string name)
    {
      var field = GetQueryField(name);
      if (field != null)
      {
        return field.Value;
      }
      return null;
    }

    #region RelaxQueryFields
    public virtual string DocTypeName
    {
      get { return GetQueryValue("docTypeName"); }
      set { SetQueryValue("docTypeName", value); }
    }

    public string Xml
    {
      get { return GetQueryValue("xml"); }
      set { SetQueryValue("xml", value); }
    }

    public string Name
    {
      get { return GetQueryValue("name"); }
      set { SetQueryValue("name", value); }
    }

    public string Author
    {
      get { return GetQueryValue("author"); }
      set { SetQueryValue("author", value); }
    }

    public string Description
    {
      get { return GetQueryValue("description"); }
      set { SetQueryValue("description", value); }
    }
    #endregion

    public bool Success
    {
      get
      {
        var success = GetServiceElement(ResponseNode(), "Success");
        // Compared against "True" ignoring case, so any other text, including "1", reads as false.
        return success.Value.Equals(bool.TrueString, StringComparison.InvariantCultureIgnoreCase);
      }
    }

    protected bool PerformSubmit(out string docId, out string refId)
    {
      try
      {
        // Cleared first so an exception from an earlier submit is not reported for this one.
        _exception = null;
        _dataConnection.Execute();
      }
      catch (Exception ex)
      {
        _exception = ex;
      }

      if (_exception == null)
      {
        var responseNode = ResponseNode();
        docId = GetServiceElement(responseNode, "docId").Value;

        // A docId of "-1" from the service means the submit failed; refId is then not read and
        // comes back empty.
        if (docId == "-1")
        {
          refId = string.Empty;
          return false;
        }

        refId = GetServiceElement(responseNode, "refId").Value;
        return true;
      }

      // When Execute threw, the same failure values are returned as for a "-1" reply.
      docId = "-1";
      refId = string.Empty;
      return false;
    }

    public string GetError()
    {
      // Without a stored exception the error is taken from the Errors element under the result
      // node, with a fixed fallback text when that element is absent.
      if (_exception == null)
      {
        var errorNode = GetServiceElement(ResultNode(), "Errors");
        if (errorNode != null) return errorNode.Value; 
        return "Error data unavailable";
      }

      return Utilities.GetError(_exception);
    }
  }
}
