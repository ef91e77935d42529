using System.Windows.Forms;
using Brabefen.Actions;
using Brabefen.DataStructures;
using Brabefen.Explorer;

namespace Brabefen.UI.WinForms.Explorer
{
    public enum ItemCollectionViewStatus
    {
        Fetching,
        Displaying
    }

    /// <summary>Shows the items of a list: a property grid of the selection (Panel1, hidden unless ShowPropertyGrid) beside the items (Panel2).</summary>
    public abstract class ItemCollectionView : UserControl, HasSelectableObjects
    {
        public delegate void SelectedItemsChangedHandler(ListItemCollection selectedItems);
        public delegate IXMLAbleList GetSelectedObjectsDelegate();

        protected ListItemCollection m_dataSource;
        protected NodeCollectionChangedHandler m_handlerCollectionChanged;
        protected bool m_bDataSourceIsVersionCollection;
        protected SplitContainer w_splitContainer;
        protected ItemPropertyGrid w_propertyGrid;
        protected Brabefen.UI.WinForms.Components.DesignerImageList w_imageFileTypes;

        public event SelectedItemsChangedHandler SelectedItemsChanged;

        protected ItemCollectionView()
        {
            w_splitContainer = new SplitContainer { Dock = DockStyle.Fill, Panel1Collapsed = true };
            w_propertyGrid = new ItemPropertyGrid { Dock = DockStyle.Fill, HelpVisible = false, ToolbarVisible = false };
            w_imageFileTypes = new Brabefen.UI.WinForms.Components.DesignerImageList();
            w_splitContainer.Panel1.Controls.Add(w_propertyGrid);
            Controls.Add(w_splitContainer);
        }

        public virtual ListItemCollection DataSource
        {
            get { return m_dataSource; }
            set { m_dataSource = value; }
        }

        private FieldCollection m_viewFields;

        /// <summary>The fields shown; unless set, those of the data source's list (none without one).</summary>
        public virtual FieldCollection ViewFields
        {
            get
            {
                if (m_viewFields != null)
                    return m_viewFields;
                return m_dataSource != null && m_dataSource.ParentList != null ? m_dataSource.ParentList.Fields : new FieldCollection();
            }
            set { m_viewFields = value; }
        }

        public IDataConverter<object, string> DataConverter { get; set; }

        public bool ShowPropertyGrid
        {
            get { return !w_splitContainer.Panel1Collapsed; }
            set { w_splitContainer.Panel1Collapsed = !value; }
        }

        public abstract IXMLAbleList SelectedObjects { get; }

        HasSelectableObjects HasSelectableObjects.FocusedSelectableContainer
        {
            get { return null; }
        }

        protected void FireSelectedItemChangedEvent(ListItemCollection selectedItems)
        {
            SelectedItemsChangedHandler handler = SelectedItemsChanged;
            if (handler != null)
                handler(selectedItems);
        }

        protected virtual void On_dataSource_CollectionChanged(NodeCollectionChangeType changeType, Node changedNode)
        {
        }

        /// <summary>The selected items as the same kind of collection as the data source (items or versions).</summary>
        protected IXMLAbleList GetDataSourceTypedItemCollection(ListItemCollection items)
        {
            return items;
        }
    }
}
