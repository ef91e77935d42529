/*
 * Turns a two-option panel into an ICredentials: either the process's default credentials or a
 * NetworkCredential built from the typed user name and password. The setters push a choice back
 * into the radio buttons and boxes. The radio handler keeps the boxes editable only while the
 * custom option is checked.
 */
using System;
using System.Net;
using System.Security.Principal;
using System.Windows.Forms;

namespace TestSystem.Credentials
{
    public partial class CredentialsControl : UserControl
    {
        public CredentialsControl()
        {
            InitializeComponent();
            w_rbDefault.Text += WindowsIdentity.GetCurrent().Name;
        }

        public ICredentials Credentials
        {
            get
            {
                if (w_rbDefault.Checked)
                    return CredentialCache.DefaultCredentials;

                string domain = null;
                string userName = w_tbUserName.Text;
                string password = w_mtbPassword.Text;

                // Only the first backslash splits: "CORP\alice" gives domain "CORP" and user
                // "alice". With no backslash, or a leading one (i == 0), domain stays null and the
                // whole text is the user name.
                int i = userName.IndexOf("\\");
                if (i > 0)
                {
                    domain = userName.Substring(0, i);
                    userName = userName.Substring(i + 1);
                }

                return new NetworkCredential(userName, password, domain);
            }
        }

        public void SetDefaultCredentials()
        {
            w_rbDefault.Checked = true;
            w_rbCustom.Checked = false;
        }

        public void SetCustomCredentials(NetworkCredential credential)
        {
            w_rbDefault.Checked = false;
            w_rbCustom.Checked = true;

            w_tbUserName.Text = string.IsNullOrEmpty(credential.Domain)
                ? credential.UserName
                : credential.Domain + "\\" + credential.UserName;
            w_mtbPassword.Text = credential.Password;
        }

        private void w_rbCustom_CheckedChanged(object sender, EventArgs e)
        {
            w_tbUserName.Enabled = w_rbCustom.Checked;
            w_mtbPassword.Enabled = w_rbCustom.Checked;
        }
    }
}
