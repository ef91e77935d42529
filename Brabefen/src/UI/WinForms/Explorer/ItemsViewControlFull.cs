using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Brabefen.Actions;
using Brabefen.DataStructures;
using Brabefen.Explorer;
using Brabefen.UI.WinForms.Components;

namespace Brabefen.UI.WinForms.Explorer
{
    /// <summary>An items view (Panel1) over the version history of the selected item (Panel2, collapsed unless shown).</summary>
    public abstract class ItemsViewControlFull : UserControl, HasSelectableObjects
    {
        public delegate void SelectedListItemChangedHandler(ListItemCollection items);

        protected SplitContainer w_splitContainer;
        protected MarqueeBar w_marqueeBar;
        protected DesignerImageList imageListQuickSearch;
        protected FieldCollection m_ViewFields;
        protected bool m_bShowingPropertyGrids;
        protected bool m_bShowingVersionHistory;
        protected bool m_bItemsViewLastFocused = true;
        private ItemCollectionView m_listItemControl;
        private ItemCollectionView m_listItemVersionControl;
        private ContextMenuStrip m_itemsViewContextMenu;

        public event SelectedListItemChangedHandler SelectedListItemsChanged;

        protected ItemsViewControlFull()
        {
            imageListQuickSearch = new DesignerImageList();
            w_splitContainer = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, Panel2Collapsed = true };
            w_marqueeBar = new MarqueeBar { Dock = DockStyle.Bottom, Height = 6, Visible = false };
            Controls.Add(w_splitContainer);
            Controls.Add(w_marqueeBar);
        }

        public ItemCollectionView ListItemControl
        {
            get { return m_listItemControl; }
            set
            {
                m_listItemControl = value;
                if (value != null)
                    value.Enter += (s, e) => m_bItemsViewLastFocused = true;
            }
        }

        public ItemCollectionView ListItemVersionControl
        {
            get { return m_listItemVersionControl; }
            set
            {
                m_listItemVersionControl = value;
                if (value != null)
                    value.Enter += (s, e) => m_bItemsViewLastFocused = false;
            }
        }

        public virtual ListItemCollection DataSource
        {
            get { return m_listItemControl == null ? null : m_listItemControl.DataSource; }
            set
            {
                if (m_listItemControl != null)
                    m_listItemControl.DataSource = value;
            }
        }

        public virtual FieldCollection ViewFields
        {
            get { return m_ViewFields; }
            set
            {
                m_ViewFields = value;
                if (m_listItemControl != null)
                    m_listItemControl.ViewFields = value;
            }
        }

        public IDataConverter<object, string> DataConverter
        {
            get { return m_listItemControl == null ? null : m_listItemControl.DataConverter; }
            set
            {
                if (m_listItemControl != null)
                    m_listItemControl.DataConverter = value;
            }
        }

        public ContextMenuStrip ItemsViewContextMenu
        {
            get { return m_itemsViewContextMenu; }
            set
            {
                m_itemsViewContextMenu = value;
                if (m_listItemControl != null)
                    m_listItemControl.ContextMenuStrip = value;
            }
        }

        public virtual IXMLAbleList SelectedObjects
        {
            get
            {
                ItemCollectionView view = m_bShowingVersionHistory && !m_bItemsViewLastFocused ? m_listItemVersionControl : m_listItemControl;
                return view == null ? null : view.SelectedObjects;
            }
        }

        HasSelectableObjects HasSelectableObjects.FocusedSelectableContainer
        {
            get { return null; }
        }

        public void ClearItemsView()
        {
            DataSource = null;
            if (m_listItemVersionControl != null)
                m_listItemVersionControl.DataSource = null;
        }

        public void SetStatus(ItemCollectionViewStatus status)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new System.Action<ItemCollectionViewStatus>(SetStatus), status);
                return;
            }
            w_marqueeBar.Visible = status == ItemCollectionViewStatus.Fetching;
        }

        /// <summary>Remembers whether the items view or the version history was entered last (SelectedObjects reads from it).</summary>
        protected void On_ItemViewEntered(object sender, System.EventArgs e)
        {
            m_bItemsViewLastFocused = sender != m_listItemVersionControl;
        }

        protected void FireSelectedListItemsChanged(ListItemCollection items)
        {
            SelectedListItemChangedHandler handler = SelectedListItemsChanged;
            if (handler != null)
                handler(items);
        }

        protected virtual void UpdateVersioningAsync(ListItemCollection itemsSelected)
        {
            new Thread(UpdateVersioning) { IsBackground = true }.Start(itemsSelected);
        }

        /// <summary>Shows the versions of the one selected item (none for another selection).</summary>
        protected void UpdateVersioning(object itemsSelected)
        {
            ListItemCollection items = itemsSelected as ListItemCollection;
            ListItem item = items != null && items.Count == 1 ? items[0] as ListItem : null;
            IEnumerable<ListItemVersion> versions = item == null ? null : item.VersionHistory;
            ListItemVersionCollection collection = versions == null ? null :
                new ListItemVersionCollection(item, items.ParentList, items.ParentFolder, versions.Cast<Node>().ToList());
            if (m_listItemVersionControl == null)
                return;
            if (m_listItemVersionControl.InvokeRequired)
                m_listItemVersionControl.Invoke(new System.Action(() => m_listItemVersionControl.DataSource = collection));
            else
                m_listItemVersionControl.DataSource = collection;
        }
    }
}
