/*
 * Extends the metabase explorer control with a "Content View" tab that hosts a ContentViewer
 * filling the tab. The content tab is added while the metabase items view tab is selected, taking
 * the browser tab's place. It is removed when another tab is chosen or the explorer tree selection
 * changes. Selecting list items points the viewer at the first item's workspace in single-pane
 * mode. Every selected item's record index is then mirrored onto that workspace's list view
 * selection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Forms;
using Brabefen.Actions;
using Brabefen.DataStructures.Generic;
using Brabefen.Explorer;
using Brabefen.UI.Metabase;
using Brabefen.UI.Metabase.Explorer;
using Brabefen.UI.WinForms.Explorer;
using Brabefen.UI.Standard;
using Brabefen.UI.WinForms;
using Brabefen.Website;
using Brabefen.Website.Actions;
using Brabefen.Website.Browser;

namespace Brabefen.UI.Website.Widgets
{
    public class WebsiteApplicationControl : MetabaseApplication
    {
        #region fields

        private ContentViewer w_contentViewControlMetabase;
        private System.ComponentModel.IContainer components;
        private TabPage w_tabContentView;

        #endregion

        #region constructor

        public WebsiteApplicationControl()
            : base()
        {
            // InitializeComponent creates w_tabContentView, so it must run before the viewer is
            // added to that tab.
            this.InitializeComponent();
            this.SuspendLayout();
            this.w_contentViewControlMetabase = new ContentViewer();
            w_contentViewControlMetabase.Dock = DockStyle.Fill;
            this.w_tabContentView.Controls.Add(this.w_contentViewControlMetabase);
            this.ResumeLayout();

        }

        #endregion

        #region overrides

        /// <summary>
        /// Selecting the content tab only refreshes the viewer. Selecting the items view tab swaps
        /// the browser tab out for the content tab and refreshes. Selecting any other tab hides the
        /// content tab.
        /// </summary>
        protected override void OnSelectedTabChanged()
        {
            base.OnSelectedTabChanged();

            if (this.w_tabsMetabaseExplorer.SelectedTab == this.w_tabContentView)
            {
                this.w_contentViewControlMetabase.UpdateUI();
            }
            else if (this.w_tabsMetabaseExplorer.SelectedTab == this.w_tabPageMetabaseItemsView)
            {
                if (this.w_tabsMetabaseExplorer.TabPages.Contains(w_tabPageBrowser))
                    this.w_tabsMetabaseExplorer.TabPages.Remove(w_tabPageBrowser);

                if (!this.w_tabsMetabaseExplorer.TabPages.Contains(w_tabContentView))
                    this.w_tabsMetabaseExplorer.TabPages.Add(this.w_tabContentView);
                this.w_contentViewControlMetabase.UpdateUI();
            }
            else
            {
                if ( this.w_tabsMetabaseExplorer.TabPages.Contains(this.w_tabContentView))
                    this.w_tabsMetabaseExplorer.TabPages.Remove(this.w_tabContentView);
            }
        }

        /// <summary>
        /// A new tree selection hides the content tab until the items view tab is selected again.
        /// </summary>
        protected override void OnSelectedExplorerNodesChanged(ReadOnlyCollection<ExplorerTreeNode> selectedNodes)
        {
            base.OnSelectedExplorerNodesChanged(selectedNodes);

            if (this.w_tabsMetabaseExplorer.TabPages.Contains(this.w_tabContentView))
                this.w_tabsMetabaseExplorer.TabPages.Remove(this.w_tabContentView);
        }

        protected override void OnSelectedListItemsChanged(ListItemCollection items)
        {
            base.OnSelectedListItemsChanged(items);
            // The viewer receives the items before the empty check, so a null or empty selection
            // also replaces its previous list.
            this.w_contentViewControlMetabase.CurrentListItems = items;
            //Checking if the list is empty of null to avoid out of range exception
            if (items == null || items.Count == 0)
            {
                return;
            }

            // Only the first item chooses the workspace and the current object that the viewer
            // shows.
            DocumentNode iNode = items[0] as DocumentNode;

            iNode.Record.ParentWorkspace.Records.ListView.CurrentObject = iNode.Record;
            this.w_contentViewControlMetabase.Workspace = iNode.Record.ParentWorkspace;
            this.w_contentViewControlMetabase.ViewMode = ViewMode.SinglePane;
            this.w_contentViewControlMetabase.UpdateUI();

            // Each item's index comes from its own workspace's records, and records not found
            // there (IndexOf gives -1) are skipped. For example, records at positions 3 and 7 give
            // [3, 7] and a current index of 3.
            List<int> indexs = new List<int>();
            DocumentNode documentNode;
            foreach(Node node in items)
            {
                documentNode = (DocumentNode)node;
                if (documentNode.Record.ParentWorkspace.Records.IndexOf(documentNode.Record) >= 0)
                {
                    indexs.Add(documentNode.Record.ParentWorkspace.Records.IndexOf(documentNode.Record));
                }
            }

            // The selection is replaced even by an empty array, but CurrentIndex changes only when
            // at least one record matched.
            iNode.Record.ParentWorkspace.Records.ListView.SelectedIndices = indexs.ToArray();
            if (indexs.Count > 0)
            {
                iNode.Record.ParentWorkspace.Records.ListView.CurrentIndex = indexs[0];
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion

        #region private methods

        #region initializer
        /// <summary>
        /// Each SetChildIndex moves a page to the front in turn, so the final order runs: explorer
        /// view, metabase items view, items view, browser, content view.
        /// </summary>
        private void InitializeComponent()
        {
            this.w_tabContentView = new System.Windows.Forms.TabPage();
            this.w_splitContainerItemsViews.Panel1.SuspendLayout();
            this.w_splitContainerItemsViews.Panel2.SuspendLayout();
            this.w_splitContainerItemsViews.SuspendLayout();
            this.w_plItemsView.SuspendLayout();
            this.panel1.SuspendLayout();
            this.w_tabsMetabaseExplorer.SuspendLayout();
            this.w_tabPageExplorerView.SuspendLayout();
            this.w_tabPageMetabaseItemsView.SuspendLayout();
            this.w_tabPageItemsView.SuspendLayout();
            this.w_tabPageBrowser.SuspendLayout();
            this.SuspendLayout();
            // 
            // w_tabsMetabaseExplorer
            // 
            this.w_tabsMetabaseExplorer.Controls.Add(this.w_tabContentView);
            this.w_tabsMetabaseExplorer.Controls.SetChildIndex(this.w_tabContentView, 0);
            this.w_tabsMetabaseExplorer.Controls.SetChildIndex(this.w_tabPageBrowser, 0);
            this.w_tabsMetabaseExplorer.Controls.SetChildIndex(this.w_tabPageItemsView, 0);
            this.w_tabsMetabaseExplorer.Controls.SetChildIndex(this.w_tabPageMetabaseItemsView, 0);
            this.w_tabsMetabaseExplorer.Controls.SetChildIndex(this.w_tabPageExplorerView, 0);
            // 
            // w_tabContentView
            // 
            this.w_tabContentView.Location = new System.Drawing.Point(4, 22);
            this.w_tabContentView.Name = "w_tabContentView";
            this.w_tabContentView.Padding = new System.Windows.Forms.Padding(3);
            this.w_tabContentView.Size = new System.Drawing.Size(812, 458);
            this.w_tabContentView.TabIndex = 4;
            this.w_tabContentView.Text = "Content View";
            this.w_tabContentView.UseVisualStyleBackColor = true;
            // 
            // WebsiteApplicationControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Name = "WebsiteApplicationControl";
            this.w_splitContainerItemsViews.Panel1.ResumeLayout(false);
            this.w_splitContainerItemsViews.Panel2.ResumeLayout(false);
            this.w_splitContainerItemsViews.ResumeLayout(false);
            this.w_plItemsView.ResumeLayout(false);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.w_tabsMetabaseExplorer.ResumeLayout(false);
            this.w_tabPageExplorerView.ResumeLayout(false);
            this.w_tabPageMetabaseItemsView.ResumeLayout(false);
            this.w_tabPageItemsView.ResumeLayout(false);
            this.w_tabPageBrowser.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        #endregion

    }
}
