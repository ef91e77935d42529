using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Brabefen.Actions;
using Brabefen.Explorer;
using Brabefen.Metabase;
using Brabefen.Metabase.Actions;
using Brabefen.Metabase.Data;
using Brabefen.Metabase.Options;
using Brabefen.UI.Metabase.Actions;
using Brabefen.UI.Metabase.Explorer;
using Brabefen.UI.Metabase.Widgets;
using Xunit;
using Record = Brabefen.Metabase.Record;

namespace Metabase.Tests
{
    public class MetabaseUITests
    {
        static T Field<T>(object o, string name)
        {
            Type type = o.GetType();
            while (type.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance) == null)
                type = type.BaseType;
            return (T)type.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        static Workspace MakeWorkspace()
        {
            var workspace = new Workspace("Pages") { ID = "Pages" };
            workspace.AddProperty(new RecordPropertyDescriptor("Title", typeof(string), null));
            workspace.AddProperty(new RecordPropertyDescriptor("Body", typeof(string), null));
            workspace.AddProperty(new RecordPropertyDescriptor("Heading", typeof(string), null));
            foreach (var title in new[] { "Alpha", "Beta", "Gamma" })
            {
                Record record = workspace.AddRecord();
                record["Title"] = title;
                record["Body"] = "<div><h1>" + title + " page</h1><p>text</p></div>";
            }
            return workspace;
        }

        // The items view loads its grid on a worker thread and shows its marquee bar meanwhile.
        static bool Loading(Control itemsView) => Field<Control>(itemsView, "w_marqueeBar").Visible;

        static void PumpUntil(Func<bool> done)
        {
            DateTime giveUp = DateTime.UtcNow.AddSeconds(10);
            while (!done() && DateTime.UtcNow < giveUp)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
            Assert.True(done());
        }

        // When a modal dialog opens, fill drives it like a user would.
        static void OnDialog(System.Action<Form> fill)
        {
            var timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
                if (dialog == null)
                    return;
                timer.Stop();
                fill(dialog);
            };
            timer.Start();
        }

        static ConfigurationResult Configure(IActionConfig config, Brabefen.Actions.Action action, Workspace workspace, System.Action<Form> fill)
        {
            OnDialog(fill);
            var context = new ActionContext(new XMLAbleList(), new NodeCollection(workspace.Records));
            return config.Configure(new ActionConfigContext(action, context));
        }

        class App : MetabaseApplication
        {
            public TabControl Tabs => w_tabsMetabaseExplorer;
            public MetabaseItemsViewControlFull Items => w_itemsViewControlMetabase;
        }

        class ItemsView : MetabaseItemsViewControlFull
        {
            public MetabaseItemCollectionView Grid => MetabaseItemsView;
        }

        // Choosing a workspace in the explorer tree brings up its Items View tab holding the workspace's records.
        [Fact]
        public void MetabaseApplication_ShowsWorkspaceRecordsInItemsView()
        {
            Workspace workspace = MakeWorkspace();
            using (var form = new Form { Width = 900, Height = 600 })
            using (var app = new App { Dock = DockStyle.Fill })
            {
                form.Controls.Add(app);
                app.DataSource = new NodeCollection { workspace };
                form.Show();
                app.NavigateToLocation(workspace.Location);
                Assert.Same(workspace, app.SelectedNode.Node);
                TabPage itemsView = app.Tabs.TabPages.Cast<TabPage>().Single(p => p.Text == "Items View");
                app.Tabs.SelectedTab = itemsView;
                Assert.Same(workspace.Records, app.Items.DataSource);
                var count = Field<ToolStripStatusLabel>(app.Items, "w_tsslItemCount");
                PumpUntil(() => !Loading(app.Items) && count.Text.EndsWith("/3 Items Selected"));
            }
        }

        // The items view shows the workspace's columns, filters its rows and finds a record.
        [Fact]
        public void ItemsView_ColumnsFilterAndFind()
        {
            Workspace workspace = MakeWorkspace();
            using (var form = new Form { Width = 900, Height = 600 })
            using (var view = new ItemsView { Dock = DockStyle.Fill })
            {
                form.Controls.Add(view);
                form.Show();
                view.DataSource = workspace.Records;
                var count = Field<ToolStripStatusLabel>(view, "w_tsslItemCount");
                PumpUntil(() => count.Text.EndsWith("/3 Items Selected"));
                Assert.Equal(new[] { "Title", "Body", "Heading" }, view.Grid.Columns.Cast<DataGridViewColumn>().Select(c => c.DataPropertyName));

                PropertyDescriptor title = workspace.GetProperties()["Title"];
                var filter = new PropertyFilterExpression(title, "et", PropertyFilterOperand.DoesNotContain);
                view.Grid.AddFilter(filter);
                Assert.Equal(2, view.Grid.RowsDisplayed);
                view.Grid.RemoveFilter(filter);
                Assert.Equal(3, view.Grid.RowsDisplayed);

                var find = new FindDialog { DataSource = view.Grid };
                view.Grid.CurrentIndex = 0;
                find.FindNext(new FindDialog.FindSettings("gam", "Title", PropertyFilterOperand.ContainsSubstring));
                Assert.Equal(2, view.Grid.CurrentIndex);
                PumpUntil(() => !Loading(view));
            }
        }

        // New Column in the items view toolbar adds the column typed in the property dialog to the workspace and the grid.
        [Fact]
        public void ItemsView_NewColumnAddsWorkspaceProperty()
        {
            Workspace workspace = MakeWorkspace();
            using (var form = new Form { Width = 900, Height = 600 })
            using (var view = new ItemsView { Dock = DockStyle.Fill })
            {
                form.Controls.Add(view);
                form.Show();
                view.DataSource = workspace.Records;
                var count = Field<ToolStripStatusLabel>(view, "w_tsslItemCount");
                PumpUntil(() => count.Text.EndsWith("/3 Items Selected"));
                OnDialog(dialog =>
                {
                    Field<TextBox>(dialog, "w_txtPropertyName").Text = " Owner ";
                    Field<TextBox>(dialog, "w_txtDisplayName").Text = "Page owner";
                    Field<Button>(dialog, "w_btnOK").PerformClick();
                });
                Field<ToolStripMenuItem>(view, "w_tsmiNewColumn").PerformClick();
                PropertyDescriptor owner = workspace.GetProperties()["Owner"];
                Assert.Equal("Page owner", owner.DisplayName);
                Assert.True(workspace.GetViews().SelectedView.ViewProperties.Find("Owner").IsDisplayed);
                PumpUntil(() => !Loading(view) && view.Grid.Columns.Cast<DataGridViewColumn>().Any(c => c.HeaderText == "Page owner"));
            }
        }

        // The find-and-replace dialog fills the action's options, which then replace the text in each record.
        [Fact]
        public void FindAndReplaceDialog_ConfiguresAction()
        {
            Workspace workspace = MakeWorkspace();
            var action = new FindAndReplaceAction();
            ConfigurationResult result = Configure(new FindAndReplaceConfig(), action, workspace, dialog =>
            {
                Field<ComboBox>(dialog, "w_comboField").SelectedItem = "Title";
                Field<ComboBox>(dialog, "w_cmbOperand").SelectedItem = "Starts with";
                Field<ComboBox>(dialog, "w_cmbFindValue").Text = "Al";
                Field<ComboBox>(dialog, "w_cmbReplaceValue").Text = "Be";
                Field<Button>(dialog, "w_btnOk").PerformClick();
            });
            Assert.Equal(ConfigurationResult.OK, result);
            FindAndReplaceOptions options = action.ActionOptions;
            Assert.Equal("Title", options.Property);
            Assert.Equal(PropertyFilterOperand.StartsWith, options.FilterOperand);
            action.Run(new XMLAbleList(), new NodeCollection(workspace.Records));
            Assert.Equal(new object[] { "Bepha", "Beta", "Gamma" }, workspace.Records.Cast<Record>().Select(r => r["Title"]));
        }

        // The extract-content dialog sets the source, XPath and target column; the action then fills the column.
        [Fact]
        public void ExtractContentDialog_ConfiguresAction()
        {
            Workspace workspace = MakeWorkspace();
            foreach (RecordPropertyDescriptor property in workspace.GetProperties())
                property.SetCategory("Extracted Content");
            var action = new ExtractContentAction();
            ConfigurationResult result = Configure(new ExtractContentConfig(), action, workspace, dialog =>
            {
                var tab = dialog.Controls.OfType<TabControl>().Single().TabPages[0].Controls.OfType<ExtractContentTab>().Single();
                var source = Field<ComboBox>(tab, "w_comboSourceFile");
                source.SelectedItem = source.Items.Cast<PropertyDescriptor>().Single(p => p.Name == "Body");
                var target = Field<ComboBox>(tab, "w_comboField");
                target.SelectedItem = target.Items.Cast<PropertyDescriptor>().Single(p => p.Name == "Heading");
                Field<CheckBox>(tab, "w_radioLogicXPath").Checked = true;
                Field<ComboBox>(tab, "w_comboFindValue").Text = "//h1";
                ((Button)dialog.AcceptButton).PerformClick();
            });
            Assert.Equal(ConfigurationResult.OK, result);
            ExtractContentOptions options = action.ActionOptions;
            Assert.Equal(ExtractContentOptions.SearchLogic.XPath, options.Logic);
            Assert.Equal("Heading", options.TargetProperty);
            action.Run(new XMLAbleList(), new NodeCollection(workspace.Records));
            Assert.Equal(new object[] { "Alpha page", "Beta page", "Gamma page" }, workspace.Records.Cast<Record>().Select(r => r["Heading"]));
        }

        // A column the user widens in the items view is remembered at the width it was given, also after
        // the view was refreshed while hidden.
        [Fact]
        public void ItemsView_RemembersResizedColumnWidth()
        {
            Workspace workspace = MakeWorkspace();
            // Column states stay in a settings file between runs, so each run uses a workspace of its own.
            workspace.ID = Guid.NewGuid().ToString();
            using (var form = new Form { Width = 900, Height = 600 })
            using (var view = new ItemsView { Dock = DockStyle.Fill })
            {
                form.Controls.Add(view);
                form.Show();
                view.DataSource = workspace.Records;
                var count = Field<ToolStripStatusLabel>(view, "w_tsslItemCount");
                PumpUntil(() => !Loading(view) && count.Text.EndsWith("/3 Items Selected"));
                view.Grid.Visible = false;
                view.Grid.UpdateUI();
                view.Grid.Visible = true;
                DataGridViewColumn title = view.Grid.Columns.Cast<DataGridViewColumn>().Single(c => c.DataPropertyName == "Title");
                title.Width = 173;
                Assert.Equal(173, MetabaseItemCollectionView.ColumnDisplayHash[workspace.ID + ":" + title.Name].Width);
            }
        }

        // In Manage Columns a column added in the dialog can be hidden and shown again.
        [Fact]
        public void PropertyManagerDialog_HidesAndShowsNewColumn()
        {
            var workspace = new Workspace("Pages") { ID = Guid.NewGuid().ToString() };
            workspace.AddProperty(new RecordPropertyDescriptor("Title", typeof(string), null));
            var owner = new RecordPropertyDescriptor("Owner", typeof(string), null);
            var properties = (RecordPropertyDescriptorList)workspace.GetProperties();
            properties.Add(owner);
            using (var dialog = new PropertyManagerDialog { Properties = properties })
            {
                dialog.NewProperties.Add(owner, true);
                dialog.Show();
                Field<ListView>(dialog, "w_listView").Items.Cast<ListViewItem>().Single(i => i.Text == "Owner").Selected = true;
                Field<ToolStripButton>(dialog, "w_toolStripButtonHide").PerformClick();
                Field<ToolStripButton>(dialog, "w_toolStripButtonShow").PerformClick();
                Assert.True(dialog.NewProperties[owner]);
                Assert.True(MetabaseItemCollectionView.ColumnDisplayHash[workspace.ID + ":Owner"].Visible);
            }
        }

        // After the view editor's list is sorted by a column, Move Up moves the selected column up in the view.
        [Fact]
        public void ViewEditorDialog_MoveUpAfterSortingMovesSelectedColumn()
        {
            var view = new Brabefen.Metabase.Data.View("Default");
            foreach (var name in new[] { "Title", "Body", "Heading" })
                view.ViewProperties.Add(new Brabefen.Metabase.Data.ViewProperty(name, true) { PropertyDescriptor = new RecordPropertyDescriptor(name, typeof(string), null) });
            using (var dialog = new ViewEditorDialog { View = view })
            {
                dialog.Show();
                typeof(ViewEditorDialog).GetMethod("On_ColumnHeaderClicked", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(dialog, new object[] { null, new ColumnClickEventArgs(1) });
                var list = Field<ListView>(dialog, "w_listView");
                Assert.Equal(new[] { "Body", "Heading", "Title" }, list.Items.Cast<ListViewItem>().Select(i => i.Text));
                list.Items.Cast<ListViewItem>().Single(i => i.Text == "Heading").Selected = true;
                Field<Button>(dialog, "w_btnMoveUp").PerformClick();
                Assert.Equal(new[] { "Title", "Heading", "Body" }, view.ViewProperties.Select(p => p.Name));
            }
        }

        // The expression list shows the expressions last given to it, not those of an earlier assignment too.
        [Fact]
        public void EditExpressionList_ReplacesExpressions()
        {
            using (var editor = new EditExpressionList())
            {
                editor.Expressions = new ExpressionList { new Expression { Tokens = "alpha" }, new Expression { Tokens = "beta" } };
                var gamma = new Expression { Tokens = "gamma" };
                editor.Expressions = new ExpressionList { gamma };
                Assert.Equal(new[] { gamma }, editor.Expressions);
            }
        }

        // The sorted properties tab lists an object's properties by name.
        [Fact]
        public void SortedPropertyTab_ListsPropertiesByName()
        {
            PropertyDescriptorCollection properties = new SortedPropertyTab().GetProperties(new { Zeta = 1, Alpha = 2, Mid = 3 });
            Assert.Equal(new[] { "Alpha", "Mid", "Zeta" }, properties.Cast<PropertyDescriptor>().Select(p => p.Name));
        }
    }
}
