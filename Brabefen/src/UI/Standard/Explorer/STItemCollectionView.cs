using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Brabefen.Actions;
using Brabefen.Explorer;
using Brabefen.UI.WinForms.Explorer;

namespace Brabefen.UI.Standard.Explorer
{
    /// <summary>The standard items view: a grid of the items' properties; Filter hides rows whose cells don't contain it.</summary>
    public class STItemCollectionView : ItemCollectionView
    {
        private readonly SafeDataGridView w_grid = new SafeDataGridView
        {
            Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect, BackgroundColor = System.Drawing.Color.White, RowHeadersVisible = false
        };
        private string m_filter;

        public STItemCollectionView()
        {
            w_splitContainer.Panel2.Controls.Add(w_grid);
            w_grid.SelectionChanged += (s, e) => FireSelectedItemChangedEvent(SelectedObjects as ListItemCollection);
            w_grid.DataBindingComplete += (s, e) => ApplyFilter();
        }

        public override ListItemCollection DataSource
        {
            get { return m_dataSource; }
            set
            {
                m_dataSource = value;
                m_bDataSourceIsVersionCollection = value is ListItemVersionCollection;
                NodeBindingList nodes = new NodeBindingList();
                if (value != null)
                    foreach (Node node in value)
                        nodes.Add(node);
                w_grid.DataSource = value == null ? null : nodes;
            }
        }

        public bool MultiSelect
        {
            get { return w_grid.MultiSelect; }
            set { w_grid.MultiSelect = value; }
        }

        public string Filter
        {
            get { return m_filter; }
            set
            {
                m_filter = value;
                ApplyFilter();
            }
        }

        public override IXMLAbleList SelectedObjects
        {
            get
            {
                List<Node> nodes = w_grid.SelectedRows.Cast<DataGridViewRow>().Where(r => r.Visible).Select(r => (Node)r.DataBoundItem).ToList();
                return new ListItemCollection(m_dataSource == null ? null : m_dataSource.ParentList, m_dataSource == null ? null : m_dataSource.ParentFolder, nodes);
            }
        }

        private void ApplyFilter()
        {
            CurrencyManager manager = (CurrencyManager)BindingContext[w_grid.DataSource ?? new object[0]];
            manager.SuspendBinding();
            foreach (DataGridViewRow row in w_grid.Rows)
                row.Visible = string.IsNullOrEmpty(m_filter) ||
                    row.Cells.Cast<DataGridViewCell>().Any(c => c.Value != null && c.Value.ToString().IndexOf(m_filter, System.StringComparison.OrdinalIgnoreCase) >= 0);
            manager.ResumeBinding();
        }
    }

    /// <summary>The standard items view with its version history below.</summary>
    public class STItemsViewControlFull : ItemsViewControlFull
    {
        public STItemsViewControlFull()
        {
            STItemCollectionView items = new STItemCollectionView { Dock = DockStyle.Fill };
            STItemCollectionView versions = new STItemCollectionView { Dock = DockStyle.Fill };
            items.SelectedItemsChanged += selected =>
            {
                if (m_bShowingVersionHistory)
                    UpdateVersioningAsync(selected);
                FireSelectedListItemsChanged(selected);
            };
            w_splitContainer.Panel1.Controls.Add(items);
            w_splitContainer.Panel2.Controls.Add(versions);
            ListItemControl = items;
            ListItemVersionControl = versions;
        }
    }

    /// <summary>A tab control whose tabs are drawn flat.</summary>
    public class MLTabControl : TabControl
    {
        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            TabPage page = TabPages[e.Index];
            e.Graphics.FillRectangle(e.State == DrawItemState.Selected ? System.Drawing.SystemBrushes.Window : System.Drawing.SystemBrushes.Control, e.Bounds);
            TextRenderer.DrawText(e.Graphics, page.Text, Font, e.Bounds, System.Drawing.SystemColors.ControlText);
            base.OnDrawItem(e);
        }
    }
}
