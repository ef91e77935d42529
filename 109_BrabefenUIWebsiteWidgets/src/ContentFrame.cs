/*
 * Shows the stored web content of the workspace's current record and lets the user extract
 * XPath-matched nodes from it into a record property. A workspace CurrentIndexChanged event drives
 * UpdateUI, which reloads the visualizer and rebuilds the extraction menus from the workspace's
 * property list. The menu and toolbar handlers fill in an ExtractContentFromUrlAction and walk the
 * user through optional property creation, the options dialog and the multi-item warning.
 * ExtractContentToColumn then queues the action as a job over CurrentListItems, shows a status
 * dialog and runs it asynchronously. The toolbar buttons and context items are created lazily and
 * shared across rebuilds.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Brabefen.Actions;
using Brabefen.Jobs;
using Brabefen.Metabase;
using Brabefen.Metabase.DataTypes;
using Brabefen.Metabase.Options;
using Brabefen.Explorer;
using Brabefen.UI.WinForms;
using Brabefen.UI.WinForms.Jobs;
using Brabefen.UI.Metabase.Widgets;
using Brabefen.Website.Actions;
using Brabefen.Website.Browser;
using Brabefen.Website.Browser.XHtml;
using Brabefen.UI.Website.Properties;

namespace Brabefen.UI.Website.Widgets
{
    public partial class ContentFrame : UserControl
    {
        #region Nested Classes

        /// <summary>
        /// Lets UpdateUI marshal itself to the UI thread; casting the method group to this type
        /// selects the UpdateUI(bool) overload.
        /// </summary>
        private delegate void UpdateUIDelegate(bool bForceRefresh);

        #endregion

        /// <summary>
        /// Optional job history store; while null, extraction jobs still run but are not recorded.
        /// </summary>
        private Brabefen.Jobs.JobHistoryDb m_jobHistoryDb = null;

        #region Member Variables

        private Workspace m_workspace = null;
        /// <summary>
        /// Records that extraction jobs run over, set by the host rather than read from the
        /// workspace selection.
        /// </summary>
        private Brabefen.Explorer.ListItemCollection m_currentListItems = null;
        /// <summary>
        /// Index into m_currentListItems, reset to 0 or -1 whenever that collection is replaced.
        /// </summary>
        private int m_activeIndex = -1;
        /// <summary>
        /// Kept so the Workspace setter can detach the same delegate instance from the previous
        /// workspace.
        /// </summary>
        private EventHandler m_currentIndexChangedHandler = null;

        /// <summary>
        /// Toolbar drop-down added next to the XPath box of the XHtml view; created on the first
        /// menu build, not by the designer.
        /// </summary>
        private ToolStripDropDownButton w_tsddbExtractXHtml;
        private ToolStripDropDownButton w_tsddbExtractXml;
        /// <summary>
        /// Context-menu item for the highlighted XPath match, inserted into and removed from the
        /// right-click menu as the highlight comes and goes.
        /// </summary>
        private ToolStripMenuItem w_tsmiExtractHighlighted;
        private ToolStripMenuItem w_tsmiExtractSelected;

        #endregion

        #region Constructor

        public ContentFrame()
        {
            InitializeComponent();

            // The selected-node item exists from construction, so the lazy creation in
            // BuildExtractContentMenu only applies while it is still null.
            w_tsmiExtractSelected = new ToolStripMenuItem("Extract Selected Node");
        }

        #endregion

        #region Properties / Values

        /// <summary>
        /// Frame selection is held by the target control; this property forwards to it.
        /// </summary>
        public int FrameNumber
        {
            get { return w_contentFrameTarget.FrameNumber; }
            set { w_contentFrameTarget.FrameNumber = value; }
        }

        /// <summary>
        /// URL of the content being viewed, as reported by the target control; UpdateUI compares it
        /// with the visualizer's URL to decide whether to reload.
        /// </summary>
        public string URL
        {
            get{return w_contentFrameTarget.URL;}
        }

        /// <summary>
        /// Write-only; ExtractContentToColumn adds each new job to this store when it is set.
        /// </summary>
        public Brabefen.Jobs.JobHistoryDb JobHistoryDataSource
        {
            set { m_jobHistoryDb = value; }
        }

        /// <summary>
        /// Full stored text for the current record, read only when the viewed property holds a
        /// TextMoniker; any other type returns null.
        /// </summary>
        public string Content
        {
            get
            {
                try
                {
                    // Any exception from this chain, such as no current record or no viewing
                    // property, is swallowed and turns into a null result.
                    if (this.w_contentFrameTarget.ViewingProperty.PropertyType == typeof(TextMoniker))
                    {
                        TextMoniker moniker = (TextMoniker)this.w_contentFrameTarget.ViewingProperty.GetValue(this.Workspace.Records.ListView.CurrentObject);
                        return moniker.GetFullText();
                    }
                }
                catch { }

                return null;
            }
        }

        #region Widget Shell Properties

        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Workspace Workspace
        {
            get { return m_workspace; }
            set
            {
                // Detach from the old workspace before replacing it, so record changes in a
                // workspace no longer shown do not refresh this panel.
                DetachWorkspace();

                this.m_workspace = value;
                // The target control gets the same workspace so its property choices match the
                // records shown here.
                this.w_contentFrameTarget.Workspace = value;

                if(m_workspace != null)
                {
                    m_currentIndexChangedHandler = new EventHandler(On_workspace_CurrentIndexChanged);
                    m_workspace.Records.ListView.CurrentIndexChanged += m_currentIndexChangedHandler;
                }

                // Refresh at once so the panel reflects the new workspace, or clears when it is
                // set to null.
                this.UpdateUI();
            }
        }

        /// <summary>
        /// Unsubscribes the record handler from the current workspace, if any, and clears it. The
        /// workspace itself is left assigned; the Workspace setter replaces it afterwards.
        /// </summary>
        private void DetachWorkspace()
        {
            if (m_workspace != null)
            {
                m_workspace.Records.ListView.CurrentIndexChanged -= m_currentIndexChangedHandler;
                m_currentIndexChangedHandler = null;
            }
        }

        public int ActiveIndex
        {
            get { return m_activeIndex; }
            set { m_activeIndex = value; }
        }

        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Brabefen.Explorer.ListItemCollection CurrentListItems
        {
            get { return m_currentListItems; }
            set 
            { 
                m_currentListItems = value;
                // A non-empty collection makes its first item active; null or empty gives -1. For
                // example, three items give 0 and null gives -1.
                if (m_currentListItems != null && m_currentListItems.Count > 0)
                    m_activeIndex = 0;
                else
                    m_activeIndex = -1;
                    
            }
        }

        #endregion

        #endregion

        #region Event Handler

        public void UpdateUI()
        {
            UpdateUI(false);
        }

        /// <summary>
        /// Safe to call from any thread; the caller may pass true to reload even when the URL has
        /// not changed.
        /// </summary>
        public void UpdateUI(bool bForceRefresh)
        {
            // Invoke blocks until the UI thread has run the same method with the same argument,
            // and that run then takes the normal path.
            if (this.InvokeRequired)
            {
                this.Invoke((UpdateUIDelegate)UpdateUI,
                    new object[] { bForceRefresh });
                return;
            }

            // A hidden panel does no loading, so a panel that is shown later needs another
            // UpdateUI call to catch up.
            if (!this.Visible)
                return;

            // Without a workspace, URL or viewing property there is nothing to show, so the
            // visualizer is cleared by loading a null URL.
            if (Workspace == null ||
                string.IsNullOrEmpty(URL) ||
                w_contentFrameTarget.ViewingProperty == null)
            {
                w_contentVisualizerControl.LoadURL(null);
            }
            else
            {
                // Menus are rebuilt on every refresh so they list the workspace's current
                // properties.
                BuildExtractContentMenu();

                // Reload only when the source changed or a refresh is forced, which avoids
                // reloading the same page when the selection event fires again.
                if (URL != w_contentVisualizerControl.URL || bForceRefresh)
                {
                    // Stored text is loaded directly after ASCII control characters are removed;
                    // other property types are loaded by URL.
                    if (w_contentFrameTarget.ViewingProperty.PropertyType == typeof(TextMoniker))
                    {
                        string content = XHtmlUtilities.StripAsciiControls(Content);
                        w_contentVisualizerControl.LoadContent(content);
                    }
                    else
                    {
                        w_contentVisualizerControl.LoadURL(URL);
                    }
                }
            }
        }

        /// <summary>
        /// Handles entries that carry a target PropertyDescriptor in their Tag and extracts the
        /// nodes matched by the XPath in the find box.
        /// </summary>
        private void On_ExtractHighlighted_Clicked(object sender, EventArgs e)
        {
            XHtmlControl control = null;
            // The control comes from the visualizer's current mode: XHtml mode uses the XHtml
            // control and every other mode uses the Xml control.
            if (w_contentVisualizerControl.VisualizeMode == VisualizeMode.XHtml)
            {
                control = w_contentVisualizerControl.XHtmlControl;
            }
            else
            {
                control = w_contentVisualizerControl.XmlControl;
            }

            // Stops before any dialog when the document reports no match collection.
            if (control.Document.MatchedNodes == null)
            {
                FlatXtraMessageBox.Show("The selected XPath does not match any nodes.",
                    "Warning",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);

                return;
            }

            ExtractContentFromUrlAction action = new ExtractContentFromUrlAction();
            ActionOptionsProvider.SetOptionsToDefault(action);

            ExtractContentOptions options = action.ActionOptions;
            options.SourceProperty = w_contentFrameTarget.ViewingProperty.Name;
            // The clicked menu item's Tag holds the descriptor that BuildExtractContentMenu
            // attached, and its Name becomes the destination property.
            options.TargetProperty = ((PropertyDescriptor)((ToolStripMenuItem)sender).Tag).Name;
            options.SearchHtml = true;
            options.Logic = ExtractContentOptions.SearchLogic.Custom;
            // The expression is the text typed in the XPath find box, not the path of a clicked
            // node.
            options.SearchExpression = control.XHtmlFindView.TextBoxValue;

            // When more than one node matches, the detail level is forced to content only; a
            // single match keeps the default detail.
            if (control.Document.MatchedNodes.Count > 1)
            {
                options.Detail = ExtractContentOptions.ReturnDetail.ContentOnly;
            }

            // The user can still edit the options here; the steps below run only after OK.
            using (ExtractXPathDialog EXD = new ExtractXPathDialog(options))
            {
                if (EXD.ShowDialog() != DialogResult.OK)
                {
                    return;
                }
            }

            // This runs after the options dialog, so cancelling the multi-item warning discards
            // everything the user entered.
            if (!this.ShowMultiItemWarning())
                return;

            // Sticky settings are saved only once every confirmation has passed, so a cancelled
            // extraction never changes the defaults.
            if (action.UseStickySettings)
            {
                ActionOptionsProvider.UpdateDefaultOptionsXml(action);
            }

            this.ExtractContentToColumn(action);
        }

        /// <summary>
        /// Same flow as extracting the highlighted match, but the target is a new TextMoniker
        /// property created from the user's input.
        /// </summary>
        private void On_ExtractHighlightedToNew_Clicked(object sender, EventArgs e)
        {
            XHtmlControl control = null;
            if (w_contentVisualizerControl.VisualizeMode == VisualizeMode.XHtml)
            {
                control = w_contentVisualizerControl.XHtmlControl;
            }
            else
            {
                control = w_contentVisualizerControl.XmlControl;
            }


            if (control.Document.MatchedNodes == null)
            {
                FlatXtraMessageBox.Show("The selected XPath does not match any nodes.",
                    "Warning",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);

                return;
            }

            // The existing properties are handed to the creation dialog along with preset values:
            // an empty name, the TextMoniker type and the "Extracted Content" category.
            RecordPropertyDescriptorList properties = (RecordPropertyDescriptorList)this.Workspace.GetProperties();
            using (PropertyCreateDialog create = new PropertyCreateDialog(properties))
            {
                create.PropertyName = string.Empty;
                create.PropertyType = typeof (TextMoniker);
                create.Category = "Extracted Content";

                if (create.ShowDialog() != DialogResult.OK)
                {
                    return;
                }

                ExtractContentFromUrlAction action = new ExtractContentFromUrlAction();
                ActionOptionsProvider.SetOptionsToDefault(action);

                ExtractContentOptions options = action.ActionOptions;
                options.SourceProperty = w_contentFrameTarget.ViewingProperty.Name;
                options.SearchHtml = true;
                options.Logic = ExtractContentOptions.SearchLogic.Custom;
                options.SearchExpression = control.XHtmlFindView.TextBoxValue;

                if (control.Document.MatchedNodes.Count > 1)
                {
                    options.Detail = ExtractContentOptions.ReturnDetail.ContentOnly;
                }

                using (ExtractXPathDialog EXD = new ExtractXPathDialog(options))
                {
                    if (EXD.ShowDialog() != DialogResult.OK)
                    {
                        return;
                    }
                }

                if (!this.ShowMultiItemWarning())
                    return;
            
                // The property is created only after every dialog is confirmed, so cancelling at any
                // step leaves the workspace schema unchanged.
                RecordPropertyDescriptor newProperty = this.Workspace.AddProperty(create.PropertyName, create.PropertyType, create.Category, create.PropertyName, "", false, false, false) as RecordPropertyDescriptor;
                newProperty.SetDisplayName(create.DisplayName);
                newProperty.SetDescription(create.Description);
                // Changes are committed before the menu rebuild so GetProperties already includes the
                // new property.
                this.Workspace.CommitChanges();

                BuildExtractContentMenu(); //rebuild the menu to include the new property.

                // The target can be set only now, because the new property's name is not known until
                // it has been created.
                options.TargetProperty = newProperty.Name;
            

                if (action.UseStickySettings)
                {
                    ActionOptionsProvider.UpdateDefaultOptionsXml(action);
                }

                this.ExtractContentToColumn(action);
            }
        }

        /// <summary>
        /// Extracts the node the user selected in the document view, with the target property taken
        /// from the clicked item's Tag.
        /// </summary>
        private void On_ExtractSelected_Clicked(object sender, EventArgs e)
        {
            XHtmlControl control = null;
            if (w_contentVisualizerControl.VisualizeMode == VisualizeMode.XHtml)
            {
                control = w_contentVisualizerControl.XHtmlControl;
            }
            else
            {
                control = w_contentVisualizerControl.XmlControl;
            }

            if (string.IsNullOrEmpty(control.XHtmlFindView.Document.Selection.Path))
            {
                FlatXtraMessageBox.Show("No node is selected.",
                    "Warning",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);

                return;
            }

            ExtractContentFromUrlAction action = new ExtractContentFromUrlAction();
            ActionOptionsProvider.SetOptionsToDefault(action);

            ExtractContentOptions options = action.ActionOptions;
            options.SourceProperty = w_contentFrameTarget.ViewingProperty.Name;
            options.TargetProperty = ((PropertyDescriptor)((ToolStripMenuItem)sender).Tag).Name;
            options.SearchHtml = true;
            options.Logic = ExtractContentOptions.SearchLogic.Custom;
            // The expression is the selected node's path, not the find-box text, and the detail
            // level keeps its default because a path is not checked for multiple matches.
            options.SearchExpression = control.XHtmlFindView.Document.Selection.Path;

            using (ExtractXPathDialog EXD = new ExtractXPathDialog(options))
            {
                if (EXD.ShowDialog() != DialogResult.OK)
                {
                    return;
                }
            }

            if (!this.ShowMultiItemWarning())
                return;

            if (action.UseStickySettings)
            {
                ActionOptionsProvider.UpdateDefaultOptionsXml(action);
            }

            this.ExtractContentToColumn(action);
        }

        /// <summary>
        /// Selected-node counterpart of On_ExtractHighlightedToNew_Clicked: it asks for a new
        /// property first and then extracts the selected node's path into it.
        /// </summary>
        private void On_ExtractSelectedToNew_Clicked(object sender, EventArgs e)
        {
            XHtmlControl control = null;
            if (w_contentVisualizerControl.VisualizeMode == VisualizeMode.XHtml)
            {
                control = w_contentVisualizerControl.XHtmlControl;
            }
            else
            {
                control = w_contentVisualizerControl.XmlControl;
            }

            if (string.IsNullOrEmpty(control.XHtmlFindView.Document.Selection.Path))
            {
                FlatXtraMessageBox.Show("No node is selected.",
                    "Warning",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);

                return;
            }

            RecordPropertyDescriptorList properties = (RecordPropertyDescriptorList)this.Workspace.GetProperties();
            using (PropertyCreateDialog create = new PropertyCreateDialog(properties))
            {
                create.PropertyName = string.Empty;
                create.PropertyType = typeof(TextMoniker);
                create.Category = "Extracted Content";

                DialogResult result = create.ShowDialog();

               if (result != DialogResult.OK)
               {
                    return;
               }

                ExtractContentFromUrlAction action = new ExtractContentFromUrlAction();
                ActionOptionsProvider.SetOptionsToDefault(action);

                ExtractContentOptions options = action.ActionOptions;
                options.SourceProperty = w_contentFrameTarget.ViewingProperty.Name;
                options.SearchHtml = true;
                options.Logic = ExtractContentOptions.SearchLogic.Custom;
                options.SearchExpression = control.XHtmlFindView.Document.Selection.Path;

                using (ExtractXPathDialog EXD = new ExtractXPathDialog(options))
                {
                    if (EXD.ShowDialog() != DialogResult.OK)
                    {
                        return;
                    }
                }

                if (!this.ShowMultiItemWarning())
                    return;

                // As in the highlighted variant, the schema changes only after every dialog has been
                // accepted.
                RecordPropertyDescriptor newProperty = this.Workspace.AddProperty(create.PropertyName, create.PropertyType, create.Category, create.PropertyName, "", false, false, false) as RecordPropertyDescriptor;
                newProperty.SetDisplayName(create.DisplayName);
                newProperty.SetDescription(create.Description);
                this.Workspace.CommitChanges();

                BuildExtractContentMenu(); //rebuild the menu to include the new property.

                options.TargetProperty = newProperty.Name;
         
                if(action.UseStickySettings)
                {
                    ActionOptionsProvider.UpdateDefaultOptionsXml(action);
                }

                this.ExtractContentToColumn(action);
            }
        }

        /// <summary>
        /// Raised when the workspace's current record changes; the panel then reloads for the new
        /// record.
        /// </summary>
        private void On_workspace_CurrentIndexChanged(object sender, EventArgs e)
        {
            this.UpdateUI();
        }

        /// <summary>
        /// Makes the right-click menu match the document state each time it opens, for both the
        /// XHtml and the Xml control.
        /// </summary>
        private void On_XHtmlControlRightClickMenu_Opening(object sender, CancelEventArgs e)
        {
            XHtmlDocument doc = null;
            ToolStripItemCollection collection = null;
            switch (w_contentVisualizerControl.VisualizeMode)
            {
                case VisualizeMode.XHtml:
                    doc = w_contentVisualizerControl.XHtmlControl.Document;
                    collection = w_contentVisualizerControl.XHtmlControl.RightClickMenu.Items;
                    break;
                case VisualizeMode.Xml:
                    doc = w_contentVisualizerControl.XmlControl.Document;
                    collection = w_contentVisualizerControl.XmlControl.RightClickMenu.Items;
                    break;
            }

            // The first menu item is enabled only while a node is selected.
            collection[0].Enabled = !string.IsNullOrEmpty(doc.Selection.Path);

            // The Contains checks keep the shared item from being added twice across openings and
            // remove it once nothing is selected.
            if (!string.IsNullOrEmpty(doc.Selection.Path) && !collection.Contains(w_tsmiExtractSelected))
            {
                // The Tag is set only when the item is inserted; while it stays in the menu, a
                // later selection does not update it.
                w_tsmiExtractSelected.Tag = doc.Selection.Path;
                collection.Add(w_tsmiExtractSelected);
            }
            else if(string.IsNullOrEmpty(doc.Selection.Path) && collection.Contains(w_tsmiExtractSelected))
            {
                collection.Remove(w_tsmiExtractSelected);
            }


            // The highlighted-node item follows the highlighted XPath the same way the
            // selected-node item follows the selection.
            if (!string.IsNullOrEmpty(doc.HighlightedXPath) && !collection.Contains(w_tsmiExtractHighlighted))
            {
                collection.Add(w_tsmiExtractHighlighted);
            }
            else if (string.IsNullOrEmpty(doc.HighlightedXPath) && collection.Contains(w_tsmiExtractHighlighted))
            {
                collection.Remove(w_tsmiExtractHighlighted);
            }
        }

        /// <summary>
        /// Keeps the visualizer in the mode chosen on the target control, which the extraction
        /// handlers read to pick their control.
        /// </summary>
        private void On_contentFrameTarget_VisualizeModeChanged(VisualizeMode mode)
        {
            w_contentVisualizerControl.VisualizeMode = mode; 
        }

        #endregion

        #region Extract Content

        /// <summary>
        /// Rebuilds every extraction menu from the workspace's properties; the toolbar buttons and
        /// the two context items are created once and then reused.
        /// </summary>
        private void BuildExtractContentMenu()
        {
            if (m_workspace == null)
                return;

            //place the result button in the toolstrip to the right of the find box
            if (this.w_tsddbExtractXHtml == null)
            {
                // The button starts disabled; ExtractContentToColumn enables it after an
                // extraction job has been started.
                this.w_tsddbExtractXHtml = new ToolStripDropDownButton("Extract", Resources.ExtractContent);
                this.w_tsddbExtractXHtml.Enabled = false;
                this.w_contentVisualizerControl.XHtmlControl.XHtmlFindView.XPathToolStrip.Items.Add(this.w_tsddbExtractXHtml);
                this.w_contentVisualizerControl.XHtmlControl.RightClickMenu.Opening += new CancelEventHandler(this.On_XHtmlControlRightClickMenu_Opening);
            }

            if (this.w_tsddbExtractXml == null)
            {
                this.w_tsddbExtractXml = new ToolStripDropDownButton("Extract", Resources.ExtractContent);
                this.w_tsddbExtractXml.Enabled = false;
                this.w_contentVisualizerControl.XmlControl.XHtmlFindView.XPathToolStrip.Items.Add(this.w_tsddbExtractXml);
                this.w_contentVisualizerControl.XmlControl.RightClickMenu.Opening += new CancelEventHandler(this.On_XHtmlControlRightClickMenu_Opening);
            }

            if (this.w_tsmiExtractHighlighted == null)
            {
                this.w_tsmiExtractHighlighted = new ToolStripMenuItem("Extract Highlighted Node");
            }

            if (this.w_tsmiExtractSelected == null)
            {
                this.w_tsmiExtractSelected = new ToolStripMenuItem("Extract Selected Node");
            }


            // Each rebuild clears the old entries and begins with a "New Property..." entry and a
            // separator, so repeated calls do not pile up items.
            this.w_tsmiExtractHighlighted.DropDownItems.Clear();
            this.w_tsmiExtractHighlighted.DropDownItems.Add(new ToolStripMenuItem("New Property...", null, new EventHandler(this.On_ExtractHighlightedToNew_Clicked)));
            this.w_tsmiExtractHighlighted.DropDownItems.Add(new ToolStripSeparator());

            this.w_tsmiExtractSelected.DropDownItems.Clear();
            this.w_tsmiExtractSelected.DropDownItems.Add(new ToolStripMenuItem("New Property...", null, new EventHandler(this.On_ExtractSelectedToNew_Clicked)));
            this.w_tsmiExtractSelected.DropDownItems.Add(new ToolStripSeparator());

            this.w_tsddbExtractXHtml.DropDownItems.Clear();
            this.w_tsddbExtractXHtml.DropDownItems.Add(new ToolStripMenuItem("New Property...", null, new EventHandler(this.On_ExtractHighlightedToNew_Clicked)));
            this.w_tsddbExtractXHtml.DropDownItems.Add(new ToolStripSeparator());

            this.w_tsddbExtractXml.DropDownItems.Clear();
            this.w_tsddbExtractXml.DropDownItems.Add(new ToolStripMenuItem("New Property...", null, new EventHandler(this.On_ExtractHighlightedToNew_Clicked)));
            this.w_tsddbExtractXml.DropDownItems.Add(new ToolStripSeparator());

            //break the columns up into lists keyed by group, sorted respectively
            PropertyDescriptorCollection properties = Workspace.GetProperties();
            // The outer key is the category and the inner key is the property Name, so groups and
            // entries appear in sorted order while the entries show DisplayName text.
            SortedDictionary<string, SortedDictionary<string, PropertyDescriptor>> groupedSortedList =
                new SortedDictionary<string, SortedDictionary<string, PropertyDescriptor>>();

            foreach (PropertyDescriptor property in properties)
            {
                string category = property.Category;
                string name = property.Name;

                if (!groupedSortedList.ContainsKey(category))
                {
                    try
                    {
                        // The exception from adding a key that already exists is swallowed,
                        // leaving the first group in place.
                        groupedSortedList.Add(category, new SortedDictionary<string, PropertyDescriptor>());
                    }
                    catch { }
                }
                SortedDictionary<string, PropertyDescriptor> propertiesInGroup = groupedSortedList[category];
                try
                {
                    // A second property with the same Name in the same category throws here and is
                    // skipped, so only the first one gets a menu entry.
                    propertiesInGroup.Add(name, property);
                }
                catch
                {

                }
            }

            //build the menu(s) from sorted properties
            foreach (string groupName in groupedSortedList.Keys)
            {
                // Properties with an empty category, or with an empty name, get no menu entry.
                if (string.IsNullOrEmpty(groupName))
                    continue;
                // A ToolStripItem can belong to only one owner collection at a time, so each group
                // and entry is built four times, once for each host menu.
                ToolStripMenuItem ClipMenu = new ToolStripMenuItem(groupName);
                ToolStripMenuItem SelectedClipMenu = new ToolStripMenuItem(groupName);
                ToolStripMenuItem XmlClipMenu = new ToolStripMenuItem(groupName);
                ToolStripMenuItem HtmlClipMenu = new ToolStripMenuItem(groupName);

                SortedDictionary<string, PropertyDescriptor> propertyByDisplayName = groupedSortedList[groupName];
                foreach (string property in propertyByDisplayName.Keys)
                {
                    if (string.IsNullOrEmpty(property))
                        continue;
                    PropertyDescriptor descriptor = propertyByDisplayName[property];
                    // Only the selected-node menu routes to On_ExtractSelected_Clicked; the
                    // highlighted item and both toolbar buttons use On_ExtractHighlighted_Clicked.
                    ToolStripMenuItem columnEntry = new ToolStripMenuItem(descriptor.DisplayName + "...", null, new EventHandler(On_ExtractHighlighted_Clicked));
                    columnEntry.Tag = descriptor;
                    ClipMenu.DropDownItems.Add(columnEntry);

                    ToolStripMenuItem selectedEntry = new ToolStripMenuItem(descriptor.DisplayName + "...", null, new EventHandler(On_ExtractSelected_Clicked));
                    selectedEntry.Tag = descriptor;
                    SelectedClipMenu.DropDownItems.Add(selectedEntry);

                    ToolStripMenuItem xmlEntry = new ToolStripMenuItem(descriptor.DisplayName + "...", null, new EventHandler(On_ExtractHighlighted_Clicked));
                    xmlEntry.Tag = descriptor;
                    XmlClipMenu.DropDownItems.Add(xmlEntry);

                    ToolStripMenuItem htmlEntry = new ToolStripMenuItem(descriptor.DisplayName + "...", null, new EventHandler(On_ExtractHighlighted_Clicked));
                    htmlEntry.Tag = descriptor;
                    HtmlClipMenu.DropDownItems.Add(htmlEntry);
                }
                this.w_tsmiExtractHighlighted.DropDownItems.Add(ClipMenu);
                this.w_tsmiExtractSelected.DropDownItems.Add(SelectedClipMenu);
                // The XmlClipMenu copy goes to the XHtml toolbar button and HtmlClipMenu to the
                // Xml button; each entry has the same text, handler and Tag, so only the owner
                // differs.
                this.w_tsddbExtractXHtml.DropDownItems.Add(XmlClipMenu);
                this.w_tsddbExtractXml.DropDownItems.Add(HtmlClipMenu);
            }
        }

        /// <summary>
        /// Queues the configured action as a job over CurrentListItems, records it when a history
        /// store is set, shows a status dialog and starts the run.
        /// </summary>
        private void ExtractContentToColumn(ExtractContentWebsitesAction action)
        {

            w_tsmiExtractHighlighted.Enabled = false;
            w_tsddbExtractXHtml.Enabled = false;
            

            // The action runs with an empty parameter list; everything it needs is already in its
            // options.
            IXMLAbleList actionParams = new XMLAbleList();

            Brabefen.Explorer.ListItemCollection selectedItems = this.CurrentListItems;

            Job job = new Job(action, actionParams, selectedItems);

            if (m_jobHistoryDb != null)
            {
                // Adding and updating the job writes it to the history store before the run
                // starts.
                m_jobHistoryDb.Jobs.Add(job);
                m_jobHistoryDb.Jobs.Update();
            }

            JobStatusDialog dialog = new JobStatusDialog(job);
            // The cast requires this control to sit inside a Form, because the dialog needs a Form
            // as its owner.
            dialog.Owner = (Form)this.TopLevelControl;
            dialog.StartPosition = FormStartPosition.Manual;
            // Centres the dialog over its owner. For example, an owner at X=100 that is 800 wide
            // and a 300-wide dialog give 100 + (800 - 300) / 2 = 350.
            dialog.Location = new Point(dialog.Owner.Location.X + (dialog.Owner.Width - dialog.Width)/2, dialog.Owner.Location.Y + (dialog.Owner.Height - dialog.Height)/2);

            // Show is non-modal, so the status dialog stays open while the UI remains usable and
            // the action runs in the background.
            dialog.Show();
            action.RunAsync(actionParams, selectedItems);

            // The buttons are enabled again once RunAsync returns; they stay disabled only while
            // the job is being set up and started.
            w_tsmiExtractHighlighted.Enabled = true;
            w_tsddbExtractXHtml.Enabled = true;
        }
        #endregion
        /// <summary>
        /// Returns false only when the user cancels the warning; it returns true when the warning
        /// is off or one or no records are selected.
        /// </summary>
        private bool ShowMultiItemWarning()
        {
            // A separate action with default options is used only to read and store the
            // DisplayMultiItemWarning flag, apart from the caller's action.
            ExtractContentWebsitesAction action = new ExtractContentFromUrlAction();
            ActionOptionsProvider.SetOptionsToDefault(action);
            // Counts the workspace's selected objects; two or more trigger the dialog, for example
            // five selected records give "all 5 items".
            if (action.ActionOptions.DisplayMultiItemWarning && Workspace.Records.ListView.SelectedObjects.Length > 1)
            {
                string message = "This will extract content for all " + Workspace.Records.ListView.SelectedObjects.Length + " items " +
                    "currently selected in the workspace.";

                using (ExtractContentMultipleItemsWarningDialog notify = new ExtractContentMultipleItemsWarningDialog("Multiple Items Selected", message))
                {
                    if (notify.ShowDialog() != DialogResult.OK)
                        return false;
                    // Hiding the warning writes false into the stored defaults, so later calls
                    // return true without asking.
                    if (notify.HideWarning)
                    {
                        action.ActionOptions.DisplayMultiItemWarning = false;
                        ActionOptionsProvider.UpdateDefaultOptionsXml(action);
                    }
                }
            }
            return true;

        }
    }
}
