using System.Windows.Forms;
using Brabefen.Permissions;
using Brabefen.Utilities;

namespace Brabefen.UI.WinForms.Database
{
    /// <summary>Asks for a SQL server and a login (Windows authentication, or a SQL user and password).</summary>
    public class DatabaseConnectDialog : SimpleDialog
    {
        private readonly TextBox m_server;
        private readonly CheckBox m_windowsAuth;
        private readonly TextBox m_user;
        private readonly TextBox m_password;
        private readonly CheckBox m_savePassword;

        public DatabaseConnectDialog()
        {
            Text = "Connect to SQL Server";
            Height = 260;
            m_server = AddRow("SQL Server:", new TextBox { Text = "127.0.0.1" });
            m_windowsAuth = AddRow("", new CheckBox { Text = "Windows authentication", Checked = true });
            m_user = AddRow("User name:", new TextBox { Enabled = false });
            m_password = AddRow("Password:", new TextBox { UseSystemPasswordChar = true, Enabled = false });
            m_savePassword = AddRow("", new CheckBox { Text = "Save password", Enabled = false });
            m_windowsAuth.CheckedChanged += (s, e) => m_user.Enabled = m_password.Enabled = m_savePassword.Enabled = !m_windowsAuth.Checked;
        }

        public bool AllowBrowsingNetworkServers { get; set; }
        public bool AllowBrowsingDatabases { get; set; }

        public string SqlServerName
        {
            get { return m_server.Text.Trim(); }
            set { m_server.Text = value; }
        }

        public Credentials Credentials
        {
            get
            {
                if (m_windowsAuth.Checked)
                    return new Credentials();
                return new Credentials(m_user.Text, m_password.Text.ToSecureString(), m_savePassword.Checked) { IsDefault = false };
            }
        }
    }
}
