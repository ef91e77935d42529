using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Brabefen.Actions;
using Brabefen.Metabase;
using Brabefen.SharePoint;
using Brabefen.UI.Metabase.DataTypes;
using Brabefen.UI.Metabase.DataTypes.Actions;
using Brabefen.UI.Metabase.DataTypes.Widgets;
using Xunit;
using Record = Brabefen.Metabase.Record;

namespace MetabaseDataTypes.Tests
{
    /// <summary>The SharePoint data types over the test site: configured by their dialogs, stored as XML, edited in a grid.</summary>
    public class DataTypeTests
    {
        public DataTypeTests()
        {
            TestSiteAdapter.OpenSite();
        }

        private static T Get<T>(object owner, string field)
        {
            return (T)owner.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }

        private static void Call(object owner, string method)
        {
            owner.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(owner, null);
        }

        /// <summary>A workspace column of the type, configured with the dialog's values.</summary>
        private static RecordPropertyDescriptor Column(Type type, Dictionary<string, string> configuration)
        {
            RecordPropertyDescriptor property = (RecordPropertyDescriptor)new Workspace("Docs " + Guid.NewGuid()).AddProperty(type.Name, type, "SharePoint", type.Name, "", true, false, true);
            foreach (KeyValuePair<string, string> setting in configuration)
                property.Configuration[setting.Key] = setting.Value;
            return property;
        }

        internal static Dictionary<string, string> ConfigureTaxonomy(bool multiValue)
        {
            using (SharePointTaxonomyValueConnectionDialog dialog = new SharePointTaxonomyValueConnectionDialog())
            {
                Get<ComboBox>(dialog, "w_cmbSPConnection").SelectedIndex = 0;
                Get<ComboBox>(dialog, "w_cmbTermStore").SelectedIndex = 0;
                Get<ComboBox>(dialog, "w_cmbGroup").SelectedIndex = 0;
                ComboBox termSets = Get<ComboBox>(dialog, "w_cmbTermSet");
                Assert.Equal(new[] { "Colours" }, termSets.Items.Cast<object>().Select(i => i.ToString()));
                termSets.SelectedIndex = 0;
                Get<CheckBox>(dialog, "w_cbMultiValue").Checked = multiValue;
                Assert.True(Get<Button>(dialog, "w_bOk").Enabled);
                return dialog.ConfigurationValues;
            }
        }

        internal static SharePointTaxonomyValue TaxonomyValue(RecordPropertyDescriptor column, params Guid[] termIds)
        {
            SharePointTaxonomyValue value = new SharePointTaxonomyValue(column);
            Assert.NotNull(SPTermSetConnectionManager.Instance.GetTermSet(value.TermSetID, true));
            value.ValueIDs = termIds;
            return value;
        }

        [Fact]
        public void ChoiceDialogListsTheListsChoiceColumnsAndTheValueKeepsItsChoicesInXml()
        {
            Dictionary<string, string> configuration;
            using (SharePointChoiceValueConnectionDialog dialog = new SharePointChoiceValueConnectionDialog())
            {
                Get<ComboBox>(dialog, "w_cmbSPConnection").SelectedIndex = 0;
                Get<TextBox>(dialog, "w_txtSpListUrl").Text = TestSiteAdapter.SiteUrl + "/Tasks/AllItems.aspx";
                Call(dialog, "PopulateColumns");
                Assert.Equal(TestSiteAdapter.SiteUrl + "/Tasks", dialog.NodeUrl);
                Assert.Equal(new[] { "Priority" }, Get<ComboBox>(dialog, "w_cmbSpColumn").Items.Cast<object>().Select(i => i.ToString()));
                Assert.True(Get<CheckBox>(dialog, "w_cbMultiValue").Checked);
                Assert.Equal("Normal", Get<TextBox>(dialog, "w_txtDefaultValue").Text);
                configuration = dialog.ConfigurationValues;
            }
            using (SharePointChoiceValueConnectionDialog dialog = new SharePointChoiceValueConnectionDialog { ConfigurationValues = configuration })
                Assert.Equal(TestSiteAdapter.PriorityId, dialog.SpField.ID);

            RecordPropertyDescriptor column = Column(typeof(SharePointChoiceValue), configuration);
            SharePointChoiceValue value = new SharePointChoiceValue(column) { Value = new[] { "High", "Low" } };
            SharePointChoiceValue copy = new SharePointChoiceValue(column);
            copy.FromXml(value.ToXml());
            Assert.Equal(value, copy);
            Assert.Equal(new[] { "High", "Low" }, copy.Value);
            Assert.Equal("High; Low", copy.ToString());
        }

        [Fact]
        public void TaxonomyDialogCascadesToTheTermSetAndTheValueKeepsItsTermsInXml()
        {
            Dictionary<string, string> configuration = ConfigureTaxonomy(true);
            using (SharePointTaxonomyValueConnectionDialog dialog = new SharePointTaxonomyValueConnectionDialog { ConfigurationValues = configuration })
                Assert.Equal(TestSiteAdapter.ColoursId, dialog.TermSet.Id);

            RecordPropertyDescriptor column = Column(typeof(SharePointTaxonomyValue), configuration);
            SharePointTaxonomyValue value = TaxonomyValue(column, TestSiteAdapter.DarkRedId, TestSiteAdapter.BlueId);
            SharePointTaxonomyValue copy = new SharePointTaxonomyValue(column);
            copy.FromXml(value.ToXml());
            Assert.Equal(value, copy);
            Assert.Equal("Dark red; Blue", copy.ToString());
            Assert.Equal("Red>Dark red;Blue;", copy.SerializeToUserFriendlyString(true));
        }

        // A value read from XML and then given new terms holds only those, and a clone taken before keeps its own terms.
        [Fact]
        public void TaxonomyValueGivenNewTermsHoldsOnlyThemAndItsCloneKeepsItsOwn()
        {
            RecordPropertyDescriptor column = Column(typeof(SharePointTaxonomyValue), ConfigureTaxonomy(true));
            SharePointTaxonomyValue value = new SharePointTaxonomyValue(column);
            value.FromXml(TaxonomyValue(column, TestSiteAdapter.RedId).ToXml());
            SharePointTaxonomyValue clone = (SharePointTaxonomyValue)value.Clone();

            value.Value = new[] { value.TermSet.GetAllTerms()[TestSiteAdapter.BlueId] };

            Assert.Equal(new[] { TestSiteAdapter.BlueId }, value.ValueIDs);
            Assert.Equal(new[] { TestSiteAdapter.RedId }, clone.ValueIDs);
        }

        [Fact]
        public void BcsDialogCascadesToTheDisplayFieldAndTheValueKeepsItsItemInXml()
        {
            Dictionary<string, string> configuration;
            using (SharePointBcsValueConnectionDialog dialog = new SharePointBcsValueConnectionDialog())
            {
                Get<ComboBox>(dialog, "w_cmbConnection").SelectedIndex = 0;
                Get<ComboBox>(dialog, "w_cmbExternalContentType").SelectedIndex = 0;
                Assert.Equal(new[] { "CustomerId", "Name" }, Get<ComboBox>(dialog, "w_cmbDisplayProperty").Items.Cast<string>());
                dialog.SelectedDisplayProperty = "Name";
                configuration = dialog.ConfigurationValues;
            }
            using (SharePointBcsValueConnectionDialog dialog = new SharePointBcsValueConnectionDialog { ConfigurationValues = configuration })
            {
                Assert.Equal("Customer", dialog.SelectedExternalContentType.Name);
                Assert.Equal("Name", dialog.SelectedDisplayProperty);
            }

            RecordPropertyDescriptor column = Column(typeof(SharePointBcsValue), configuration);
            SharePointBcsValue value = new SharePointBcsValue(column);
            value.Value = value.ExternalContentType.GetExternalItems(null)["__bk2"];
            SharePointBcsValue copy = new SharePointBcsValue(column);
            copy.FromXml(value.ToXml());
            Assert.Equal(value, copy);
            Assert.Equal("Fabrikam", copy.ToString());
        }

        // A BCS column whose configuration names no external content type: the value has none and sorts as empty.
        [Fact]
        public void BcsValueOfAColumnWithoutAContentTypeSortsAsEmpty()
        {
            RecordPropertyDescriptor column = Column(typeof(SharePointBcsValue), new Dictionary<string, string>());
            SharePointBcsValue value = new SharePointBcsValue(column);
            Assert.Null(value.ExternalContentType);
            Assert.Equal(0, value.CompareTo(new SharePointBcsValue(column)));
        }

        // The property dialog makes a configuration dialog read-only before it hands over the settings.
        [Fact]
        public void BcsDialogMadeReadOnlyLocksItsLists()
        {
            using (SharePointBcsValueConnectionDialog dialog = new SharePointBcsValueConnectionDialog { ReadOnly = true, ConfigurationValues = new Dictionary<string, string>() })
            {
                Assert.False(Get<ComboBox>(dialog, "w_cmbConnection").Enabled);
                Assert.Equal("Close", Get<Button>(dialog, "w_bCancel").Text);
            }
        }

        [Fact]
        public void LookupDialogOffersLookupColumnsWhoseListIsReachableAndTheValueListsItsItems()
        {
            Dictionary<string, string> configuration;
            using (SharePointLookupValueConnectionDialog dialog = new SharePointLookupValueConnectionDialog())
            {
                Get<ComboBox>(dialog, "w_cmbSPConnection").SelectedIndex = 0;
                Get<TextBox>(dialog, "w_txtSpListUrl").Text = TestSiteAdapter.SiteUrl + "/Tasks";
                Call(dialog, "PopulateColumns");
                Assert.Equal(new[] { "Customer" }, Get<ComboBox>(dialog, "w_cmbSpColumn").Items.Cast<object>().Select(i => i.ToString()));
                configuration = dialog.ConfigurationValues;
            }
            SharePointLookupValue value = new SharePointLookupValue(Column(typeof(SharePointLookupValue), configuration));
            Assert.Equal(new[] { "Fabrikam", "Contoso" }, value.GetAllLookupItems());
        }

        [Fact]
        public void ChoiceCellEditsWithTheColumnsChoicesAsSuggestions()
        {
            Dictionary<string, string> configuration;
            using (SharePointChoiceValueConnectionDialog dialog = new SharePointChoiceValueConnectionDialog())
            {
                Get<ComboBox>(dialog, "w_cmbSPConnection").SelectedIndex = 0;
                Get<TextBox>(dialog, "w_txtSpListUrl").Text = TestSiteAdapter.SiteUrl;
                Call(dialog, "PopulateColumns");
                configuration = dialog.ConfigurationValues;
            }
            RecordPropertyDescriptor column = Column(typeof(SharePointChoiceValue), configuration);
            using (Form form = new Form())
            {
                DataGridView grid = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false };
                grid.Columns.Add(new DataGridViewColumn(new DataGridViewChoiceCell()) { Name = "Status", ValueType = typeof(SharePointChoiceValue) });
                grid.Rows.Add(new SharePointChoiceValue(column) { Value = new[] { "Open" } });
                form.Controls.Add(grid);
                form.Show();

                // Mono's DataGridViewTextBoxCell puts its own text box in the grid's editing control while
                // BeginEdit initializes a cell: the editor is hosted here as BeginEdit hosts it on .NET.
                SharePointChoiceValueEditControl editor = new SharePointChoiceValueEditControl { EditingControlDataGridView = grid };
                grid.Controls.Add(editor);
                editor.EditingControlFormattedValue = grid[0, 0].Value;
                List<Brabefen.UI.Metabase.Widgets.IAutoCompleteSuggestion> choices = Get<List<Brabefen.UI.Metabase.Widgets.IAutoCompleteSuggestion>>(editor, "_choices");
                Assert.Equal(new[] { "Closed", "Open" }, choices.Select(c => c.Name));
                Get<Brabefen.UI.Metabase.Widgets.AutoCompleteTextBox>(editor, "w_tbValue").SelectedValues = new[] { choices[0] };
                grid[0, 0].Value = editor.GetEditingControlFormattedValue(DataGridViewDataErrorContexts.Commit);
                Assert.Equal("Closed", grid[0, 0].Value.ToString());
            }
        }
    }

    public class TaxonomyActionTests
    {
        public TaxonomyActionTests()
        {
            TestSiteAdapter.OpenSite();
        }

        private static Record RecordWithTerms(out SharePointTaxonomyValue value, params Guid[] termIds)
        {
            Workspace workspace = new Workspace("Docs " + Guid.NewGuid());
            RecordPropertyDescriptor column = (RecordPropertyDescriptor)workspace.AddProperty("Colour", typeof(SharePointTaxonomyValue), "SharePoint", "Colour", "", true, false, true);
            foreach (KeyValuePair<string, string> setting in DataTypeTests.ConfigureTaxonomy(true))
                column.Configuration[setting.Key] = setting.Value;
            Record record = workspace.AddRecord();
            value = DataTypeTests.TaxonomyValue(column, termIds);
            column.SetValue(record, value);
            return record;
        }

        private static System.Collections.IDictionary TermCache()
        {
            return (System.Collections.IDictionary)typeof(SharePointTaxonomyValueEditControl).GetField("s_termCache", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        }

        [Fact]
        public void RefreshTaxonomyClearsTheTermCaches()
        {
            SharePointTaxonomyValue value;
            Record record = RecordWithTerms(out value, TestSiteAdapter.RedId);
            using (new SharePointTaxonomyValueEditControl { Value = value })
                Assert.NotEmpty(TermCache());

            RefreshTaxonomyAction action = new RefreshTaxonomyAction();
            XMLAbleList target = new XMLAbleList { record };
            Assert.True(action.AppliesTo(new XMLAbleList(), target));
            int reads = TestSiteAdapter.TermReads;
            action.Run(new XMLAbleList(), target);

            Assert.Null(SPTermSetConnectionManager.Instance.GetConnection(value.TermSetID));
            Assert.Empty(TermCache());
            Assert.True(TestSiteAdapter.TermReads > reads);
        }

        // The action takes zero or more nodes: with none selected it only clears the edit control's cache, with several it
        // clears the term sets of each one's taxonomy columns.
        [Fact]
        public void RefreshTaxonomyRunsOnNoNodeAndOnEverySelectedNode()
        {
            RefreshTaxonomyAction action = new RefreshTaxonomyAction();
            action.Run(new XMLAbleList(), new XMLAbleList());

            SharePointTaxonomyValue value;
            Record record = RecordWithTerms(out value, TestSiteAdapter.RedId);
            Record plain = new Workspace("Notes " + Guid.NewGuid()).AddRecord();
            action.Run(new XMLAbleList(), new XMLAbleList { plain, record });
            Assert.Null(SPTermSetConnectionManager.Instance.GetConnection(value.TermSetID));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ValidateTaxonomyValuesRemovesMissingTermsOnlyWhenAsked(bool removeMissingTerms)
        {
            Guid missing = Guid.NewGuid();
            SharePointTaxonomyValue value;
            Record record = RecordWithTerms(out value, TestSiteAdapter.BlueId, missing);
            ValidateTaxonomyValuesAction action = new ValidateTaxonomyValuesAction();
            using (ValidateTaxonomyValuesDialog dialog = new ValidateTaxonomyValuesDialog())
            {
                dialog.Options = new ValidateTaxonomyValuesOptions { RemoveMissingTerms = removeMissingTerms };
                action.ActionOptions = dialog.Options;
            }
            LogItem log = null;
            action.OperationFinished += item => log = item;

            action.Run(new XMLAbleList(), new XMLAbleList { record });

            SharePointTaxonomyValue validated = (SharePointTaxonomyValue)record.GetProperties()["Colour"].GetValue(record);
            Assert.Equal(removeMissingTerms ? new[] { TestSiteAdapter.BlueId } : new[] { TestSiteAdapter.BlueId, missing }.OrderBy(id => id), validated.ValueIDs.OrderBy(id => id));
            Assert.Contains((removeMissingTerms ? "CORRECTED: " : "WARNING: ") , log.Details);
            Assert.Contains(missing.ToString(), log.Details);
        }

        // The action palette configures an action through the action's own Configure: Validate Taxonomy Values asks in its
        // dialog, and a cancelled dialog runs nothing.
        [Fact]
        public void ActionPaletteRunsAnActionThroughItsOwnConfigure()
        {
            ValidateTaxonomyValuesAction action = new ValidateTaxonomyValuesAction();
            bool ran = false;
            action.OperationStarted += item => ran = true;
            Form asked = null;
            Timer timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                asked = Application.OpenForms.OfType<ValidateTaxonomyValuesDialog>().FirstOrDefault();
                if (asked == null)
                    return;
                timer.Stop();
                asked.Close();
            };
            timer.Start();
            new Brabefen.UI.WinForms.Actions.ActionPaletteControl().RunAction(action);
            timer.Stop();
            Assert.NotNull(asked);
            Assert.False(ran);
        }
    }
}
