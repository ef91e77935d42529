using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using SharePointServices;
using Web_Tester;
using Xunit;

namespace SharePointTools.Tests
{
    /// <summary>A SharePoint stand-in server on a free 127.0.0.1 port, with the shipped site data.</summary>
    public sealed class StandInServer : IDisposable
    {
        private readonly SharePointServer m_server;

        public StandInServer()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Url = "http://127.0.0.1:" + port;
            m_server = new SharePointServer(Url + "/", XDocument.Load(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "site.xml")));
            m_server.Start();
        }

        public string Url { get; private set; }

        public void Dispose() { m_server.Dispose(); }
    }

    public class WebTesterTests : IDisposable
    {
        private readonly StandInServer m_server = new StandInServer();

        public void Dispose() { m_server.Dispose(); }

        /// <summary>Runs the named plug-in test of WebTester as its window does and returns its status lines.
        /// Each answer is given to the next dialog the test opens.</summary>
        private List<string> Run(string name, string address, params Action<Form>[] answers)
        {
            Test test = typeof(Test).Assembly.GetTypes().Where(t => t.BaseType == typeof(Test))
                .Select(t => (Test)Activator.CreateInstance(t, address, CredentialCache.DefaultCredentials)).Single(t => t.Name == name);
            var log = new List<string>();
            var ended = new ManualResetEvent(false);
            test.StatusChanged += s => { lock (log) log.Add(s); };
            test.ThreadEnded += () => ended.Set();
            test.RunTestThreaded();
            var answered = new HashSet<Form>();
            int next = 0;
            var deadline = DateTime.Now.AddSeconds(30);
            while (!ended.WaitOne(100))
            {
                lock (log) Assert.True(DateTime.Now < deadline, "timed out: " + string.Join("\n", log));
                Form dialog;
                try { dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && !answered.Contains(f) && (f is Web_Tester.Utilities.ListPickerDialog || f.Text == "WARNING")); }
                catch (InvalidOperationException) { continue; }
                if (dialog == null || next >= answers.Length) continue;
                answered.Add(dialog);
                Action<Form> answer = answers[next++];
                dialog.Invoke((MethodInvoker)(() => answer(dialog)));
            }
            return log;
        }

        private static void Pick(Form dialog, string value)
        {
            ((Web_Tester.Utilities.ListPickerDialog)dialog).SelectedValue = value;
            dialog.DialogResult = DialogResult.OK;
        }

        private static void Yes(Form messageBox)
        {
            messageBox.Controls.OfType<Button>().First(b => b.Text.Replace("&", "") == "Yes").PerformClick();
        }

        [Fact]
        public void WebDataFetchReadsEveryServiceOfTheWeb()
        {
            var log = Run("Web Data Fetch", m_server.Url + "/");
            Assert.Contains("Found Web Services at: " + m_server.Url, log);
            Assert.DoesNotContain(log, l => l.StartsWith("Error") || l.StartsWith("Failed"));
            Assert.Contains("Default.aspx detected successfully", log);
        }

        [Fact]
        public void FilesOnRootListsTheRootOverRpc()
        {
            Assert.Contains("Files fetched successfully", Run("Files On Root Test", m_server.Url + "/default.aspx"));
        }

        [Fact]
        public void ContentTypeEventTestFindsTheReceiversOfTheChosenList()
        {
            var log = Run("Content Type Event Test", m_server.Url, d => Pick(d, "Shared Documents"));
            Assert.Contains("Number of Event Receivers Found: 1", log);
            Assert.Contains(log, l => l.Contains("Class: Lab.Receivers.ContractReceiver"));
        }

        [Fact]
        public void DocLibFolderTestCreatesAndRemovesFoldersThreeWays()
        {
            var log = Run("DocLib Folder Test", m_server.Url, Yes, d => Pick(d, "Shared Documents"));
            Assert.Contains("Site Relavtive Url: Shared Documents/", log);
            foreach (string step in new[] { "Folder Created Successfully", "Folder deleted successfully", "Folder created successfully",
                                            "Folder renamed successfully", "Folder removed successfully" })
            {
                Assert.Contains(step, log);
            }
            Assert.DoesNotContain(log, l => l.Contains("failed"));
        }

        [Fact]
        public void DocumentFetchDownloadsEveryVersion()
        {
            var log = Run("Document item fetching test", m_server.Url + "/Shared Documents/report.txt");
            Assert.Contains("Found version: 1.0", log);
            Assert.Contains("Found version: @2.0", log);
            Assert.Equal(2, log.Count(l => l == "Downloading into a byte array using the DownloadData call succeeded."));
        }

        [Fact]
        public void DocumentFetchReportsTheServersFaultForAMissingFile()
        {
            var log = Run("Document item fetching test", m_server.Url + "/Shared Documents/missing.txt");
            Assert.Contains(log, l => l.Contains("The file ") && l.Contains("does not exist"));
            Assert.Contains("Consider entering the web address field differently, as web services are failing on retrieving data from the given URL.", log);
        }

        [Fact]
        public void GetReferencedPrincipalsQueriesTheUserFields()
        {
            var log = Run("Get Referenced Principals Test", m_server.Url, d => Pick(d, "Tasks"));
            Assert.Equal("Test Completed", log.Last());
        }

        [Fact]
        public void WebPartTestFetchesThePublishingPages()
        {
            var log = Run("Web Part Test", m_server.Url);
            Assert.Contains("'Pages' library detected:Pages", log);
            Assert.Contains("Testing: " + m_server.Url + "/Pages/default.aspx", log);
            Assert.Contains("WebParts fetched successfully", log);
            Assert.Contains("Page Layout fetched successfully", log);
        }

        [Fact]
        public void ATestThatThrowsReportsFailure()
        {
            var log = Run("Files On Root Test", "http://127.0.0.1:1/");
            Assert.Contains(log, l => l.StartsWith("Failed to find web services: "));
            Assert.Contains(log, l => l.StartsWith("Test Failed: "));
        }
    }
}
