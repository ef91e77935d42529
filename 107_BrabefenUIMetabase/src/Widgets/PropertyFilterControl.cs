/*
 * Lists the data source's grid column names in the property drop-down and turns the current
 * column, match kind, search term and case flag into a PropertyFilterSettings object. It can also
 * push such an object back into the controls. GetFilterExpression reads that object through the
 * Settings getter and resolves the chosen column to a property descriptor on the source's first
 * item. Assign DataSource before restoring settings, because the Settings setter can only select
 * among columns already listed, and assigning DataSource resets every drop-down.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using Brabefen.UI.Metabase.Explorer;
using Brabefen.Explorer;
using Brabefen.Metabase.Data;

namespace Brabefen.UI.Metabase.Widgets
{
    public partial class PropertyFilterControl : FilterControl
    {
        private MetabaseItemCollectionView m_datasource;

        public PropertyFilterControl()
        {
            InitializeComponent();
        }

        public override string ControlName
        {
            get { return "Property Filter"; }
        }

        public override MetabaseItemCollectionView DataSource
        {
            get
            {
                return (m_datasource);
            }
            set
            {
                m_datasource = value;
                // Every assignment rebuilds the column list and resets both drop-downs to their
                // first entries, so any settings restored earlier are overwritten.
                UpdateDataSource();
            }
        }

        private void UpdateDataSource()
        {
            // Clearing comes first so columns from a previous source never linger; a null source
            // leaves the list empty, which makes the Settings getter return null.
            this.w_cmbProperty.Items.Clear();
            if(m_datasource == null)
                return;

            List<string> lstColumns = new List<string>();
            foreach (DataGridViewColumn col in m_datasource.Columns)
            {
                lstColumns.Add(col.Name);
            }
            this.w_cmbProperty.Items.AddRange(lstColumns.ToArray());

            // Selecting index 0 means that Settings yields a value as soon as at least one column
            // exists; the match list defaults to its first designer item, "Contains".
            if(this.w_cmbProperty.Items.Count > 0)
                this.w_cmbProperty.SelectedIndex = 0;
            if (this.w_cmbMatch.Items.Count > 0)
                this.w_cmbMatch.SelectedIndex = 0;
        }

        public override FilterExpression GetFilterExpression()
        {
            // The getter builds a new object from the controls on each call and returns null
            // without a data source or a selected column; in that case no expression is built.
            PropertyFilterSettings pfs = this.Settings as PropertyFilterSettings;

            if (pfs != null)
            {
                // Descriptors come only from the first item, which must implement
                // ICustomTypeDescriptor or the cast throws; if no item comes back, there is no
                // filter.
                ListItem item = m_datasource.GetItem(0);
                if (item == null)
                    return null;

                System.ComponentModel.PropertyDescriptorCollection properties = ((System.ComponentModel.ICustomTypeDescriptor)item).GetProperties();
                // A column name with no matching property returns null here, and the method then
                // returns null as well.
                System.ComponentModel.PropertyDescriptor pd = properties[pfs.SearchProperty];
                if (pd == null)
                    return null;
                PropertyFilterExpression pfe = new PropertyFilterExpression(pd, pfs.SearchTerm, pfs.Operand);
                pfe.IsCaseSensitive = pfs.CaseSensitive;
                return pfe;
            }
            return null;
        }

        public override object Settings
        {
            get
            {
                if (m_datasource == null || m_datasource.DataSource == null 
                    || !(w_cmbProperty.SelectedItem is string))
                    return null;

                string property = w_cmbProperty.SelectedItem as string;
                string term = w_tbSearchTerm.Text;
                PropertyFilterOperand pfo = PropertyFilterOperand.Contains;
                // These cases must equal the designer's item texts character for character; no
                // selection or any other text leaves the default, Contains.
                switch(w_cmbMatch.SelectedItem as string)
                {
                    case "Contains":
                        pfo = PropertyFilterOperand.Contains;
                        break;
                    case "Exact":
                        pfo = PropertyFilterOperand.Exact;
                        break;
                    case "Starts with":
                        pfo = PropertyFilterOperand.StartsWith;
                        break;
                    case "Ends with":
                        pfo = PropertyFilterOperand.EndsWith;
                        break;
                    case "Does not contain":
                        pfo = PropertyFilterOperand.DoesNotContain;
                        break;
                }
                bool sensitive = w_cbCaseSensitive.Checked;

                return new PropertyFilterSettings(term, property, pfo, sensitive);
            }
            set
            {
                PropertyFilterSettings pfs = value as PropertyFilterSettings;
                if (pfs == null)
                    return;

                // The comparison is culture-aware and ignores case, and the first matching column
                // wins; if nothing matches, the current column selection stays as it is.
                for (int i = 0; i < this.w_cmbProperty.Items.Count; i++)
                {
                    string prop = this.w_cmbProperty.Items[i] as string;
                    if (!string.IsNullOrEmpty(prop) && string.Equals(prop, pfs.SearchProperty, StringComparison.CurrentCultureIgnoreCase))
                    {
                        this.w_cmbProperty.SelectedIndex = i;
                        break;
                    }
                }
                this.w_tbSearchTerm.Text = pfs.SearchTerm;
                // Each operand maps back to the same designer text the getter reads, so a round
                // trip through Settings keeps the match kind.
                switch (pfs.Operand)
                {
                    case PropertyFilterOperand.Exact:
                        this.w_cmbMatch.SelectedItem = "Exact";
                        break;
                    case PropertyFilterOperand.Contains:
                        this.w_cmbMatch.SelectedItem = "Contains";
                        break;
                    case PropertyFilterOperand.DoesNotContain:
                        this.w_cmbMatch.SelectedItem = "Does not contain";
                        break;
                    case PropertyFilterOperand.StartsWith:
                        this.w_cmbMatch.SelectedItem = "Starts with";
                        break;
                    case PropertyFilterOperand.EndsWith:
                        this.w_cmbMatch.SelectedItem = "Ends with";
                        break;
                }
                this.w_cbCaseSensitive.Checked = pfs.CaseSensitive;
            }
        }

    }

    /// <summary>
    /// Holds the filter choices as a plain mutable object. SearchProperty is a column name as shown
    /// in the drop-down, and nothing here checks that it exists.
    /// </summary>
    public class PropertyFilterSettings
    {
        private string m_sSearchTerm;
        private string m_sSearchProperty;
        private PropertyFilterOperand m_operand;
        private bool m_bCaseSensitive;

        public PropertyFilterSettings(string sSearchTerm, string sSearchProperty, PropertyFilterOperand operand, bool bCaseSensitive)
        {
            this.m_sSearchTerm = sSearchTerm;
            this.m_sSearchProperty = sSearchProperty;
            this.m_operand = operand;
            this.m_bCaseSensitive = bCaseSensitive;
        }

        public string SearchTerm
        {
            get { return m_sSearchTerm; }
            set { m_sSearchTerm = value; }
        }

        public string SearchProperty
        {
            get { return m_sSearchProperty; }
            set { m_sSearchProperty = value; }
        }

        public PropertyFilterOperand Operand
        {
            get { return m_operand; }
            set { m_operand = value; }
        }

        public bool CaseSensitive
        {
            get { return m_bCaseSensitive; }
            set { m_bCaseSensitive = value; }
        }

    }
}
