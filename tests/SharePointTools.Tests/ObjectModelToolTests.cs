using System;
using System.Data;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.BusinessData.MetadataModel;
using Microsoft.BusinessData.Runtime;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.BusinessData.MetadataModel;
using Microsoft.SharePoint.BusinessData.SharedService;
using Microsoft.Win32;
using Xunit;

namespace SharePointTools.Tests
{
    /// <summary>BCSSetupTester (002) and SPRequestTesterApp (115) on an in-memory stand-in farm.</summary>
    public class ObjectModelToolTests : IDisposable
    {
        private const string SiteUrl = "http://sp.lab";
        private const string VersionKey = @"SOFTWARE\Microsoft\Shared Tools\Web Server Extensions\12.0";

        public void Dispose()
        {
            SPFarm.Local = null;
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Shared Tools", false);
        }

        private static SPSite Farm(int major)
        {
            SPFarm.Local = new SPFarm(new Version(major, 0, 0, 0));
            var service = new SPWebService();
            SPFarm.Local.Services.Add(service);
            var application = new SPWebApplication("SharePoint - 80");
            service.WebApplications.Add(application);
            return application.Sites.Add(SiteUrl);
        }

        internal static T Find<T>(Control root, string name) where T : Control
        {
            return (T)root.Controls.Find(name, true).Single();
        }

        /// <summary>Waits until the output says DONE!, then presses OK on the worker's closing "Done!" box.</summary>
        /// <remarks>The worker needs nothing from this thread, and this thread pumps no messages meanwhile: Mono's drawing
        /// is not safe on two threads at once, and the box is drawn on the worker's.</remarks>
        internal static void WaitForDone()
        {
            var deadline = DateTime.Now.AddSeconds(30);
            Form box = null;
            while (box == null)
            {
                Assert.True(DateTime.Now < deadline, "timed out: " + BCSSetupTester.OutputWriter.Instance.Content);
                Thread.Sleep(50);
                if (!BCSSetupTester.OutputWriter.Instance.Content.Contains("DONE!")) continue;
                try { box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && !(f is BCSSetupTester.MainForm)); }
                catch (InvalidOperationException) { }
            }
            box.Invoke((MethodInvoker)(() => box.Controls.OfType<Button>().First().PerformClick()));
            // let the worker leave its message loop before the window goes
            while (Application.OpenForms.Cast<Form>().Contains(box) && DateTime.Now < deadline) Thread.Sleep(50);
            Thread.Sleep(200);
        }

        // ---- 002 BCSSetupTester

        private static Entity Customers(uint limit, params string[] names)
        {
            var bdc = new BdcService();
            SPFarm.Local.Services.Add(bdc);
            var entity = new Entity("Lab.Crm", "Customer", new LobSystem("CrmDb", "CrmDbInstance"), "Id");
            entity.Items.Columns.Add("Id", typeof(int));
            entity.Items.Columns.Add("Name", typeof(string));
            for (int i = 0; i < names.Length; i++) entity.Items.Rows.Add(i + 1, names[i]);
            entity.AddMethodInstance(new MethodInstance("ReadList", MethodInstanceType.Finder,
                new WildcardFilter("Name", "Name", ComparisonFilter.Comparator.Equals), new LimitFilter("Limit", limit)));
            bdc.Catalog.Entities.Add(entity);
            return entity;
        }

        private static string RunBcsTest(string valueId)
        {
            BCSSetupTester.OutputWriter.ClearOutput();
            using (var form = new BCSSetupTester.MainForm())
            {
                form.Show();
                Assert.Equal(SiteUrl, Find<ComboBox>(form, "comboBoxSiteCollection").Text);
                var types = Find<ComboBox>(form, "comboBoxExternalContentType");
                Assert.Equal("Customer (Lab.Crm)", types.Items.Cast<object>().Single().ToString());
                types.SelectedIndex = 0;
                Find<TextBox>(form, "textBoxValueID").Text = valueId;
                Find<Button>(form, "buttonTest").PerformClick();
                WaitForDone();
                return BCSSetupTester.OutputWriter.Instance.Content;
            }
        }

        [Fact]
        public void BcsTesterEnumeratesTheExternalContentType()
        {
            Farm(14);
            Customers(100, "alpha", "bob", "carl");
            string output = RunBcsTest("");
            Assert.Contains("Testing: Customer (Lab.Crm) on " + SiteUrl, output);
            Assert.Contains("Available Item Value ID: System.Int32:1", output);
            Assert.Contains("Total Instances Found: 3", output);
        }

        [Fact]
        public void BcsTesterFindsOneItemByItsIdentity()
        {
            Farm(14);
            Customers(100, "alpha", "bob");
            string output = RunBcsTest("System.Int32:2");
            Assert.Contains("Instance FOUND!", output);
            Assert.Contains("Name: bob", output);
            Assert.Contains("Loaded Item", output);
        }

        [Fact]
        public void BcsTesterQueriesCharacterByCharacterWhenTheLimitIsReached()
        {
            Farm(14);
            Customers(2, "alpha", "bob", "carl");
            Assert.Contains("Total Instances Found: 3", RunBcsTest(""));
        }

        [Fact]
        public void BcsTesterIsDisabledWithoutASharePoint2010Farm()
        {
            Farm(12);
            using (var form = new BCSSetupTester.MainForm())
            {
                Assert.False(form.Enabled);
                Assert.Empty(Find<ComboBox>(form, "comboBoxSiteCollection").Items);
            }
        }

        // ---- 115 SPRequestTesterApp

        private static SPRequestTesterApp.TestDialog Dialog()
        {
            Registry.LocalMachine.CreateSubKey(VersionKey).Close();
            var dialog = new SPRequestTesterApp.TestDialog();
            dialog.Show();
            return dialog;
        }

        private static string RunTest(SPRequestTesterApp.TestDialog dialog, int test, string url = SiteUrl)
        {
            Find<ComboBox>(dialog, "tbURL").Text = url;
            Find<ComboBox>(dialog, "cbTestChoice").SelectedIndex = test;
            Find<Button>(dialog, "bRunTest").PerformClick();
            return Find<RichTextBox>(dialog, "tbOperationStatus").Text;
        }

        [Fact]
        public void RequestTesterListsTheFarmAndRunsItsTests()
        {
            SPSite site = Farm(12);
            site.RootWeb.SiteUsers.Add(new SPUser(1, @"LAB\ann", "Ann"));
            site.RootWeb.Permissions.Add(new SPPermission(1, @"LAB\ann", "Full Control", -1));
            SPFarm.Local.AlternateUrlCollections.Add(new SPAlternateUrlCollection("SharePoint - 80") { new SPAlternateUrl("http://sp") });
            using (var dialog = Dialog())
            {
                Assert.Equal(new[] { "Site collections: ", SiteUrl, "", "Web applications: (do not run test on these)", "SharePoint - 80",
                                     "", "Alternate Access Mappings: (do not run test on these)", "http://sp -> SharePoint - 80" },
                    Find<ComboBox>(dialog, "tbURL").Items.Cast<string>());
                string init = RunTest(dialog, 0);
                Assert.Contains(" - Content database test SUCCEEDED.", init);
                Assert.Contains(" - SPRequest test SUCCEEDED.", init);
                Assert.Contains("<Permission MemberID=\"1\"", RunTest(dialog, 1));
                Assert.Contains(" - Permissions Object Model test SUCCEEDED.", RunTest(dialog, 1));
                string users = RunTest(dialog, 2);
                Assert.Contains("Checking user: LAB\\ann", users);
                Assert.Contains(" - Object model granular user retrieval test SUCCEEDED.", users);
                Assert.Contains(" - Object model user retrieval test SUCCEEDED.", users);
            }
        }

        [Fact]
        public void RequestTesterSortsLookupColumnsByRisk()
        {
            SPSite site = Farm(12);
            site.RootWeb.Fields.AddFieldAsXml("<Field Type=\"Lookup\" Name=\"Hidden\" Hidden=\"TRUE\" List=\"{1}\" />");
            site.RootWeb.Fields.AddFieldAsXml("<Field Type=\"Lookup\" Name=\"Broken\" List=\"\" />");
            site.RootWeb.Fields.AddFieldAsXml("<Field Type=\"Lookup\" Name=\"HiddenBroken\" Group=\"_Hidden\" List=\"\" />");
            site.RootWeb.Fields.AddFieldAsXml("<Field Type=\"LookupMulti\" Name=\"Other\" List=\"\" />");
            using (var dialog = Dialog())
            {
                string text = RunTest(dialog, 3);
                Assert.Contains("(low potential failure cases):\nHidden\n", text);
                Assert.Contains("(medium potential failure cases):\nBroken\n", text);
                Assert.Contains("(high potential failure cases):\nHiddenBroken\n\n", text);
                Assert.DoesNotContain("\nOther\n", text);
                Assert.Contains("Operation failed with error message: ", RunTest(dialog, 3, "http://elsewhere"));
            }
        }

        [Fact]
        public void RequestTesterShowsTheContentTypesOfTheChosenList()
        {
            SPSite site = Farm(12);
            var list = new SPList("Documents");
            list.ContentTypes.Add(new SPContentType("0x0101", "Document"));
            site.RootWeb.Lists.Add(list);
            using (var dialog = Dialog())
            {
                Find<ComboBox>(dialog, "cbTestChoice").SelectedIndex = 4;
                Find<ComboBox>(dialog, "tbURL").Text = SiteUrl;
                Find<Button>(dialog, "w_bGetSite").PerformClick();
                Find<ComboBox>(dialog, "cbListUrl").SelectedIndex = 0;
                Assert.Contains("<ContentType ID=\"0x0101\" Name=\"Document\"", RunTest(dialog, 4));
            }
        }

        [Fact]
        public void RequestTesterReportsAnIncompatibleDatabaseAndAnUnknownSite()
        {
            SPSite site = Farm(12);
            site.ContentDatabase.SchemaVersion = new Version(14, 0);
            using (var dialog = Dialog())
            {
                string init = RunTest(dialog, 0);
                Assert.Contains("Database schema compatibility verification FAILED with message: The schema version 14.0", init);
                Assert.Contains(" - Content database test FAILED.", init);
                Assert.Contains("The SharePoint object model cannot be executed remotely", RunTest(dialog, 0, "http://elsewhere"));
            }
        }
    }
}
