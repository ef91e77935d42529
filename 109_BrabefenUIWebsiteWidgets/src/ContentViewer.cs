/*
 * Hosts the viewer's toolbar and one or two content frames and keeps them in step with a
 * workspace's record list. Setting Workspace hooks that list's change events, whose handlers call
 * UpdateUI, UpdateToolbar or UpdateContent to refresh button states, pane layout and frame
 * content. Navigation clicks pick a target index, walking either the whole list or only the sorted
 * selection, and hand it to JumpTo. JumpTo moves the current index, which raises the list's event
 * and so triggers the refresh. The view mode is stored here and applied only when UpdateUI runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using Brabefen;
using Brabefen.Explorer;
using Brabefen.Website;
using Brabefen.Website.Browser;
using Brabefen.Actions;
using Brabefen.Actions.Standard;
using Brabefen.Metabase;
using Brabefen.Metabase.Data;
using Brabefen.Utils;

namespace Brabefen.UI.Website.Widgets
{
    /// <summary>
    /// This class is responsible for viewing content.
    /// </summary>
    public class ContentViewer : System.Windows.Forms.UserControl
    {
        #region Fields

        /// <summary>
        /// Last seen panel size, so the resize handler re-halves the first frame only when the
        /// panel has really changed in the split's direction.
        /// </summary>
        int m_iOldPanelWidth = 0;
        int m_iOldPanelHeight = 0;

        Workspace m_workspace;
        ViewMode m_viewMode = ViewMode.SinglePane;

        /// <summary>
        /// Delegate instances kept so that the exact same instances can later be removed from the
        /// old workspace's events.
        /// </summary>
        EventHandler m_selectedIndicesChangedHandler;
        EventHandler m_currentIndexChangedHandler;
        ListChangedEventHandler m_listChangedHandler;
        Workspace.SettingsChangedHandler m_settingsChangedHandler;

        #region WinForms Specific
        private System.Windows.Forms.ImageList w_imageList;
        private System.Windows.Forms.ContextMenu w_contextMenuUp;
        private System.Windows.Forms.ContextMenu w_contextMenuDn;
        private System.Windows.Forms.MenuItem w_mnuPrev;
        private System.Windows.Forms.MenuItem w_mnuFirst;
        private System.Windows.Forms.MenuItem w_mnuNext;
        private System.Windows.Forms.MenuItem w_mnuLast;
        private System.Windows.Forms.ImageList w_imageListView;
        private System.Windows.Forms.ContextMenu w_contextMenuView;
        private System.Windows.Forms.Panel w_panelTop;
        private System.Windows.Forms.Panel w_panelContentFrames;
        private Brabefen.UI.Website.Widgets.ContentFrame w_contentFrame2;
        private System.Windows.Forms.Splitter w_splitter;
        private Brabefen.UI.Website.Widgets.ContentFrame w_contentFrame1;
        private System.Windows.Forms.MenuItem w_mnuItemSplitVertical;
        private System.Windows.Forms.MenuItem w_mnuViewBrowser;
        private System.Windows.Forms.MenuItem w_mnuSplitHorriz;
        #endregion
        private System.Windows.Forms.ToolStrip w_toolStrip;
        private System.Windows.Forms.ToolStripSplitButton w_tsButtonPrev;
        private System.Windows.Forms.ToolStripMenuItem w_tsMnuPrev;
        private System.Windows.Forms.ToolStripMenuItem w_tsMnuFirst;
        private System.Windows.Forms.ToolStripSplitButton w_tsButtonNext;
        private System.Windows.Forms.ToolStripMenuItem w_tsMnuNext;
        private System.Windows.Forms.ToolStripMenuItem w_tsMnuLast;
        private System.Windows.Forms.ToolStripSeparator w_tsSep1;
        private System.Windows.Forms.ToolStripButton w_tsBtnViewSinglePane;
        private System.Windows.Forms.ToolStripButton w_tsBtnViewSplitVert;
        private System.Windows.Forms.ToolStripButton w_tsBtnViewSplitHorriz;
        private System.ComponentModel.IContainer components;

        #endregion

        #region Constructor

        /// <summary>
        /// The control starts with no workspace; nothing is hooked or enabled until Workspace is
        /// set.
        /// </summary>
        public ContentViewer()
        {
            InitializeComponent();
        }

        #endregion

        #region Component Designer generated code

        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if(components != null)
                {
                    components.Dispose();
                }
                DetachWorkspace();
            }
            base.Dispose( disposing );
        }

        /// <summary>
        /// The content panel gets frame 2, the splitter and then frame 1; with docking this order
        /// lets frame 1 take the edge, puts the splitter next to it and lets frame 2 fill the rest.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ContentViewer));
            this.w_imageList = new System.Windows.Forms.ImageList(this.components);
            this.w_contextMenuUp = new System.Windows.Forms.ContextMenu();
            this.w_mnuPrev = new System.Windows.Forms.MenuItem();
            this.w_mnuFirst = new System.Windows.Forms.MenuItem();
            this.w_contextMenuDn = new System.Windows.Forms.ContextMenu();
            this.w_mnuNext = new System.Windows.Forms.MenuItem();
            this.w_mnuLast = new System.Windows.Forms.MenuItem();
            this.w_contextMenuView = new System.Windows.Forms.ContextMenu();
            this.w_mnuViewBrowser = new System.Windows.Forms.MenuItem();
            this.w_mnuSplitHorriz = new System.Windows.Forms.MenuItem();
            this.w_mnuItemSplitVertical = new System.Windows.Forms.MenuItem();
            this.w_imageListView = new System.Windows.Forms.ImageList(this.components);
            this.w_panelTop = new System.Windows.Forms.Panel();
            this.w_toolStrip = new System.Windows.Forms.ToolStrip();
            this.w_tsButtonPrev = new System.Windows.Forms.ToolStripSplitButton();
            this.w_tsMnuPrev = new System.Windows.Forms.ToolStripMenuItem();
            this.w_tsMnuFirst = new System.Windows.Forms.ToolStripMenuItem();
            this.w_tsButtonNext = new System.Windows.Forms.ToolStripSplitButton();
            this.w_tsMnuNext = new System.Windows.Forms.ToolStripMenuItem();
            this.w_tsMnuLast = new System.Windows.Forms.ToolStripMenuItem();
            this.w_tsSep1 = new System.Windows.Forms.ToolStripSeparator();
            this.w_tsBtnViewSinglePane = new System.Windows.Forms.ToolStripButton();
            this.w_tsBtnViewSplitVert = new System.Windows.Forms.ToolStripButton();
            this.w_tsBtnViewSplitHorriz = new System.Windows.Forms.ToolStripButton();
            this.w_panelContentFrames = new System.Windows.Forms.Panel();
            this.w_contentFrame2 = new Brabefen.UI.Website.Widgets.ContentFrame();
            this.w_splitter = new System.Windows.Forms.Splitter();
            this.w_contentFrame1 = new Brabefen.UI.Website.Widgets.ContentFrame();
            this.w_panelTop.SuspendLayout();
            this.w_toolStrip.SuspendLayout();
            this.w_panelContentFrames.SuspendLayout();
            this.SuspendLayout();
            // 
            // w_imageList
            // 
            this.w_imageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("w_imageList.ImageStream")));
            this.w_imageList.TransparentColor = System.Drawing.Color.Transparent;
            this.w_imageList.Images.SetKeyName(0, "");
            this.w_imageList.Images.SetKeyName(1, "");
            this.w_imageList.Images.SetKeyName(2, "");
            this.w_imageList.Images.SetKeyName(3, "");
            this.w_imageList.Images.SetKeyName(4, "");
            this.w_imageList.Images.SetKeyName(5, "");
            this.w_imageList.Images.SetKeyName(6, "");
            // 
            // w_contextMenuUp
            // 
            this.w_contextMenuUp.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.w_mnuPrev,
            this.w_mnuFirst});
            // 
            // w_mnuPrev
            // 
            this.w_mnuPrev.Index = 0;
            resources.ApplyResources(this.w_mnuPrev, "w_mnuPrev");
            this.w_mnuPrev.Click += new System.EventHandler(this.On_mnuPrev_Click);
            // 
            // w_mnuFirst
            // 
            this.w_mnuFirst.Index = 1;
            resources.ApplyResources(this.w_mnuFirst, "w_mnuFirst");
            this.w_mnuFirst.Click += new System.EventHandler(this.On_mnuFirst_Click);
            // 
            // w_contextMenuDn
            // 
            this.w_contextMenuDn.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.w_mnuNext,
            this.w_mnuLast});
            // 
            // w_mnuNext
            // 
            this.w_mnuNext.Index = 0;
            resources.ApplyResources(this.w_mnuNext, "w_mnuNext");
            this.w_mnuNext.Click += new System.EventHandler(this.On_mnuNext_Click);
            // 
            // w_mnuLast
            // 
            this.w_mnuLast.Index = 1;
            resources.ApplyResources(this.w_mnuLast, "w_mnuLast");
            this.w_mnuLast.Click += new System.EventHandler(this.On_mnuLast_Click);
            // 
            // w_contextMenuView
            // 
            this.w_contextMenuView.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.w_mnuViewBrowser,
            this.w_mnuSplitHorriz,
            this.w_mnuItemSplitVertical});
            // 
            // w_mnuViewBrowser
            // 
            this.w_mnuViewBrowser.Index = 0;
            this.w_mnuViewBrowser.RadioCheck = true;
            resources.ApplyResources(this.w_mnuViewBrowser, "w_mnuViewBrowser");
            this.w_mnuViewBrowser.Click += new System.EventHandler(this.On_tsbSinglePaneView_Click);
            // 
            // w_mnuSplitHorriz
            // 
            this.w_mnuSplitHorriz.Index = 1;
            this.w_mnuSplitHorriz.RadioCheck = true;
            resources.ApplyResources(this.w_mnuSplitHorriz, "w_mnuSplitHorriz");
            this.w_mnuSplitHorriz.Click += new System.EventHandler(this.On_tsbSplitHorriz_Click);
            // 
            // w_mnuItemSplitVertical
            // 
            this.w_mnuItemSplitVertical.Index = 2;
            this.w_mnuItemSplitVertical.RadioCheck = true;
            resources.ApplyResources(this.w_mnuItemSplitVertical, "w_mnuItemSplitVertical");
            this.w_mnuItemSplitVertical.Click += new System.EventHandler(this.On_tsbSplitVert_Click);
            // 
            // w_imageListView
            // 
            this.w_imageListView.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("w_imageListView.ImageStream")));
            this.w_imageListView.TransparentColor = System.Drawing.Color.Transparent;
            this.w_imageListView.Images.SetKeyName(0, "");
            // 
            // w_panelTop
            // 
            this.w_panelTop.Controls.Add(this.w_toolStrip);
            resources.ApplyResources(this.w_panelTop, "w_panelTop");
            this.w_panelTop.Name = "w_panelTop";
            // 
            // w_toolStrip
            // 
            this.w_toolStrip.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(230)))), ((int)(((byte)(230)))), ((int)(((byte)(230)))));
            this.w_toolStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.w_tsButtonPrev,
            this.w_tsButtonNext,
            this.w_tsSep1,
            this.w_tsBtnViewSinglePane,
            this.w_tsBtnViewSplitVert,
            this.w_tsBtnViewSplitHorriz});
            resources.ApplyResources(this.w_toolStrip, "w_toolStrip");
            this.w_toolStrip.Name = "w_toolStrip";
            this.w_toolStrip.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
            // 
            // w_tsButtonPrev
            // 
            this.w_tsButtonPrev.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.w_tsMnuPrev,
            this.w_tsMnuFirst});
            this.w_tsButtonPrev.Image = global::Brabefen.UI.Website.Properties.Resources.Up;
            resources.ApplyResources(this.w_tsButtonPrev, "w_tsButtonPrev");
            this.w_tsButtonPrev.Name = "w_tsButtonPrev";
            this.w_tsButtonPrev.ButtonClick += new System.EventHandler(this.On_mnuPrev_Click);
            // 
            // w_tsMnuPrev
            // 
            this.w_tsMnuPrev.Name = "w_tsMnuPrev";
            resources.ApplyResources(this.w_tsMnuPrev, "w_tsMnuPrev");
            this.w_tsMnuPrev.Click += new System.EventHandler(this.On_mnuPrev_Click);
            // 
            // w_tsMnuFirst
            // 
            this.w_tsMnuFirst.Name = "w_tsMnuFirst";
            resources.ApplyResources(this.w_tsMnuFirst, "w_tsMnuFirst");
            this.w_tsMnuFirst.Click += new System.EventHandler(this.On_mnuFirst_Click);
            // 
            // w_tsButtonNext
            // 
            this.w_tsButtonNext.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.w_tsMnuNext,
            this.w_tsMnuLast});
            this.w_tsButtonNext.Image = global::Brabefen.UI.Website.Properties.Resources.Dn;
            resources.ApplyResources(this.w_tsButtonNext, "w_tsButtonNext");
            this.w_tsButtonNext.Name = "w_tsButtonNext";
            this.w_tsButtonNext.ButtonClick += new System.EventHandler(this.On_mnuNext_Click);
            // 
            // w_tsMnuNext
            // 
            this.w_tsMnuNext.Name = "w_tsMnuNext";
            resources.ApplyResources(this.w_tsMnuNext, "w_tsMnuNext");
            this.w_tsMnuNext.Click += new System.EventHandler(this.On_mnuNext_Click);
            // 
            // w_tsMnuLast
            // 
            this.w_tsMnuLast.Name = "w_tsMnuLast";
            resources.ApplyResources(this.w_tsMnuLast, "w_tsMnuLast");
            this.w_tsMnuLast.Click += new System.EventHandler(this.On_mnuLast_Click);
            // 
            // w_tsSep1
            // 
            this.w_tsSep1.Name = "w_tsSep1";
            resources.ApplyResources(this.w_tsSep1, "w_tsSep1");
            // 
            // w_tsBtnViewSinglePane
            // 
            this.w_tsBtnViewSinglePane.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.w_tsBtnViewSinglePane.Image = global::Brabefen.UI.Website.Properties.Resources.view_toggle_singlepane;
            resources.ApplyResources(this.w_tsBtnViewSinglePane, "w_tsBtnViewSinglePane");
            this.w_tsBtnViewSinglePane.Name = "w_tsBtnViewSinglePane";
            this.w_tsBtnViewSinglePane.Click += new System.EventHandler(this.On_tsbSinglePaneView_Click);
            // 
            // w_tsBtnViewSplitVert
            // 
            this.w_tsBtnViewSplitVert.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.w_tsBtnViewSplitVert.Image = global::Brabefen.UI.Website.Properties.Resources.view_toggle_splitvert;
            resources.ApplyResources(this.w_tsBtnViewSplitVert, "w_tsBtnViewSplitVert");
            this.w_tsBtnViewSplitVert.Name = "w_tsBtnViewSplitVert";
            this.w_tsBtnViewSplitVert.Click += new System.EventHandler(this.On_tsbSplitVert_Click);
            // 
            // w_tsBtnViewSplitHorriz
            // 
            this.w_tsBtnViewSplitHorriz.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.w_tsBtnViewSplitHorriz.Image = global::Brabefen.UI.Website.Properties.Resources.view_toggle_splithorriz;
            resources.ApplyResources(this.w_tsBtnViewSplitHorriz, "w_tsBtnViewSplitHorriz");
            this.w_tsBtnViewSplitHorriz.Name = "w_tsBtnViewSplitHorriz";
            this.w_tsBtnViewSplitHorriz.Click += new System.EventHandler(this.On_tsbSplitHorriz_Click);
            // 
            // w_panelContentFrames
            // 
            this.w_panelContentFrames.Controls.Add(this.w_contentFrame2);
            this.w_panelContentFrames.Controls.Add(this.w_splitter);
            this.w_panelContentFrames.Controls.Add(this.w_contentFrame1);
            resources.ApplyResources(this.w_panelContentFrames, "w_panelContentFrames");
            this.w_panelContentFrames.Name = "w_panelContentFrames";
            this.w_panelContentFrames.Resize += new System.EventHandler(this.On_panelContentFrames_Resize);
            // 
            // w_contentFrame2
            // 
            this.w_contentFrame2.ActiveIndex = -1;
            this.w_contentFrame2.BackColor = System.Drawing.Color.White;
            resources.ApplyResources(this.w_contentFrame2, "w_contentFrame2");
            this.w_contentFrame2.FrameNumber = 2;
            this.w_contentFrame2.Name = "w_contentFrame2";
            // 
            // w_splitter
            // 
            resources.ApplyResources(this.w_splitter, "w_splitter");
            this.w_splitter.Name = "w_splitter";
            this.w_splitter.TabStop = false;
            // 
            // w_contentFrame1
            // 
            this.w_contentFrame1.ActiveIndex = -1;
            this.w_contentFrame1.BackColor = System.Drawing.Color.White;
            resources.ApplyResources(this.w_contentFrame1, "w_contentFrame1");
            this.w_contentFrame1.FrameNumber = 1;
            this.w_contentFrame1.Name = "w_contentFrame1";
            // 
            // ContentViewer
            // 
            this.Controls.Add(this.w_panelContentFrames);
            this.Controls.Add(this.w_panelTop);
            this.Name = "ContentViewer";
            resources.ApplyResources(this, "$this");
            this.w_panelTop.ResumeLayout(false);
            this.w_panelTop.PerformLayout();
            this.w_toolStrip.ResumeLayout(false);
            this.w_toolStrip.PerformLayout();
            this.w_panelContentFrames.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Requires the control to sit directly on a TabPage inside a TabControl; the casts throw
        /// otherwise, and UpdateContent's catch absorbs that.
        /// </summary>
        private bool InSelectedTab
        {
            get
            {
                TabPage tabPage = (TabPage)Parent;
                TabControl tabControl = (TabControl)tabPage.Parent;

                return tabControl.SelectedTab == tabPage;
            }
        }

        public Workspace Workspace
        {
            get
            {
                return m_workspace;
            }

            // Detaches from the old workspace before attaching to the new one, so a control never
            // receives events from two lists. Assigning the same workspace again returns at once,
            // without re-subscribing or refreshing.
            set
            {
                if (m_workspace == value)
                {
                    return;
                }

                DetachWorkspace();

                m_workspace = value;

                // Both frames get the workspace even when it is null, so they are cleared together
                // with this control.
                w_contentFrame1.Workspace = value;
                w_contentFrame2.Workspace = value;

                if (m_workspace != null)
                {
                    m_settingsChangedHandler = new Workspace.SettingsChangedHandler(On_workspace_SettingsChanged);
                    m_workspace.SettingsChanged += m_settingsChangedHandler;

                    m_listChangedHandler = new ListChangedEventHandler(On_dataSource_ListChanged);
                    m_workspace.Records.ListView.ListChanged += m_listChangedHandler;

                    m_selectedIndicesChangedHandler = new EventHandler(On_dataSource_SelectedIndicesChanged);
                    m_workspace.Records.ListView.SelectedIndicesChanged += m_selectedIndicesChangedHandler;

                    m_currentIndexChangedHandler = new EventHandler(On_dataSource_CurrentIndexChanged);
                    m_workspace.Records.ListView.CurrentIndexChanged += m_currentIndexChangedHandler;
                }

                // Runs after re-subscribing, so toolbar and panes reflect the new list, or the
                // disabled state when the value is null.
                UpdateUI();
            }
        }

        public ViewMode ViewMode
        {
            get
            {
                return m_viewMode;
            }
            // Only stores the mode; callers must call UpdateUI afterwards for the panes and
            // toolbar checks to change, as the toolbar handlers do.
            set
            {
                m_viewMode = value;
            }
        }

        public ContentFrame Frame1
        {
            get
            {
                return w_contentFrame1;
            }
        }

        public ContentFrame Frame2
        {
            get
            {
                return w_contentFrame2;
            }
        }

        #endregion

        #region Private Methods

        #region Update Methods
        /// <summary>
        /// Posts itself to the UI thread with BeginInvoke and returns at once, so a background
        /// caller does not wait. The order matters: the toolbar reads the mode, the frames are laid
        /// out, and then only the visible frames load content.
        /// </summary>
        public void UpdateUI()
        {
            if (InvokeRequired)
            {
                MethodInvoker mi = delegate { UpdateUI(); };
                BeginInvoke(mi);
                return;
            }

            UpdateToolbar();
            UpdateFrames();
            UpdateContent();
        }

        private delegate void UpdateElementDelegate();
        /// <summary>
        /// Unlike UpdateUI, this marshals with the blocking Invoke, so a background caller waits
        /// until the buttons are set.
        /// </summary>
        private void UpdateToolbar()
        {
            if (InvokeRequired)
            {
                Invoke(new UpdateElementDelegate(UpdateToolbar));
                return;
            }

            if (!Visible)
            {
                return;
            }

            // With no workspace only the navigation buttons are disabled; the view-mode checks
            // keep their last state.
            if (Workspace == null)
            {
                w_tsButtonNext.Enabled = false;
                w_tsButtonPrev.Enabled = false;

                return;
            }

            // The toolbar buttons and the matching context menu items are set together, so the
            // same mode is checked in both places.
            w_tsBtnViewSinglePane.Checked = w_mnuViewBrowser.Checked = (ViewMode == ViewMode.SinglePane);
            w_tsBtnViewSplitHorriz.Checked = w_mnuSplitHorriz.Checked = (ViewMode == ViewMode.SplitHorizontal);
            w_tsBtnViewSplitVert.Checked = w_mnuItemSplitVertical.Checked = (ViewMode == ViewMode.SplitVertical);
            
            // With one selected record, Prev and Next walk the whole list. Example: a list of 10
            // with current index 9 gives Prev enabled and Next disabled, since 9 is not below 10 -
            // 1.
            if (m_workspace.Records.ListView.SelectedIndices.Length == 1)
            {
                if (m_workspace.Records.ListView.CurrentIndex > 0)
                {
                    //GF126551; If record 0 is a root URL, there's nothing to do with it, so disable the control
                    if (m_workspace.Records.ListView.CurrentIndex == 1 && !Uri.IsWellFormedUriString(((Record)m_workspace.Records[0]).SourceURL.AbsoluteUrl, UriKind.Absolute))
                    {
                        // Index 0 is reachable only when its record's source URL is a well-formed
                        // absolute URI; otherwise index 1 acts as the first record, matching
                        // On_mnuFirst_Click.
                        w_tsButtonPrev.Enabled = false;
                    }
                    else
                    {
                        w_tsButtonPrev.Enabled = true;
                    }
                }
                else
                {
                    w_tsButtonPrev.Enabled = false;
                }

                w_tsButtonNext.Enabled = m_workspace.Records.ListView.CurrentIndex < m_workspace.Records.ListView.Count - 1;
            }
            else if (m_workspace.Records.ListView.SelectedIndices.Length > 1)
            {
                w_tsButtonPrev.Enabled = m_workspace.Records.ListView.CurrentIndex > SelectedIndexFirst;
                w_tsButtonNext.Enabled = m_workspace.Records.ListView.CurrentIndex < SelectedIndexLast;
            }
            else
            {
                // No selection leaves nothing to walk through, so both buttons are disabled.
                w_tsButtonPrev.Enabled = false;
                w_tsButtonNext.Enabled = false;
            }
        }

        //UpdateFrames Exists to update the frames with a height suitible to two split view
        //or the width suitible to two split vertical view.
        private void UpdateFrames()
        {
            // Returns before the thread check, so a hidden control or one with no workspace never
            // marshals.
            if (!Visible || Workspace == null)
            {
                return;
            }

            if (w_contentFrame1.InvokeRequired)
            {
                w_contentFrame1.Invoke(new UpdateElementDelegate(UpdateFrames));
                return;
            }

            switch (ViewMode)
            {
                // Frame 2 and the splitter are only hidden, not removed, so a later split mode
                // shows frame 2 again with its old content.
                case (ViewMode.SinglePane):
                    w_contentFrame1.Visible = true;
                    w_contentFrame1.Dock = System.Windows.Forms.DockStyle.Fill;
                    w_splitter.Visible = false;
                    w_contentFrame2.Visible = false;

                    break;
                case (ViewMode.SplitHorizontal):
                    w_contentFrame1.Visible = true;
                    w_contentFrame1.Dock = System.Windows.Forms.DockStyle.Top;
                    w_splitter.Dock = System.Windows.Forms.DockStyle.Top;
                    w_splitter.Visible = true;
                    w_contentFrame2.Dock = System.Windows.Forms.DockStyle.Fill;
                    w_contentFrame2.Visible = true;
                    // A height at or above the panel's means frame 1 has just been filling the
                    // panel, as after single-pane mode, and would hide frame 2. Example: a 600
                    // pixel panel sets frame 1 to 300; a height below the panel's, such as one the
                    // user dragged, is left alone.
                    if (w_contentFrame1.Height >= w_panelContentFrames.Height)
                    {
                       // The division is integer division, so a 301 pixel panel gives 150.
                       w_contentFrame1.Height = w_panelContentFrames.Height / 2;
                    }

                    break;
                case (ViewMode.SplitVertical):
                    w_contentFrame1.Visible = true;
                    w_contentFrame1.Dock = System.Windows.Forms.DockStyle.Left;
                    w_splitter.Dock = System.Windows.Forms.DockStyle.Left;
                    w_splitter.Visible = true;
                    w_contentFrame2.Dock = System.Windows.Forms.DockStyle.Fill;
                    w_contentFrame2.Visible = true;
                    // Same rule as the horizontal case, applied to width.
                    if (w_contentFrame1.Width >= w_panelContentFrames.Width)
                    {
                       w_contentFrame1.Width = w_panelContentFrames.Width / 2;
                    }

                    break;
            }
        }

        private delegate void UpdateContentDelegate(bool bForceRefresh);
        private void UpdateContent()
        {
            UpdateContent(false);
        }
        /// <summary>
        /// Content loads only when the tab page holding this control is the selected one, so
        /// background tabs skip the work until a later refresh.
        /// </summary>
        private void UpdateContent(bool bForceRefresh)
        {
            if (InvokeRequired)
            {
                Invoke(new UpdateContentDelegate(UpdateContent), new object[] {bForceRefresh});
                return;
            }

            try
            {
                if (Workspace == null || !InSelectedTab)
                {
                    return;
                }

                // Hidden frames are skipped, so in single-pane mode only frame 1 is refreshed.
                if (w_contentFrame1.Visible)
                {
                    w_contentFrame1.UpdateUI(bForceRefresh);
                }
                if (w_contentFrame2.Visible)
                {
                    w_contentFrame2.UpdateUI(bForceRefresh);
                }
            }
            catch (Exception)
            {}
        }
        
        #endregion

        /// <summary>
        /// Reads from frame 1 only, but writes to both frames so that they share one item
        /// collection.
        /// </summary>
        public ListItemCollection CurrentListItems
        {
            get
            {
                return w_contentFrame1.CurrentListItems;
            }
            set
            {
                w_contentFrame1.CurrentListItems = value;
                if (w_contentFrame2 != null)
                {
                    w_contentFrame2.CurrentListItems = value;
                }
            }
        }

        #region Events

        /// <summary>
        /// The next record comes from a different rule depending on the selection: one selected
        /// record steps through the whole list, several step only through the selection, and none
        /// does nothing.
        /// </summary>
        private void On_mnuPrev_Click(object sender, System.EventArgs e)
        {
            if (m_workspace.Records.ListView.SelectedIndices.Length == 1)
            {
                JumpTo(m_workspace.Records.ListView.CurrentIndex - 1);
            }
            else if (m_workspace.Records.ListView.SelectedIndices.Length > 1)
            {
                JumpTo(SelectedIndexPrevious);
            }
        }

        private void On_mnuNext_Click(object sender, System.EventArgs e)
        {
            if (m_workspace.Records.ListView.SelectedIndices.Length == 1)
            {
                JumpTo(m_workspace.Records.ListView.CurrentIndex + 1);
            }
            else if (m_workspace.Records.ListView.SelectedIndices.Length > 1)
            {
                JumpTo(SelectedIndexNext);
            }
        }

        /// <summary>
        /// Jumps to index 1 instead of 0 when record 0's source URL is not a well-formed absolute
        /// URI, the same test UpdateToolbar uses to disable Prev at index 1.
        /// </summary>
        private void On_mnuFirst_Click(object sender, System.EventArgs e)
        {
            if (m_workspace.Records.ListView.SelectedIndices.Length == 1)
            {
                if (Uri.IsWellFormedUriString(((Record)m_workspace.Records[0]).SourceURL.AbsoluteUrl, UriKind.Absolute))
                {
                    JumpTo(0);
                }
                else
                {
                    JumpTo(1);
                }
            }
            else if (m_workspace.Records.ListView.SelectedIndices.Length > 1)
            {
                JumpTo(SelectedIndexFirst);
            }
        }

        /// <summary>
        /// With one selected record this goes to the end of the whole list, not the end of any
        /// selection.
        /// </summary>
        private void On_mnuLast_Click(object sender, System.EventArgs e)
        {
            if (m_workspace.Records.ListView.SelectedIndices.Length == 1)
            {
                JumpTo(m_workspace.Records.ListView.Count - 1);
            }
            else if (m_workspace.Records.ListView.SelectedIndices.Length > 1)
            {
                JumpTo(SelectedIndexLast);
            }
        }
        #endregion

        #region WorkspaceHandlers

        /// <summary>
        /// A new current record can change both the button states and the frames' content, so the
        /// full refresh runs.
        /// </summary>
        private void On_dataSource_CurrentIndexChanged(object sender, System.EventArgs e)
        {
            UpdateUI();
        }

        /// <summary>
        /// The selection only decides how navigation walks and which buttons are enabled, so just
        /// the toolbar is refreshed.
        /// </summary>
        private void On_dataSource_SelectedIndicesChanged(object sender, System.EventArgs e)
        {
            UpdateToolbar();
        }

        /// <summary>
        /// Content reloads only when the changed item is the current record. Additions, deletions,
        /// resets and changes to other rows do nothing here.
        /// </summary>
        private void On_dataSource_ListChanged(object sender, System.ComponentModel.ListChangedEventArgs e)
        {
            if (Visible)
            {
                if (e.ListChangedType == System.ComponentModel.ListChangedType.ItemChanged && m_workspace.Records.ListView.CurrentIndex == e.NewIndex)
                {
                    UpdateContent();
                }
            }
        }

        private void On_workspace_SettingsChanged()
        {
            UpdateUI();
        }
        #endregion

        #region ToolbarEvents

        /// <summary>
        /// Clicks with no workspace are ignored, so the mode never changes while the control is
        /// empty.
        /// </summary>
        private void On_tsbSinglePaneView_Click(object sender, System.EventArgs e)
        {
            if (Workspace != null)
            {
                ViewMode = ViewMode.SinglePane;
                UpdateUI();
            }
        }

        private void On_tsbSplitVert_Click(object sender, System.EventArgs e)
        {
            if (Workspace != null)
            {
                ViewMode = ViewMode.SplitVertical;
                UpdateUI();
            }
        }

        private void On_tsbSplitHorriz_Click(object sender, System.EventArgs e)
        {
            if (Workspace != null)
            {
                ViewMode = ViewMode.SplitHorizontal;
                UpdateUI();
            }
        }
        #endregion

        #region Resize
        /// <summary>
        /// Re-halves frame 1 only along the split axis and only when that dimension changed.
        /// Example: in horizontal split mode, a panel growing from 600 to 800 high sets frame 1 to
        /// 400, while a change in width alone leaves its height as it is. Any height the user
        /// dragged is therefore lost on the next change in that direction.
        /// </summary>
        private void On_panelContentFrames_Resize(object sender, System.EventArgs e)
        {
            if (m_workspace == null)
            {
                return;
            }

            if (ViewMode == ViewMode.SplitHorizontal && w_panelContentFrames.Height != m_iOldPanelHeight)
            {
                w_contentFrame1.Height = w_panelContentFrames.Height / 2;
            }

            if (ViewMode == ViewMode.SplitVertical && w_panelContentFrames.Width != m_iOldPanelWidth)
            {
                w_contentFrame1.Width = w_panelContentFrames.Width / 2;
            }

            // The size is stored even when nothing was resized, so switching modes later compares
            // against the latest size.
            m_iOldPanelWidth = w_panelContentFrames.Width;
            m_iOldPanelHeight = w_panelContentFrames.Height;
        }
        #endregion
        #endregion

        #region Private Methods
        /// <summary>
        /// Unsubscribes the handlers from the current workspace, if any, and clears them. The
        /// workspace itself is left assigned; the Workspace setter replaces it afterwards.
        /// </summary>
        private void DetachWorkspace()
        {
            if (m_workspace != null)
            {
                m_workspace.SettingsChanged -= m_settingsChangedHandler;
                m_settingsChangedHandler = null;

                m_workspace.Records.ListView.ListChanged -= m_listChangedHandler;
                m_listChangedHandler = null;

                m_workspace.Records.ListView.SelectedIndicesChanged -= m_selectedIndicesChangedHandler;
                m_selectedIndicesChangedHandler = null;

                m_workspace.Records.ListView.CurrentIndexChanged -= m_currentIndexChangedHandler;
                m_currentIndexChangedHandler = null;
            }
        }

        /// <summary>
        /// Sets the current index first. If the target is already selected the selection stays as
        /// it is, so stepping through a multi-record selection keeps it intact. Otherwise the
        /// selection becomes just that record, and navigation drops back to walking the whole list.
        /// </summary>
        private void JumpTo(int iIndex)
        {
            m_workspace.Records.ListView.CurrentIndex = iIndex;

            foreach (int i in m_workspace.Records.ListView.SelectedIndices)
            {
                if (i == iIndex)
                {
                    return;
                }
            }

            m_workspace.Records.ListView.SelectedIndices = new int[1] { iIndex };
        }

        /// <summary>
        /// Copies and sorts the selection because its stored order is not assumed to be ascending.
        /// Example: {9, 2, 5} gives 2. An empty selection gives -1.
        /// </summary>
        private int SelectedIndexFirst
        {
            get
            {
                int[] selectedIndices = new int[m_workspace.Records.ListView.SelectedIndices.Length];
                if (selectedIndices.Length == 0)
                {
                    return -1;
                }

                m_workspace.Records.ListView.SelectedIndices.CopyTo(selectedIndices, 0);
                Array.Sort(selectedIndices);

                return selectedIndices[0];
            }
        }

        /// <summary>
        /// Returns the selected index just below the current one in sorted order. Example:
        /// selection {2, 5, 9} with current 5 gives 2. When the current index is the lowest
        /// selected, or is not in the selection, it is returned unchanged, so the jump stays in
        /// place.
        /// </summary>
        private int SelectedIndexPrevious
        {
            get
            {
                int[] selectedIndices = new int[m_workspace.Records.ListView.SelectedIndices.Length];
                if (selectedIndices.Length == 0)
                {
                    return -1;
                }

                m_workspace.Records.ListView.SelectedIndices.CopyTo(selectedIndices, 0);
                Array.Sort(selectedIndices);

                int iPrevious = m_workspace.Records.ListView.CurrentIndex;

                for (int i = 0; i < selectedIndices.Length; i++)
                {
                    if (selectedIndices[i] == iPrevious)
                    {
                        if (i > 0)
                        {
                            iPrevious = selectedIndices[i - 1];
                            break;
                        }
                    }
                }

                return iPrevious;
            }
        }

        /// <summary>
        /// Mirror of SelectedIndexPrevious. Example: {2, 5, 9} with current 5 gives 9, and current
        /// 9 stays 9. An empty selection gives -1.
        /// </summary>
        private int SelectedIndexNext
        {
            get
            {
                int[] selectedIndices = new int[m_workspace.Records.ListView.SelectedIndices.Length];
                if (selectedIndices.Length == 0)
                {
                    return -1;
                }

                m_workspace.Records.ListView.SelectedIndices.CopyTo(selectedIndices, 0);
                Array.Sort(selectedIndices);

                int iNext = m_workspace.Records.ListView.CurrentIndex;

                for (int i = 0; i < selectedIndices.Length; i++)
                {
                    if (selectedIndices[i] == iNext)
                    {
                        if (i + 1 < selectedIndices.Length)
                        {
                            iNext = selectedIndices[i + 1];
                            break;
                        }
                    }
                }

                return iNext;
            }
        }

        /// <summary>
        /// Example: selection {9, 2, 5} sorts to {2, 5, 9} and gives 9. This is the upper bound
        /// that UpdateToolbar compares against to enable Next.
        /// </summary>
        private int SelectedIndexLast
        {
            get
            {
                int[] selectedIndices = new int[m_workspace.Records.ListView.SelectedIndices.Length];
                if (selectedIndices.Length == 0)
                {
                    return -1;
                }

                m_workspace.Records.ListView.SelectedIndices.CopyTo(selectedIndices, 0);
                Array.Sort(selectedIndices);

                return selectedIndices[selectedIndices.Length - 1];
            }
        }
        #endregion
    }
}
