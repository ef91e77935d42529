using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Melretro.Dorvetro.Application.ManagementModels;
using Melretro.Dorvetro.Application.SelfServiceCommon;
using Melretro.Dorvetro.Application.SelfServiceCommon.Properties;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.ContentDB;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Melretro.Dorvetro.Shared.SelfService;

namespace Melretro.Dorvetro.Application.SelfService
{
    /// <summary>
    /// Provides the web UI used by DorveTro users who are authorized to perform self service recovery tasks 
    /// </summary>
    public class SelfServiceRecoveryPage : UnsecuredLayoutsPageBase
    {
        #region Page scoped constants and base paths

        // Setting for log information
        private readonly string LOG_CATEGORY = "SelfServiceRecoveryPage";
        private readonly string LOG_MARKER = System.Guid.NewGuid().ToString();
        private readonly string LOG_SITE_URL = SPContext.Current.Site.Url.ToString();
        private readonly string LOG_SITE_USER = SPContext.Current.Site.RootWeb.CurrentUser != null ? SPContext.Current.Site.RootWeb.CurrentUser.LoginName : "anonymous";

        #endregion

        #region Page controls

        protected System.Web.UI.WebControls.Panel AppropriateAccessPanel;
        protected System.Web.UI.WebControls.GridView BrowseContentsGrid;
        protected System.Web.UI.WebControls.Label BrowseContentsGridLabel;
        protected System.Web.UI.HtmlControls.HtmlTable BrowseContentsTable;
        protected System.Web.UI.WebControls.TreeView BrowseContentsTreeView;
        protected System.Web.UI.HtmlControls.HtmlInputHidden BrowseContentsTreeViewSelectedNode;
        protected System.Web.UI.WebControls.Button CancelButton;
        protected System.Web.UI.WebControls.DropDownList DateFilterDropDown;
        protected System.Web.UI.WebControls.Panel ExceptionDetailPanel;
        protected System.Web.UI.WebControls.TextBox ExceptionDetailTextbox;
        protected System.Web.UI.WebControls.Image ExceptionImage;
        protected System.Web.UI.WebControls.Panel ExceptionPanel;
        protected System.Web.UI.WebControls.Label ExceptionMessageGuid;
        protected System.Web.UI.WebControls.Label ExceptionMessageLabel;
        protected System.Web.UI.WebControls.Label ExceptionTitleLabel;
        protected System.Web.UI.WebControls.HyperLink HelpHyperlink;
        protected System.Web.UI.HtmlControls.HtmlImage ModalImageDateDropDown;
        protected System.Web.UI.HtmlControls.HtmlImage ModalImageSearchButton;
        protected System.Web.UI.HtmlControls.HtmlImage ModalImageTypeBackupSet;
        protected System.Web.UI.HtmlControls.HtmlImage ModalImageTreeViewNode;
        protected System.Web.UI.WebControls.Panel NoBrowseResultsPanel;
        protected System.Web.UI.WebControls.Panel NoSearchResultsPanel;
        protected System.Web.UI.WebControls.RadioButton RecoveryModeOptionBrowse;
        protected System.Web.UI.WebControls.RadioButton rbCdbBackupSet;
        protected System.Web.UI.WebControls.RadioButton rbOldBackupSet;
        protected System.Web.UI.WebControls.RadioButton RecoveryModeOptionSearch;
        protected System.Web.UI.WebControls.Button SearchButton;
        protected System.Web.UI.WebControls.TextBox SearchCriteriaTextBox;
        protected System.Web.UI.WebControls.GridView SearchResultsGrid;
        protected System.Web.UI.WebControls.Label SearchResultsGridLabel;
        protected System.Web.UI.HtmlControls.HtmlTable SearchResultsTable;

        private ManagementServiceInteractions _mgmtService;

        #endregion

        #region Server-side control events

        /// <summary>
        /// Handles the <see cref="GridView.PageIndexChanging"/> event of the BrowseContentsGrid control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Web.UI.WebControls.GridViewPageEventArgs"/> instance containing the event data.</param>
        protected void BrowseContentsGrid_PageIndexChanging(object sender, GridViewPageEventArgs e)
        {
            try
            {
                UlsOps.Log.WriteLog(LOG_CATEGORY, String.Format("Browse grid page changing for user {0} on site collection {1}. New page index: {2}", LOG_SITE_USER, LOG_SITE_URL, e.NewPageIndex.ToString()));

                BrowseContentsPageIndexPersisted = e.NewPageIndex;
                BindBrowseContentsTable();
            }
            catch (Exception ex)
            {
                DisplayBlockingIssue(Resources.MSG_EX_BROWSE_PAGING, ex);
            }
        }

        /// <summary>
        /// Handles the <see cref="GridView.RowDataBound"/> event of the BrowseContentsGrid control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Web.UI.WebControls.GridViewRowEventArgs"/> instance containing the event data.</param>
        protected void BrowseContentsGrid_RowDataBound(object sender, GridViewRowEventArgs e)
        {
            try
            {
                if (e.Row.RowType == DataControlRowType.DataRow)
                {
                    String downloadPageUrl;
                    SPUtility.DetermineRedirectUrl(FileResources.DOWNLOAD_PAGE_LAYOUTS_RELATIVE_URL, SPRedirectFlags.UseSource | SPRedirectFlags.RelativeToLayoutsPage, this.Context, String.Empty, out downloadPageUrl);

                    String downloadLinkImageSrc;
                    SPUtility.DetermineRedirectUrl(FileResources.DOWNLOAD_LINK_IMAGE_LAYOUTS_RELATIVE_URL, SPRedirectFlags.UseSource | SPRedirectFlags.RelativeToLayoutsPage, this.Context, String.Empty, out downloadLinkImageSrc);

                    String oversizeItemImageSrc;
                    SPUtility.DetermineRedirectUrl(FileResources.DOWNLOAD_OVERSIZE_IMAGE_LAYOUTS_RELATIVE_URL, SPRedirectFlags.UseSource | SPRedirectFlags.RelativeToLayoutsPage, this.Context, String.Empty, out oversizeItemImageSrc);

                    GridViewRow currentRow = e.Row;
                    DataRowView data = (DataRowView)currentRow.DataItem;

                    var queryParams = new Dictionary<string, string>();
                    queryParams.Add(ResultsDataColumns.FileName.ToString(), SPHttpUtility.UrlKeyValueEncode(data[ResultsDataColumns.FileName.ToString()].ToString()));
                    queryParams.Add(ResultsDataColumns.ItemId.ToString(), SPHttpUtility.UrlKeyValueEncode(data[ResultsDataColumns.ItemId.ToString()].ToString()));
                    queryParams.Add(ResultsDataColumns.Size.ToString(), SPHttpUtility.UrlKeyValueEncode(data[ResultsDataColumns.Size.ToString()].ToString()));
                    queryParams.Add(ResultsDataColumns.ContentType.ToString(), SPHttpUtility.UrlKeyValueEncode(data[ResultsDataColumns.ContentType.ToString()].ToString()));
                    queryParams.Add("StartDate", SPHttpUtility.UrlKeyValueEncode(DateRangeFilterPersisted.StartDate.ToString()));
                    queryParams.Add("EndDate", SPHttpUtility.UrlKeyValueEncode(DateRangeFilterPersisted.EndDate.ToString()));
                    if (rbCdbBackupSet.Checked)
                    {
                        queryParams.Add(ResultsDataColumns.ServidOut.ToString(), SPHttpUtility.UrlKeyValueEncode(data[ResultsDataColumns.ServidOut.ToString()].ToString()));
                        queryParams.Add(ResultsDataColumns.CvServIdIn.ToString(), SPHttpUtility.UrlKeyValueEncode(data[ResultsDataColumns.CvServIdIn.ToString()].ToString()));
                    }

                    String[] queryStringParams = queryParams.Keys.Select(key => String.Format("{0}={1}", SPHttpUtility.UrlKeyValueEncode(key), SPHttpUtility.UrlKeyValueEncode(queryParams[key]))).ToArray();

                    String queryString = "?" + String.Join("&", queryStringParams);
                    String preparedUrl = downloadPageUrl + queryString;

                    Object downloadLink = e.Row.FindControl("DownloadLink");
                    if (downloadLink != null)
                    {
                        if (Convert.ToBoolean(data[ResultsDataColumns.Oversize.ToString()].ToString()))
                        {
                            ((HyperLink)downloadLink).NavigateUrl = String.Empty;
                            ((HyperLink)downloadLink).ImageUrl = oversizeItemImageSrc;
                            ((HyperLink)downloadLink).ToolTip = Resources.CAPTION_OVERSIZE_ITEM;
                            ((HyperLink)downloadLink).Enabled = false;

                            foreach (Object control in currentRow.Controls)
                            {
                                ((WebControl)control).ForeColor = System.Drawing.Color.Maroon;
                            }
                        }
                        else
                        {
                            ((HyperLink)downloadLink).NavigateUrl = preparedUrl;
                            ((HyperLink)downloadLink).ImageUrl = downloadLinkImageSrc;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DisplayBlockingIssue(Resources.MSG_EX_BROWSE_ROW_BIND, ex);
            }
        }

        /// <summary>
        /// Handles the <see cref="GridView.Sorting"/> event of the BrowseContentsGrid control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Web.UI.WebControls.GridViewSortEventArgs"/> instance containing the event data.</param>
        protected void BrowseContentsGrid_Sorting(object sender, GridViewSortEventArgs e)
        {
            try
            {
                String sortExpression = e.SortExpression;
                if (sortExpression == BrowseContentsSortExpressionPersisted)
                {
                    if (BrowseContentsSortDirectionPersisted == SortDirection.Ascending)
                    {
                        BrowseContentsSortDirectionPersisted = SortDirection.Descending;
                    }
                    else
                    {
                        BrowseContentsSortDirectionPersisted = SortDirection.Ascending;
                    }
                }
                else
                {
                    BrowseContentsSortDirectionPersisted = SortDirection.Ascending;
                }

                UlsOps.Log.WriteLog(LOG_CATEGORY, String.Format("Browse grid sort changing for user {0} on site collection {1}. New sort column: {2}, Sort order: {3}", LOG_SITE_USER, LOG_SITE_URL, sortExpression, BrowseContentsSortDirectionPersisted.ToString()));

                BrowseContentsSortExpressionPersisted = sortExpression;
                BindBrowseContentsTable();
            }
            catch (Exception ex)
            {
                DisplayBlockingIssue(Resources.MSG_EX_BROWSE_SORT, ex);
            }
        }

        /// <summary>
        /// Handles the <see cref="TreeView.SelectedNodeChanged"/> event of the BrowseContentsTreeView control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        protected void BrowseContentsTreeView_SelectedNodeChanged(object sender, EventArgs e)
        {
            try
            {
                UlsOps.Log.WriteLog(LOG_CATEGORY, String.Format("Browse TreeView selection changed for user {0} on site collection {1}. New selected node name: {2}, Selected node value: {3}", LOG_SITE_USER, LOG_SITE_URL, BrowseContentsTreeView.SelectedNode.Text, BrowseContentsTreeView.SelectedValue));

                NoBrowseResultsPanel.Visible = false;

                // show search result data for new node
                List<Int32> nodeId = BackupTreeNodeInfo.ParseCompactSerialString(BrowseContentsTreeView.SelectedValue);
                DataTable resultsTable = this.rbCdbBackupSet.Checked
                                            ? _mgmtService.ExecuteBrowseLookupForCdb(nodeId, DateRangeFilterPersisted.StartDate, 
                                                                                     DateRangeFilterPersisted.EndDate)
                                            : _mgmtService.ExecuteBrowseLookup(nodeId, DateRangeFilterPersisted.StartDate, 
                                                                               DateRangeFilterPersisted.EndDate);

                if (resultsTable == null)
                {
                    UlsOps.Log.WriteLog(LOG_CATEGORY, String.Format("Null resultsTable returned during node selection for user {0} on site collection {1}", LOG_SITE_USER, LOG_SITE_URL), UlsLoggingSeverity.Error);
                    DisplayManagementServiceInteractionException();
                    return;
                }

                // normal result
				if (resultsTable.Rows.Count > 0)
				{
				    UlsOps.Log.WriteLog(LOG_CATEGORY, String.Format("resultsTable returned during node selection for user {0} on site collection {1} contains {2} rows", LOG_SITE_USER, LOG_SITE_URL, resultsTable.Rows.Count.ToString()));

					BrowseContentsDataTablePersisted = resultsTable;
					BrowseContentsSortExpressionPersisted = ResultsDataColumns.ItemName.ToString();
					BrowseContentsSortDirectionPersisted = SortDirection.Ascending;
					BrowseContentsPageIndexPersisted = 0;

					BindBrowseContentsTable();

				    String parentNodeUrl = rbCdbBackupSet.Checked
				                               ? _mgmtService.GetAbsoluteUrlPathToNodeForCdb(nodeId[0],
				                                                                             Request.Url.Authority)
				                               : _mgmtService.GetAbsoluteUrlPathToNode(nodeId[0],
				                                                                       Request.Url.Authority);
				    BrowseContentsGridLabel.Text = String.Format(Resources.CAPTION_BROWSE_RESULTS_GRID, parentNodeUrl);

					BrowseContentsGrid.Visible = true;
					BrowseContentsGridLabel.Visible = true;

					UpdateAppearanceOfNodeInTreeView(BrowseContentsTreeView.SelectedNode, BackupNodeContainerState.HasBackedUpChildren);     
				}
				else
				{
				    UlsOps.Log.WriteLog(LOG_CATEGORY, String.Format("resultsTable returned during node selection for user {0} on site collection {1} contains no rows", LOG_SITE_USER, LOG_SITE_URL));

					BrowseContentsDataTablePersisted = null;
					BrowseContentsGridLabel.Text = String.Empty;

					BrowseContentsGrid.Visible = false;
					BrowseContentsGridLabel.Visible = false;

					NoBrowseResultsPanel.Visible = true;

                    if (BrowseContentsTreeView.SelectedNode.ChildNodes.Count == 0)
                    {
                        UpdateAppearanceOfNodeInTreeView(BrowseContentsTreeView.SelectedNode, BackupNodeContainerState.NoBackedUpChildren);
						CheckAndSetEmptyParentNodes(BrowseContentsTreeView.SelectedNode);
                    }
				}

                if ((BrowseContentsTreeView.SelectedNode == null) || String.IsNullOrEmpty(BrowseContentsTreeView.SelectedNode.Value))
                {
                    BrowseContentsTreeViewSelectedNode.Value = String.Empty;
                }
                else
                {
                    BrowseContentsTreeViewSelectedNode.Value = SPHttpUtility.UrlKeyValueEncode(BrowseContentsTreeView.SelectedNode.Value);
                }
            }
            catch (Exception ex)
            {
                DisplayBlockingIssue(Resources.MSG_EX_BROWSE_NODE_SELECT, ex);
            }
        }

        /// <summary>
        /// Handles the <see cref="TreeView.TreeNodePopulate"/> event of the BrowseContentsTreeView control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Web.UI.WebControls.TreeNodeEventArgs"/> instance containing the event data.</param>
        protected void BrowseContentsTreeView_TreeNodePopulate(object sender, TreeNodeEventArgs e)
        {
            try
            {
                if (e.Node.Depth == 0)
                {
                    // top-level node - farm level
                    UlsOps.Log.WriteLog(LOG_CATEGORY, String.Format("Top-level TreeView node population taking place for user {0} on site collection {1}", LOG_SITE_USER, LOG_SITE_URL));

                    List<BackupTreeNodeInfo> availableSiteCollections = _mgmtService.GetTopLevelSiteCollectionNodes(DateRangeFilterPersisted.StartDate, DateRangeFilterPersisted.EndDate);

                    if (availableSiteCollections != null)
                    {
                        if (availableSiteCollections.Count > 0)
                        {
                            UlsOps.Log.WriteLog(LOG_CATEGORY, String.Format("Top-level TreeView nodes retrieved for user {0} on site collection {1}. Node count: {2}", LOG_SITE_USER, LOG_SITE_URL, availableSiteCollections.Count.ToString()));

                            ProcessNodesIntoTreeView(availableSiteCollections, e.Node);
                        }
                        else
                        {
                            UlsOps.Log.WriteLog(LOG_CATEGORY, String.Format("No top-level TreeView nodes found for user {0} on site collection {1}", LOG_SITE_USER, LOG_SITE_URL));
                            UpdateAppearanceOfNodeInTreeView(e.Node, BackupNodeContainerState.NoBackedUpChildren);

                            // expand to show explanation
                            e.Node.Expanded = true;
                        }
                    }
                    else
                    {
                        UlsOps.Log.WriteLog(LOG_CATEGORY, String.Format("Null reference for top-level TreeView nodes returned for user {0} on site collection {1}", LOG_SITE_USER, LOG_SITE_URL), UlsLoggingSeverity.Medium);
                    }
                }
                else
                {
                    UlsOps.Log.WriteLog(LOG_CATEGORY, String.Format("TreeView node population taking place for user {0} on site collection {1}. Node depth: {2}", LOG_SITE_USER, LOG_SITE_URL, e.Node.Depth.ToString()));

                    List<Int32> parentNode = BackupTreeNodeInfo.ParseCompactSerialString(e.Node.Value);

                    List<BackupTreeNodeInfo> newTreeNodes = _mgmtService.GetChildSiteCollectionNodes(parentNode);
                    if (newTreeNodes != null)
                    {
                        if (newTreeNodes.Count > 0)
                        {
                            UlsOps.Log.WriteLog(LOG_CATEGORY, String.Format("TreeView child nodes retrieved for user {0} on site collection {1}. Child node count: {2}", LOG_SITE_USER, LOG_SITE_URL, newTreeNodes.Count.ToString()));

                            ProcessNodesIntoTreeView(newTreeNodes, e.Node);
                        }
                        else
                        {
                            UlsOps.Log.WriteLog(LOG_CATEGORY, String.Format("No TreeView child nodes found for user {0} on site collection {1}", LOG_SITE_USER, LOG_SITE_URL));
                        }

                        // show that node was selected and reload dependent grid
                        e.Node.Select();
                        BrowseContentsTreeView_SelectedNodeChanged(sender, e);
                    }
                    else
                    {
                        UlsOps.Log.WriteLog(LOG_CATEGORY, String.Format("Null reference for TreeView child nodes returned for user {0} on site collection {1}", LOG_SITE_USER, LOG_SITE_URL), UlsLoggingSeverity.Medium);
                    }
                }
            }
            catch (Exception ex)
            {
                DisplayBlockingIssue(Resources.MSG_EX_BROWSE_NODE_POPULATE, ex);
            }
        }

        protected void BrowseContentsTreeView_TreeNodePopulateFromCdb(object sender, TreeNodeEventArgs e)
        {
            try
            {
                // top-level node - SPFarm level
                if (e.Node.Depth == 0)
                {
                    UlsOps.Log.WriteLog(
                        LOG_CATEGORY,
                        String.Format("TreeNodePopulateFromCdb - Top-level TreeView node population taking place for user {0} on site collection {1}",
                                        LOG_SITE_USER, LOG_SITE_URL));

                    var startDate = DateRangeFilterPersisted.StartDate;
                    var endDate = DateRangeFilterPersisted.EndDate;
                    String webAppUrl = GetWebApplicationUrl();

                    var availableSiteCollections = _mgmtService.GetTopLelvelSiteCollectionsFromCdb(startDate,
                                                                                                    endDate,
                                                                                                    webAppUrl);



                    if(availableSiteCollections != null)
                    {
                        if (availableSiteCollections.Count > 0)
                        {
                            var queryPropertiesTxt = string.Format("TreeNodePopulateFromCdb - Nodes:{0} - StartDate:{1} EndDate:{2}", availableSiteCollections.Count, startDate, endDate);
                            UlsOps.Log.WriteLog(LOG_CATEGORY, queryPropertiesTxt, UlsLoggingSeverity.Medium);

                            ProcessCdbNodesIntoTreeView(availableSiteCollections, e.Node);
                        }
                        else
                        {
                            UlsOps.Log.WriteLog(LOG_CATEGORY, String.Format("TreeNodePopulateFromCdb - No top-level TreeView nodes found for user {0} on site collection {1}", LOG_SITE_USER, LOG_SITE_URL), UlsLoggingSeverity.Medium);
                            UpdateAppearanceOfNodeInTreeView(e.Node, BackupNodeContainerState.NoBackedUpChildren);

                            // expand to show explanation
                            e.Node.Expanded = true;
                        }
                    }
                    else
                    {
                        UlsOps.Log.WriteLog(LOG_CATEGORY, String.Format("TreeNodePopulateFromCdb - Null reference for top-level TreeView nodes returned for user {0} on site collection {1}", LOG_SITE_USER, LOG_SITE_URL), UlsLoggingSeverity.Medium);
                    }
                }
                else
                {
                    UlsOps.Log.WriteLog(LOG_CATEGORY, String.Format("TreeNodePopulateFromCdb - TreeView node population taking place for user {0} on site collection {1}. Node depth: {2}", LOG_SITE_USER, LOG_SITE_URL, e.Node.Depth.ToString()), UlsLoggingSeverity.Medium);

                    List<Int32> parentNode = BackupTreeNodeInfo.ParseCompactSerialString(e.Node.Value);
                    List<BackupTreeNodeInfo> newTreeNodes = _mgmtService.GetChildSiteCollectionNodesFromCdb(parentNode);
                    
                    if (newTreeNodes != null)
                    {
                        // if node has child attached they will be added to current treenode
                        if (newTreeNodes.Count > 0)
                        {
                            UlsOps.Log.WriteLog(LOG_CATEGORY, String.Format("TreeNodePopulateFromCdb - TreeView child nodes retrieved for user {0} on site collection {1}. Child node count: {2}", LOG_SITE_USER, LOG_SITE_URL, newTreeNodes.Count.ToString()), UlsLoggingSeverity.Medium);

                            ProcessCdbNodesIntoTreeView(newTreeNodes, e.Node);
                        }
                        else
                        {
                            UlsOps.Log.WriteLog(LOG_CATEGORY, String.Format("TreeNodePopulateFromCdb - No TreeView child nodes found for user {0} on site collection {1}", LOG_SITE_USER, LOG_SITE_URL), UlsLoggingSeverity.Medium);
                        }

                        // show that node was selected and reload dependent grid
                        e.Node.Select();
                        BrowseContentsTreeView_SelectedNodeChanged(sender, e);
                    }
                    else
                    {
                        UlsOps.Log.WriteLog(LOG_CATEGORY, String.Format("TreeNodePopulateFromCdb - Null reference for TreeView child nodes returned for user {0} on site collection {1}", LOG_SITE_USER, LOG_SITE_URL), UlsLoggingSeverity.Medium);
                    }
                }
            }
            catch (Exception ex)
            {
                DisplayBlockingIssue(Resources.MSG_EX_BROWSE_NODE_POPULATE, ex);

            }
        }

        /// <summary>
        /// Handles the <see cref="Button.Click"/> event of the CancelButton control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        protected void CancelButton_Click(object sender, EventArgs e)
        {
            try
            {
                SPUtility.Redirect("settings.aspx", SPRedirectFlags.UseSource | SPRedirectFlags.RelativeToLayoutsPage, System.Web.HttpContext.Current);
            }
            catch (System.Threading.ThreadAbortException)
            {
                // the redirect ends the response by aborting the thread; let it proceed
                throw;
            }
            catch (Exception ex)
            {
                DisplayBlockingIssue(Resources.MSG_EX_CLICK_CANCEL, ex);
            }
        }

        protected void BrowseContentsTreeView_Population(object sender, TreeNodeEventArgs e)
        {
            if (this.rbCdbBackupSet.Checked)
            {
                BrowseContentsTreeView_TreeNodePopulateFromCdb(sender, e);
            }

            if (this.rbOldBackupSet.Checked)
            {
                BrowseContentsTreeView_TreeNodePopulate(sender, e);
            }
        }
        /// <summary>
        /// Handles the <see cref="DropDownList.SelectedIndexChanged"/> event of the DateFilterDropDown control.
        /// Responsible for resetting the layout of the page to display the newly selected content
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        protected void DateFilterDropDown_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                // create the filter to apply to the results
                DateRangeFilter newDateFilter = BuildDateFilterFromDropdownSelection();
                DateRangeFilterPersisted = newDateFilter;

                UlsOps.Log.WriteLog(LOG_CATEGORY, String.Format("Selected data range changed for user {0} on site collection {1}. Date range start: {2}, Date Range end: {3}", LOG_SITE_USER, LOG_SITE_URL, newDateFilter.StartDate.ToString(), newDateFilter.EndDate.ToString()));


                InitializeBrowseTreeView();

                var treeNode = new System.Web.UI.WebControls.TreeNodeEventArgs(BrowseContentsTreeView.Nodes[0]);
                BrowseContentsTreeView_Population(sender, treeNode);

                SearchResultsDataTablePersisted = null;
                SearchResultsGrid.Visible = false;
                SearchResultsGridLabel.Visible = false;

                if (DateFilterDropDown.Items[0].Text == Resources.COMBO_ITEM_SELECT_DATE_RANGE)
                {
                    DateFilterDropDown.Items.RemoveAt(0);
                }
            }
            catch (Exception ex)
            {
                DisplayBlockingIssue(Resources.MSG_EX_SELECT_DATE, ex);
            }
        }

        private void ProcessCdbNodesIntoTreeView(List<BackupTreeNodeInfo> nodesToAttach, TreeNode attachPoint)
        {
            String imageSrcForDocumentLibrary =
                SPUtility.GetServerRelativeUrlFromPrefixedUrl(Globals.GetRelativePath(FileResources.TREEVIEW_IMAGE_DOCLIBRARY_RELATIVE_URL));

            String imageSrcForDocumentLibraryOversize =
                SPUtility.GetServerRelativeUrlFromPrefixedUrl(Globals.GetRelativePath(FileResources.TREEVIEW_IMAGE_DOCLIBRARY_OVERSIZE_RELATIVE_URL));

            String imageSrcForFolder =
                SPUtility.GetServerRelativeUrlFromPrefixedUrl(Globals.GetRelativePath(FileResources.TREEVIEW_IMAGE_FOLDER_RELATIVE_URL));

            string imageSrcForSubWeb =
                SPUtility.GetServerRelativeUrlFromPrefixedUrl(Globals.GetRelativePath(FileResources.TREEVIEW_IMAGE_WEB_RELATIVE_URL));
            

            foreach (BackupTreeNodeInfo currentNode in nodesToAttach.Distinct(new BackupTreeNodeInfoComparer()))
            {
                List<BackupTreeNodeInfo> allMatchingNodes = nodesToAttach.Where(tln => (tln.NodeName == currentNode.NodeName) && (tln.NodeType == currentNode.NodeType)).ToList();
                TreeNode workingNode = new TreeNode(currentNode.NodeName);


                workingNode.Value = BackupTreeNodeInfo.GenerateCompactSerialString(allMatchingNodes);
                workingNode.SelectAction = TreeNodeSelectAction.SelectExpand;
                switch (currentNode.CdbType)
                {
                    case SpContentType.DocLib:
                        workingNode.ImageUrl = imageSrcForDocumentLibrary;
                        workingNode.PopulateOnDemand = true;
                        workingNode.SelectAction = TreeNodeSelectAction.SelectExpand;
                        break;
                    case SpContentType.Folder:
                        workingNode.ImageUrl = imageSrcForFolder;
                        workingNode.PopulateOnDemand = true;
                        workingNode.SelectAction = TreeNodeSelectAction.SelectExpand;
                        break;
                    case SpContentType.SubSite:
                        workingNode.ImageUrl = imageSrcForSubWeb;
                        workingNode.PopulateOnDemand = true;
                        workingNode.SelectAction = TreeNodeSelectAction.SelectExpand;
                        break;
                    default:
                        break;
                }

                attachPoint.ChildNodes.Add(workingNode);
            }
        }

        /// <summary>
        /// Adds the lists found below the given content node as children of the provided <see cref="TreeNode"/>
        /// </summary>
        public void IterateListItems(TreeNode MainNode, SpContentNode spContentNode, SpContentMetadata metadata, Guid farmId)
        {
            String imageSrcForSubWeb = SPUtility.GetServerRelativeUrlFromPrefixedUrl(Globals.GetRelativePath(FileResources.TREEVIEW_IMAGE_WEB_RELATIVE_URL));

            foreach (SpContentNode childContentNode in ApplicationModel.Instance.LoadNode(new LoadSpNodeOptions(spContentNode, metadata), farmId))
            {
                if ((childContentNode.SpType == SpContentType.List) || (childContentNode.SpType == SpContentType.GenericList) ||
                    (childContentNode.Icon == ImageType.List) || (childContentNode.Icon == ImageType.DocumentLibrary))
                {
                    TreeNode listNode = new TreeNode(childContentNode.DisplayName);
                    listNode.ImageUrl = imageSrcForSubWeb;
                    MainNode.ChildNodes.Add(listNode);
                }
            }
        }

        /// <summary>
        /// Recursively adds the folders found below the given content node as children of the provided <see cref="TreeNode"/>
        /// </summary>
        public void IterateFolders(TreeNode MainNode, SpContentNode spContentNode, SpContentMetadata metadata, Guid farmId)
        {
            String imageSrcForFolder = SPUtility.GetServerRelativeUrlFromPrefixedUrl(Globals.GetRelativePath(FileResources.TREEVIEW_IMAGE_FOLDER_RELATIVE_URL));

            foreach (SpContentNode childContentNode in ApplicationModel.Instance.LoadNode(new LoadSpNodeOptions(spContentNode, metadata), farmId))
            {
                if ((childContentNode.Icon == ImageType.DocLibFolder) || (childContentNode.Icon == ImageType.Folder))
                {
                    TreeNode folderNode = new TreeNode(childContentNode.DisplayName);
                    folderNode.ImageUrl = imageSrcForFolder;
                    folderNode.PopulateOnDemand = true;
                    folderNode.SelectAction = TreeNodeSelectAction.SelectExpand;
                    MainNode.ChildNodes.Add(folderNode);

                    IterateListItems(folderNode, childContentNode, metadata, farmId);
                    IterateFolders(folderNode, childContentNode, metadata, farmId);
                }
            }
        }

        /// <summary>
        /// Adds the sites found below the given content node, together with their lists and folders, as children of the provided <see cref="TreeNode"/>
        /// </summary>
        public void IterateSites(TreeNode MainNode, SpContentNode spContentNode, SpContentMetadata metadata, Guid farmId)
        {
            String imageSrcForSite = SPUtility.GetServerRelativeUrlFromPrefixedUrl(Globals.GetRelativePath(FileResources.TREEVIEW_IMAGE_SITE_RELATIVE_URL));

            foreach (SpContentNode childContentNode in ApplicationModel.Instance.LoadNode(new LoadSpNodeOptions(spContentNode, metadata), farmId))
            {
                if ((childContentNode.Icon == ImageType.SiteCollection) || (childContentNode.Icon == ImageType.Site))
                {
                    TreeNode siteNode = new TreeNode(childContentNode.DisplayName);
                    siteNode.ImageUrl = imageSrcForSite;
                    siteNode.PopulateOnDemand = true;
                    siteNode.SelectAction = TreeNodeSelectAction.SelectExpand;
                    MainNode.ChildNodes.Add(siteNode);

                    IterateListItems(siteNode, childContentNode, metadata, farmId);
                    IterateFolders(siteNode, childContentNode, metadata, farmId);
                }
            }
        }

        /// <summary>
        /// Handles the <see cref="Button.Click"/> event of the SearchButton control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        protected void SearchButton_Click(object sender, EventArgs e)
        {
            try
            {
                String searchTerm = SearchCriteriaTextBox.Text.Trim();

                UlsOps.Log.WriteLog(LOG_CATEGORY, String.Format("Search initiated for user {0} on site collection {1}. Search term: '{2}'", LOG_SITE_USER, LOG_SITE_URL, searchTerm));

                if (searchTerm.Length > 0)
                {
                    DataTable resultsTable = null;
                    if (this.rbCdbBackupSet.Checked)
                    {
                        resultsTable = _mgmtService.ExecuteBackupSetSearchForCdb(searchTerm, DateRangeFilterPersisted.StartDate, 
                                                                            DateRangeFilterPersisted.EndDate, GetWebApplicationUrl());
                    }
                    else
                    {
                        resultsTable = _mgmtService.ExecuteBackupSetSearch(searchTerm, DateRangeFilterPersisted.StartDate,
                                                                           DateRangeFilterPersisted.EndDate,
                                                                           Request.Url.Authority);
                    }

                    _mgmtService.SendSSRTelemetry(SsrTelemetryFeature.FullTextSearch);

                    if (resultsTable == null)
                    {
                        UlsOps.Log.WriteLog(LOG_CATEGORY, String.Format("Null resultsTable returned during search for user {0} on site collection {1}", LOG_SITE_USER, LOG_SITE_URL), UlsLoggingSeverity.Error);
                        DisplayManagementServiceInteractionException();
                        return;
                    }

                    if (resultsTable.Rows.Count > 0)
                    {
                        UlsOps.Log.WriteLog(LOG_CATEGORY, String.Format("resultsTable returned during search for user {0} on site collection {1} contains {2} rows", LOG_SITE_USER, LOG_SITE_URL, resultsTable.Rows.Count.ToString()));

                        SearchResultsDataTablePersisted = resultsTable;
                        SearchResultsSortExpressionPersisted = ResultsDataColumns.ItemName.ToString();
                        SearchResultsSortDirectionPersisted = SortDirection.Ascending;
                        SearchResultsPageIndexPersisted = 0;

                        BindSearchResultsTable();

                        if (DateRangeFilterPersisted.StartDate == Globals.DATETIME_ALL_RESULTS_START)
                        {
                            // All Dates
                            SearchResultsGridLabel.Text = String.Format(Resources.CAPTION_SEARCH_RESULTS_ALL_GRID, SPHttpUtility.HtmlEncode(searchTerm));
                        }
                        else
                        {
                            // Single Date instead of a Range
                            SearchResultsGridLabel.Text = String.Format(Resources.CAPTION_SEARCH_RESULTS_GRID, SPHttpUtility.HtmlEncode(searchTerm), DateRangeFilterPersisted.StartDate.Date.ToLongDateString());
                        }

                        SearchResultsGrid.Visible = true;
                        SearchResultsGridLabel.Visible = true;
                    }
                    else
                    {
                        UlsOps.Log.WriteLog(LOG_CATEGORY, String.Format("resultsTable returned during search for user {0} on site collection {1} contains no results", LOG_SITE_USER, LOG_SITE_URL));

                        NoSearchResultsPanel.Visible = true;
                        SearchResultsDataTablePersisted = null;
                        SearchResultsGrid.Visible = false;
                        SearchResultsGridLabel.Visible = false;
                    }
                }
            }
            catch (Exception ex)
            {
                DisplayBlockingIssue(Resources.MSG_EX_CLICK_SEARCH, ex);
            }
        }

        /// <summary>
        /// Handles the <see cref="GridView.PageIndexChanging"/> event of the SearchResultsGrid control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Web.UI.WebControls.GridViewPageEventArgs"/> instance containing the event data.</param>
        protected void SearchResultsGrid_PageIndexChanging(object sender, GridViewPageEventArgs e)
        {
            try
            {
                UlsOps.Log.WriteLog(LOG_CATEGORY, String.Format("Search grid page changing for user {0} on site collection {1}. New page index: {2}", LOG_SITE_USER, LOG_SITE_URL, e.NewPageIndex.ToString()));

                SearchResultsPageIndexPersisted = e.NewPageIndex;
                BindSearchResultsTable();
            }
            catch (Exception ex)
            {
                DisplayBlockingIssue(Resources.MSG_EX_SEARCH_PAGING, ex);
            }
        }

        /// <summary>
        /// Handles the <see cref="GridView.RowDataBound"/> event of the SearchResultsGrid control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Web.UI.WebControls.GridViewRowEventArgs"/> instance containing the event data.</param>
        protected void SearchResultsGrid_RowDataBound(object sender, GridViewRowEventArgs e)
        {
            try
            {
                if (e.Row.RowType == DataControlRowType.DataRow)
                {
                    String downloadPageUrl;
                    SPUtility.DetermineRedirectUrl(FileResources.DOWNLOAD_PAGE_LAYOUTS_RELATIVE_URL, SPRedirectFlags.UseSource | SPRedirectFlags.RelativeToLayoutsPage, this.Context, String.Empty, out downloadPageUrl);

                    String downloadLinkImageSrc;
                    SPUtility.DetermineRedirectUrl(FileResources.DOWNLOAD_LINK_IMAGE_LAYOUTS_RELATIVE_URL, SPRedirectFlags.UseSource | SPRedirectFlags.RelativeToLayoutsPage, this.Context, String.Empty, out downloadLinkImageSrc);

                    String oversizeItemImageSrc;
                    SPUtility.DetermineRedirectUrl(FileResources.DOWNLOAD_OVERSIZE_IMAGE_LAYOUTS_RELATIVE_URL, SPRedirectFlags.UseSource | SPRedirectFlags.RelativeToLayoutsPage, this.Context, String.Empty, out oversizeItemImageSrc);

                    GridViewRow currentRow = e.Row;
                    DataRowView data = (DataRowView)currentRow.DataItem;

                    var queryParams = new Dictionary<string, string>();
                    queryParams.Add(ResultsDataColumns.FileName.ToString(), SPHttpUtility.UrlKeyValueEncode(data[ResultsDataColumns.FileName.ToString()].ToString()));
                    queryParams.Add(ResultsDataColumns.ItemId.ToString(), SPHttpUtility.UrlKeyValueEncode(data[ResultsDataColumns.ItemId.ToString()].ToString()));
                    queryParams.Add(ResultsDataColumns.Size.ToString(), SPHttpUtility.UrlKeyValueEncode(data[ResultsDataColumns.Size.ToString()].ToString()));
                    queryParams.Add(ResultsDataColumns.ContentType.ToString(), SPHttpUtility.UrlKeyValueEncode(data[ResultsDataColumns.ContentType.ToString()].ToString()));
                    queryParams.Add("StartDate", SPHttpUtility.UrlKeyValueEncode(DateRangeFilterPersisted.StartDate.ToString()));
                    queryParams.Add("EndDate", SPHttpUtility.UrlKeyValueEncode(DateRangeFilterPersisted.EndDate.ToString()));
                    if (rbCdbBackupSet.Checked)
                    {
                        queryParams.Add(ResultsDataColumns.ServidOut.ToString(), SPHttpUtility.UrlKeyValueEncode(data[ResultsDataColumns.ServidOut.ToString()].ToString()));
                        queryParams.Add(ResultsDataColumns.CvServIdIn.ToString(), SPHttpUtility.UrlKeyValueEncode(data[ResultsDataColumns.CvServIdIn.ToString()].ToString()));
                    }

                    String[] queryStringParams = queryParams.Keys.Select(key => String.Format("{0}={1}", SPHttpUtility.UrlKeyValueEncode(key), SPHttpUtility.UrlKeyValueEncode(queryParams[key]))).ToArray();

                    String queryString = "?" + String.Join("&", queryStringParams);
                    String preparedUrl = downloadPageUrl + queryString;

                    Object downloadLink = e.Row.FindControl("DownloadLink");
                    if (downloadLink != null)
                    {
                        if (Convert.ToBoolean(data[ResultsDataColumns.Oversize.ToString()].ToString()))
                        {
                            ((HyperLink)downloadLink).NavigateUrl = String.Empty;
                            ((HyperLink)downloadLink).ImageUrl = oversizeItemImageSrc;
                            ((HyperLink)downloadLink).ToolTip = Resources.CAPTION_OVERSIZE_ITEM;
                            ((HyperLink)downloadLink).Enabled = false;

                            foreach (Object control in currentRow.Controls)
                            {
                                ((WebControl)control).ForeColor = System.Drawing.Color.Maroon;
                            }
                        }
                        else
                        {
                            ((HyperLink)downloadLink).NavigateUrl = preparedUrl;
                            ((HyperLink)downloadLink).ImageUrl = downloadLinkImageSrc;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DisplayBlockingIssue(Resources.MSG_EX_SEARCH_ROW_BIND, ex);
            }
        }

        /// <summary>
        /// Handles the <see cref="GridView.Sorting"/> event of the SearchResultsGrid control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Web.UI.WebControls.GridViewSortEventArgs"/> instance containing the event data.</param>
        protected void SearchResultsGrid_Sorting(object sender, GridViewSortEventArgs e)
        {
            try
            {
                String sortExpression = e.SortExpression;
                if (sortExpression == SearchResultsSortExpressionPersisted)
                {
                    if (SearchResultsSortDirectionPersisted == SortDirection.Ascending)
                    {
                        SearchResultsSortDirectionPersisted = SortDirection.Descending;
                    }
                    else
                    {
                        SearchResultsSortDirectionPersisted = SortDirection.Ascending;
                    }
                }
                else
                {
                    SearchResultsSortDirectionPersisted = SortDirection.Ascending;
                }

                UlsOps.Log.WriteLog(LOG_CATEGORY, String.Format("Search grid sort changing for user {0} on site collection {1}. New sort column: {2}, Sort order: {3}", LOG_SITE_USER, LOG_SITE_URL, sortExpression, SearchResultsSortDirectionPersisted.ToString()));

                SearchResultsSortExpressionPersisted = sortExpression;
                BindSearchResultsTable();
            }
            catch (Exception ex)
            {
                DisplayBlockingIssue(Resources.MSG_EX_SEARCH_SORT, ex);
            }
        }

        /// <summary>
        /// Handles the <see cref="SelfServiceRecoveryPage.Load"/> event of the SelfServiceRestorePage control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        protected void Page_Load(object sender, EventArgs e)
        {
            // Check earlier whether the feature is active in the first place
            if (Globals.IsFeatureActiveOnCurrentSiteCollection(this.Site))
            {
                try
                {
                    if (Globals.IsSelfServiceRecoveryUser(SPContext.Current.Site.RootWeb.CurrentUser, this.Site))
                    {
                        NoSearchResultsPanel.Visible = false;

                        String preBlockingMessage = CheckForUIBlockingProblems();

                        if (preBlockingMessage == null)
                        {
                            // Provide references to required scripts
							ScriptLink.Register(this, "SPbu/jquery-1.7.1.min.js", false);
							ScriptLink.Register(this, "SPbu/jquery.simplemodal.1.4.2.min.js", false);
							ScriptLink.Register(this, "SPbu/SelfServiceRecoveryPageUIControlScript.js", false);

                            // Get resource paths for the modal animation systems on screen
                            String processAnimationImageUrl = SPUtility.GetServerRelativeUrlFromPrefixedUrl(Globals.GetRelativePath(FileResources.MODAL_DIALOG_WAIT_IMAGE_RELATIVE_URL));

                            // Assign resource paths to HTML elements
                            ModalImageDateDropDown.Src = processAnimationImageUrl;
                            ModalImageSearchButton.Src = processAnimationImageUrl;
                            ModalImageTreeViewNode.Src = processAnimationImageUrl;
                            ModalImageTypeBackupSet.Src = processAnimationImageUrl;

                            // Register CSS files
                            CssRegistration absoluteCssPath = new CssRegistration();
                            absoluteCssPath.Name = SPUtility.GetServerRelativeUrlFromPrefixedUrl(Globals.GetRelativePath(FileResources.CSS_GRIDSANDTREEVIEWS_LAYOUTS_RELATIVE_URL));
                            Controls.Add(absoluteCssPath);

                            CssRegistration absoluteCssPath2 = new CssRegistration();
                            absoluteCssPath2.Name = SPUtility.GetServerRelativeUrlFromPrefixedUrl(Globals.GetRelativePath(FileResources.CSS_SIMPLEMODAL_LAYOUTS_RELATIVE_URL));
                            Controls.Add(absoluteCssPath2);

                            // Wire up help system link
                            if (SelfServiceSettings.IsHelpLinkActive)
                            {
                                HelpHyperlink.NavigateUrl = SelfServiceSettings.HelpLinkUrl;
                                HelpHyperlink.Visible = true;
                            }

                            // Single time actions taken only when the first load has occurred
                            if (!IsPostBack)
                            {
                                DateFilterDropDown.Items.Add(Resources.COMBO_ITEM_SELECT_DATE_RANGE);

                                foreach (String comboItem in Globals.RECOVERY_DATE_RANGE_SELECTIONS)
                                {
                                    DateFilterDropDown.Items.Add(comboItem);
                                }

                                DateRangeFilter defaultRange = new DateRangeFilter();
                                defaultRange.StartDate = DateTime.Now.AddMonths(1);
                                defaultRange.EndDate = DateTime.Now.AddMonths(1);
                                DateRangeFilterPersisted = defaultRange;

                                AppropriateAccessPanel.Visible = true;
                                ExceptionPanel.Visible = false;
                            }

                            // Determine whether certain controls should be enabled or not (whether a date filter value has been established or not)
                            if (DateFilterDropDown.Text == Resources.COMBO_ITEM_SELECT_DATE_RANGE)
                            {
                                RecoveryModeOptionBrowse.Enabled = false;
                                RecoveryModeOptionSearch.Enabled = false;
                            }
                            else
                            {
                                RecoveryModeOptionBrowse.Enabled = true;
                                RecoveryModeOptionSearch.Enabled = true;
                            }
                        }
                        else
                        {
                            DisplayBlockingIssue(preBlockingMessage);
                        }
                    }
                    else
                    {
                        UlsOps.Log.WriteLog(LOG_CATEGORY, String.Format("User {0} is not authorized for self-service recovery on site collection {1}. Processing halted.", LOG_SITE_USER, LOG_SITE_URL), UlsLoggingSeverity.Error);
                        DisplayBlockingIssue(Resources.MSG_NOT_SELF_SERVICE_USER);
                    }
                }
                catch (Exception ex)
                {
                    DisplayBlockingIssue(Resources.MSG_EX_SELF_SERVICE_RECOVERY_ON_LOAD, ex);
                }
            }
            else
            {
                UlsOps.Log.WriteLog(LOG_CATEGORY, String.Format("Self-Service Recovery feature is not active on site collection {0}. Processing halted.", LOG_SITE_URL), UlsLoggingSeverity.Error);
                DisplayBlockingIssue(Resources.MSG_FEATURE_NOT_ACTIVE);
            }

        }

        /// <summary>
        /// Handles the <see cref="SelfServiceRecoveryPage.PreInit"/> event of the SelfServiceRestorePage control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        protected void Page_PreInit(object sender, EventArgs e)
        {
            try
            {
                UlsOps.Log.LoggingProductName = Resources.LOG_PRODUCT_NAME;
                UlsOps.Log.LoggingThreshold = SelfServiceSettings.UlsLoggingSeverity;																				  
                UlsOps.Log.WriteLog(LOG_CATEGORY, String.Format("SelfServiceRecoveryPage request started for user {0} on site collection {1}", LOG_SITE_USER, LOG_SITE_URL));
                UlsOps.Log.WriteLog(LOG_CATEGORY, String.Format("+ Begin SelfServiceRecoveryPage log marker: '{0}'. Associated log entries appear below.", LOG_MARKER));

                _mgmtService = new ManagementServiceInteractions(this.ViewState);
            }
            catch (Exception ex)
            {
                UlsOps.Log.WriteLog(LOG_CATEGORY, String.Format("Exception during Page_PreInit for user {0} on site collection {1}. Exception detail: {2}", LOG_SITE_USER, LOG_SITE_URL, ex.ToString()), UlsLoggingSeverity.Critical);
            }
        }

        /// <summary>
        /// Handles the <see cref="SelfServiceRecoveryPage.Unload"/> event of the SelfServiceRestorePage control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        protected void Page_Unload(object sender, EventArgs e)
        {
            try
            {
                UlsOps.Log.WriteLog(LOG_CATEGORY, String.Format("+ End SelfServiceRecoveryPage log marker: '{0}'. Associated log entries appear above.", LOG_MARKER));
            }
            catch (Exception ex)
            {
                UlsOps.Log.WriteLog(LOG_CATEGORY, String.Format("Exception during Page_Unload for user {0} on site collection {1}. Exception detail: {2}", LOG_SITE_USER, LOG_SITE_URL, ex.ToString()), UlsLoggingSeverity.Critical);
            }
        }

        /// <summary>
        /// Handles the <see cref="RadioButton.CheckedChanged"/> event of the RecoveryModeOptionBrowse control.
        /// Sends usage telemetry when the 'Browse' option has been selected
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        protected void rdoBtnHierarchy_CheckedChanged(object sender, EventArgs e)
        {
            if (this.RecoveryModeOptionBrowse.Checked)
            {
                _mgmtService.SendSSRTelemetry(SsrTelemetryFeature.BrowseHierarchical);
            }
        }

        #endregion

        #region Component Behavior

        /// <summary>
        /// Binds the data set as the source of the results for the BrowseContentsGrid GridView 
        /// /// </summary>
        private void BindBrowseContentsTable()
        {
            DataView sortedTable = new DataView(BrowseContentsDataTablePersisted);

            String sortOn;
            if (BrowseContentsSortDirectionPersisted == SortDirection.Ascending)
            {
                sortOn = String.Format("{0} ASC", BrowseContentsSortExpressionPersisted);

            }
            else
            {
                sortOn = String.Format("{0} DESC", BrowseContentsSortExpressionPersisted);
            }
            sortedTable.Sort = sortOn;

            BrowseContentsGrid.PageIndex = BrowseContentsPageIndexPersisted;
            BrowseContentsGrid.DataSource = sortedTable;
            BrowseContentsGrid.DataBind();
        }

        /// <summary>
        /// Binds the data set as the source of the results for the SearchResultsGrid GridView 
        /// </summary>
        private void BindSearchResultsTable()
        {
            DataView sortedTable = new DataView(SearchResultsDataTablePersisted);

            String sortOn;
            if (SearchResultsSortDirectionPersisted == SortDirection.Ascending)
            {
                sortOn = String.Format("{0} ASC", SearchResultsSortExpressionPersisted);

            }
            else
            {
                sortOn = String.Format("{0} DESC", SearchResultsSortExpressionPersisted);
            }
            sortedTable.Sort = sortOn;

            SearchResultsGrid.PageIndex = SearchResultsPageIndexPersisted;
            SearchResultsGrid.DataSource = sortedTable;
            SearchResultsGrid.DataBind();
        }
        
        /// <summary>
        /// Create a date filter which can be used to screen the query results based on the selection made in the date dropdown filter on the UI
        /// </summary>
        /// <returns>A <see cref="DateRangeFilter">date filter</see> to apply to the query</returns>
        private DateRangeFilter BuildDateFilterFromDropdownSelection()
        {
            DateRangeFilter returnFilter = new DateRangeFilter();
            String selectedDateRange = DateFilterDropDown.Text;

            // Set the outer end date limit to be today's date irregardless of which item is selected (end point should always "today")
            returnFilter.EndDate = DateTime.Today;

            if (selectedDateRange == Globals.RECOVERY_DATE_RANGE_SELECTIONS[0])
            {
                // 'Today' is calendar day and not 24 hour time period
                returnFilter.StartDate = new DateTime(returnFilter.EndDate.Year, returnFilter.EndDate.Month, returnFilter.EndDate.Day, 0, 0, 0);
            }
            else if (selectedDateRange == Globals.RECOVERY_DATE_RANGE_SELECTIONS[1])
            {
                returnFilter.StartDate = returnFilter.EndDate.Subtract(TimeSpan.FromDays(7));
            }
            else if (selectedDateRange == Globals.RECOVERY_DATE_RANGE_SELECTIONS[2])
            {
                returnFilter.StartDate = returnFilter.EndDate.Subtract(TimeSpan.FromDays(14));
            }
            else if (selectedDateRange == Globals.RECOVERY_DATE_RANGE_SELECTIONS[3])
            {
                returnFilter.StartDate = returnFilter.EndDate.Subtract(TimeSpan.FromDays(30));
            }
            else
            {
                returnFilter.StartDate = Globals.DATETIME_ALL_RESULTS_START;
            }

            return returnFilter;
        }

        /// <summary>
        /// Iteratively traverses through tree node parents looking for parents that may have lost all existing children nodes and updates their display state accordingly if so
        /// </summary>
        /// <param name="startingChildNode">The first child node to examine</param>
        private void CheckAndSetEmptyParentNodes(TreeNode startingChildNode)
        {
            if ((startingChildNode != null) && (startingChildNode.Depth != 0))
            {
                TreeNode parentNode = startingChildNode.Parent;

                if (!parentNode.ImageUrl.Contains(FileResources.TREEVIEW_FULL_IMAGE_MODIFIER))
                {
                    Boolean needToUpdateAppearance = true;
                    foreach (TreeNode child in parentNode.ChildNodes)
                    {
                        if (!child.ImageUrl.Contains(FileResources.TREEVIEW_EMPTY_IMAGE_MODIFIER))
                        {
                            needToUpdateAppearance = false;
                            break;
                        }
                    }

                    if (needToUpdateAppearance)
                    {
                        UpdateAppearanceOfNodeInTreeView(parentNode, BackupNodeContainerState.NoBackedUpChildren);
                        CheckAndSetEmptyParentNodes(parentNode);
                    }
                }
            }
        }

        /// <summary>
        /// Tests for various conditions that, if present, would prevent the user from being able to do self service recovery
        /// on the site collection
        /// </summary>
        /// <returns>Nothing if no conditions are detected.  Otherwise a message explaining what condition prevents the page
        /// from being used.</returns>
        /// 
        private String CheckForUIBlockingProblems()
        {
            String preBlockingMessage = null;

            Boolean problemsEncountered = false;

            Exception mgmtServiceCheckException;
            if (!_mgmtService.TestManagementServiceConnection(out mgmtServiceCheckException))
            {
                UlsOps.Log.WriteLog(LOG_CATEGORY, String.Format("TestManagementServiceConnection failed for user {0} on site collection {1}. Exception detail: {2}", LOG_SITE_USER, LOG_SITE_URL, mgmtServiceCheckException.ToString()), UlsLoggingSeverity.Error);
                preBlockingMessage = Resources.MSG_RECOVERY_MGMT_SVC_CONNECT;
                problemsEncountered = true;
            }

            Exception repoCheckException;
            if (!problemsEncountered && !_mgmtService.TestRepositoryConnection(out repoCheckException))
            {
                UlsOps.Log.WriteLog(LOG_CATEGORY, String.Format("TestRepositoryConnection failed for user {0} on site collection {1}. Exception detail: {2}", LOG_SITE_USER, LOG_SITE_URL, repoCheckException.ToString()), UlsLoggingSeverity.Error);
                preBlockingMessage = Resources.MSG_RECOVERY_REPOSITORY_CONNECT;
                problemsEncountered = true;
            }

            LicenseWarningType licenseCheckResult = LicenseWarningType.LicenseOK;
            if (!problemsEncountered && (preBlockingMessage == null) && !_mgmtService.TestForValidLicense(out licenseCheckResult))
            {
                UlsOps.Log.WriteLog(LOG_CATEGORY, String.Format("TestForValidLicense failed for user {0} on site collection {1}. License state: {2}", LOG_SITE_USER, LOG_SITE_URL, licenseCheckResult.ToString()), UlsLoggingSeverity.Error);
                preBlockingMessage = String.Format(Resources.MSG_RECOVERY_LICENSING, licenseCheckResult.ToString());
                problemsEncountered = true;
            }

            return preBlockingMessage;
        }

        /// <summary>
        /// Public overload for cases where a message is to be displayed, but the cause was not an exception, just an optional message
        /// </summary>
        /// <param name="message">A message to be displayed on the user interface for the user</param>
        private void DisplayBlockingIssue(String message)
        {
            DisplayBlockingIssue(message, null);
        }

        /// <summary>
        /// Public overload for cases where an exception has occurred and a message is to be displayed to describe the exception condition
        /// </summary>
        /// <param name="message">A message to be displayed on the user interface for the user</param>
        /// <param name="detail">The exception encountered that has caused the condition to be flagged</param>
        private void DisplayBlockingIssue(String message, Exception detail)
        {
            if ((detail != null) && (detail is System.Threading.ThreadAbortException))
            {
                UlsOps.Log.WriteLog(LOG_CATEGORY, String.Format("ThreadAbortException page being prepared and sent to user {0} on site collection {1}.", LOG_SITE_USER, LOG_SITE_URL), UlsLoggingSeverity.Error);

                StringBuilder preparedPage = new StringBuilder(Resources.HTML_THREADABORT_PAGE);

                // Present messages
                preparedPage.Replace("[[ERROR_MESSAGE]]", Resources.EX_THREADABORT_ERROR_MESSAGE);
                preparedPage.Replace("[[ERROR_TITLE]]", Resources.EX_THREADABORT_ERROR_TITLE);
                preparedPage.Replace("[[PAGE_TITLE]]", Resources.EX_THREADABORT_PAGE_TITLE);

                // Load messaging images
                String gradientImage = SPUtility.GetServerRelativeUrlFromPrefixedUrl(Globals.GetRelativePath(FileResources.THREADABORT_GRADIENT_RELATIVE_URL));
                String warningImage = SPUtility.GetServerRelativeUrlFromPrefixedUrl(Globals.GetRelativePath(FileResources.THREADABORT_IMAGE_RELATIVE_URL));
                preparedPage.Replace("[[ERROR_GRADIENT_URL]]", gradientImage);
                preparedPage.Replace("[[ERROR_IMAGE_URL]]", warningImage);

                preparedPage.Replace("[[LOG_MARKER]]", LOG_MARKER);

                // Embed exception
                preparedPage.Replace("[[EXCEPTION_DETAIL]]", detail.ToString());

                // Now send the message
                UlsOps.Log.WriteLog(LOG_CATEGORY, String.Format("Exception registered for user {0} on site collection {1}. Exception detail: {2}", LOG_SITE_USER, LOG_SITE_URL, detail.ToString()), UlsLoggingSeverity.Critical);

                Response.Write(preparedPage.ToString());
                Response.Flush();
                Response.End();
            }
            else
            {
                var logMessageForSupport = String.Format(Resources.MSG_LOGGING_TRACKING_GUID_LABEL, LOG_MARKER);
                ExceptionMessageGuid.Text = SPHttpUtility.HtmlEncode(logMessageForSupport);

                ExceptionMessageLabel.Text = SPHttpUtility.HtmlEncode(message);

                // Choose a random exception flaw image to show against the message (purely decorative)
                Random rng = new Random();
                int errorImageRngIndex = rng.Next(Globals.ERROR_FILES_AND_TITLES.Count);

                String errorImageFileName = Globals.ERROR_FILES_AND_TITLES.Keys.ElementAt(errorImageRngIndex);

                // Populate the page with the information
                String errorImageTitle = SPHttpUtility.HtmlEncode(Globals.ERROR_FILES_AND_TITLES.Values.ElementAt(errorImageRngIndex));
                String errorImageUrl = SPUtility.GetServerRelativeUrlFromPrefixedUrl(String.Format(FileResources.ERROR_FILE_RELATIVE_BASE_URL, errorImageFileName));
                ExceptionImage.ImageUrl = errorImageUrl;
                ExceptionImage.AlternateText = errorImageTitle;
                ExceptionTitleLabel.Text = errorImageTitle;

                if (detail == null)
                {
                    ExceptionDetailPanel.Visible = false;
                }
                else
                {
                    UlsOps.Log.WriteLog(LOG_CATEGORY, String.Format("Exception registered for user {0} on site collection {1}. Exception detail: {2}", LOG_SITE_USER, LOG_SITE_URL, detail.ToString()), UlsLoggingSeverity.Critical);

                    ExceptionDetailTextbox.Text = detail.ToString();
                    ExceptionDetailPanel.Visible = true;
                }

                AppropriateAccessPanel.Visible = false;
                ExceptionPanel.Visible = true;
            }
        }
        
        /// <summary>
        /// Calls the DisplayBlockingIssue() method with customized messages relating to exceptions related to backing store inconsistency
        /// </summary>
        private void DisplayManagementServiceInteractionException()
        {
            Exception problemDetails = _mgmtService.LastException;

            _mgmtService.ClearLastException();

            String message = Resources.MSG_MANAGEMENT_SVC_INTERACT_BASELINE;

            DisplayBlockingIssue(message, problemDetails);
        }

        /// <summary>
        /// Initializes/Reinitializes the Site Collection Browse TreeView control and sets all nodes to an initial display state.
        /// </summary>
        private void InitializeBrowseTreeView()
        {
            // Remove all treeview nodes first
            if (BrowseContentsTreeView.Nodes.Count > 0)
            {
                BrowseContentsTreeView.Nodes.RemoveAt(0);
            }

            // Rebind to an empty dataset
            BrowseContentsDataTablePersisted = _mgmtService.BuildEmptyResultsDataTable();
            BrowseContentsGrid.Visible = false;
            BrowseContentsGridLabel.Visible = false;

            // Present initial state with base child to root node to point toward
            TreeNode newBaseNode = new TreeNode(GetBaseUrl());
            newBaseNode.PopulateOnDemand = true;
            newBaseNode.ImageUrl = SPUtility.GetServerRelativeUrlFromPrefixedUrl(Globals.GetRelativePath(FileResources.TREEVIEW_IMAGE_SITE_RELATIVE_URL));
            newBaseNode.SelectAction = TreeNodeSelectAction.Expand;

            BrowseContentsTreeView.Nodes.Add(newBaseNode);
        }

        /// <summary>
        /// Obtains the correct base URL for the site collection based on the current request and its alternate mappings
        /// </summary>
        /// <returns>The site collection's appropriate base URL for the current request</returns>
        private String GetBaseUrl()
        {
            String currentSiteUrl = SPHttpUtility.HtmlEncode(this.Site.Url);

            // If the site URL is not the same as requested, and there are alternates on the web application look for a matching alternate
            // If a match is found, replace the base of the site URL with that value to ensure the fewest 301 relocations happening
            if (!currentSiteUrl.Contains(Request.Url.Authority))
            {
                foreach (SPAlternateUrl alternate in Site.WebApplication.AlternateUrls)
                {
                    if (currentSiteUrl.Contains(alternate.Uri.Authority))
                    {
                        currentSiteUrl = currentSiteUrl.Replace(alternate.Uri.Authority, Request.Url.Authority);
                        break;
                    }
                }
            }

            return currentSiteUrl;
        }

        private String GetWebApplicationUrl()
        {
            try
            {
                return SPContext.Current.Web.Site.WebApplication.GetResponseUri(SPUrlZone.Default).AbsoluteUri;
            }
            catch (Exception ex)
            {
                UlsOps.Log.WriteLog(LOG_CATEGORY,
                                    String.Format(
                                        "Exception - GetWebApplicationUrl: {0}", ex),
                                    UlsLoggingSeverity.Critical);

                // as a workaround fall back to first sites url
                return SPContext.Current.Web.Site.WebApplication.Sites[0].Url;
            }
        }

        /// <summary>
        /// Adds the nodes specified into the provided <see cref="TreeNode"/> object and customizes the display of the nodes based on the display information each has within it
        /// </summary>
        /// <param name="nodesToAttach">A list of nodes to attach to the TreeNode object</param>
        /// <param name="attachPoint">A TreeNode object that the nodes specified should be attached to as children</param>
        private void ProcessNodesIntoTreeView(List<BackupTreeNodeInfo> nodesToAttach, TreeNode attachPoint)
        {
            // Load and convert to server-relative URL in preparation for images on TreeView nodes
            String imageSrcForDocumentLibrary = SPUtility.GetServerRelativeUrlFromPrefixedUrl(Globals.GetRelativePath(FileResources.TREEVIEW_IMAGE_DOCLIBRARY_RELATIVE_URL));
            String imageSrcForDocumentLibraryOversize = SPUtility.GetServerRelativeUrlFromPrefixedUrl(Globals.GetRelativePath(FileResources.TREEVIEW_IMAGE_DOCLIBRARY_OVERSIZE_RELATIVE_URL));
            String imageSrcForFolder = SPUtility.GetServerRelativeUrlFromPrefixedUrl(Globals.GetRelativePath(FileResources.TREEVIEW_IMAGE_FOLDER_RELATIVE_URL));
            string imageSrcForSubWeb = SPUtility.GetServerRelativeUrlFromPrefixedUrl(Globals.GetRelativePath(FileResources.TREEVIEW_IMAGE_WEB_RELATIVE_URL));

            foreach (BackupTreeNodeInfo currentNode in nodesToAttach.Distinct(new BackupTreeNodeInfoComparer()))
            {
                // Some sites that have been dehydrated use two (or more) sites that contain the same display name for the node
                // Because that node is configured as one database it should be displayed as one node.  This loop detects that
                // condition and adjusts what content is attached to the node to get the same information from multiple sites (Microsoft.SharePoint.SPSite)
                List<BackupTreeNodeInfo> allMatchingNodes = nodesToAttach.Where(tln => ((tln.NodeName == currentNode.NodeName) && (tln.NodeType == currentNode.NodeType))).ToList();

                // Create a node display control
                TreeNode workingNode = new TreeNode(currentNode.NodeName);

                // Allow the system to realize the breadth of the primary key node data defined earlier and distinguish between nodes
                workingNode.Value = BackupTreeNodeInfo.GenerateCompactSerialString(allMatchingNodes);
                
                // Set all nodes to have initial links and behaviors (automatically change this after checking for population and child conditions)
                workingNode.SelectAction = TreeNodeSelectAction.SelectExpand;       

                // Determine the node control's display character based on the type of node it represents
                switch (currentNode.NodeType)
                {
                    case BackupNodeContainerTypes.Site:
                        workingNode.ImageUrl = imageSrcForSubWeb;
                        workingNode.PopulateOnDemand = true;
                        workingNode.SelectAction = TreeNodeSelectAction.SelectExpand;
                        break;
                    case BackupNodeContainerTypes.Folder:
                        workingNode.ImageUrl = imageSrcForFolder;
                        workingNode.PopulateOnDemand = true;
                        workingNode.SelectAction = TreeNodeSelectAction.SelectExpand; 
                        break;
                    // If the node requires authentication that the client does not have intentionally block them from being able to select the node
                    case BackupNodeContainerTypes.OversizeLibrary:
                        workingNode.ImageUrl = imageSrcForDocumentLibraryOversize;
                        workingNode.PopulateOnDemand = false;
                        workingNode.SelectAction = TreeNodeSelectAction.None;
                        workingNode.ToolTip = Resources.CAPTION_OVERSIZE_LIBRARY;
                        break;
                    case BackupNodeContainerTypes.DocumentLibrary:
                        workingNode.ImageUrl = imageSrcForDocumentLibrary;
                        workingNode.PopulateOnDemand = true;
                        workingNode.SelectAction = TreeNodeSelectAction.SelectExpand;
                        break;
                    default:
                        break;
                }

                attachPoint.ChildNodes.Add(workingNode);
            }
        }

        private void UpdateAppearanceOfNodeInTreeView(TreeNode targetNode, BackupNodeContainerState newState)
        {
            if (targetNode != null)
            {
                if ((newState == BackupNodeContainerState.NoBackedUpChildren) && !targetNode.ImageUrl.Contains(FileResources.TREEVIEW_EMPTY_IMAGE_MODIFIER))
                {
                    String originalName = targetNode.ImageUrl;
                    targetNode.ImageUrl = originalName.Insert(originalName.Length - 4, FileResources.TREEVIEW_EMPTY_IMAGE_MODIFIER);
                }
                else if ((newState == BackupNodeContainerState.HasBackedUpChildren) && !targetNode.ImageUrl.Contains(FileResources.TREEVIEW_FULL_IMAGE_MODIFIER))
                {
                    String originalName = targetNode.ImageUrl;
                    targetNode.ImageUrl = originalName.Insert(originalName.Length - 4, FileResources.TREEVIEW_FULL_IMAGE_MODIFIER);
                }
            }
        }

        #endregion

        #region Persisted values

        /// <summary>
        /// Property-backed support variable which allows for persisting the results for the Browse functionality against the web site page association
        /// </summary>
        private DataTable BrowseContentsDataTablePersisted
        {
            get { return (DataTable)ViewState["BrowseContentsDataTablePersisted"]; }
            set { ViewState["BrowseContentsDataTablePersisted"] = value; }

        }

        /// <summary>
        /// Property-backed support variable which allows for persisting the page index for the last accessed index for the results grid against the web site page association
        /// </summary>
        private int BrowseContentsPageIndexPersisted
        {
            get { return (int)ViewState["BrowseContentsPageIndexPersisted"]; }
            set { ViewState["BrowseContentsPageIndexPersisted"] = value; }
        }

        /// <summary>
        /// Property-backed support variable which allows for persisting the sort direction for the results' grid sorting control against the web site page association
        /// </summary>
        private SortDirection BrowseContentsSortDirectionPersisted
        {
            get { return (SortDirection)ViewState["BrowseContentsSortDirectionPersisted"]; }
            set { ViewState["BrowseContentsSortDirectionPersisted"] = value; }
        }

        /// <summary>
        /// Property-backed support variable which allows for persisting the last sort expression for the results' grid against the web site page association
        /// </summary>
        private String BrowseContentsSortExpressionPersisted
        {
            get { return (String)ViewState["BrowseContentsSortExpressionPersisted"]; }
            set { ViewState["BrowseContentsSortExpressionPersisted"] = value; }
        }

        /// <summary>
        /// Property-backed support variable which allows for persisting the last applied date filter against the web site page association
        /// </summary>
        private DateRangeFilter DateRangeFilterPersisted
        {
            get { return (DateRangeFilter)ViewState["DateRangeFilterPersisted"]; }
            set { ViewState["DateRangeFilterPersisted"] = value; }
        }

        /// <summary>
        /// Property-backed support variable which allows for persisting the results for the Search functionality against the web site page association
        /// </summary>
        private DataTable SearchResultsDataTablePersisted
        {
            get { return (DataTable)ViewState["SearchResultsDataTablePersisted"]; }
            set { ViewState["SearchResultsDataTablePersisted"] = value; }

        }

        /// <summary>
        /// Property-backed support variable which allows for persisting the page index for the last accessed index for the results grid against the web site page association
        /// </summary>
        private int SearchResultsPageIndexPersisted
        {
            get { return (int)ViewState["SearchResultsPageIndexPersisted"]; }
            set { ViewState["SearchResultsPageIndexPersisted"] = value; }
        }

        /// <summary>
        /// Property-backed support variable which allows for persisting the sort direction for the results' grid sorting control against the web site page association
        /// </summary>
        private SortDirection SearchResultsSortDirectionPersisted
        {
            get { return (SortDirection)ViewState["SearchResultsSortDirectionPersisted"]; }
            set { ViewState["SearchResultsSortDirectionPersisted"] = value; }
        }

        /// <summary>
        /// Property-backed support variable which allows for persisting the last sort expression for the results' grid against the web site page association
        /// </summary>
        private String SearchResultsSortExpressionPersisted
        {
            get { return (String)ViewState["SearchResultsSortExpressionPersisted"]; }
            set { ViewState["SearchResultsSortExpressionPersisted"] = value; }
        }

        #endregion
    }
}
