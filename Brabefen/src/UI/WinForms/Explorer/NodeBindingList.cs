using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using Brabefen.Actions;
using Brabefen.Explorer;

namespace Brabefen.UI.WinForms.Explorer
{
    /// <summary>Nodes bound to a grid; the columns are the first node's properties.</summary>
    public class NodeBindingList : BindingList<Node>, ITypedList
    {
        public PropertyDescriptorCollection GetItemProperties(PropertyDescriptor[] listAccessors)
        {
            if (Count == 0)
                return new PropertyDescriptorCollection(null);
            ExplorerNode node = this[0] as ExplorerNode;
            return node != null ? node.GetProperties() : TypeDescriptor.GetProperties(this[0]);
        }

        public string GetListName(PropertyDescriptor[] listAccessors)
        {
            return "Nodes";
        }
    }

    /// <summary>A data grid view that keeps painting when a bound value throws, instead of showing the red cross.</summary>
    public class SafeDataGridView : DataGridView
    {
        /// <summary>A column is never narrower than its header text (Mono sizes a header to its minimum width when asked for its preferred one).</summary>
        protected override void OnColumnAdded(DataGridViewColumnEventArgs e)
        {
            e.Column.MinimumWidth = Math.Max(e.Column.MinimumWidth, TextRenderer.MeasureText(e.Column.HeaderText ?? "", ColumnHeadersDefaultCellStyle.Font ?? Font).Width + 24);
            base.OnColumnAdded(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            try
            {
                base.OnPaint(e);
            }
            catch (Exception)
            {
                Invalidate();
            }
        }
    }

    /// <summary>The folder an items view shows, standing as the selection when no item is selected.</summary>
    public class ItemViewFolder
    {
        public ItemViewFolder(Folder folder)
        {
            Folder = folder;
        }

        public Folder Folder { get; private set; }
    }

    public class ItemViewFolderList : List<ItemViewFolder>, IXMLAbleList
    {
        public ItemViewFolderList(IEnumerable<ItemViewFolder> folders) : base(folders)
        {
        }

        object IXMLAbleList.this[int index]
        {
            get { return this[index]; }
        }
    }

    /// <summary>A property grid showing the selected items.</summary>
    public class ItemPropertyGrid : PropertyGrid
    {
        private ListItemCollection m_dataSource;

        public ListItemCollection DataSource
        {
            get { return m_dataSource; }
            set
            {
                m_dataSource = value;
                SelectedObjects = value == null ? new object[0] : value.ToArray();
            }
        }
    }
}
