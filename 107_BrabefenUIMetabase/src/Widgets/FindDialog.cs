/*
 * Searches the nodes displayed in the item view for the next one whose chosen column matches a
 * search term, starting after the current row and wrapping round. The column list is rebuilt from
 * the view's columns when the view is set and again on Load, and the last search is restored into
 * the controls at that point. Find Next turns the controls into a FindSettings, keeps it as the
 * recent search and passes it to FindNext, which moves CurrentIndex or reports no match.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using Brabefen.UI.Metabase.Explorer;
using Brabefen.Explorer;
using Brabefen.Metabase.Data;
using Brabefen.UI.WinForms;

namespace Brabefen.UI.Metabase.Widgets
{
    public partial class FindDialog : Form
    {
        private MetabaseItemCollectionView m_datasource = null;
        /// <summary>
        /// Last search run from this dialog or assigned through RecentSettings. UpdateDataSource
        /// copies it back into the controls.
        /// </summary>
        private FindSettings m_recentSettings = null;

        public FindDialog()
        {
            InitializeComponent();
        }

        public MetabaseItemCollectionView DataSource
        {
            get { return m_datasource; }
            set
            {
                m_datasource = value;
                UpdateDataSource();
            }
        }

        /// <summary>
        /// Runs from both the DataSource setter and Load, so settings assigned after DataSource but
        /// before the form is shown are still restored. A null view leaves the property list empty.
        /// </summary>
        private void UpdateDataSource()
        {
            w_cmbProperty.Items.Clear();

            if (m_datasource == null)
            {
                return;
            }

            List<string> columnNames = new List<string>();
            foreach (DataGridViewColumn column in m_datasource.Columns)
            {
                columnNames.Add(column.Name);
            }
            w_cmbProperty.Items.AddRange(columnNames.ToArray());

            // Defaults to the first column and the first match kind. Saved settings below may
            // override both.
            if (w_cmbProperty.Items.Count > 0)
            {
                w_cmbProperty.SelectedIndex = 0;
            }

            if (w_cmbMatch.Items.Count > 0)
            {
                w_cmbMatch.SelectedIndex = 0;
            }

            if (m_recentSettings != null)
            {
                w_tbSearchTerm.Text = m_recentSettings.SearchTerm;

                for (int i = 0; i < w_cmbProperty.Items.Count; i++)
                {
                    string columnValue = w_cmbProperty.Items[i] as string;

                    if (!String.IsNullOrEmpty(columnValue))
                    {
                        // Column names compare ignoring case, so a saved "name" selects a column
                        // "Name". If the saved column is gone, the first column stays selected.
                        if (String.Equals(columnValue, m_recentSettings.SearchProperty, StringComparison.CurrentCultureIgnoreCase))
                        {
                            w_cmbProperty.SelectedIndex = i;
                            break;
                        }
                    }
                }

                // Maps the saved operand back to its label. These strings must equal the
                // designer's item texts exactly.
                switch (m_recentSettings.Operand)
                {
                    case PropertyFilterOperand.Equal:
                        w_cmbMatch.SelectedItem = "Exact";
                        break;
                    case PropertyFilterOperand.Contains:
                        w_cmbMatch.SelectedItem = "Contains";
                        break;
                    case PropertyFilterOperand.StartsWith:
                        w_cmbMatch.SelectedItem = "Starts With";
                        break;
                    case PropertyFilterOperand.EndsWith:
                        w_cmbMatch.SelectedItem = "Ends With";
                        break;
                }
            }
        }

        public FindSettings RecentSettings
        {
            get { return m_recentSettings; }
            set { m_recentSettings = value; }
        }

        private void w_bFindNext_Click(object sender, EventArgs e)
        {
            // Validate data
            if (m_datasource == null || m_datasource.DataSource == null || !(w_cmbProperty.SelectedItem is string))
            {
                // Nothing happens if there is no view, no data behind it, or no chosen column.
                return;
            }

            // Gather info
            string property = w_cmbProperty.SelectedItem as string;
            string searchTerm = w_tbSearchTerm.Text;
            // Contains is the fallback when the match label is none of the four listed.
            PropertyFilterOperand operand = PropertyFilterOperand.Contains;
            switch ((string)w_cmbMatch.SelectedItem)
            {
                case "Contains":
                    operand = PropertyFilterOperand.Contains;
                    break;
                case "Exact":
                    operand = PropertyFilterOperand.Equal;
                    break;
                case "Starts With":
                    operand = PropertyFilterOperand.StartsWith;
                    break;
                case "Ends With":
                    operand = PropertyFilterOperand.EndsWith;
                    break;
            }

            // Stored before searching, so the next opening restores this search even when nothing
            // matches.
            m_recentSettings = new FindSettings(searchTerm, property, operand);
            FindNext(m_recentSettings);
        }

        public void FindNext(FindSettings settings)
        {
            string property = settings.SearchProperty;
            string searchTerm = settings.SearchTerm;
            PropertyFilterOperand operand = settings.Operand;

            IList<Node> nodes = m_datasource.DisplayedNodes;
            int found = -1;
            // Scanning begins one past the current row and wraps once. For example, with 5 nodes
            // and CurrentIndex 3, start is 4 and nodes 4, 0, 1, 2, 3 are tested, so the current
            // row comes last and is found again only if no other node matches. An empty list skips
            // the loop and reports no match.
            int start = m_datasource.CurrentIndex + 1;
            for (int loop = 0, i = start; nodes.Count > 0 && (loop == 0 || i < start); i++)
            {
                if (i >= nodes.Count) { i = 0; loop++; }

                Node node = nodes[i];

                // Each node must implement ICustomTypeDescriptor, because the cast is direct. The
                // column name picks the property that the expression compares against the term.
                System.ComponentModel.PropertyDescriptor pd = ((System.ComponentModel.ICustomTypeDescriptor)node).GetProperties()[property];

                PropertyFilterExpression filter = new PropertyFilterExpression(pd, searchTerm, operand);
                // The first matching node ends the scan.
                if (filter.Evaluate(node))
                {
                    found = i;
                    break;
                }
            }

            if (found == -1)
            {
                FlatXtraMessageBox.Show("No matches found.");
                return;
            }

            m_datasource.CurrentIndex = found;
        }

        private void FindDialog_Load(object sender, EventArgs e)
        {
            UpdateDataSource();
        }

        /// <summary>
        /// Holds one search: the term, the column name and the match operand.
        /// </summary>
        public class FindSettings
        {
            private string m_sSearchTerm;
            private string m_sSearchProperty;
            private PropertyFilterOperand m_operand;

            public FindSettings(string sSearchTerm, string sSearchProperty, PropertyFilterOperand operand)
            {
                m_sSearchTerm = sSearchTerm;
                m_sSearchProperty = sSearchProperty;
                m_operand = operand;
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
        }
    }
}
