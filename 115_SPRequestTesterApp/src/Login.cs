using System;
using System.Collections;
using System.Windows.Forms;

namespace SPRequestTesterApp
{
    /// <summary>
    /// Asks for the account to impersonate. On OK, Credentials holds domain, user name and password
    /// at indexes 0, 1 and 2; a "DOMAIN\user" name is split into its two parts.
    /// </summary>
    public class Login : Form
    {
        private readonly TextBox tbUser = new TextBox();
        private readonly TextBox tbPassword = new TextBox();

        public Login()
        {
            Text = "Change Credentials";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = false;
            ClientSize = new System.Drawing.Size(300, 110);
            var lUser = new Label { Text = "User (DOMAIN\\user):", Left = 10, Top = 13, Width = 110 };
            var lPassword = new Label { Text = "Password:", Left = 10, Top = 43, Width = 110 };
            tbUser.SetBounds(125, 10, 165, 20);
            tbPassword.SetBounds(125, 40, 165, 20);
            tbPassword.UseSystemPasswordChar = true;
            var bOk = new Button { Text = "OK", Left = 134, Top = 75, DialogResult = DialogResult.OK };
            var bCancel = new Button { Text = "Cancel", Left = 215, Top = 75, DialogResult = DialogResult.Cancel };
            bOk.Click += bOk_Click;
            Controls.AddRange(new Control[] { lUser, tbUser, lPassword, tbPassword, bOk, bCancel });
            AcceptButton = bOk;
            CancelButton = bCancel;
        }

        public ArrayList Credentials { get; private set; } = new ArrayList();

        private void bOk_Click(object sender, EventArgs e)
        {
            string user = tbUser.Text.Trim();
            int slash = user.IndexOf('\\');
            string domain = slash < 0 ? Environment.UserDomainName : user.Substring(0, slash);
            Credentials = new ArrayList { domain, user.Substring(slash + 1), tbPassword.Text };
        }
    }
}
