/*
 * Rebuilds a toolbar drop-down's context menu from the attached record list every time it pops up,
 * and turns menu clicks into public events. The popup handler clears the menu and calls
 * FillPropertyMenus. That method reads the property descriptors from DataSource, sorts and filters
 * them, and checks the ones whose names are in SelectedProperties. The click handlers never change
 * any state themselves: they only raise events, so the host decides what to show or hide.
 * DataSource and SelectedProperties must be set before the menu opens, because with no data source
 * the menu stays empty.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Collections;
using System.Windows.Forms;

using Brabefen.Explorer;
using Brabefen.Actions;
using Brabefen.Metabase;
using Brabefen.Metabase.Data;
using Brabefen.Metabase.DataTypes;
using Brabefen.Metabase.Interfaces;
using Brabefen.UI.Standard;
using Brabefen.UI.WinForms.Explorer;

namespace Brabefen.UI.Metabase.Widgets
{
    public class PropertyExplorerMenu : UserControl
    {
        /// <summary>
        /// bShowAll is true for a category's "Show All" item and false for its "Show None" item;
        /// the category is the submenu's text, and properties holds every property item in that
        /// submenu.
        /// </summary>
        public delegate void PropertyCategoryShowHandler( bool bShowAll, string sSelectedCategory, PropertyDescriptor[] properties );
        public event PropertyCategoryShowHandler PropertyCategoryShow;

        /// <summary>
        /// The item's Checked state is whatever was set at fill time, and this control never
        /// toggles it, so the handler sees the state from before the click.
        /// </summary>
        public delegate void PropertyClickedHandler( PropertyDescriptor prop, MenuItem selectedMenu );
        public event PropertyClickedHandler PropertyClicked;

        public event EventHandler ShowAllClicked;
        public event EventHandler HideAllClicked;
        public event EventHandler RefreshClicked;

        private ImageList w_imageListWide2;
        private ContextMenu w_contextMenuAddProp;
        private ToolbarDropDownButton w_toolbarDropDownButton;
        private IContainer components;

        private RecordList m_dataSource;
        /// <summary>
        /// Keys are PropertyDescriptor.Name values and are only read to set check marks; null
        /// leaves every item unchecked.
        /// </summary>
        private IStringHash m_selectedProperties;
        /// <summary>
        /// When false, only the top-level "Show All" item is left out; "Hide All" and "Refresh" are
        /// still added.
        /// </summary>
        private bool m_bShowAllPropertiesMenu = true;
        /// <summary>
        /// This only has an effect when category submenus exist, which is when the list has more
        /// than 20 properties.
        /// </summary>
        private bool m_bAllowShowHideForCategories = true;

        public PropertyExplorerMenu()
        {
            InitializeComponent();
        }

        protected override void Dispose( bool disposing )
        {
            if( disposing && components != null )
                components.Dispose();
            base.Dispose( disposing );
        }

        private void InitializeComponent()
        {
            components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager( typeof( PropertyExplorerMenu ) );
            w_imageListWide2 = new ImageList( components );
            w_contextMenuAddProp = new ContextMenu();
            w_toolbarDropDownButton = new ToolbarDropDownButton();
            this.SuspendLayout();
            // 
            // w_imageListWide2
            // 
            w_imageListWide2.ImageStream = (ImageListStreamer)resources.GetObject( "w_imageListWide2.ImageStream" );
            w_imageListWide2.TransparentColor = Color.Transparent;
            w_imageListWide2.Images.SetKeyName( 0, "" );
            // 
            // w_contextMenuAddProp
            // 
            w_contextMenuAddProp.Popup += new EventHandler( On_contextMenuAddProp_Popup );
            // 
            // w_toolbarDropDownButton
            // 
            resources.ApplyResources( w_toolbarDropDownButton, "w_toolbarDropDownButton" );
            w_toolbarDropDownButton.Name = "w_toolbarDropDownButton";
            w_toolbarDropDownButton.ToolBarContextMenu = w_contextMenuAddProp;
            w_toolbarDropDownButton.ToolBarImageIndex = 0;
            w_toolbarDropDownButton.ToolBarImageList = w_imageListWide2;
            w_toolbarDropDownButton.ToolBarText = "";
            w_toolbarDropDownButton.ToolBarToolTipText = "Show Property";
            // 
            // PropertyExplorerMenu
            // 
            this.Controls.Add( w_toolbarDropDownButton );
            this.Name = "PropertyExplorerMenu";
            resources.ApplyResources( this, "$this" );
            this.ResumeLayout( false );
        }

        public RecordList DataSource
        {
            get { return m_dataSource; }
            set { m_dataSource = value; }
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
            set 
            {
                m_bAllowShowHideForCategories = value;
            }
        }

        /// <summary>
        /// Items are appended without clearing the collection, so callers must clear it first, as
        /// the popup handler does. Any exception is swallowed, which leaves whatever items were
        /// added up to that point.
        /// </summary>
        public void FillPropertyMenus( Menu.MenuItemCollection propertyMenuItems )
        {
            try
            {
                if( DataSource == null )
                    return;

                // Fill factors are recomputed only when the data source reports them out of date.
                if( !DataSource.FillFactorsUpToDate )
                    DataSource.UpdateFillFactors();

                PropertyDescriptorCollection descCol = DataSource.GetItemProperties( null );

                // The count is taken before hidden and TextMoniker properties are filtered out:
                // with 21 descriptors, items go into category submenus even if fewer survive the
                // filter, while 20 gives a flat list.
                bool bShowCategory = descCol.Count > 20;
                RecordPropertyDescriptorSortOrder[] descSorts;
                if( bShowCategory )
                {
                    // Fill level is the first sort key here, and submenus are created in the order
                    // their first property appears, so category order follows fill level rather
                    // than the alphabet.
                    descSorts = new RecordPropertyDescriptorSortOrder[]{ RecordPropertyDescriptorSortOrder.FillLevel,
                                                                         RecordPropertyDescriptorSortOrder.DisplayCategory, 
                                                                         RecordPropertyDescriptorSortOrder.DisplayName };
                }
                else
                {
                    descSorts = new RecordPropertyDescriptorSortOrder[]{ RecordPropertyDescriptorSortOrder.DisplayCategory, 
                                                                         RecordPropertyDescriptorSortOrder.DisplayName };
                }

                descCol = descCol.Sort( new RecordPropertyDescriptorComparer( descSorts ) );

                Hashtable categories = new Hashtable();
                foreach( PropertyDescriptor propDesc in descCol )
                {
                    // Non-browsable properties and any property typed as TextMoniker or a subclass
                    // of it never get a menu item.
                    if( !propDesc.IsBrowsable ||
                        propDesc.PropertyType.Equals( typeof( TextMoniker ) ) ||          
                        propDesc.PropertyType.IsSubclassOf( typeof( TextMoniker ) ) )     
                        continue;

                    Menu.MenuItemCollection menuItems = null;
                    if( bShowCategory )
                    {
                        MenuItem categoryMenu = null;
                        // The table maps category text to its submenu, so later properties of the
                        // same category are added to the existing submenu instead of creating a
                        // duplicate.
                        if( categories.ContainsKey( propDesc.Category ) )
                        {
                            categoryMenu = (MenuItem)categories[ propDesc.Category ];
                        }
                        else
                        {
                            categoryMenu = new MenuItem();
                            categoryMenu.Text = propDesc.Category;
                            propertyMenuItems.Add( categoryMenu );
                            categories.Add( propDesc.Category, categoryMenu );
                        }
                        menuItems = categoryMenu.MenuItems;
                    }
                    else
                    {
                        menuItems = propertyMenuItems;
                    }

                    FillFactorAttribute fillFactor = (FillFactorAttribute)propDesc.Attributes[ typeof( FillFactorAttribute ) ];
                    // A missing attribute counts as Medium, and Medium gets no suffix, so the
                    // suffix (and its use of fillFactor) only happens when the attribute is
                    // present with a non-Medium level. For example, "Owner" becomes "Owner (" plus
                    // the attribute's text plus ")".
                    FillFactorLevel fillFactorLevel = ( fillFactor == null ) ? FillFactorLevel.Medium : fillFactor.Level;

                    MenuItem menuProperty = new  PropertyMenuItem( propDesc );
                    String suffix = (fillFactorLevel != FillFactorLevel.Medium ? " (" + fillFactor.ToString() + ")" : "" );
                    menuProperty.Text = propDesc.DisplayName  + suffix;
                    // The check compares the descriptor's Name, not the DisplayName shown in the
                    // menu.
                    menuProperty.Checked = ( SelectedProperties != null ) && SelectedProperties.ContainsKey( propDesc.Name );
                    menuProperty.Click += new EventHandler( On_mnuProperty_Click );
                    menuItems.Add( menuProperty );
                }

                // The separator and the global items are always appended once a data source
                // exists, even if no property item survived the filter.
                propertyMenuItems.Add( new MenuItem( "-" ) );
                if( ShowAllPropertiesMenu )
                {
                    propertyMenuItems.Add( new MenuItem( "Show All", new EventHandler( this.On_mnuShowAll_Click ) ) );
                }
                propertyMenuItems.Add( new MenuItem( "Hide All", new EventHandler( this.On_mnuHideAll_Click ) ) );
                propertyMenuItems.Add( new MenuItem( "-" ) );
                propertyMenuItems.Add( new MenuItem( "Refresh", new EventHandler( this.On_mnuRefresh_Click ) ) );

                // For example, a category holding three items with two checked gets both actions
                // enabled; with all three checked, "Show All" is disabled; with none checked,
                // "Show None" is disabled.
                if( bShowCategory && AllowShowHideForCategories )
                {
                    foreach( MenuItem categoryMenu in categories.Values )
                    {
                        // This count covers property items only, because the separator and actions
                        // have not been added yet; a category with a single property gets no Show
                        // All/Show None pair.
                        if( categoryMenu.MenuItems.Count <= 1 )
                            continue;

                        bool bAllChecked = true, bNoneChecked = true;
                        foreach( MenuItem subMenu in categoryMenu.MenuItems )
                        {
                            if( subMenu.Checked )
                                bNoneChecked = false;
                            else
                                bAllChecked = false;
                        }

                        categoryMenu.MenuItems.Add( new MenuItem( "-" ) );

                        MenuItem menuShowAll = new MenuItem( "Show All" );
                        menuShowAll.Enabled = !bAllChecked;
                        menuShowAll.Click += new EventHandler( On_mnuShowAllCategory_Click );
                        categoryMenu.MenuItems.Add( menuShowAll );

                        MenuItem menuShowNone = new MenuItem( "Show None" );
                        menuShowNone.Enabled = !bNoneChecked;
                        menuShowNone.Click += new EventHandler( On_mnuShowNoneCategory_Click );
                        categoryMenu.MenuItems.Add( menuShowNone );
                    }
                }
            }
            catch( Exception ){}
        }

        /// <summary>
        /// Parent is the category submenu, because these action items are only ever added to
        /// category submenus.
        /// </summary>
        private void On_mnuShowAllCategory_Click( object sender, EventArgs e )
        {
            MenuItem menuItem = (MenuItem)sender;
            this.On_mnuShowCategory_Click( true, (MenuItem)menuItem.Parent );
        }

        private void On_mnuShowNoneCategory_Click( object sender, EventArgs e )
        {
            MenuItem menuItem = (MenuItem)sender;
            this.On_mnuShowCategory_Click( false, (MenuItem)menuItem.Parent );
        }

        private void On_mnuRefresh_Click( object sender, EventArgs e )
        {
            if( RefreshClicked != null )
                RefreshClicked( sender, e );
        }


        /// <summary>
        /// Keeps the descriptor on the item so click handlers can recover it from the sender.
        /// </summary>
        private class PropertyMenuItem : System.Windows.Forms.MenuItem 
        {
            private PropertyDescriptor m_propDesc;
            public PropertyMenuItem( PropertyDescriptor propDesc ) : base( )
            {
                m_propDesc = propDesc;
            }

            public PropertyDescriptor Property
            {
                get{ return m_propDesc; }
            }
        }

        /// <summary>
        /// The as-cast skips the separator and the Show All/Show None entries, so only property
        /// descriptors are collected, in menu order.
        /// </summary>
        private void On_mnuShowCategory_Click( bool bShowAll, MenuItem mnuItemCategory )
        {
            string category = mnuItemCategory.Text;
            ArrayList propList = new ArrayList();
            foreach( MenuItem menuItem in mnuItemCategory.MenuItems )
            {
                PropertyMenuItem propMenuItem = menuItem as PropertyMenuItem;
                if( propMenuItem != null )
                    propList.Add( propMenuItem.Property );
            }
            PropertyDescriptor[] properties = new PropertyDescriptor[ propList.Count ];
            propList.CopyTo( properties );

            if( PropertyCategoryShow != null )
                PropertyCategoryShow( bShowAll, category, properties );
        }

        private void On_mnuShowAll_Click( object sender, EventArgs e )
        {
            if( ShowAllClicked != null )
                ShowAllClicked( sender, e );
        }

        private void On_mnuHideAll_Click( object sender, EventArgs e )
        {
            if( HideAllClicked != null )
                HideAllClicked( sender, e );
        }

        private void On_mnuProperty_Click( object sender, EventArgs e )
        {
            // This cast holds because the handler is attached only to PropertyMenuItem instances.
            PropertyMenuItem selectedMenu = (PropertyMenuItem)sender;

            if( PropertyClicked != null )
                PropertyClicked( selectedMenu.Property, selectedMenu );
        }

        private void On_contextMenuAddProp_Popup( object sender, EventArgs e )
        {
            // FillPropertyMenus appends, so without this Clear every popup would repeat all the
            // items.
            w_contextMenuAddProp.MenuItems.Clear();
            FillPropertyMenus( w_contextMenuAddProp.MenuItems );
        }
    }
}
