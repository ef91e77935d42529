using System;
using System.Reflection;
using System.Windows.Forms;
using Brabefen.Permissions;
using Brabefen.SharePoint.Adapters;
using Brabefen.UI.WinForms;
using Brabefen.Utilities;

namespace Brabefen.SharePoint.UI.WinForms.Administration
{
    /// <summary>Asks for a site address, an adapter and a login, checks the connection and hands out the site node.</summary>
    public class ConnectToSharePointDialog : SimpleDialog
    {
        private readonly TextBox m_url;
        private readonly ComboBox m_adapter;
        private readonly TextBox m_user;
        private readonly TextBox m_password;

        public ConnectToSharePointDialog()
        {
            Text = "Connect to SharePoint";
            m_url = AddRow("Site address:", new TextBox { Text = "http://127.0.0.1/" });
            m_adapter = AddRow("Adapter:", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList });
            m_adapter.Items.AddRange(new object[] { "OM" });
            m_adapter.SelectedIndex = 0;
            m_user = AddRow("User (blank: current):", new TextBox());
            m_password = AddRow("Password:", new TextBox { UseSystemPasswordChar = true });
            OkButton.Click += (s, e) => Connect();
        }

        public string SiteUrl
        {
            get { return m_url.Text.Trim(); }
            set { m_url.Text = value; }
        }

        public SPConnection ConnectionNode { get; private set; }

        internal void Connect()
        {
            try
            {
                SharePointAdapter adapter = SharePointAdapter.Create((string)m_adapter.SelectedItem);
                adapter.Url = SiteUrl;
                if (m_user.Text.Length > 0)
                    adapter.Credentials = new Credentials(m_user.Text, m_password.Text.ToSecureString(), false) { IsDefault = false };
                adapter.CheckConnection();
                ConnectionNode = new SPWeb(adapter);
            }
            catch (Exception ex)
            {
                FlatXtraMessageBox.Show(ex.Message, "Could not connect", MessageBoxButtons.OK, MessageBoxIcon.Error);
                DialogResult = DialogResult.None;
            }
        }
    }

    /// <summary>Asks for the host name users know the server by; Cancel reads CancelSkipButtonText.</summary>
    public class HostNameDialog : SimpleDialog
    {
        private readonly TextBox m_hostName;

        public HostNameDialog()
        {
            Text = "Host Name";
            m_hostName = AddRow("Host name:", new TextBox());
        }

        public string CancelSkipButtonText
        {
            get { return CancelDialogButton.Text; }
            set { CancelDialogButton.Text = value; }
        }

        public string HostName
        {
            get { return m_hostName.Text.Trim(); }
            set { m_hostName.Text = value; }
        }
    }

    /// <summary>Properties of a connection node.</summary>
    public class NodePropertiesDialog : SimpleDialog
    {
        public NodePropertiesDialog()
        {
            Text = "Properties";
        }

        /// <summary>
        /// Gives the connection's adapter the host name its links use. False when the name is not a valid host or
        /// the adapter takes no link name.
        /// </summary>
        public bool SetLinkName(SPConnection connection, string hostName)
        {
            if (string.IsNullOrEmpty(hostName) || Uri.CheckHostName(new Uri(hostName.Contains("://") ? hostName : "http://" + hostName).Host) == UriHostNameType.Unknown)
                return false;
            MethodInfo setLinkName = connection.Adapter.GetType().GetMethod("SetLinkName", new[] { typeof(string) });
            return setLinkName != null && (bool)setLinkName.Invoke(connection.Adapter, new object[] { hostName });
        }
    }
}
