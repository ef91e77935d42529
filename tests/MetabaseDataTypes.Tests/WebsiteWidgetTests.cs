using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Brabefen.Explorer;
using Brabefen.Metabase;
using Brabefen.Metabase.DataTypes;
using Brabefen.Metabase.Options;
using Brabefen.UI.Metabase.Explorer;
using Brabefen.UI.Website.Widgets;
using Brabefen.UI.WinForms.Jobs;
using Brabefen.Website.Actions;
using Xunit;
using Record = Brabefen.Metabase.Record;

namespace MetabaseDataTypes.Tests
{
    public class WebsiteWidgetTests
    {
        /// <summary>Serves a page whose heading is its path on 127.0.0.1, on a free port.</summary>
        private static HttpListener ServePages(out string baseUrl)
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            baseUrl = "http://127.0.0.1:" + port + "/";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(baseUrl);
            listener.Start();
            ThreadPool.QueueUserWorkItem(state =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        HttpListenerContext context = listener.GetContext();
                        byte[] page = Encoding.UTF8.GetBytes("<html><body><h1>Page " + context.Request.Url.AbsolutePath.Trim('/') + "</h1><p>text</p></body></html>");
                        context.Response.ContentType = "text/html";
                        context.Response.OutputStream.Write(page, 0, page.Length);
                        context.Response.Close();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                }
            });
            return listener;
        }

        private static T Get<T>(object owner, string field)
        {
            return (T)owner.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }

        class WebsiteApp : WebsiteApplicationControl
        {
            public TabControl Tabs => w_tabsMetabaseExplorer;
            public MetabaseItemsViewControlFull Items => w_itemsViewControlMetabase;
        }

        static void PumpUntil(Func<bool> done)
        {
            for (int i = 0; i < 500 && !done(); i++)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Assert.True(done());
        }

        // Selecting a row of the Items View shows that record's page in the Content View tab.
        [Fact]
        public void WebsiteApplicationShowsTheSelectedRecordsPageInContentView()
        {
            string baseUrl;
            using (HttpListener server = ServePages(out baseUrl))
            using (Form form = new Form { Width = 900, Height = 600 })
            using (WebsiteApp app = new WebsiteApp { Dock = DockStyle.Fill })
            {
                Workspace workspace = new Workspace("Site " + Guid.NewGuid());
                PropertyDescriptor address = workspace.AddProperty("Address", typeof(Url), "Web", "Address", "", true, false, true);
                foreach (string page in new[] { "a", "b" })
                    address.SetValue(workspace.AddRecord(), new Url(baseUrl + page));
                workspace.CommitChanges();
                workspace.BrowserViewFrame1Property = address;
                form.Controls.Add(app);
                app.DataSource = new NodeCollection { workspace };
                form.Show();
                app.NavigateToLocation(workspace.Location);
                app.Tabs.SelectedTab = app.Tabs.TabPages.Cast<TabPage>().Single(p => p.Text == "Items View");
                object itemsView = typeof(MetabaseItemsViewControlFull).GetProperty("MetabaseItemsView", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(app.Items);
                DataGridView grid = Get<DataGridView>(itemsView, "w_dataGridView");
                PumpUntil(() => grid.Rows.Count == 2);

                grid.CurrentCell = grid.Rows[1].Cells[0];
                app.Tabs.SelectedTab = app.Tabs.TabPages.Cast<TabPage>().Single(p => p.Text == "Content View");
                ContentViewer viewer = app.Tabs.SelectedTab.Controls.OfType<ContentViewer>().Single();
                Brabefen.Website.Browser.ContentVisualizerControl shown = Get<Brabefen.Website.Browser.ContentVisualizerControl>(viewer.Frame1, "w_contentVisualizerControl");
                Brabefen.Website.Browser.InternetExplorer.WebBrowserControl browser = Get<Brabefen.Website.Browser.InternetExplorer.WebBrowserControl>(shown, "w_webBrowserControl");
                PumpUntil(() => shown.URL == baseUrl + "b" && browser.WebBrowser.Document2 != null && browser.WebBrowser.Document2.body.innerText.Contains("Page b"));
            }
        }

        [Fact]
        public void ContentViewerStepsThroughTheSelectionOrTheListInOneOrTwoFrames()
        {
            Workspace workspace = new Workspace("Site " + Guid.NewGuid());
            PropertyDescriptor address = workspace.AddProperty("Address", typeof(Url), "Web", "Address", "", true, false, true);
            for (int i = 0; i < 4; i++)
                address.SetValue(workspace.AddRecord(), new Url("http://127.0.0.1/page" + i));
            workspace.CommitChanges();
            RecordListView records = workspace.Records.ListView;
            records.SelectedIndices = new[] { 0, 2, 3 };
            records.CurrentIndex = 0;
            using (Form form = new Form())
            {
                ContentViewer viewer = new ContentViewer { Dock = DockStyle.Fill };
                form.Controls.Add(viewer);
                form.Show();
                viewer.Workspace = workspace;

                Get<ToolStripSplitButton>(viewer, "w_tsButtonNext").PerformButtonClick();
                Assert.Equal(2, records.CurrentIndex);
                Get<ToolStripMenuItem>(viewer, "w_tsMnuLast").PerformClick();
                Assert.Equal(3, records.CurrentIndex);
                Get<ToolStripSplitButton>(viewer, "w_tsButtonPrev").PerformButtonClick();
                Assert.Equal(2, records.CurrentIndex);
                Get<ToolStripMenuItem>(viewer, "w_tsMnuFirst").PerformClick();
                Assert.Equal(0, records.CurrentIndex);
                Assert.Equal(new[] { 0, 2, 3 }, records.SelectedIndices);

                records.SelectedIndices = new[] { 1 };
                records.CurrentIndex = 1;
                Get<ToolStripSplitButton>(viewer, "w_tsButtonNext").PerformButtonClick();
                Assert.Equal(2, records.CurrentIndex);
                Assert.Equal(new[] { 2 }, records.SelectedIndices);

                Get<ToolStripButton>(viewer, "w_tsBtnViewSplitVert").PerformClick();
                Assert.Equal(ViewMode.SplitVertical, viewer.ViewMode);
                Assert.True(viewer.Frame2.Visible);
                Assert.Equal(DockStyle.Left, viewer.Frame1.Dock);
                Get<ToolStripButton>(viewer, "w_tsBtnViewSinglePane").PerformClick();
                Assert.False(viewer.Frame2.Visible);
            }
        }

        // The filter dialog opens for a workspace that has no properties, with no property picked.
        [Fact]
        public void ItemsViewFilterDialogOpensWithoutProperties()
        {
            using (ItemsViewFilterDialog dialog = new ItemsViewFilterDialog(new List<PropertyDescriptor>(), "text", null, Brabefen.Metabase.Data.PropertyFilterOperand.Contains))
                Assert.Null(Get<ComboBox>(dialog, "w_cmbProperty").SelectedItem);
        }

        [Fact]
        public void ContentFrameExtractsAnXPathOfEachPageToAColumnAsAJob()
        {
            string baseUrl;
            using (HttpListener server = ServePages(out baseUrl))
            using (Form form = new Form())
            {
                Workspace workspace = new Workspace("Site " + Guid.NewGuid());
                PropertyDescriptor address = workspace.AddProperty("Address", typeof(Url), "Web", "Address", "", true, false, true);
                PropertyDescriptor heading = workspace.AddProperty("Heading", typeof(string), "Extracted Content", "Heading", "", true, false, true);
                Record[] records = new[] { "a", "b" }.Select(page =>
                {
                    Record record = workspace.AddRecord();
                    address.SetValue(record, new Url(baseUrl + page));
                    return record;
                }).ToArray();

                workspace.CommitChanges();
                workspace.BrowserViewFrame1Property = address;
                workspace.Records.ListView.CurrentIndex = 0;
                ContentFrame frame = new ContentFrame { Dock = DockStyle.Fill };
                form.Controls.Add(frame);
                form.Show();
                frame.Workspace = workspace;
                frame.CurrentListItems = new ListItemCollection(workspace.Records, workspace, records.Cast<Node>().ToList());
                ExtractContentFromUrlAction action = new ExtractContentFromUrlAction();
                action.ActionOptions = new ExtractContentOptions
                {
                    SourceProperty = "Address", TargetProperty = "Heading", SearchHtml = true,
                    Logic = ExtractContentOptions.SearchLogic.Custom, SearchExpression = "//h1", Detail = ExtractContentOptions.ReturnDetail.ContentOnly
                };

                typeof(ContentFrame).GetMethod("ExtractContentToColumn", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(frame, new object[] { action });

                JobStatusDialog status = Application.OpenForms.OfType<JobStatusDialog>().Single();
                for (int i = 0; i < 100 && records.Any(r => heading.GetValue(r) == null); i++)
                    Thread.Sleep(100);
                status.Close();
                Assert.Equal(new[] { "Page a", "Page b" }, records.Select(r => heading.GetValue(r)));
            }
        }
    }
}
