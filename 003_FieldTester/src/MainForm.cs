/*
 * Runs a field-by-field migration test from a Windows form. The connect buttons start worker
 * threads that resolve the source and target webs from the typed URL and the chosen adapter, and
 * picking a source list loads that list's item names. The test button checks the selections on the
 * UI thread, then runs RunTest on a new thread; RunTest reads the control values through
 * CacheTextFields and calls the private copy methods of PasteListItemAction by reflection. Each
 * step lets one more attribute of the item's XML through the field filter, so a failing field is
 * dropped and reported while later fields are still tried. Worker threads reach the controls only
 * through Invoke wrappers that re-enter the same method on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml;
using System.Reflection;
using System.Security;
using Brabefen.Actions;
using Brabefen.Data.Filters;
using Brabefen.DataStructures.Generic;
using Brabefen.Explorer;
using Brabefen.SharePoint;
using Brabefen.SharePoint.Actions;
using Brabefen.SharePoint.Actions.Migration;
using Brabefen.SharePoint.Options.Migration;
using System.Threading;

namespace FieldTester
{
  public partial class MainForm : Form
  {
    /// <summary>
    /// Names of fields left out of the filter, so they get copied; grows by one attribute per loop
    /// step and loses any field whose copy threw.
    /// </summary>
    private List<string> m_CopiedFields;

    /// <summary>
    /// Names of fields whose copy threw; they stay filtered out for the rest of the run and are
    /// listed by WrapUp.
    /// </summary>
    private List<string> m_FailedFields;
    //No need to keep refreshing webs
    private SPWeb m_SourceWeb;

    /// <summary>
    /// Both webs are set by the connect methods and stay null until a connection succeeds;
    /// ValidateInput refuses to start a test while either is null.
    /// </summary>
    private SPWeb m_TargetWeb;

    //cached strings from the form fields
    private string m_sSourceAddress;

    /// <summary>
    /// These strings are written only by CacheTextFields on the UI thread and read by worker
    /// threads, so worker code never reads the controls directly.
    /// </summary>
    private string m_sTargetAddress;
    private string m_sSourceAdapter;
    private string m_sTargetAdapter;
    private string m_sSourceList;
    private string m_sTargetList;
    private string m_sSourceItem;

    private Thread m_activeThread;

    public MainForm()
    {
      InitializeComponent();

      //Default to localhost
      tbSourceSite.Text = "http://localhost";
      tbTargetSite.Text = "http://localhost";

      //Default to OM adapter since it is the most commonly used
      cbSourceAdapter.SelectedIndex = 0;
      cbTargetAdapter.SelectedIndex = 0;

      // Created once and only cleared afterwards, so every run shares the same two lists.
      m_FailedFields = new List<string>();
      m_CopiedFields = new List<string>();
      //Needed for safe thread exiting later
      m_activeThread = null;
    }

    #region UI Delegate methods

    //This and all other UI set methods need their own delegate because they are called from
    //a thread other than the UI thread
    private void SetStatus(string sStatus)
    {
      // Invoke blocks until the UI thread has run this same method again, where InvokeRequired is
      // false, so the label is set before the caller goes on.
      if (InvokeRequired)
      {
        Invoke(new StringSetDelegate(SetStatus), new object[] { sStatus });
      }
      else
      {
        w_tsslStatus.Text = sStatus;
      }
    }

    private void AddResultLine(string sLine)
    {
      if (InvokeRequired)
      {
        Invoke(new StringSetDelegate(AddResultLine), new object[] { sLine });
      }
      else
      {
        // The first line goes in without a break and later lines get a leading line break, so a
        // message that itself starts with a line break shows up after a blank line.
        if (string.IsNullOrEmpty(rtbResults.Text))
        {
          rtbResults.AppendText(sLine);
        }
        else
        {
          rtbResults.AppendText("\r\n" + sLine);
        }
      }
    }

    private void ClearFields()
    {
      if (InvokeRequired)
      {
        Invoke(new VoidDelegate(ClearFields));
      }
      else
      {
        // The field lists are cleared along with the text box so a new run starts with nothing
        // copied or failed, which makes CreateFilterList filter every field.
        rtbResults.Clear();
        m_FailedFields.Clear();
        m_CopiedFields.Clear();
      }
    }

    private void CacheTextFields()
    {
      if (InvokeRequired)
      {
        Invoke(new VoidDelegate(CacheTextFields));
      }
      else
      {
        // Combo box Text gives the shown selection; for the source item that is the item name
        // RunTest later uses as its lookup key.
        m_sSourceAddress = tbSourceSite.Text;
        m_sTargetAddress = tbTargetSite.Text;
        m_sSourceAdapter = cbSourceAdapter.Text;
        m_sTargetAdapter = cbTargetAdapter.Text;
        m_sSourceList = cbSourceList.Text;
        m_sTargetList = cbTargetList.Text;
        m_sSourceItem = cbSourceItem.Text;
      }
    }

    private void SetUIEnableState(bool bValue)
    {
      if (InvokeRequired)
      {
        Invoke(new BoolSetDelegate(SetUIEnableState), new object[] { bValue });
      }
      else
      {
        // Every input is switched together, which lets GetUIEnabledState read one control as the
        // state of all of them.
        tbSourceSite.Enabled = bValue;
        tbTargetSite.Enabled = bValue;
        cbSourceAdapter.Enabled = bValue;
        cbTargetAdapter.Enabled = bValue;
        cbSourceList.Enabled = bValue;
        cbTargetList.Enabled = bValue;
        cbSourceItem.Enabled = bValue;
        bConnectSourceSite.Enabled = bValue;
        bConnectTargetSite.Enabled = bValue;
        bMigrate.Enabled = bValue;
      }
    }

    private bool GetUIEnabledState()
    {
      if (InvokeRequired)
      {
        BoolRetrievalDelegate invokeDel = new BoolRetrievalDelegate(GetUIEnabledState);
        // Invoke returns the delegate's result as object, so it is unboxed back to bool.
        return (bool)Invoke(invokeDel);
      }
      else
        return tbSourceSite.Enabled;
    }

    private void UpdateSourceWebUI()
    {
      if (InvokeRequired)
      {
        Invoke(new VoidDelegate(UpdateSourceWebUI));
      }
      else
      {
        // A null web, as after a failed connect, leaves the list combo empty.
        cbSourceList.Items.Clear();

        if (m_SourceWeb != null)
        {
          foreach (SPList list in m_SourceWeb.Lists)
          {
            cbSourceList.Items.Add(list.Name);
          }

          if (cbSourceList.Items.Count > 0)
          {
            // Selecting the first list fires SelectedIndexChanged; during a connect the UI is
            // already disabled, so the handler loads the items directly on the UI thread, and
            // ConnectToSourceWeb re-enables the UI afterwards.
            cbSourceList.SelectedIndex = 0;
          }
        }
      }

    }

    private void UpdateTargetWebUI()
    {
      if (InvokeRequired)
      {
        Invoke(new VoidDelegate(UpdateTargetWebUI));
      }
      else
      {
        // Same as the source side, but no item combo depends on the target selection.
        cbTargetList.Items.Clear();

        if (m_TargetWeb != null)
        {
          foreach (SPList list in m_TargetWeb.Lists)
          {
            cbTargetList.Items.Add(list.Name);
          }

          if (cbTargetList.Items.Count > 0)
          {
            cbTargetList.SelectedIndex = 0;
          }
        }
      }
    }

    private void UpdateSourceItemsUI(object[] items)
    {
      if (InvokeRequired)
      {
        Invoke(new ObjectArraySetDelegate(UpdateSourceItemsUI), new object[] { items });
      }
      else
      {
        cbSourceItem.Items.Clear();
        // An empty array, as passed when no source list is chosen, just leaves the combo cleared.
        cbSourceItem.Items.AddRange(items);

        if (cbSourceItem.Items.Count > 0)
        {
          cbSourceItem.SelectedIndex = 0;
        }
      }

    }

    private void GiveSourceListComboBoxFocus()
    {
      if (InvokeRequired)
      {
        Invoke(new VoidDelegate(GiveSourceListComboBoxFocus));
      }
      else
      {
        cbSourceList.Focus();
      }
    }

    #endregion UI Delegate methods

    #region Test Methods

    //This performs most of the functional bits. This method is run in a separate thread, since
    //the copying process can hang the UI
    public void RunTest()
    {
      // The UI is disabled before the fields are cleared and cached, so the values the run uses
      // can't change while it runs.
      SetStatus("Running Test");
      SetUIEnableState(false);

      //Get ready to start the copy
      ClearFields();
      CacheTextFields();

      try
      {
        AddResultLine("Starting field tests...");
        AddResultLine("\r\nRetrieving source item...");

        // Looks up the list and then the item by their display names; if the lookup throws, the
        // run skips WrapUp, the catch block reports the error and the finally block re-enables the UI.
        SPListItem spliSource = (SPListItem)m_SourceWeb.Lists[m_sSourceList].Items[m_sSourceItem];

        AddResultLine("Source item retrieved successfully.");
        AddResultLine("\r\nStarting paste list item action...");

        //Simulate the XML being sent to us.
        XmlDocument xdReferenceXML = new XmlDocument();
        // The attributes of the item XML's root element are the field names that both the filter
        // and the per-field loop go over.
        xdReferenceXML.LoadXml(spliSource.XML);
        XmlNode ndReferenceItem = xdReferenceXML.DocumentElement;

        PasteListItemAction plia = new PasteListItemAction();
        plia.SharePointOptions.MapColumns = true;
        plia.SharePointOptions.FilterFields = true;

        AddResultLine("\r\nCreating initial filter set...");

        // With no copied fields yet, every field except ID and FileLeafRef is filtered out, so the
        // base copy moves the barest item possible.
        plia.SharePointOptions.ColumnMappings.FieldsFilter = CreateFilterList(ndReferenceItem);

        SPListItem[] spaDescend = new SPListItem[]
									{
										spliSource
									};

        AddResultLine("\r\nPerforming base copy with maximum filter set (all possible columns filtered)...");

        SPList sourceList = m_SourceWeb.Lists[m_sSourceList];
        SPList targetList = m_TargetWeb.Lists[m_sTargetList];

        // Document libraries go through CopyDocument and other lists through CopyItem; both are
        // private, so they are found by name and called by reflection, and each argument array
        // must match that method's parameter count.
        if (spliSource.ParentList.IsDocumentLibrary)
        {
          try
          {
            //Do the copy action first
            typeof(PasteListItemAction).GetMethod("CopyDocument", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(plia,
              new object[]
              {
                spliSource,
                m_TargetWeb.Lists[m_sTargetList],
                null,
                null,
                null,
                null,
                new LogItem("", "", "", "", ActionOperationStatus.Completed),
                targetList.Items
              });

            AddResultLine("Base copy passed.");
            AddResultLine("\r\nStarting additive field copy...");

          }
          catch (Exception e)
          {
            // Reflection wraps an exception thrown inside the invoked method in a
            // TargetInvocationException, so the inner message names the real error; either way the
            // run goes on to the per-field loop.
            AddResultLine("Base copy failed with error: " + (e.InnerException == null ? e.Message : e.InnerException.Message));
            AddResultLine("\r\nStarting subtractive field copy...");
          }
        }
        else
        {
          try
          {
            //Do the copy action first
            typeof(PasteListItemAction).GetMethod("CopyItem", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(plia,
              new object[]
              {
                spliSource,
                targetList,
                null,
                null,
                null,
                null,
                null,
                new LogItem("", "", "", "", ActionOperationStatus.Completed),
                targetList.Items
              });

            AddResultLine("Base copy passed.");
            AddResultLine("\r\nStarting additive field copy...");
          }
          catch (Exception e)
          {
            AddResultLine("Base copy failed with error: " + (e.InnerException == null ? e.Message : e.InnerException.Message));
            AddResultLine("\r\nStarting subtractive field copy...");
          }
        }

        //Iterate over all columns, copying one at a time, to attempt to find field length problems, improper values for conversions, etc
        foreach (XmlAttribute att in ndReferenceItem.Attributes)
        {
          //Avoid the fields we already tried to copy
          if (m_FailedFields.Contains(att.Name))
          {
            continue;
          }

          // The field is marked as copied before the filter is rebuilt, so this filter leaves out
          // only fields not yet tried and fields that failed.
          m_CopiedFields.Add(att.Name);

          //This is basically the same exact code as from above test
          plia.SharePointOptions.ColumnMappings.FieldsFilter = CreateFilterList(ndReferenceItem);

          // For attributes ID, Title, A and B: at Title the copied set is ID and Title, so the
          // filter excludes A and B; if A then fails, it is removed, and at B the filter excludes
          // only A.
          try
          {
            if (spliSource.ParentList.IsDocumentLibrary)
            {
              //Do the copy action first
              typeof(PasteListItemAction).GetMethod("CopyDocument", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(plia,
                new object[]
                {
                  spliSource,
                  m_TargetWeb.Lists[m_sTargetList],
                  null,
                  null,
                  null,
                  null,
                  new LogItem("", "", "", "", ActionOperationStatus.Completed),
                  new SPListItemCollection(sourceList, sourceList, spaDescend)
                });

              AddResultLine("Field copy passed for field: " + att.Name);
            }
            else
            {
              //Do the copy action first
              typeof(PasteListItemAction).GetMethod("CopyItem", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(plia,
                new object[]
                {
                  spliSource,
                  targetList,
                  null,
                  null,
                  null,
                  null,
                  null,
                  new LogItem("", "", "", "", ActionOperationStatus.Completed),
                  targetList.Items
                });

              AddResultLine("Field copy passed for field: " + att.Name);
            }
          }
          catch (Exception ex)
          {
            AddResultLine("Field copy failed for field: " + att.Name + " with message: " +
                          (ex.InnerException == null ? ex.Message : ex.InnerException.Message));

            // Removing the field from the copied set puts it back into the filter for every later
            // copy, so one bad field doesn't make the fields after it fail too.
            m_FailedFields.Add(att.Name);
            m_CopiedFields.Remove(att.Name);

          }
        }

        // Status returns to Ready only inside WrapUp, so a run that throws before this point
        // leaves the status bar on Running Test.
        WrapUp();
      }
      catch (Exception exc)
      {
        AddResultLine("\r\nTest failed with error: " + (exc.InnerException == null ? exc.Message : exc.InnerException.Message));
      }
      finally
      {
        SetUIEnableState(true);
      }

    }

    public void WrapUp()
    {
      AddResultLine("\r\nRESULTS:");

      // Failed fields are listed in the order their attributes were tried.
      if (m_FailedFields.Count > 0)
      {
        AddResultLine("\r\nThe following fields failed and should be examined:");

        foreach (string fieldName in m_FailedFields)
        {
          AddResultLine(fieldName);
        }
      }
      else
      {
        AddResultLine("\r\nAll fields passed the additive test.");
      }

      SetStatus("Ready");
    }

    public FilterExpressionList CreateFilterList(XmlNode ndItem)
    {
      FilterExpressionList fel = new FilterExpressionList(ExpressionLogic.And);

      //This is really inefficient per column iteration, but ensures that all columns are properly filtered
      //besides the one we are interested in

      //Ignore these columns too, since we cannot filter out ID or FileLeafRef 
      foreach (XmlAttribute att in ndItem.Attributes)
      {
        // ID and FileLeafRef are never filtered, and fields in m_CopiedFields are left out so they
        // get copied; every other field gets its own NotEquals test on SPField Name, and the tests
        // are joined with And.
        if (att.Name != "ID" && att.Name != "FileLeafRef" && !m_CopiedFields.Contains(att.Name))
        {
          fel.Add(new FilterExpression(FilterOperand.NotEquals, typeof(SPField), "Name", att.Name, true, false));
        }
      }

      return fel;
    }

    #endregion Test Methods

    #region Connection Methods

    private void ConnectToSourceWeb()
    {
      //Disable the UI while connecting
      SetUIEnableState(false);

      SetStatus("Connecting to Source Web");

      // The address and adapter text are read through the UI thread because this method runs on a
      // worker thread started by the connect button.
      CacheTextFields();

      try
      {
        // A failed connect stores null, which empties the list combo and later blocks the test in
        // ValidateInput.
        m_SourceWeb = ConnectToWeb(m_sSourceAddress, true);
        UpdateSourceWebUI();
      }
      finally
      {
        SetStatus("Ready");
        SetUIEnableState(true);
      }
    }

    private void ConnectToTargetWeb()
    {
      //Disable the UI while connecting
      SetUIEnableState(false);

      SetStatus("Connecting to Target Web");

      CacheTextFields();

      try
      {
        m_TargetWeb = ConnectToWeb(m_sTargetAddress, false);
        UpdateTargetWebUI();
      }
      finally
      {
        SetStatus("Ready");
        SetUIEnableState(true);
      }
    }

    private SPWeb ConnectToWeb(string sSiteUrl, bool bIsSource)
    {
      try
      {
        // Escaping XML special characters keeps the URL from breaking the single-quoted attributes
        // of the location string.
        string sEscapedUrl = SecurityElement.Escape(sSiteUrl);
        // The as cast yields null when the created node is not an SPWeb, and callers treat that
        // like a failed connect.
        return ExplorerNode.CreateNodeFromLocationString(@"<Location Path='' DisplayUrl='" + sEscapedUrl +
                                                                "'><Connection NodeType='Brabefen.SharePoint.SPWeb, Brabefen.SharePoint, Version=1.0.0.0, Culture=neutral, PublicKeyToken=3b240fac3e39fc03' AdapterType='" +
                                                                (bIsSource ? m_sSourceAdapter : m_sTargetAdapter) + "' Url='" + sEscapedUrl +
                                                                "' /></Location>") as SPWeb;
      }
      catch (Exception e)
      {
        MessageBox.Show("Error connecting to site. Failed with message: " + e.Message, "Error connecting", MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
        return null;
      }
    }

    private void UpdateSourceItems()
    {
      bool bRequiresUIUpdates = false;
      // A disabled UI means a connect or another update already owns the UI, so this call leaves
      // re-enabling it to that caller.
      if (GetUIEnabledState())
      {
        //Disable the UI while connecting
        SetUIEnableState(false);
        bRequiresUIUpdates = true;
      }

      CacheTextFields();

      try
      {
        //Quit here if source list is empty
        if (string.IsNullOrEmpty(m_sSourceList))
        {
          UpdateSourceItemsUI(new string[0]);
          return;
        }

        SetStatus("Fetching Source List Items");

        SPList parent = m_SourceWeb.Lists[m_sSourceList];

        // Names are collected on this thread and passed to the combo in a single call.
        List<string> itemNames = new List<string>(parent.Items.Count);

        foreach (SPListItem item in parent.Items)
        {
          itemNames.Add(item.Name);
        }

        UpdateSourceItemsUI(itemNames.ToArray());
      }
      finally
      {
        //If we did stop the UI, reactivate
        if (bRequiresUIUpdates)
        {
          SetStatus("Ready");
          SetUIEnableState(true);
          // Only the call that disabled the UI re-enables it and returns focus to the list combo
          // the user just changed.
          GiveSourceListComboBoxFocus();
        }
      }

    }

    private bool ValidateInput()
    {
      // Runs on the UI thread from the click handler, so it reads the controls directly; the
      // checks go in order and only the first problem is shown.
      if (m_SourceWeb == null)
      {
        MessageBox.Show("Source web is null, please connect to a valid site. ", "Error connecting", MessageBoxButtons.OK, MessageBoxIcon.Error);
        return false;
      }
      else if (m_TargetWeb == null)
      {
        MessageBox.Show("Target web is null, please connect to a valid site. ", "Error connecting", MessageBoxButtons.OK, MessageBoxIcon.Error);
        return false;
      }
      else if (string.IsNullOrEmpty(cbSourceList.Text))
      {
        MessageBox.Show("Please select a valid source list. ", "Error connecting", MessageBoxButtons.OK, MessageBoxIcon.Error);
        return false;
      }
      else if (string.IsNullOrEmpty(cbSourceItem.Text))
      {
        MessageBox.Show("Please select a valid source item.", "Error connecting", MessageBoxButtons.OK, MessageBoxIcon.Error);
        return false;
      }
      else if (string.IsNullOrEmpty(cbTargetList.Text))
      {
        MessageBox.Show("Please select a valid target list. ", "Error connecting", MessageBoxButtons.OK, MessageBoxIcon.Error);
        return false;
      }

      return true;
    }

    #endregion Connection Methods

    #region UI Event Handlers

    private void bConnectSourceSite_Click(object sender, EventArgs e)
    {
      //Put the methods in separate threads, otherwise the UI hangs
      Thread t = new Thread(new ThreadStart(ConnectToSourceWeb));
      t.Start();
    }

    private void bConnectTargetSite_Click(object sender, EventArgs e)
    {
      Thread t = new Thread(new ThreadStart(ConnectToTargetWeb));
      t.Start();
    }

    private void bMigrate_Click(object sender, EventArgs e)
    {
      // Validation happens on the UI thread before the worker starts, so RunTest can count on both
      // webs and all three selections being set.
      if (!ValidateInput())
      {
        return;
      }

      Thread t = new Thread(new ThreadStart(RunTest));
      m_activeThread = t;
      t.Start();
    }

    private void cbSourceList_SelectedIndexChanged(object sender, EventArgs e)
    {
      //If the UI is already disabled, the update is already running on a worker thread,
      //so run it directly instead of starting another thread

      if (GetUIEnabledState())
      {
        // An enabled UI means the user changed the selection, so the item load runs on a new
        // worker thread.
        Thread t = new Thread(new ThreadStart(UpdateSourceItems));
        t.Start();
      }
      else
      {
        UpdateSourceItems();
      }

    }

    //Prevent the possibility of the app hanging
    private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
    {
      if (m_activeThread != null && m_activeThread.ThreadState == ThreadState.Running)
      {
        m_activeThread.Abort();
      }
    }

    #endregion UI Event Handlers

    #region Delegates

    /// <summary>
    /// One delegate type for each wrapper signature that is passed to Invoke.
    /// </summary>
    private delegate void VoidDelegate();

    private delegate void StringSetDelegate(string sValue);

    private delegate void BoolSetDelegate(bool bValue);

    private delegate bool BoolRetrievalDelegate();

    private delegate void ObjectArraySetDelegate(object[] value);

    #endregion Delegates
  }
}
