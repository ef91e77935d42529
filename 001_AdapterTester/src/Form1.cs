/*
 * Lists the reader interface's string-returning methods in a drop-down, lets the user open a
 * connection either through a web-service connect dialog or by picking a database on a SQL server,
 * and invokes the chosen method by reflection on that connection's reader. The Connection property
 * is the shared state: both connect handlers set it, and its setter refreshes the shown URL and
 * the Run button. Running gathers parameter values in one text-entry dialog, converts them by
 * parameter type, invokes the method, and writes the result or the unwrapped error details to the
 * output box.
 */
using Brabefen;
using Brabefen.Explorer;
using Brabefen.Permissions;
using Brabefen.SharePoint;
using Brabefen.SharePoint.Adapters;
using Brabefen.SharePoint.Adapters.NWS;
using Brabefen.SharePoint.Properties;
using Brabefen.SharePoint.UI.WinForms.Administration;
using Brabefen.UI.WinForms;
using Brabefen.Utilities;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;

namespace AdapterTester
{
  public partial class Form1 : Form
  {
    /// <summary>
    /// Backing field for Connection; null means nothing is connected, which keeps Run disabled.
    /// </summary>
    SPConnection m_connection;

    public SPConnection Connection
    {
      get { return m_connection; }
      set
      {
        m_connection = value;
        if (m_connection != null)
        {
          // Any failure while reading the connection's properties blanks the URL box instead of
          // failing the assignment, and the new connection is still kept.
          try
          {
            string xml = m_connection.XML;
            string urlText = m_connection.Adapter.ServerDisplayName;

            // Joins the display name and relative URL with exactly one slash, so "srv01" with
            // either "sites/team" or "/sites/team" shows "srv01/sites/team".
            if (!string.IsNullOrEmpty(m_connection.ServerRelativeUrl))
            {
              if (m_connection.ServerRelativeUrl.StartsWith("/"))
                urlText += m_connection.ServerRelativeUrl;
              else
                urlText += "/" + m_connection.ServerRelativeUrl;
            }

            w_tbConnection.Text = urlText;
          }
          catch
          {
            w_tbConnection.Text = "";
          }
        }
        else
        {
          w_tbConnection.Text = "";
        }

        // Runs on every assignment, null included, so the button tracks the current connection.
        UpdateRunEnabled();
      }
    }
    public Form1()
    {
      InitializeComponent();
      // The method list is built once here and never refreshed.
      FillAdapterTests();
    }

    private void FillAdapterTests()
    {
      w_cbTests.Items.Clear();
      //read-side adapter methods that return a string
      MethodInfo[] interfaceMethods = typeof(ISharePointReader).GetMethods();
      // GetMethods on an interface type returns only the methods that interface declares itself,
      // not those of interfaces it inherits.
      foreach (MethodInfo method in interfaceMethods)
      {
        if (method.ReturnType == typeof(string))
          w_cbTests.Items.Add(method.Name);
      }
    }

    private void UpdateRunEnabled()
    {
      // Both a connection and a selected method are needed, since the Run handler dereferences
      // both.
      w_btnRun.Enabled = m_connection != null && w_cbTests.SelectedItem != null;
    }

    private void w_btnCreateConnection_Click(object sender, EventArgs e)
    {
      Brabefen.SharePoint.UI.WinForms.Administration.ConnectToSharePointDialog dialog =
        new Brabefen.SharePoint.UI.WinForms.Administration.ConnectToSharePointDialog();

      DialogResult dialogResult = dialog.ShowDialog();
      // Cancelling keeps whatever connection was set before.
      if (dialogResult != System.Windows.Forms.DialogResult.OK)
        return;

      this.Connection = dialog.ConnectionNode;

    }

    private void w_btnCreateDBConnection_Click(object sender, EventArgs e)
    {
      try
      {
        Brabefen.UI.WinForms.Database.DatabaseConnectDialog dialog = new Brabefen.UI.WinForms.Database.DatabaseConnectDialog();
        dialog.AllowBrowsingNetworkServers = true;
        dialog.AllowBrowsingDatabases = false;

        DialogResult result = dialog.ShowDialog();
        if (result != DialogResult.OK)
          return;

        Brabefen.Permissions.Credentials credentials = dialog.Credentials;

        // Opens the adapter against the server's master database and checks the connection before
        // asking it for the database list.
        IDBReader dbAdapter = (IDBReader)SharePointAdapter.GetDBAdapter(dialog.SqlServerName, "master", credentials);
        dbAdapter.CheckConnection(false);

        Cursor.Current = Cursors.WaitCursor;

        ConnectionCollection connections;
        try
        {
          
          string xml = dbAdapter.GetSQLDatabaseList();
          XmlDocument xmlDoc = new XmlDocument();
          xmlDoc.LoadXml(xml);

          XmlDocument connsXmlDoc = new XmlDocument();
          XmlElement rootNode = connsXmlDoc.CreateElement("ConnectionCollection");


          // Turns each Database element into a Connection element whose NodeType is the server
          // node type's assembly-qualified name, copying every source attribute as is; this is the
          // shape ConnectionCollection is built from.
          foreach (XmlNode childNode in xmlDoc.SelectNodes("//Database"))
          {
            XmlElement node = connsXmlDoc.CreateElement("Connection");

            XmlAttribute nodeType = connsXmlDoc.CreateAttribute("NodeType");
            nodeType.Value = typeof(Brabefen.SharePoint.SPServer).AssemblyQualifiedName;
            node.Attributes.Append(nodeType);

            foreach (XmlAttribute stuff in childNode.Attributes)
            {
              XmlAttribute x = connsXmlDoc.CreateAttribute(stuff.Name);
              x.Value = stuff.Value;
              node.Attributes.Append(x);
            }

            // Default credentials add no Password attribute; otherwise the password is encrypted
            // for the current user when SavePassword is set, and stored as plain text when it is
            // not.
            if (!dialog.Credentials.IsDefault)
            {
              XmlAttribute passwordAttr = connsXmlDoc.CreateAttribute("Password");

              if (dialog.Credentials.SavePassword)
                passwordAttr.Value = Cryptography.EncryptText(dialog.Credentials.Password, Cryptography.ProtectionScope.CurrentUser, null);
              else
                passwordAttr.Value = dialog.Credentials.Password.ToInsecureString();

              node.Attributes.Append(passwordAttr);
            }

            rootNode.AppendChild(node);
          }

          connsXmlDoc.AppendChild(rootNode);

          connections = new ConnectionCollection(rootNode);
        }
        catch (Exception ex)
        {
          // Rewrapped with a prefix; the outer catch shows only this message.
          throw new Exception("Could not fetch database list: " + ex.Message);
        }
        Cursor.Current = Cursors.Default;

        {
          //show the node chooser widget. This is the best thing to use because it handles all DB connectivity for you.
          Brabefen.UI.WinForms.Widgets.NodeChooserDialog nodeChooser = new Brabefen.UI.WinForms.Widgets.NodeChooserDialog();
          nodeChooser.DataSource = connections;
          nodeChooser.Text = "Connect to SharePoint SQL Server";
          nodeChooser.Message = "Please select a SharePoint Database, or a SharePoint Site";
          nodeChooser.Icon = dialog.Icon;
          nodeChooser.ShowIcon = true;
          result = nodeChooser.ShowDialog();

          if (result != DialogResult.OK)
            return;

          // The selected node is cast to SPConnection, so the chooser's nodes are expected to be
          // connections.
          SPConnection conn = (SPConnection)((SPConnection)nodeChooser.SelectedNode).Clone();
          //Clone() somehow loses our copy of credentials, so set it back
          conn.Adapter.Credentials = credentials;
          // The connection joins the active list before the host-name step, so it stays there even
          // if that step is cancelled.
          Brabefen.Explorer.Settings.ActiveConnections.Add(conn);
          //Host Name Dialog
          {
            HostNameDialog hostNameDialog = new HostNameDialog();
            hostNameDialog.CancelSkipButtonText = "Skip";

            hostNameDialog.ShowDialog();
            // The Cancel button reads "Skip"; pressing it makes this connection current without
            // applying a host name.
            if (hostNameDialog.DialogResult == DialogResult.Cancel)
            {
              this.Connection = conn;
              return;
            }
            string hostname = hostNameDialog.HostName;
            {
              Brabefen.SharePoint.UI.WinForms.Administration.NodePropertiesDialog properties = new Brabefen.SharePoint.UI.WinForms.Administration.NodePropertiesDialog();

              bool bProperties = properties.SetLinkName(conn, hostname);
              // A rejected host name only warns; the connection is still made current below.
              if (!bProperties)
              {
                FlatXtraMessageBox.Show(Resources.Host_Name_Invalid_Warning
                  , "Could not apply host name", MessageBoxButtons.OK, MessageBoxIcon.Error);
              } // if

              // Setting the property refreshes the URL box and the Run button.
              this.Connection = conn;
            }
          }
        }
      }
      catch (Exception ex)
      {
        FlatXtraMessageBox.Show(ex.Message, "", MessageBoxButtons.OK, MessageBoxIcon.Error);
      }
    }

    private void w_btnRun_Click(object sender, EventArgs e)
    {
      /*********************************************
       * If new parameter types are added to ISharePointReader,
       * add logic below to populate them in the UI
       * *******************************************/
      string selectedTest = w_cbTests.SelectedItem.ToString();
      // Looked up by name alone, so each listed name must match one method of the interface.
      MethodInfo methodInfo = typeof(ISharePointReader).GetMethod(selectedTest);
      ParameterInfo[] parameters = methodInfo.GetParameters();
      object output = null;
      try
      {
        if (parameters.Length > 0)
        {
          //show ShortTextEntryWithCombo dialog to gather parameters
          Brabefen.MLShortTextEntryDialog paramGather = null;
          // Each parameter becomes one field named after it; bool, int and float get restricted
          // entry, every other type free text.
          foreach (ParameterInfo p in parameters)
          {
            TextEntryType paramType = TextEntryType.None;
            if (p.ParameterType == typeof(bool))
              paramType = TextEntryType.BoolOnly;
            if (p.ParameterType == typeof(int))
              paramType = TextEntryType.IntegerOnly;
            if (p.ParameterType == typeof(float))
              paramType = TextEntryType.DecimalOnly;
            if (paramGather == null)
              paramGather = new MLShortTextEntryDialog("Enter Parameters:", p.Name, TextBoxSize.Small, paramType);
            else
              paramGather.Add(p.Name, "", paramType);
          }

          // Cancelling the parameter dialog returns without running or touching the output.
          if (paramGather.ShowDialog() == DialogResult.OK)
          {
            List<object> args = new List<object>();
            foreach (ParameterInfo p in parameters)
            {
              Type t = p.ParameterType;
              //convert string to parametertype
              object convertedParam = paramGather.ReturnDictionary[p.Name];

              //handle enums
              if (t.IsEnum)
              {
                // A string value counts as defined only when it matches a member name, so typing
                // "Folder" for an enum with that member parses to it, while blank or unmatched
                // text falls to the first value of GetValues.
                if (Enum.IsDefined(t, convertedParam))
                  args.Add(Enum.Parse(t, convertedParam.ToString()));
                else
                {
                  //Some enums (like FETCH_THIS_TYPE) don't have a "zero" 
                  //value so just choose the first and hope for the best.
                  Array arr = Enum.GetValues(t);
                  args.Add(arr.GetValue(0));
                }
              }
              else
              {
                //no value supplied
                if (!t.IsValueType)
                {
                  // If the type is not a value type and the value is $null or is null then
                  // add a null to the parameters.
                  if (convertedParam == null || convertedParam.Equals("$null"))
                  {
                    args.Add(null);
                    continue;
                  }
                }

                // For a class type other than string, the entered text is not converted: unless it
                // is "$null" or absent, a new default instance from the parameterless constructor
                // is passed. Strings, primitives and values already boxed as value types are
                // passed as the dialog returned them.
                if (!t.IsPrimitive && !(convertedParam is ValueType) && t != typeof(string))
                  args.Add(Activator.CreateInstance(t));
                else
                  args.Add(paramGather.ReturnDictionary[p.Name]);
              }
            }

            //invoke the adapter method
            output = methodInfo.Invoke(this.Connection.Adapter.Reader, args.ToArray());
          }
          else
            return;
        }
        else
        {
          // A method with no parameters is invoked with a null argument array.
          output = methodInfo.Invoke(this.Connection.Adapter.Reader, null);
        }
        w_rtbOutput.Text = Convert.ToString(output);
      }
      catch (Exception ex)
      {
        Exception realEx = ex;
        // Reflection wraps whatever the invoked method throws in TargetInvocationException, so the
        // inner exception carries the reader's own error.
        if (ex is TargetInvocationException)
          realEx = ex.InnerException;

        string errMessage = realEx.Message;
        if (realEx is System.Web.Services.Protocols.SoapException)
        {
          // A SOAP fault's detail element is turned into text; when it comes back as an empty
          // "<detail />", the exception's own message is shown instead.
          errMessage = RPCUtil.GetSoapError(((System.Web.Services.Protocols.SoapException)realEx).Detail);
          if (errMessage == "<detail />")
            errMessage = realEx.Message;
        }

        // Shows the method name, exception type, message and stack trace in the output box.
        w_rtbOutput.Text = string.Format("Error running {0}: \n Error Type: {1}\n Error Message: {2}\n Stack Trace: {3}",
          selectedTest, realEx.GetType().Name, errMessage, realEx.StackTrace);
      }
    }

    private void On_Test_Changed(object sender, EventArgs e)
    {
      // Wired to the drop-down's SelectedIndexChanged, so choosing a method can enable Run.
      UpdateRunEnabled();
    }
  }
}
