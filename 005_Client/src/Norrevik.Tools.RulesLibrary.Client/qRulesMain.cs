using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.InfoPath;
using System.Xml;
using System.Xml.XPath;
using Norrevik.Tools.RulesLibrary.Properties;

namespace Norrevik.Tools.RulesLibrary
{
  public class qRulesMain
  {
    public static void FormLoad(XmlFormHostItem formHost, Application application, LoadingEventArgs e)
    {
      qRulesMain qRules = new qRulesMain(formHost, application);
      qRules.DoLoadingEvent(e);
    }

    public static void ViewSwitched(XmlFormHostItem formHost, Application application, ViewSwitchedEventArgs e)
    {
      // When qRules is disabled no Tracking View functionality can be in effect
      XPathNavigator dataRoot = formHost.DataSources["NorrevikRules"].CreateNavigator();
      XPathNavigator isEnabled = dataRoot.SelectSingleNode("/NorrevikRules/View/@enabled");
      if (isEnabled != null && !isEnabled.ValueAsBoolean) return;
      
      // No need to use Commands here
      try
      {
        string currentView = string.Empty;
        XPathNavigator currentViewNav = dataRoot.SelectSingleNode("/NorrevikRules/View/@current");
        XPathNavigator previousViewNav = dataRoot.SelectSingleNode("/NorrevikRules/View/@previous");
        if (currentViewNav != null)
        {
          currentView = currentViewNav.Value;
          currentViewNav.SetValue(formHost.CurrentView.ViewInfo.Name);
        }
        if (previousViewNav != null)
        {
          previousViewNav.SetValue(currentView);
        }
      }
      catch { }
    }

    public static void ExecuteCommand(XmlFormHostItem formHost, Application application, XmlEventArgs e)
    {
      if (e.NewValue == null || e.NewValue.Trim().Length == 0) return;

      qRulesMain qRules = new qRulesMain(formHost, application);
      qRules.ExecuteCommand(e);
    }

    public static void ContextChanged(XmlFormHostItem formhost, Application application, ContextChangedEventArgs e)
    {
      qRulesMain qRules = new qRulesMain(formhost, application);
      qRules.DoContextChangedEvent(e);
    }

    public static void FormSave(XmlFormHostItem formHost, Application application, SaveEventArgs e)
    {
      if (e.IsSaveAs)
      {
        if (Commands.BlockSaveAs)
        {
          e.CancelableArgs.Message = String.IsNullOrEmpty(Commands.BlockSaveAsMessage) ? "Save As has been disabled." : Commands.BlockSaveAsMessage;
          return;
        }
        formHost.SetSaveAsDialogFilename(Commands.SaveAsFilename);
        formHost.SetSaveAsDialogLocation(Commands.SaveAsLocation);
      } // isSaveAs
      else
      {
        if (Commands.BlockSave)
        {
          // not save as
          if (Commands.BlockSaveLocation != string.Empty)
          {
            if (e.Filename.ToLower().StartsWith(Commands.BlockSaveLocation))
            {
              //check for location
              e.CancelableArgs.Message = String.IsNullOrEmpty(Commands.BlockSaveMessage) ? "Save has been disabled for this location." : Commands.BlockSaveMessage;
              return;
            }
          }
          else
          {
            // no location means block the save in all your folders.
            e.CancelableArgs.Message = String.IsNullOrEmpty(Commands.BlockSaveMessage) ? "Save has been disabled." : Commands.BlockSaveMessage;
            return;
          }
        }
      }
      e.CancelableArgs.Cancel = false;
      e.PerformSaveOperation();
    } // FormSave  

    /// <summary>
    /// Encapsulates all of the state about the current form in use.
    /// </summary>
    private Application Application { get { return m_application; } }
    private readonly Application m_application;
    private XmlFormHostItem m_formHost;
    private XmlNamespaceManager NamespaceManager { get { return m_formHost.NamespaceManager; } }
    private DataSourceCollection DataSources { get { return m_formHost.DataSources; } }
    private DataConnectionCollection DataConnections { get { return m_formHost.DataConnections; } }

    /// <summary>
    /// Reads and stores some state in the form host environment.
    /// </summary>
    private readonly FormStateWrapper FormState;
    private bool _fGotNamespaces
    {
      get { return (FormState["_fGotNamespaces"] != null) && ((bool)FormState["_fGotNamespaces"] == true); }
      set { FormState["_fGotNamespaces"] = value; }
    }
    private DateTime _fExpirationDate
    {
      get {
        Settings appSettings = new Settings();
        FormState["_fExpirationDate"] = appSettings.ExpirationDate;
        return (DateTime)FormState["_fExpirationDate"];
      }
      set { FormState["_fExpirationDate"] = value; }
    }
    private bool _fExpired
    {
      get
      {
        return (FormState["_fExpired"] == null || ((bool)FormState["_fExpired"] == true));
      }
      set { FormState["_fExpired"] = value; }
    }

    class FormStateWrapper
    {
      XmlFormHostItem m_formHost;
      internal FormStateWrapper(XmlFormHostItem formHost) { m_formHost = formHost; }
      internal object this[object key]
      {
        get { return m_formHost.FormState[key]; }
        set { m_formHost.FormState[key] = value; }
      }
    }

    /// <summary>
    /// Private constructor is called from static methods
    /// </summary>
    /// <param name="formHost">The host item managing this form</param>
    /// <param name="application">The InfoPath application from which
    /// messages and other information are obtained.</param>
    private qRulesMain(XmlFormHostItem formHost, Application application)
    {
      m_formHost = formHost;
      m_application = application;
      FormState = new FormStateWrapper(formHost);
    }

    /// <summary>
    /// Gets the arranged input parameters for a qRules action configuration after
    /// unescaping their values.
    /// </summary>
    /// <param name="parameters">The input parameters from an InfoPath loading event.</param>
    /// <returns>The unescaped action parameters.</returns>
    private List<KeyValuePair<string, string>> ArrangeInputParameters(IDictionary<string, string> parameters)
    {
      return parameters.Select(kv => new KeyValuePair<string, string>(kv.Key, Uri.UnescapeDataString(kv.Value))).ToList();
    }

    /// <summary>
    /// Handles the InfoPath loading event 
    /// </summary>
    /// <param name="e">The InfoPath loading event arguments.</param>
    private void DoLoadingEvent(LoadingEventArgs e)
    {
      FormState["qRules__input_params"] = ArrangeInputParameters(e.InputParameters);
      FormState["qRules__opened_uri"] = m_formHost.Uri;
      FormState["qRules__form_uri"] = m_formHost.Template.Uri.ToString();

      XPathNavigator dataRoot = DataSources["NorrevikRules"].CreateNavigator();
      Commands.SetMemberVariables(Application, m_formHost, dataRoot);

      Commands.SetFormProperties();

      XPathNavigator expiresNav = dataRoot.SelectSingleNode("/NorrevikRules/@expires");
      if (expiresNav != null)
      {
        expiresNav.SetValue(_fExpirationDate.ToShortDateString());
      }

      Commands.FinishedLoading();

      TrySetDefaultView(e);

      FormState["qRules__loading_event_finished"] = true;
    }

    private void TrySetDefaultView(LoadingEventArgs loadingEventArgs)
    {
      string viewName = FormState["qRules__default_view"] as string;
      if (null != viewName)
      {
        ViewInfo viewInfo = Commands.FindView(m_formHost, viewName);
        if (null != viewInfo)
        {
          loadingEventArgs.SetDefaultView(viewInfo);
        }
      }
    }

    private void DoContextChangedEvent(ContextChangedEventArgs e)
    {
      if (e.ChangeType == "ContextNode")
      {
        var enabledNode = DataSources["NorrevikRules"].CreateNavigator().SelectSingleNode("/NorrevikRules/Context/@enabled");
        if (enabledNode != null)
        {
          if (enabledNode.Value == "true" || enabledNode.Value == "yes" || enabledNode.Value == "1")
          {
            SetContextNodeValues(e.Context);
          }
        }
        
        if(!string.IsNullOrEmpty(Commands.Caption))
        {
          try
          {
            Application.ActiveWindow.Caption = Commands.Caption;
            Commands.SetSuccess(SuccessValue.True);
          }
          catch (Exception ex)
          {
            throw new RulesLibraryException(String.Format("Could not set caption: {0}", ex.Message));
          }
          finally
          {
            Commands.Caption = string.Empty;
          }
        }
      }
    }


    // This method will generate an XPath expression that locates an element or attribute relative 
    // the document root.
    private void SetContextNodeValues(XPathNavigator current)
    {
      string filtered = string.Empty;
      string unfiltered = string.Empty;

      // Ascend the tree, tracking the path from the element back up to the root 
      XPathNodeIterator ancestors = current.SelectAncestors(XPathNodeType.All, true);
      foreach (XPathNavigator node in ancestors)
      {
        switch (node.NodeType)
        {
          // For elements, track the 1-based index relative to the containing element.
          case XPathNodeType.Element:
            // If the parent is the root node, use the element (standalone) notation: /name
            if (node.SelectSingleNode("..").NodeType == XPathNodeType.Root)
              filtered = "/" + node.Name + filtered;
            // otherwise use the qualified notation /name[n].
            else
              filtered = string.Format("/{0}[{1}]", node.Name,
                  node.Select("preceding-sibling::*[name() = '" + node.Name + "']").Count + 1) + filtered;
            break;

          // For attributes, track the name using the @name attribute notation
          case XPathNodeType.Attribute:
            filtered = string.Format("/@{0}", node.Name) + filtered;
            break;
        }
      }

      //Create an unfiltered version of path by
      // removing [2] style array notation
      string expr = @"\[\d+\]";
      System.Text.RegularExpressions.Regex re = new System.Text.RegularExpressions.Regex(expr);
      unfiltered = re.Replace(filtered, "");

      // Store both paths in the rules data source.
      XPathNavigator dataRoot = DataSources["NorrevikRules"].CreateNavigator();
      XPathNavigator filteredNode = dataRoot.SelectSingleNode("/NorrevikRules/Context/@filtered");
      XPathNavigator unfilteredNode = dataRoot.SelectSingleNode("/NorrevikRules/Context/@unfiltered");
      if (filteredNode != null)
      {
        filteredNode.SetValue(filtered);
      }
      if (unfilteredNode != null)
      {
        unfilteredNode.SetValue(unfiltered);
      }
    }

    public void ExecuteCommand(XmlEventArgs e)
    {
      if (!_fGotNamespaces)
      {
        NamespaceManager.GetNamespacesInScope(XmlNamespaceScope.All);
	    _fGotNamespaces = true;
      }

      XPathNavigator dataRoot = DataSources["NorrevikRules"].CreateNavigator();

      if (_fExpired) _fExpired = IsExpired(dataRoot);
      if (!_fExpired)
      {
        Commands.SetMemberVariables(Application, m_formHost, dataRoot);
        Commands.ExecuteCommand();
      }
    }

    private bool IsExpired(System.Xml.XPath.XPathNavigator qRulesNav)
    {
        if (_fExpirationDate >= DateTime.Now) return false;

        XPathNavigator errorNav = qRulesNav.SelectSingleNode("/NorrevikRules/Error");
        XPathNavigator successNav = qRulesNav.SelectSingleNode("/NorrevikRules/Success");

        errorNav.SetValue("Trial has passed the expiration date. Please contact Norrevik Software at sales@vendor.example to purchase a licensed copy of qRules.");
        successNav.SetValue("false");

        Commands.PopulateHistory("");

        return true;
    }
  }
}
