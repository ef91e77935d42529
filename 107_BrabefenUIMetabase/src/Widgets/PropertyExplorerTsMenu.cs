/*
 * A toolstrip drop-down button that lists the browsable properties of a RecordList as checkable
 * menu items, each checked when its name is a key in SelectedProperties. FillPropertyMenus
 * rebuilds the whole menu whenever DataSource is assigned and again each time the drop-down opens,
 * so check marks follow the current SelectedProperties. With more than 20 properties the items are
 * grouped into category submenus, which can carry their own Show All and Show None entries, and
 * root Show All and Hide All entries follow a separator. Clicks never change the selection here;
 * they only raise events for the host to act on.
 */
namespace Brabefen.UI.Metabase.Widgets
{
    using System;
    using System.ComponentModel;
    using System.Collections;
    using System.Windows.Forms;

    using Brabefen.Metabase;
    using Brabefen.Metabase.Data;
    using Brabefen.Metabase.Interfaces;

    public partial class PropertyExplorerTsMenu : ToolStripDropDownButton
    {
        /// <summary>
        /// Null until assigned, in which case FillPropertyMenus builds nothing.
        /// </summary>
        private RecordList m_dataSource;
        /// <summary>
        /// Only read, by key lookup on property names; this class never changes it, so a host
        /// handling the click events must update it itself.
        /// </summary>
        private IStringHash m_selectedProperties;
        private bool m_bShowAllPropertiesMenu = true;
        private bool m_bAllowShowHideForCategories = true;

        /// <summary>
        /// Subscribes to DropDownOpened so the menu is rebuilt every time it opens.
        /// </summary>
        public PropertyExplorerTsMenu()
        {
            InitializeComponent();

            this.DropDownOpened += new EventHandler(On_PropertyExplorerTsMenu_DropDownOpened);
        }

        public PropertyExplorerTsMenu(IContainer container)
        {
            // Registers with the container so the container's disposal also disposes this button.
            container.Add(this);

            InitializeComponent();

            this.DropDownOpened += new EventHandler(On_PropertyExplorerTsMenu_DropDownOpened);
        }

        public RecordList DataSource
        {
            get { return m_dataSource; }
            // Assigning replaces all existing items at once with a fresh build from the new
            // source, even when the value is null, which leaves the menu empty.
            set
            {
                m_dataSource = value;
                this.DropDownItems.Clear();

                FillPropertyMenus(this.DropDownItems);
            }
        }

        public IStringHash SelectedProperties
        {
            get { return m_selectedProperties; }
            set { m_selectedProperties = value; }
        }

        public bool ShowAllPropertiesMenu
        {
            get { return m_bShowAllPropertiesMenu; }
            set { m_bShowAllPropertiesMenu = value; }
        }

        public bool AllowShowHideForCategories
        {
            get { return m_bAllowShowHideForCategories; }
            set { m_bAllowShowHideForCategories = value; }
        }

        public void FillPropertyMenus(ToolStripItemCollection propertyMenuItems)
        {
            try
            {
                // With no data source the collection is left as the caller passed it.
                if (this.DataSource == null) { return; }

                // Stale fill factors are refreshed before the properties are read and sorted by
                // fill-factor level.
                if (!this.DataSource.FillFactorsUpToDate)
                    this.DataSource.UpdateFillFactors();

                // A null argument asks for the item properties with no list accessors.
                PropertyDescriptorCollection pdc = this.DataSource.GetItemProperties(null);

                // The count includes non-browsable properties, so 21 properties with only 15
                // browsable still switch to category submenus.
                bool bCategoryIsFixedProperty = pdc.Count > 20;

                RecordPropertyDescriptorSortOrder[] sorter = null;

                // Category comes first in the sort only in grouped mode, so each category's items
                // end up together and ordered within it.
                if (bCategoryIsFixedProperty)
                {
                    sorter = new RecordPropertyDescriptorSortOrder[] {
                            RecordPropertyDescriptorSortOrder.Category,
                            RecordPropertyDescriptorSortOrder.FillFactorLevel,
                            RecordPropertyDescriptorSortOrder.FixedProperty};
                }
                else
                {
                    sorter = new RecordPropertyDescriptorSortOrder[] {
                            RecordPropertyDescriptorSortOrder.FillFactorLevel,
                            RecordPropertyDescriptorSortOrder.FixedProperty};
                }

                pdc = pdc.Sort(new RecordPropertyDescriptorComparer(sorter));

                //used for tracking counts and initial selected values
                int iShownPropertiesCount = 0;
                int iHiddenPropertiesCount = 0;

                // Maps category name to its submenu, so each category gets one submenu, created
                // and appended when its first property is met in sort order.
                Hashtable htPropertyCategories = new Hashtable();

                foreach (PropertyDescriptor propDesc in pdc)
                {
                    // Non-browsable properties get no item and are not counted.
                    if (!propDesc.IsBrowsable)
                        continue;

                    ToolStripItemCollection propertyCategoryMenuItems = null;

                    if (bCategoryIsFixedProperty)
                    {
                        ToolStripMenuItem mnuCat = null;

                        if (htPropertyCategories.ContainsKey(propDesc.Category))
                            mnuCat = (ToolStripMenuItem)htPropertyCategories[propDesc.Category];
                        else
                        {
                            mnuCat = new ToolStripMenuItem();
                            mnuCat.Text = propDesc.Category;

                            propertyMenuItems.Add(mnuCat);

                            htPropertyCategories.Add(propDesc.Category, mnuCat);
                        }

                        propertyCategoryMenuItems = mnuCat.DropDownItems;
                    }
                    else
                        propertyCategoryMenuItems = propertyMenuItems;

                    //create the property menu item
                    //if its parent is a category add it to its submenu, otherwise just add it to root parent menu item
                    FillFactorAttribute attFillFactor = (FillFactorAttribute)propDesc.Attributes[typeof(FillFactorAttribute)];

                    // A property without the attribute is treated as Medium.
                    FillFactorLevel level = attFillFactor == null ? FillFactorLevel.Medium : attFillFactor.Level;

                    ToolStripMenuItem mnu = new PropertyMenuItem(propDesc);
                    // Only non-Medium levels get a suffix, so attFillFactor is never null when
                    // ToString is called on it; a Medium property shows just its display name.
                    mnu.Text = propDesc.DisplayName + (level != FillFactorLevel.Medium ? " (" + attFillFactor.ToString() + ")" : "");
                    mnu.Checked = (SelectedProperties != null) && SelectedProperties.ContainsKey(propDesc.Name);
                    mnu.Click += new EventHandler(On_mnuProperty_Click);

                    propertyCategoryMenuItems.Add(mnu);

                    // Counts checked items, used below to enable or disable Show All and Hide All.
                    if (mnu.Checked)
                        iShownPropertiesCount++;

                    // Counts every browsable property listed, checked or not.
                    iHiddenPropertiesCount++;
                }

                propertyMenuItems.Add(new ToolStripSeparator());

                //add show/hide all menu items
                if (this.ShowAllPropertiesMenu)
                {
                    ToolStripMenuItem mnuShowAll = new ToolStripMenuItem("Show All", null, new EventHandler(On_mnuShowAll_Click));
                    // For example, with 8 properties listed and 8 checked, Show All is disabled;
                    // with 5 of 8 checked it is enabled.
                    mnuShowAll.Enabled = !(iHiddenPropertiesCount == iShownPropertiesCount);

                    propertyMenuItems.Add(mnuShowAll);
                }

                ToolStripMenuItem mnuHideAll = new ToolStripMenuItem("Hide All", null, new EventHandler(On_mnuHideAll_Click));
                // Hide All is enabled as long as at least one property is checked.
                mnuHideAll.Enabled = !(iShownPropertiesCount == 0);

                propertyMenuItems.Add(mnuHideAll);

                //if we are using categories add show all / show none to category submenus
                if (bCategoryIsFixedProperty &&
                    this.AllowShowHideForCategories)
                {
                    foreach (ToolStripMenuItem mnuCat in htPropertyCategories.Values)
                    {
                        // A category holding a single property gets no Show All or Show None
                        // entries.
                        if (mnuCat.DropDownItems.Count > 1)
                        {
                            bool bAllChecked = true;
                            bool bNoneChecked = true;

                            // At this point each submenu holds only property items; this scan must
                            // run before the separator is added, because the cast to
                            // ToolStripMenuItem would fail on a ToolStripSeparator.
                            foreach (ToolStripMenuItem mnu in mnuCat.DropDownItems)
                            {
                                if (mnu.Checked)
                                    bNoneChecked = false;
                                else
                                    bAllChecked = false;
                            }

                            mnuCat.DropDownItems.Add(new ToolStripSeparator());

                            ToolStripMenuItem mnuShowAll = new ToolStripMenuItem("Show All");
                            mnuShowAll.Enabled = !bAllChecked;
                            mnuShowAll.Click += new EventHandler(On_mnuShowAllCategory_Click);

                            mnuCat.DropDownItems.Add(mnuShowAll);

                            ToolStripMenuItem mnuShowNone = new ToolStripMenuItem("Show None");
                            mnuShowNone.Enabled = !bNoneChecked;
                            mnuShowNone.Click += new EventHandler(On_mnuShowNoneCategory_Click);

                            mnuCat.DropDownItems.Add(mnuShowNone);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is only traced, so the menu may be left partly built.
                System.Diagnostics.Trace.TraceError(ex.ToString());
            }
        }

        #region Events

        /// <summary>
        /// bShowAll is true for Show All and false for Show None; properties holds the category's
        /// descriptors.
        /// </summary>
        public delegate void PropertyCategoryShowHandler(bool bShowAll, string sSelectedCategory, System.ComponentModel.PropertyDescriptor[] properties);
        public event PropertyCategoryShowHandler PropertyCategoryShow;

        public delegate void PropertyClickedHandler(PropertyDescriptor prop, ToolStripMenuItem selectedMenu);
        public event PropertyClickedHandler PropertyClicked;

        public event EventHandler ShowAllClicked;
        public event EventHandler HideAllClicked;

        #endregion

        #region menu items

        /// <summary>
        /// Keeps the PropertyDescriptor on the menu item so click handlers can hand it back to
        /// subscribers.
        /// </summary>
        private class PropertyMenuItem : ToolStripMenuItem
        {
            private System.ComponentModel.PropertyDescriptor m_propDesc;

            public PropertyMenuItem(System.ComponentModel.PropertyDescriptor propDesc)
                : base()
            {
                m_propDesc = propDesc;
            }

            public PropertyDescriptor Property { get { return m_propDesc; } }
        }

        #endregion

        #region Events

        void On_PropertyExplorerTsMenu_DropDownOpened(object sender, EventArgs e)
        {
            // Rebuilding on open keeps the check marks and enabled states in step with any change
            // made to SelectedProperties since the last build.
            this.DropDownItems.Clear();

            FillPropertyMenus(this.DropDownItems);
        }

        void On_mnuShowAllCategory_Click(object sender, EventArgs e)
        {
            ToolStripMenuItem mnu = (ToolStripMenuItem)sender;

            // OwnerItem is the category menu item whose submenu holds the clicked entry.
            On_mnuShowCategory_Click(true, (ToolStripMenuItem)mnu.OwnerItem);
        }

        void On_mnuShowNoneCategory_Click(object sender, EventArgs e)
        {
            ToolStripMenuItem mnu = (ToolStripMenuItem)sender;

            On_mnuShowCategory_Click(false, (ToolStripMenuItem)mnu.OwnerItem);
        }

        /// <summary>
        /// The category name is taken back from the submenu's text, which was set to the category
        /// when the submenu was created.
        /// </summary>
        private void On_mnuShowCategory_Click(bool bShowAll, ToolStripMenuItem mnuItemCategory)
        {
            string sCategory = mnuItemCategory.Text;

            ArrayList alProperties = new ArrayList();

            foreach (ToolStripItem tsi in mnuItemCategory.DropDownItems)
            {
                // The separator and the Show All and Show None entries are not PropertyMenuItems
                // and are skipped, so only property descriptors are collected.
                PropertyMenuItem pmi = tsi as PropertyMenuItem;

                if (pmi != null)
                    alProperties.Add(pmi.Property);
            }

            PropertyDescriptor[] propArray = new PropertyDescriptor[alProperties.Count];

            alProperties.CopyTo(propArray);

            // With no subscribers the click has no effect.
            if (this.PropertyCategoryShow != null)
                this.PropertyCategoryShow(bShowAll, sCategory, propArray);
        }

        /// <summary>
        /// Passes the clicked root Show All item and its event args through unchanged.
        /// </summary>
        void On_mnuShowAll_Click(object sender, EventArgs e)
        {
            if (this.ShowAllClicked != null)
                this.ShowAllClicked(sender, e);
        }

        void On_mnuHideAll_Click(object sender, EventArgs e)
        {
            if (this.HideAllClicked != null)
                this.HideAllClicked(sender, e);
        }

        void On_mnuProperty_Click(object sender, EventArgs e)
        {
            // Only PropertyMenuItem instances are wired to this handler, so the cast holds.
            PropertyMenuItem mnu = (PropertyMenuItem)sender;

            if (this.PropertyClicked != null)
                this.PropertyClicked(mnu.Property, mnu);
        }

        #endregion
    }
}
