/*
 * Wraps CredentialsControl in an OK/Cancel form and forwards its credential getter and setters
 * unchanged. Callers show it modally and read Credentials after it returns OK.
 */
using System;
using System.Net;
using System.Windows.Forms;

namespace TestSystem.Credentials
{
    public partial class CredentialsDialog : Form
    {
        public CredentialsDialog()
        {
            InitializeComponent();
        }

        public ICredentials Credentials
        {
            get
            {
                return w_ccCredentials.Credentials;
            }
        }

        public void SetDefaultCredentials()
        {
            w_ccCredentials.SetDefaultCredentials();
        }

        public void SetCustomCredentails(NetworkCredential credentials)
        {
            w_ccCredentials.SetCustomCredentials(credentials);
        }

        private void w_bOkay_Click(object sender, EventArgs e)
        {
            // Cancel needs no handler because the designer gives that button DialogResult.Cancel.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
