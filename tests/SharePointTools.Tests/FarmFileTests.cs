using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;
using Microsoft.Win32;
using Xunit;

namespace SharePointTools.Tests
{
    /// <summary>The four object-model tools on the farm of the sample SharePointFarm.xml, as a host process reads it.</summary>
    public class FarmFileTests : IDisposable
    {
        private const string SiteUrl = "http://127.0.0.1:8080/";

        public FarmFileTests() { LoadFarm(null); }

        public void Dispose()
        {
            SPFarm.Local = null;
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Shared Tools", false);
        }

        /// <summary>Puts the sample beside the process (with another build version if given) and reads it as the local farm.</summary>
        private static void LoadFarm(string buildVersion)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory, path = Path.Combine(dir, "SharePointFarm.xml");
            XDocument sample = XDocument.Load(Path.Combine(dir, "SharePointFarm.sample.xml"));
            if (buildVersion != null) sample.Root.SetAttributeValue("BuildVersion", buildVersion);
            sample.Save(path);
            try
            {
                SPFarm.Local = (SPFarm)typeof(SPFarm).Assembly.GetType("Microsoft.SharePoint.Administration.SPFarmDescription")
                    .GetMethod("Load", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            }
            finally { File.Delete(path); }
        }

        private static T Find<T>(Control root, string name) where T : Control { return ObjectModelToolTests.Find<T>(root, name); }

        /// <summary>Runs open, answering the first modal dialog of type T it shows, then pressing its OK.</summary>
        private static void Answering<T>(Action<T> answer, Action open) where T : Form
        {
            using (var timer = new System.Windows.Forms.Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    T dialog = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);
                    if (dialog == null) return;
                    timer.Stop();
                    answer(dialog);
                    Controls(dialog).OfType<Button>().First(b => b.Text == "OK").PerformClick();
                };
                timer.Start();
                open();
            }
        }

        private static System.Collections.Generic.IEnumerable<Control> Controls(Control root)
        {
            return root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Controls(c)));
        }

        private static void Until(Func<bool> done, Func<string> what)
        {
            var deadline = DateTime.Now.AddSeconds(30);
            while (!done())
            {
                Assert.True(DateTime.Now < deadline, "timed out: " + what());
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        // ---- 001 AdapterTester

        /// <summary>Runs the reader method with the given parameter texts (in the order asked) and returns the output.</summary>
        private static string RunAdapter(AdapterTester.Form1 form, string method, params string[] parameters)
        {
            Find<ComboBox>(form, "w_cbTests").SelectedItem = method;
            Action run = () => Find<Button>(form, "w_btnRun").PerformClick();
            if (parameters.Length == 0) run();
            else Answering<Brabefen.MLShortTextEntryDialog>(d =>
            {
                var boxes = Controls(d).OfType<TextBox>().ToList();
                for (int i = 0; i < parameters.Length; i++) boxes[i].Text = parameters[i];
            }, run);
            return Find<RichTextBox>(form, "w_rtbOutput").Text;
        }

        [Fact]
        public void AdapterTesterReadsTheFarmFilesListsItemsFieldsWebsAndUsers()
        {
            using (var form = new AdapterTester.Form1())
            {
                form.Show();
                Answering<Brabefen.SharePoint.UI.WinForms.Administration.ConnectToSharePointDialog>(d => d.SiteUrl = SiteUrl,
                    () => Find<Button>(form, "w_btnCreateConnection").PerformClick());
                XElement lists = XElement.Parse(RunAdapter(form, "GetLists"));
                Assert.Equal(new[] { "Tasks", "Archive", "Shared Documents" }, lists.Elements().Select(l => (string)l.Attribute("Title")));
                string tasks = (string)lists.Elements().First().Attribute("ID");
                XElement items = XElement.Parse(RunAdapter(form, "GetListItems", tasks));
                Assert.Equal(new[] { "Plan backup", "Check restore", "Install farm" }, items.Elements().Select(i => (string)i.Attribute("Title")));
                Assert.Equal("High", (string)items.Elements().First().Attribute("Priority"));
                Assert.Equal(new[] { "Title", "Priority" }, XElement.Parse(RunAdapter(form, "GetFields", tasks)).Elements().Select(f => (string)f.Attribute("Name")));
                Assert.Equal("Projects", (string)XElement.Parse(RunAdapter(form, "GetSubWebs")).Element("Web").Attribute("Title"));
                Assert.Equal(new[] { "LAB\\ann", "LAB\\bob" }, XElement.Parse(RunAdapter(form, "GetSiteUsers")).Elements().Select(u => (string)u.Attribute("LoginName")));
                Assert.Contains("Error running GetList: \n Error Type: ArgumentException\n Error Message: List  does not exist at " + SiteUrl, RunAdapter(form, "GetList", ""));
            }
        }

        [Fact]
        public void AdapterLookupSkipsLoadedTypesThatNeedAFrameworkThisRuntimeLacks()
        {
            // the bootstrapper (068) loaded beside the tools: its progress window is WPF, which Mono lacks, so its types fail
            // to load in full once a type test touches them; the lookup goes on to the adapters loaded after it
            Assert.Contains(typeof(Brabefen.ShareDorveTro.BootStrapper.BootStrapperExecutionCode).Assembly, AppDomain.CurrentDomain.GetAssemblies());
            var e = Assert.Throws<ArgumentException>(() => Brabefen.SharePoint.Adapters.SharePointAdapter.Create("none"));
            Assert.Equal("No SharePoint adapter named 'none' is installed.", e.Message);
        }

        // ---- 002 BCSSetupTester

        [Fact]
        public void BcsTesterLooksUpAnItemOfTheFarmFilesExternalContentType()
        {
            Assert.Equal(new Guid("5d7c0c55-7a7e-4c4f-9a40-1f2e3d4c5b6a"), SPFarm.Local.Id); // the farm keeps its id from start to start
            BCSSetupTester.OutputWriter.ClearOutput();
            using (var form = new BCSSetupTester.MainForm())
            {
                form.Show();
                var types = Find<ComboBox>(form, "comboBoxExternalContentType");
                Assert.Equal("Customer (Lab.Crm)", types.Items.Cast<object>().Single().ToString());
                types.SelectedIndex = 0;
                Find<TextBox>(form, "textBoxValueID").Text = "System.Int32:2";
                Find<Button>(form, "buttonTest").PerformClick();
                ObjectModelToolTests.WaitForDone();
                string output = BCSSetupTester.OutputWriter.Instance.Content;
                Assert.Contains("Instance FOUND!", output);
                Assert.Contains("Name: Fabrikam", output);
                Assert.Contains("Total Instances Found: 2", output);
            }
        }

        // ---- 003 FieldTester

        [Fact]
        public void FieldTesterCopiesTheSourceItemFieldByFieldAndReportsTheFailingField()
        {
            using (var form = new FieldTester.MainForm())
            {
                form.Show();
                Find<TextBox>(form, "tbSourceSite").Text = SiteUrl;
                Find<TextBox>(form, "tbTargetSite").Text = SiteUrl;
                var results = Find<RichTextBox>(form, "rtbResults");
                Find<Button>(form, "bConnectSourceSite").PerformClick();
                Until(() => Find<ComboBox>(form, "cbSourceItem").Items.Count > 0 && Find<Button>(form, "bMigrate").Enabled, () => "source");
                Assert.Equal(new[] { "Tasks", "Archive", "Shared Documents" }, Find<ComboBox>(form, "cbSourceList").Items.Cast<string>());
                Find<Button>(form, "bConnectTargetSite").PerformClick();
                Until(() => Find<ComboBox>(form, "cbTargetList").Items.Count > 0 && Find<Button>(form, "bMigrate").Enabled, () => "target");
                Find<ComboBox>(form, "cbTargetList").SelectedItem = "Archive";
                Find<Button>(form, "bMigrate").PerformClick();
                Until(() => results.Text.Contains("RESULTS:") && Find<Button>(form, "bMigrate").Enabled, () => results.Text);
                // the target list has no Priority column: that field is reported, the others are copied
                Assert.Contains("Field copy passed for field: Title", results.Text);
                Assert.Contains("Field copy failed for field: Priority with message: Column 'Priority' does not exist.", results.Text);
                Assert.EndsWith("The following fields failed and should be examined:\r\nPriority", results.Text);
                Assert.Contains(new Microsoft.SharePoint.SPSite(SiteUrl).RootWeb.Lists["Archive"].Items.Cast<Microsoft.SharePoint.SPListItem>(), i => "Plan backup".Equals(i["Title"]));
            }
        }

        // ---- 115 SPRequestTesterApp

        [Fact]
        public void RequestTesterReportsTheFarmFilesRolesUsersColumnsAndContentTypes()
        {
            LoadFarm("12.0.0.6421");
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Shared Tools\Web Server Extensions\12.0").Close();
            using (var dialog = new SPRequestTesterApp.TestDialog())
            {
                dialog.Show();
                Func<int, string> run = test =>
                {
                    Find<ComboBox>(dialog, "tbURL").Text = SiteUrl;
                    Find<ComboBox>(dialog, "cbTestChoice").SelectedIndex = test;
                    Find<Button>(dialog, "bRunTest").PerformClick();
                    return Find<RichTextBox>(dialog, "tbOperationStatus").Text;
                };
                string permissions = run(1);
                Assert.Contains("<PermissionLevel Name=\"Full Control\" Mask=\"9223372036854775807\">", permissions);
                Assert.Contains("<Member ID=\"3\" Name=\"Home Members\" />", permissions);
                Assert.Contains("Checking user: LAB\\bob", run(2));
                string columns = run(3);
                Assert.Contains("(medium potential failure cases):\nCustomer\n", columns);
                Assert.Contains("(high potential failure cases):\nOldCustomer\n", columns);
                Find<ComboBox>(dialog, "cbTestChoice").SelectedIndex = 4;
                Find<Button>(dialog, "w_bGetSite").PerformClick();
                Find<ComboBox>(dialog, "cbListUrl").SelectedItem = "Tasks";
                Assert.Contains("<ContentType ID=\"0x0108\" Name=\"Task\"", run(4));
            }
        }
    }
}
