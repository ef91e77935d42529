using System;
using System.IO;
using System.Linq;
using Brabefen.ContentAnalysis.CustomActions;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;

namespace Installer.Tests
{
    /// <summary>The 063 custom actions, called as the installer calls them with a session.</summary>
    public class CustomActionTests : IDisposable
    {
        private readonly string m_root = Path.Combine(Path.GetTempPath(), "installer-tests");

        public CustomActionTests()
        {
            Directory.CreateDirectory(m_root);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(m_root, "config"));
        }

        public void Dispose() { Directory.Delete(m_root, true); }

        private static Session NewSession(params string[] properties)
        {
            var session = new Session(new Database(new TableInfo("ComboBox", "Property", "Order", "Value", "Text")));
            for (int i = 0; i < properties.Length; i += 2) session[properties[i]] = properties[i + 1];
            return session;
        }

        [Fact]
        public void CopyPowerShellPackageCopiesThePackageFolderIntoTheProductFolder()
        {
            string package = Path.Combine(m_root, "media", "PowerShellPackage");
            Directory.CreateDirectory(Path.Combine(package, "Core"));
            File.WriteAllText(Path.Combine(package, "Core", "Install.ps1"), "Write-Host core");
            var session = NewSession("CONFIGFILELOCATION", Path.Combine(m_root, "media"));
            Assert.Equal(ActionResult.Success, InstallerPackageAction.CopyPowerShellPackage(session));
            Assert.Equal("Write-Host core", File.ReadAllText(Path.Combine(Constants.BrabefenPath, "Core", "Install.ps1")));
            Assert.Equal("Copying files...", session.Messages.First(m => m.Key == InstallMessage.ActionData).Value[1]);
            Assert.Equal(ActionResult.Failure, InstallerPackageAction.CopyPowerShellPackage(NewSession("CONFIGFILELOCATION", Path.Combine(m_root, "none"))));
        }

        private static Session AllComponents()
        {
            return NewSession("SQL_INTEGRATED_AUTH", "true", "SQL_SERVER_NAME", "db01", "SCM_WINDOW_ACCOUNT_PASSWORD", "pw",
                "WORKING_STORAGE_PATH", "/srv/scm", "PROTOCOL", "http", "PORTAL_MACHINE_NAME", "portal.lab", "PORTAL_PORT_NUMBER", "8080",
                "RESULT_SERVICE_MACHINE_NAME", "results.lab", "RESULT_SERVICE_PORT_NUMBER", "8081", "FILEUPLOAD_MACHINE_NAME", "upload.lab",
                "FILEUPLOAD_PORT_NUMBER", "8082", "SCM_WINDOW_ACCOUNT_USERNAME", "LAB\\scm");
        }

        private static string Validate(Func<Session, ActionResult> action, Session session, params string[] changes)
        {
            for (int i = 0; i < changes.Length; i += 2) session[changes[i]] = changes[i + 1];
            Assert.Equal(ActionResult.Success, action(session));
            return session["ISVALID"] == "1" ? "valid" : session["MSG"];
        }

        [Fact]
        public void ValidateAllComponentsInputsSetsTheMessageOfTheFirstBadField()
        {
            Func<Session, ActionResult> validate = ValidationAction.ValidateAllComponentsInputs;
            Assert.Equal("valid", Validate(validate, AllComponents()));
            Assert.Equal("All fields are required", Validate(validate, AllComponents(), "PORTAL_MACHINE_NAME", "[[FQDN]]"));
            Assert.Equal("All fields are required", Validate(validate, AllComponents(), "SQL_INTEGRATED_AUTH", "", "SQL_SERVER_ADMIN_USER", "sa"));
            Assert.Equal("Please provide valid working storage path. ", Validate(validate, AllComponents(), "WORKING_STORAGE_PATH", "scm"));
            Assert.Equal("Result Service port number must be numeric", Validate(validate, AllComponents(), "RESULT_SERVICE_PORT_NUMBER", "80a"));
            Assert.Equal("Port number 44330 is reserved for Admin Portal, please use another port number.", Validate(validate, AllComponents(), "FILEUPLOAD_PORT_NUMBER", "44330"));
            Assert.Equal("SSL Certificate is required for https", Validate(validate, AllComponents(), "PROTOCOL", "https", "SSL_CERTIFICATE_THUMBPRINT", "---Select---"));
            Assert.Equal("SCM Username is required.", Validate(validate, AllComponents(), "SCM_WINDOW_ACCOUNT_USERNAME", ""));
        }

        [Fact]
        public void ValidateServiceInputsAndOtherServiceInputsCheckTheirFields()
        {
            Func<Session> service = () => NewSession("SQL_SERVER_NAME", "db01", "SCM_WINDOW_ACCOUNT_PASSWORD", "pw", "SCM_SQL_USER_PASSWORD", "pw",
                "SCM_WINDOW_ACCOUNT_USERNAME", "LAB\\scm");
            Assert.Equal("valid", Validate(ValidationAction.ValidateServiceInputs, service()));
            Assert.Equal("All fields are required", Validate(ValidationAction.ValidateServiceInputs, service(), "SCM_SQL_USER_PASSWORD", ""));
            Assert.Equal("valid", Validate(ValidationAction.ValidateServiceInputs, service(), "SCM_WINDOW_ACCOUNT_USERNAME", "", "SERVICE_ACCOUNT_SERVICE", "true"));
            Assert.Equal("SCM Username is required.", Validate(ValidationAction.ValidateServiceInputs, service(), "SCM_WINDOW_ACCOUNT_USERNAME", ""));

            Func<Session> other = () => NewSession("SQL_SERVER_NAME", "db01", "SCM_WINDOW_ACCOUNT_PASSWORD", "pw", "SCM_SQL_USER_PASSWORD", "pw",
                "SCM_WINDOW_ACCOUNT_USERNAME", "LAB\\scm", "SQL_INTEGRATED_AUTH_REDACTION_HSS", "true", "PROTOCOL_REDACTION_HSS", "http",
                "INSTALL_HIERARCHICAL_STORAGE_SERVICE", "true", "SQL_SERVER_ADMIN_USER", "sa", "HSS_SERVICE_MACHINE_NAME", "hss.lab",
                "HSS_SERVICE_PORT_NUMBER", "8090", "HSS_STORAGE_LOCATION_PATH", "/srv/hss", "INSTALL_REDACTION_SERVICE", "true",
                "REDACTION_SERVICE_MACHINE_NAME", "redaction.lab", "REDACTION_SERVICE_PORT_NUMBER", "8091");
            Assert.Equal("valid", Validate(ValidationAction.ValidateOtherServiceInputs, other()));
            Assert.Equal("Please provide valid Hierarchical Storage path.", Validate(ValidationAction.ValidateOtherServiceInputs, other(), "HSS_STORAGE_LOCATION_PATH", "hss"));
            Assert.Equal("Redaction service port number must be numeric", Validate(ValidationAction.ValidateOtherServiceInputs, other(), "REDACTION_SERVICE_PORT_NUMBER", "x"));
            Assert.Equal("valid", Validate(ValidationAction.ValidateOtherServiceInputs, other(), "INSTALL_REDACTION_SERVICE", "false", "REDACTION_SERVICE_PORT_NUMBER", "x"));
            // With integrated security no SQL credentials are needed.
            Assert.Equal("valid", Validate(ValidationAction.ValidateOtherServiceInputs, other(), "SCM_SQL_USER_PASSWORD", "", "SQL_SERVER_ADMIN_USER", ""));
        }

        [Fact]
        public void TestDatabaseConnectionReportsAServerItCannotReach()
        {
            // a port on 127.0.0.1 that closes each connection: no SQL Server answers there
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            listener.BeginAcceptTcpClient(CloseEach, listener);
            var session = NewSession("SQL_SERVER_NAME", "127.0.0.1," + ((System.Net.IPEndPoint)listener.LocalEndpoint).Port, "SCM_WINDOW_ACCOUNT_PASSWORD", "pw",
                "SCM_SQL_USER_PASSWORD", "pw", "SCM_SQL_USER_NAME", "scm", "SCM_SQL_DATABASE_NAME", "Scm", "SCM_WINDOW_ACCOUNT_USERNAME", "LAB\\scm");
            try { Assert.Equal(ActionResult.Success, ValidationAction.TestDatabaseConnection(session)); }
            finally { listener.Stop(); }
            Assert.Equal("0", session["CONNECTION_SUCCEEDED"]);
            Assert.Equal("Test connection failed", session["MSG"]);
            session["SQL_SERVER_NAME"] = "";
            ValidationAction.TestDatabaseConnection(session);
            Assert.Equal("All fields are required", session["MSG"]);
        }

        private static void CloseEach(IAsyncResult accepted)
        {
            var listener = (System.Net.Sockets.TcpListener)accepted.AsyncState;
            try { listener.EndAcceptTcpClient(accepted).Close(); listener.BeginAcceptTcpClient(CloseEach, listener); }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        [Fact]
        public void TheInputsWrittenByOneInstallAreReadByTheNext()
        {
            Session first = AllComponents();
            first["FROM_DATABASE_AND_PORTAL"] = "1";
            Assert.Equal(ActionResult.Success, ValidationAction.WriteUserInputs(first));
            Assert.True(File.Exists(Constants.InstallerInputFile));
            Session next = NewSession("FROM_DATABASE_AND_PORTAL", "1");
            Assert.Equal(ActionResult.Success, ValidationAction.ReadUserInputs(next));
            Assert.Equal("db01", next["SQL_SERVER_NAME"]);
            Assert.Equal("true", next["SQL_INTEGRATED_AUTH"]);
            Assert.Equal("portal.lab", next["PORTAL_MACHINE_NAME"]);
            Assert.Equal("8082", next["FILEUPLOAD_PORT_NUMBER"]);
            Assert.Equal("", next["SSL_CERTIFICATE_THUMBPRINT"]); // http: no certificate kept
            Session analysis = NewSession("FROM_ANALYSIS_SERVICE", "1");
            ValidationAction.ReadUserInputs(analysis);
            Assert.Equal("db01", analysis["SQL_SERVER_NAME"]); // another component starts from the common properties
        }

        // a self-signed certificate "CN=installer-test", valid until 2100
        private const string Certificate =
            "MIICEDCCAXmgAwIBAgIUHFLpsMKRLKHhrfx6uiS2oSQA++owDQYJKoZIhvcNAQELBQAwGTEXMBUGA1UEAwwOaW5zdGFsbGVyLXRl" +
            "c3QwIBcNMjYxMjE4MTk0MjIzWhgPMjEwMDExMjAxOTQyMjNaMBkxFzAVBgNVBAMMDmluc3RhbGxlci10ZXN0MIGfMA0GCSqGSIb3" +
            "DQEBAQUAA4GNADCBiQKBgQDC3V0w34unnOxP5cJVd22gIauAKaHGgVBBeLooYf1WB137rcIFwmvJqt+WefiOyDnZlKh4hapNiCzi" +
            "3NKIISC2poSmakpOetJY5oUhlkx1bCzlHjRmU56lXZLo4T2PooXdItUa8fvrUKfBe9NZz0Z4raMbSHhEwX2ssX38BKar7wIDAQAB" +
            "o1MwUTAdBgNVHQ4EFgQUXEctNKHboqt5hTCLp5gri8zSM5EwHwYDVR0jBBgwFoAUXEctNKHboqt5hTCLp5gri8zSM5EwDwYDVR0T" +
            "AQH/BAUwAwEB/zANBgkqhkiG9w0BAQsFAAOBgQB2O3rKse2eFU5q9ZIwry1Q+WX1IcGedAbj3qFwiDiMwZOt9eKU+hnY+HCcjzkA" +
            "hlM25xI/daF1V3ZPh2bntCPI5OZ9vJ9qUYRIGJZwQN5egU1ZZI+vDowxrYShC4RqGMnn05KreKez757pyOzfhfFmCwSiZ1zxh1Tg" +
            "c4JkUwCcVA==";

        [Fact]
        public void BindCertificatesFillsTheComboBoxTableFromTheMachineStores()
        {
            var certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(Convert.FromBase64String(Certificate));
            var store = new System.Security.Cryptography.X509Certificates.X509Store(System.Security.Cryptography.X509Certificates.StoreName.My,
                System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine);
            store.Open(System.Security.Cryptography.X509Certificates.OpenFlags.ReadWrite);
            store.Add(certificate);
            try
            {
                Session session = NewSession();
                Assert.Equal(ActionResult.Success, ValidationAction.BindCertificates(session));
                var rows = session.Database.Tables["ComboBox"].Rows;
                Assert.Equal(new object[] { "SSL_CERTIFICATE_THUMBPRINT", 1, "---Select---", "---Select---" }, rows[0]);
                Assert.Contains(rows, r => r[2].Equals(certificate.Thumbprint) && r[3].Equals("CN=installer-test"));
                Assert.Equal(Enumerable.Range(1, rows.Count), rows.Select(r => (int)r[1]));
            }
            finally { store.Remove(certificate); store.Close(); }
        }

        [Fact]
        public void ResetProgressBarSendsTheProgressMessages()
        {
            Session session = NewSession("FROM_ANALYSIS_SERVICE", "1");
            Assert.Equal(ActionResult.Success, ProgressBar.ResetProgressBar(session));
            Assert.Equal(new[] { "0,6,0,0", "0,6,0,0", "2,1" }, session.Messages.Where(m => m.Key == InstallMessage.Progress)
                .Select(m => string.Join(",", Enumerable.Range(1, m.Value.FieldCount).Select(i => m.Value[i]))));
        }
    }
}
