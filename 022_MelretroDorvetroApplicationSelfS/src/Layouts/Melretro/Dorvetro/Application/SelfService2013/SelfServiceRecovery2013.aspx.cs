using System;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.UI;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint.Utilities;
using Melretro.Dorvetro.Application.SelfServiceCommon;
using Melretro.Dorvetro.Application.SelfServiceCommon.Properties;
using Melretro.Dorvetro.Application.ManagementModels;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.ContentDB;
using Melretro.Dorvetro.Shared.SelfService;

namespace Melretro.Dorvetro.Application.SelfService2013.Layouts.Melretro.Dorvetro.Application.SelfService2013
{
	/// <summary>
	/// Backing code-behind that implements dynamic behavior of the self-service recovery UI.
	/// </summary>
	public class SelfServiceRecovery2013 : LayoutsPageBase
	{
		private static IUlsTraceLogger UlsLog { get { return UlsOps.Log; } }

		#region Page controls.

		protected System.Web.UI.WebControls.Panel AppropriateAccessPanel;
		protected System.Web.UI.WebControls.GridView BrowseContentsGrid;
		protected System.Web.UI.WebControls.Label BrowseContentsGridLabel;
		protected HtmlTable BrowseContentsTable;
		protected System.Web.UI.WebControls.TreeView BrowseContentsTreeView;
		protected HtmlInputHidden BrowseContentsTreeViewSelectedNode;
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
		protected HtmlImage ModalImageDateDropDown;
		protected HtmlImage ModalImageSearchButton;
		protected HtmlImage ModalImageTypeBackupSet;
		protected HtmlImage ModalImageTreeViewNode;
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
		protected HtmlTable SearchResultsTable;
		protected UserControl TypeOfBackupSetForm;
		protected UserControl DateFilterFormSection;
		protected UserControl DateFilterSection;
		protected UserControl RecoveryModeSection;
		protected UserControl SearchFilterFormSection;
		protected UserControl SearchFilterSection;
		protected HtmlTableRow SearchResultsRow;
		protected HtmlTableCell SearchResultsCell;
		protected HtmlTable BrowseContentsTable1;
		protected HtmlTableRow BrowseContentsRow;
		protected HtmlTableCell BrowseContentsCell;
		protected HtmlTable BrowseSeparatorTable;
		protected HtmlTable BrowseContentsTable2;
		protected HtmlTableRow BrowseGridRow;
		protected HtmlTableCell BrowseGridCell;
		protected UserControl ButtonSection;
		protected FormDigest FormDigest;

		#endregion

		/// <summary>
		/// Log category for internal messages related to self-service recovery operations.
		/// </summary>
		private readonly string LOG_CATEGORY = "SelfServiceRecoveryPage";
		/// <summary>
		/// Log marker to use for all internal self-service recovery log messages for this session.
		/// </summary>
		private readonly string LOG_MARKER = Guid.NewGuid().ToString();
		/// <summary>
		/// Captured URL of the current site, for use in internal messages related to self-service recovery operations.
		/// </summary>
		private readonly string LOG_SITE_URL = SPContext.Current.Site.Url.ToString();
		/// <summary>
		/// Captured user login name, for use in internal messages related to self-service recovery operations.
		/// </summary>
		private readonly string LOG_SITE_USER = SPContext.Current.Site.RootWeb.CurrentUser.LoginName;

		/// <summary>
		/// Instance of the management services interactions object to use throughout this session.
		/// </summary>
		private ManagementServiceInteractions _mgmtService;

		#region Properties preserved on the page.

		private DataTable BrowseContentsDataTablePersisted
		{
			get { return (DataTable)ViewState["BrowseContentsDataTablePersisted"]; }
			set { ViewState["BrowseContentsDataTablePersisted"] = value; }
		}
		private int BrowseContentsPageIndexPersisted
		{
			get { return (int)ViewState["BrowseContentsPageIndexPersisted"]; }
			set { ViewState["BrowseContentsPageIndexPersisted"] = value; }
		}
		private SortDirection BrowseContentsSortDirectionPersisted
		{
			get { return (SortDirection)ViewState["BrowseContentsSortDirectionPersisted"]; }
			set { ViewState["BrowseContentsSortDirectionPersisted"] = value; }
		}
		private string BrowseContentsSortExpressionPersisted
		{
			get { return (string)ViewState["BrowseContentsSortExpressionPersisted"]; }
			set { ViewState["BrowseContentsSortExpressionPersisted"] = value; }
		}
		private DateRangeFilter DateRangeFilterPersisted
		{
			get { return (DateRangeFilter)ViewState["DateRangeFilterPersisted"]; }
			set { ViewState["DateRangeFilterPersisted"] = value; }
		}
		private DataTable SearchResultsDataTablePersisted
		{
			get { return (DataTable)ViewState["SearchResultsDataTablePersisted"]; }
			set { ViewState["SearchResultsDataTablePersisted"] = value; }
		}
		private int SearchResultsPageIndexPersisted
		{
			get { return (int)ViewState["SearchResultsPageIndexPersisted"]; }
			set { ViewState["SearchResultsPageIndexPersisted"] = value; }
		}
		private SortDirection SearchResultsSortDirectionPersisted
		{
			get { return (SortDirection)ViewState["SearchResultsSortDirectionPersisted"]; }
			set { ViewState["SearchResultsSortDirectionPersisted"] = value; }
		}
		private string SearchResultsSortExpressionPersisted
		{
			get { return (string)ViewState["SearchResultsSortExpressionPersisted"]; }
			set { ViewState["SearchResultsSortExpressionPersisted"] = value; }
		}

		#endregion

		#region Event handlers for user control events.

		/// <summary>
		/// Paging changed event handler for the browsing results grid.
		/// </summary>
		/// <param name="sender">Object that raised the event.</param>
		/// <param name="e">Event arguments.</param>
		protected void BrowseContentsGrid_PageIndexChanging(object sender, GridViewPageEventArgs e)
		{
			try
			{
				UlsLog.WriteLog(LOG_CATEGORY, string.Format("Browse grid page changing for user {0} on site collection {1}. New page index: {2}", LOG_SITE_USER, LOG_SITE_URL, e.NewPageIndex), UlsLoggingSeverity.Verbose);
				BrowseContentsPageIndexPersisted = e.NewPageIndex;
				BindBrowseContentsTable();
			}
			catch (Exception ex)
			{
				DisplayBlockingIssue(Resources.MSG_EX_BROWSE_PAGING, ex);
			}
		}

		/// <summary>
		/// Row binding event handler for the browsing results grid.
		/// </summary>
		/// <param name="sender">Object that raised the event.</param>
		/// <param name="e">Event arguments.</param>
		protected void BrowseContentsGrid_RowDataBound(object sender, GridViewRowEventArgs e)
		{
			try
			{
				if (e.Row.RowType == DataControlRowType.DataRow)
				{
					string downloadPage;
					SPUtility.DetermineRedirectUrl(FileResources.DOWNLOAD_PAGE_LAYOUTS_RELATIVE_URL_2013, SPRedirectFlags.RelativeToLayoutsPage | SPRedirectFlags.CheckUrl, Context, String.Empty, out downloadPage);

					string downloadLinkImagePath;
					SPUtility.DetermineRedirectUrl(FileResources.DOWNLOAD_LINK_IMAGE_LAYOUTS_RELATIVE_URL, SPRedirectFlags.RelativeToLayoutsPage | SPRedirectFlags.CheckUrl, Context, String.Empty, out downloadLinkImagePath);

					string oversizeImagePath;
					SPUtility.DetermineRedirectUrl(FileResources.DOWNLOAD_OVERSIZE_IMAGE_LAYOUTS_RELATIVE_URL, SPRedirectFlags.RelativeToLayoutsPage | SPRedirectFlags.CheckUrl, Context, String.Empty, out oversizeImagePath);

					GridViewRow dataRow = e.Row;
					DataRowView dataRowView = (DataRowView)dataRow.DataItem;

					var queryParams = new Dictionary<string, string>();
					queryParams.Add(ResultsDataColumns.FILENAME.ToString(), SPHttpUtility.UrlKeyValueEncode(dataRowView[ResultsDataColumns.FILENAME.ToString()].ToString()));
					queryParams.Add(ResultsDataColumns.SOURCE_URL.ToString(), SPHttpUtility.UrlKeyValueEncode(dataRowView[ResultsDataColumns.SOURCE_URL.ToString()].ToString()));
					queryParams.Add(ResultsDataColumns.TARGET_URL.ToString(), SPHttpUtility.UrlKeyValueEncode(dataRowView[ResultsDataColumns.TARGET_URL.ToString()].ToString()));
					queryParams.Add(ResultsDataColumns.STORAGE_ID.ToString(), SPHttpUtility.UrlKeyValueEncode(dataRowView[ResultsDataColumns.STORAGE_ID.ToString()].ToString()));
					queryParams.Add("StartDate", SPHttpUtility.UrlKeyValueEncode(DateRangeFilterPersisted.StartDate.ToString()));
					queryParams.Add("EndDate", SPHttpUtility.UrlKeyValueEncode(DateRangeFilterPersisted.EndDate.ToString()));

					if (rbCdbBackupSet.Checked)
					{
						queryParams.Add(ResultsDataColumns.BACKUP_JOB_ID.ToString(), SPHttpUtility.UrlKeyValueEncode(dataRowView[ResultsDataColumns.BACKUP_JOB_ID.ToString()].ToString()));
						queryParams.Add(ResultsDataColumns.BACKUP_JOB_RUN_SEQUENCE.ToString(), SPHttpUtility.UrlKeyValueEncode(dataRowView[ResultsDataColumns.BACKUP_JOB_RUN_SEQUENCE.ToString()].ToString()));
					}

					var queryStringParams = queryParams.Keys.Select((key) =>
					                                                string.Format("{0}={1}",
					                                                              SPHttpUtility.UrlKeyValueEncode(key),
					                                                              SPHttpUtility.UrlKeyValueEncode(queryParams[key]))).ToArray();
					string encodedQueryString = "?" + string.Join("&", queryStringParams);
					string destinationString = downloadPage + encodedQueryString;

					var downloadLink = (HyperLink)dataRow.FindControl("DownloadLink");
					if (downloadLink != null)
					{
						//Disable the download link if the filename is too long.
						if (Convert.ToBoolean(dataRowView[ResultsDataColumns.FILENAME_IS_TOO_LONG.ToString()].ToString()))
						{
							downloadLink.NavigateUrl = string.Empty;
							downloadLink.ImageUrl = oversizeImagePath;
							downloadLink.ToolTip = Resources.CAPTION_OVERSIZE_ITEM;
							downloadLink.Enabled = false;

							foreach (Control c in dataRow.Controls)
							{
								((WebControl)c).ForeColor = System.Drawing.Color.Maroon;
							}
						}
						else
						{
							downloadLink.NavigateUrl = destinationString;
							downloadLink.ImageUrl = downloadLinkImagePath;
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
		/// Column sort event handler for the browsing results grid.
		/// </summary>
		/// <param name="sender">Object that raised the event.</param>
		/// <param name="e">Event arguments.</param>
		protected void BrowseContentsGrid_Sorting(object sender, GridViewSortEventArgs e)
		{
			try
			{
				string newSortExpression = e.SortExpression;

				//Flip the sort direction if the user is resorting on the column they selected last time.
				if (newSortExpression == BrowseContentsSortExpressionPersisted)
				{
					BrowseContentsSortDirectionPersisted = (BrowseContentsSortDirectionPersisted == SortDirection.Ascending)
					                                       	? SortDirection.Descending
					                                       	: SortDirection.Ascending;
				}
				else
				{
					BrowseContentsSortDirectionPersisted = SortDirection.Ascending;
				}

				UlsLog.WriteLog(LOG_CATEGORY, string.Format("Browse grid sort changing for user {0} on site collection {1}. New sort column: {2}, Sort order: {3}", LOG_SITE_USER, LOG_SITE_URL, newSortExpression, BrowseContentsSortDirectionPersisted.ToString()), UlsLoggingSeverity.Verbose);
				BrowseContentsSortExpressionPersisted = newSortExpression;
				BindBrowseContentsTable();
			}
			catch (Exception ex)
			{
				DisplayBlockingIssue(Resources.MSG_EX_BROWSE_SORT, ex);
			}
		}

		/// <summary>
		/// Selection change event handler for the browsing TreeView control.
		/// </summary>
		/// <param name="sender">Object that raised the event.</param>
		/// <param name="e">Event arguments.</param>
		protected void BrowseContentsTreeView_SelectedNodeChanged(object sender, EventArgs e)
		{
			try
			{
				UlsLog.WriteLog(LOG_CATEGORY, string.Format("Browse TreeView selection changed for user {0} on site collection {1}. New selected node name: {2}, Selected node value: {3}", LOG_SITE_USER, LOG_SITE_URL, BrowseContentsTreeView.SelectedNode.Text, BrowseContentsTreeView.SelectedValue), UlsLoggingSeverity.Verbose);

				NoBrowseResultsPanel.Visible = false;
				var selectedTreeNodeIdCollection = BackupTreeNodeInfo.ParseCompactSerialString(BrowseContentsTreeView.SelectedValue);
				var resultsTable = (rbCdbBackupSet.Checked)
				                  	? _mgmtService.ExecuteBrowseLookupForCdb(selectedTreeNodeIdCollection, DateRangeFilterPersisted.StartDate, DateRangeFilterPersisted.EndDate)
				                  	: _mgmtService.ExecuteBrowseLookup(selectedTreeNodeIdCollection, DateRangeFilterPersisted.StartDate, DateRangeFilterPersisted.EndDate);

				if (resultsTable == null)
				{
					UlsLog.WriteLog(LOG_CATEGORY, string.Format("Null resultsTable returned during node selection for user {0} on site collection {1}", LOG_SITE_USER, LOG_SITE_URL), UlsLoggingSeverity.Error);
					DisplayManagementServiceInteractionException();
					return;
				}
				else
				{
					if (resultsTable.Rows.Count > 0)
					{
						UlsLog.WriteLog(LOG_CATEGORY, string.Format("resultsTable returned during node selection for user {0} on site collection {1} contains {2} rows", LOG_SITE_USER, LOG_SITE_URL, resultsTable.Rows.Count), UlsLoggingSeverity.Verbose);

						BrowseContentsDataTablePersisted = resultsTable;

						BrowseContentsSortExpressionPersisted = ResultsDataColumns.FILENAME.ToString();
						BrowseContentsSortDirectionPersisted = SortDirection.Ascending;
						BrowseContentsPageIndexPersisted = 0;

						BindBrowseContentsTable();

						string sourceDisplay = (rbCdbBackupSet.Checked)
												? _mgmtService.GetAbsoluteUrlPathToNodeForCdb(selectedTreeNodeIdCollection[0], Request.Url.Authority)
												: _mgmtService.GetAbsoluteUrlPathToNode(selectedTreeNodeIdCollection[0], Request.Url.Authority);

						BrowseContentsGridLabel.Text = string.Format(Resources.CAPTION_BROWSE_RESULTS_GRID, sourceDisplay);

						BrowseContentsGrid.Visible = true;
						BrowseContentsGridLabel.Visible = true;
						UpdateAppearanceOfNodeInTreeView(BrowseContentsTreeView.SelectedNode, BackupNodeContainerState.Full);
					}
					else
					{
						UlsLog.WriteLog(LOG_CATEGORY, string.Format("resultsTable returned during node selection for user {0} on site collection {1} contains no rows", LOG_SITE_USER, LOG_SITE_URL), UlsLoggingSeverity.Verbose);

						BrowseContentsDataTablePersisted = null;

						BrowseContentsGridLabel.Text = string.Empty;
						BrowseContentsGrid.Visible = false;
						BrowseContentsGridLabel.Visible = false;
						NoBrowseResultsPanel.Visible = true;

						if (BrowseContentsTreeView.SelectedNode.ChildNodes.Count == 0)
						{
							UpdateAppearanceOfNodeInTreeView(BrowseContentsTreeView.SelectedNode, BackupNodeContainerState.Empty);
							CheckAndSetEmptyParentNodes(BrowseContentsTreeView.SelectedNode);
						}
					}
				}

				if (BrowseContentsTreeView.SelectedNode == null || string.IsNullOrEmpty(BrowseContentsTreeView.SelectedNode.Value))
				{
					BrowseContentsTreeViewSelectedNode.Value = string.Empty;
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
		/// Node population event handler for the browsing TreeView control.
		/// </summary>
		/// <param name="sender">Object that raised the event.</param>
		/// <param name="e">Event arguments.</param>
		protected void BrowseContentsTreeView_TreeNodePopulate(object sender, TreeNodeEventArgs e)
		{
			try
			{
				if (e.Node.Depth == 0)
				{
					UlsLog.WriteLog(LOG_CATEGORY, string.Format("Top-level TreeView node population taking place for user {0} on site collection {1}", LOG_SITE_USER, LOG_SITE_URL), UlsLoggingSeverity.Verbose);

					//Generate nodes according to the specified date range filter.
					var nodesToAttach = _mgmtService.GetTopLevelSiteCollectionNodes(DateRangeFilterPersisted.StartDate, DateRangeFilterPersisted.EndDate);
					if (nodesToAttach != null)
					{
						if (nodesToAttach.Count > 0)
						{
							UlsLog.WriteLog(LOG_CATEGORY, string.Format("Top-level TreeView nodes retrieved for user {0} on site collection {1}. Node count: {2}", LOG_SITE_USER, LOG_SITE_URL, nodesToAttach.Count), UlsLoggingSeverity.Verbose);
							ProcessNodesIntoTreeView(nodesToAttach, e.Node);
						}
						else
						{
							UlsLog.WriteLog(LOG_CATEGORY, string.Format("No top-level TreeView nodes found for user {0} on site collection {1}", LOG_SITE_USER, LOG_SITE_URL), UlsLoggingSeverity.Verbose);

							UpdateAppearanceOfNodeInTreeView(e.Node, BackupNodeContainerState.Empty);

							//NOTE: Branches from the top level nodes generated by the method above all already contain leaf nodes, so it is likely
							//      not necessary to call the method above to remove all child nodes.
							e.Node.Expanded = true;
						}
					}
					else
					{
						UlsLog.WriteLog(LOG_CATEGORY, string.Format("Null reference for top-level TreeView nodes returned for user {0} on site collection {1}", LOG_SITE_USER, LOG_SITE_URL), UlsLoggingSeverity.Warning);
					}
				}
				else
				{
					UlsLog.WriteLog(LOG_CATEGORY, string.Format("TreeView node population taking place for user {0} on site collection {1}. Node depth: {2}", LOG_SITE_USER, LOG_SITE_URL, e.Node.Depth), UlsLoggingSeverity.Verbose);

					//Generate child nodes according to the specified date range filter.
					var parentNodeId = BackupTreeNodeInfo.ParseCompactSerialString(e.Node.Value);
					var nodesToAttach = _mgmtService.GetChildSiteCollectionNodes(parentNodeId);
					if (nodesToAttach != null)
					{
						if (nodesToAttach.Count > 0)
						{
							UlsLog.WriteLog(LOG_CATEGORY, string.Format("TreeView child nodes retrieved for user {0} on site collection {1}. Child node count: {2}", LOG_SITE_USER, LOG_SITE_URL, nodesToAttach.Count), UlsLoggingSeverity.Verbose);
							ProcessNodesIntoTreeView(nodesToAttach, e.Node);
						}
						else
						{
							UlsLog.WriteLog(LOG_CATEGORY, string.Format("No TreeView child nodes found for user {0} on site collection {1}", LOG_SITE_USER, LOG_SITE_URL), UlsLoggingSeverity.Verbose);
						}

						//Perform logical continuation after capturing possible child nodes - select this node for use in results population (because the child level population
						//did not occur in response to a selection event), and send the event through to the node selected code to populate the results panel.
						e.Node.Select();
						BrowseContentsTreeView_SelectedNodeChanged(sender, e);
					}
					else
					{
						UlsLog.WriteLog(LOG_CATEGORY, string.Format("Null reference for TreeView child nodes returned for user {0} on site collection {1}", LOG_SITE_USER, LOG_SITE_URL), UlsLoggingSeverity.Warning);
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
				if (e.Node.Depth == 0)
				{
					UlsLog.WriteLog(LOG_CATEGORY, string.Format("Top-level TreeView node population taking place for user {0} on site collection {1}", LOG_SITE_USER, LOG_SITE_URL), UlsLoggingSeverity.Verbose);

					//Generate nodes according to the specified date range filter.
					var nodesToAttach = _mgmtService.GetTopLelvelSiteCollectionsFromCdb(DateRangeFilterPersisted.StartDate, DateRangeFilterPersisted.EndDate, GetWebApplicationUrl());
					if (nodesToAttach != null)
					{
						if (nodesToAttach.Count > 0)
						{
							UlsLog.WriteLog(LOG_CATEGORY, string.Format("TreeNodePopulateFromCdb - Top-level TreeView nodes retrieved for user {0} on site collection {1}. Node count: {2}", LOG_SITE_USER, LOG_SITE_URL, nodesToAttach.Count), UlsLoggingSeverity.Warning);
							ProcessCdbNodesIntoTreeView(nodesToAttach, e.Node);
						}
						else
						{
							UlsLog.WriteLog(LOG_CATEGORY, string.Format("TreeNodePopulateFromCdb - No top-level TreeView nodes found for user {0} on site collection {1}", LOG_SITE_USER, LOG_SITE_URL), UlsLoggingSeverity.Warning);

							UpdateAppearanceOfNodeInTreeView(e.Node, BackupNodeContainerState.Empty);

							//NOTE: Branches from the top level nodes generated by the method above all already contain leaf nodes, so it is likely
							//      not necessary to call the method above to remove all child nodes.
							e.Node.Expanded = true;
						}
					}
					else
					{
						UlsLog.WriteLog(LOG_CATEGORY, string.Format("TreeNodePopulateFromCdb - Null reference for top-level TreeView nodes returned for user {0} on site collection {1}", LOG_SITE_USER, LOG_SITE_URL), UlsLoggingSeverity.Warning);
					}
				}
				else
				{
					UlsLog.WriteLog(LOG_CATEGORY, string.Format("TreeNodePopulateFromCdb - TreeView node population taking place for user {0} on site collection {1}. Node depth: {2}", LOG_SITE_USER, LOG_SITE_URL, e.Node.Depth), UlsLoggingSeverity.Verbose);

					//Generate child nodes according to the specified date range filter.
					var parentNodeId = BackupTreeNodeInfo.ParseCompactSerialString(e.Node.Value);

					var nodesToAttach = _mgmtService.GetChildSiteCollectionNodesFromCdb(parentNodeId);
					if (nodesToAttach != null)
					{
						if (nodesToAttach.Count > 0)
						{
							UlsLog.WriteLog(LOG_CATEGORY, string.Format("TreeNodePopulateFromCdb - TreeView child nodes retrieved for user {0} on site collection {1}. Child node count: {2}", LOG_SITE_USER, LOG_SITE_URL, nodesToAttach.Count), UlsLoggingSeverity.Warning);
							ProcessCdbNodesIntoTreeView(nodesToAttach, e.Node);
						}
						else
						{
							UlsLog.WriteLog(LOG_CATEGORY, string.Format("TreeNodePopulateFromCdb - No TreeView child nodes found for user {0} on site collection {1}", LOG_SITE_USER, LOG_SITE_URL), UlsLoggingSeverity.Warning);
						}

						//Perform logical continuation after capturing possible child nodes - select this node for use in results population (because the child level population
						//did not occur in response to a selection event), and send the event through to the node selected code to populate the results panel.
						e.Node.Select();
						BrowseContentsTreeView_SelectedNodeChanged(sender, e);
					}
					else
					{
						UlsLog.WriteLog(LOG_CATEGORY, string.Format("TreeNodePopulateFromCdb - Null reference for TreeView child nodes returned for user {0} on site collection {1}", LOG_SITE_USER, LOG_SITE_URL), UlsLoggingSeverity.Warning);
					}
				}
			}
			catch (Exception ex)
			{
				DisplayBlockingIssue(Resources.MSG_EX_BROWSE_NODE_POPULATE, ex);
			}
		}

		/// <summary>
		/// Cancel button handler, returns user to settings area when they don't wish to perform a recovery.
		/// </summary>
		/// <param name="sender">Object that raised the event.</param>
		/// <param name="e">Event arguments.</param>
		protected void CancelButton_Click(object sender, EventArgs e)
		{
			try
			{
				SPUtility.Redirect("settings.aspx", SPRedirectFlags.RelativeToLayoutsPage | SPRedirectFlags.CheckUrl, HttpContext.Current);
			}
			catch (ThreadAbortException)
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
			if (rbCdbBackupSet.Checked)
			{
				this.BrowseContentsTreeView_TreeNodePopulateFromCdb(sender, e);
			}
			if (rbOldBackupSet.Checked)
			{
				this.BrowseContentsTreeView_TreeNodePopulate(sender, e);
			}
		}

		/// <summary>
		/// Index changed event handler for date filter selector control.
		/// </summary>
		/// <param name="sender">Object that raised the event.</param>
		/// <param name="e">Event arguments.</param>
		protected void DateFilterDropDown_SelectedIndexChanged(object sender, EventArgs e)
		{
			try
			{
				var filterForThisSelection = BuildDateFilterFromDropdownSelection();
				DateRangeFilterPersisted = filterForThisSelection;

				UlsLog.WriteLog(LOG_CATEGORY, string.Format("Selected data range changed for user {0} on site collection {1}. Date range start: {2}, Date Range end: {3}", LOG_SITE_USER, LOG_SITE_URL, filterForThisSelection.StartDate.ToString(), filterForThisSelection.EndDate.ToString()), UlsLoggingSeverity.Verbose);

				//Perform population of top-level nodes based on the date range selected, and erase any old content.
				InitializeBrowseTreeView();

				//Kickstart the node population process for the newly reset tree, regardless of actual size of the range filter.
				BrowseContentsTreeView_Population(sender, new TreeNodeEventArgs(BrowseContentsTreeView.Nodes[0]));

				SearchResultsDataTablePersisted = null;
				SearchResultsGrid.Visible = false;
				SearchResultsGridLabel.Visible = false;

				//Remove the initial empty item in the dropdown, because now they have selected a valid date range. The empty item is basically scaffolding.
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
			//Gather resource file paths.
			string tvDocLibPath = SPUtility.GetServerRelativeUrlFromPrefixedUrl(Globals.GetRelativePath(FileResources.TREEVIEW_IMAGE_DOCLIBRARY_RELATIVE_URL));
			string tvDocLibOversizePath = SPUtility.GetServerRelativeUrlFromPrefixedUrl(Globals.GetRelativePath(FileResources.TREEVIEW_IMAGE_DOCLIBRARY_OVERSIZE_RELATIVE_URL));
			string tvFolderPath = SPUtility.GetServerRelativeUrlFromPrefixedUrl(Globals.GetRelativePath(FileResources.TREEVIEW_IMAGE_FOLDER_RELATIVE_URL));
			string tvSitePath = SPUtility.GetServerRelativeUrlFromPrefixedUrl(Globals.GetRelativePath(FileResources.TREEVIEW_IMAGE_WEB_RELATIVE_URL));

			//Push appropriate child nodes into the content tree for all parent nodes, adding image files and tooltips depending on content type.
			foreach (BackupTreeNodeInfo currentNode in nodesToAttach.Distinct(new BackupTreeNodeInfoComparer()))
			{
				//NOTE: foreach iterator is closure (captures by reference), so get the uniqueId before making the node.
				//      Otherwise, all nodes will share the same uniqueId, namely the exit value from the outer loop.
				var uniqueId = nodesToAttach.Where(tln => tln.NodeName == currentNode.NodeName && tln.NodeType == currentNode.NodeType).ToList();

				var node = new TreeNode(currentNode.NodeName);
				node.Value = BackupTreeNodeInfo.GenerateCompactSerialString(uniqueId);
				node.SelectAction = TreeNodeSelectAction.SelectExpand;
				switch (currentNode.CdbType)
				{
					case SpContentType.Library:
						node.ImageUrl = tvDocLibPath;
						node.PopulateOnDemand = true;
						node.SelectAction = TreeNodeSelectAction.SelectExpand;
						break;
					case SpContentType.Folder:
						node.ImageUrl = tvFolderPath;
						node.PopulateOnDemand = true;
						node.SelectAction = TreeNodeSelectAction.SelectExpand;
						break;
					case SpContentType.Site:
						node.ImageUrl = tvSitePath;
						node.PopulateOnDemand = true;
						node.SelectAction = TreeNodeSelectAction.SelectExpand;
						break;
				}

				attachPoint.ChildNodes.Add(node);
			}
		}

		public void IterateListItems(TreeNode MainNode, SpContentNode spContentNode, SpContentMetadata metadata, Guid farmId)
		{
			//Display list items
			string tvLstItem = SPUtility.GetServerRelativeUrlFromPrefixedUrl(Globals.GetRelativePath(FileResources.TREEVIEW_IMAGE_WEB_RELATIVE_URL));
			SpContentNode[] spContentNodeList = ApplicationModel.Instance.LoadNode(new LoadSpNodeOptions(spContentNode, metadata), farmId).ToArray();
			foreach (SpContentNode spContentNodeItem in spContentNodeList)
			{
				if (spContentNodeItem.SpType == SpContentType.Workflow || spContentNodeItem.SpType == SpContentType.Form || spContentNodeItem.Icon == ImageType.ImgaccChecklistDisabled || spContentNodeItem.Icon == ImageType.ImgappIconProjectAlert)
				{
					var listItem = new TreeNode(spContentNodeItem.DisplayName);
					listItem.ImageUrl = tvLstItem;
					MainNode.ChildNodes.Add(listItem);
				}
			}
		}

		public void IterateFolders(TreeNode MainNode, SpContentNode spContentNode, SpContentMetadata metadata, Guid farmId)
		{
			string tvFolderPath = SPUtility.GetServerRelativeUrlFromPrefixedUrl(Globals.GetRelativePath(FileResources.TREEVIEW_IMAGE_FOLDER_RELATIVE_URL));
			
			SpContentNode[] spContentNodeList = ApplicationModel.Instance.LoadNode(new LoadSpNodeOptions(spContentNode, metadata), farmId).ToArray();	
			foreach (SpContentNode spContentNodeItem in spContentNodeList)
			{
				if (spContentNodeItem.Icon == ImageType.ImgfldrDown || spContentNodeItem.Icon == ImageType.Imgfolder)
				{
					var folderItem = new TreeNode(spContentNodeItem.DisplayName);
					folderItem.ImageUrl = tvFolderPath;
					folderItem.PopulateOnDemand = true;
					folderItem.SelectAction = TreeNodeSelectAction.SelectExpand;

					MainNode.ChildNodes.Add(folderItem);

					IterateListItems(folderItem, spContentNodeItem, metadata, farmId);
					IterateFolders(folderItem, spContentNodeItem, metadata, farmId);
				}
			}
		}

		public void IterateSites(TreeNode MainNode, SpContentNode spContentNode, SpContentMetadata metadata, Guid farmId)
		{
			string tvSitePath = SPUtility.GetServerRelativeUrlFromPrefixedUrl(Globals.GetRelativePath(FileResources.TREEVIEW_IMAGE_SITE_RELATIVE_URL));

			SpContentNode[] spContentNodeList = ApplicationModel.Instance.LoadNode(new LoadSpNodeOptions(spContentNode), farmId).ToArray(); ;
			foreach (SpContentNode spContentNodeItem in spContentNodeList)
			{
				if (spContentNodeItem.Icon == ImageType.ImgwebConstruction || spContentNodeItem.Icon == ImageType.Imgweb)
				{
					var siteItem = new TreeNode(spContentNodeItem.DisplayName);
					siteItem.ImageUrl = tvSitePath;
					siteItem.PopulateOnDemand = true;
					siteItem.SelectAction = TreeNodeSelectAction.SelectExpand;

					MainNode.ChildNodes.Add(siteItem);

					IterateListItems(siteItem, spContentNodeItem, metadata, farmId);
					IterateFolders(siteItem, spContentNodeItem, metadata, farmId);
				}
			}
		}

		/// <summary>
		/// Click event handler for the search button.
		/// </summary>
		/// <param name="sender">Object that raised the event.</param>
		/// <param name="e">Event arguments.</param>
		protected void SearchButton_Click(object sender, EventArgs e)
		{
			try
			{
				//Read criteria from UI and trim to the actual applicable text, which removes the watermarked info text as applicable from this event.
				string searchTerm = SearchCriteriaTextBox.Text.Trim();
				UlsLog.WriteLog(LOG_CATEGORY, string.Format("Search initiated for user {0} on site collection {1}. Search term: '{2}'", LOG_SITE_USER, LOG_SITE_URL, searchTerm), UlsLoggingSeverity.Verbose);

				if (searchTerm.Length > 0)
				{
					var resultsTable = (rbCdbBackupSet.Checked)
					                   	? _mgmtService.ExecuteBackupSetSearchForCdb(searchTerm, DateRangeFilterPersisted.StartDate, DateRangeFilterPersisted.EndDate, GetWebApplicationUrl())
					                   	: _mgmtService.ExecuteBackupSetSearch(searchTerm, DateRangeFilterPersisted.StartDate, DateRangeFilterPersisted.EndDate, Request.Url.Authority);

					_mgmtService.SendSSRTelemetry(SsrTelemetryFeature.SelfServiceSearch);

					if (resultsTable == null)
					{
						//No valid data table + ExecuteBackupSetSearch really could only because of bad sp type mappings (which is a bug) or connection failure.
						UlsLog.WriteLog(LOG_CATEGORY, string.Format("Null resultsTable returned during search for user {0} on site collection {1}", LOG_SITE_USER, LOG_SITE_URL), UlsLoggingSeverity.Error);
						DisplayManagementServiceInteractionException();
					}
					else
					{
						if (resultsTable.Rows.Count > 0)
						{
							//Valid data returned, so populate the view into the grid.
							UlsLog.WriteLog(LOG_CATEGORY, string.Format("resultsTable returned during search for user {0} on site collection {1} contains {2} rows", LOG_SITE_USER, LOG_SITE_URL, resultsTable.Rows.Count), UlsLoggingSeverity.Verbose);
							SearchResultsDataTablePersisted = resultsTable;
							SearchResultsSortExpressionPersisted = ResultsDataColumns.FILENAME.ToString();
							SearchResultsSortDirectionPersisted = SortDirection.Ascending;
							SearchResultsPageIndexPersisted = 0;

							BindSearchResultsTable();

							if (DateRangeFilterPersisted.StartDate == Globals.DATETIME_ALL_RESULTS_START)
							{
								SearchResultsGridLabel.Text = string.Format(Resources.CAPTION_SEARCH_RESULTS_ALL_GRID, SPHttpUtility.HtmlEncode(searchTerm));
							}
							else
							{
								SearchResultsGridLabel.Text = string.Format(Resources.CAPTION_SEARCH_RESULTS_GRID, SPHttpUtility.HtmlEncode(searchTerm), DateRangeFilterPersisted.StartDate.Date.ToLongDateString());
							}

							SearchResultsGrid.Visible = true;
							SearchResultsGridLabel.Visible = true;
						}
						else
						{
							//No data returned, show friendly info message.
							UlsLog.WriteLog(LOG_CATEGORY, string.Format("resultsTable returned during search for user {0} on site collection {1} contains no results", LOG_SITE_USER, LOG_SITE_URL), UlsLoggingSeverity.Verbose);
							NoSearchResultsPanel.Visible = true;
							SearchResultsDataTablePersisted = null;

							SearchResultsGrid.Visible = false;
							SearchResultsGridLabel.Visible = false;
						}
					}
				}
			}
			catch (Exception ex)
			{
				DisplayBlockingIssue(Resources.MSG_EX_CLICK_SEARCH, ex);
			}
		}

		/// <summary>
		/// Paging changed event handler for the searching results grid.
		/// </summary>
		/// <param name="sender">Object that raised the event.</param>
		/// <param name="e">Event arguments.</param>
		protected void SearchResultsGrid_PageIndexChanging(object sender, GridViewPageEventArgs e)
		{
			try
			{
				UlsLog.WriteLog(LOG_CATEGORY, string.Format("Search grid page changing for user {0} on site collection {1}. New page index: {2}", LOG_SITE_USER, LOG_SITE_URL, e.NewPageIndex), UlsLoggingSeverity.Verbose);
				SearchResultsPageIndexPersisted = e.NewPageIndex;
				BindSearchResultsTable();
			}
			catch (Exception ex)
			{
				DisplayBlockingIssue(Resources.MSG_EX_SEARCH_PAGING, ex);
			}
		}

		/// <summary>
		/// Row binding event handler for the searching results grid.
		/// </summary>
		/// <param name="sender">Object that raised the event.</param>
		/// <param name="e">Event arguments.</param>
		protected void SearchResultsGrid_RowDataBound(object sender, GridViewRowEventArgs e)
		{
			try
			{
				if (e.Row.RowType == DataControlRowType.DataRow)
				{
					string downloadPage;
					SPUtility.DetermineRedirectUrl(FileResources.DOWNLOAD_PAGE_LAYOUTS_RELATIVE_URL_2013, SPRedirectFlags.RelativeToLayoutsPage | SPRedirectFlags.CheckUrl, Context, string.Empty, out downloadPage);

					string downloadLinkImagePath;
					SPUtility.DetermineRedirectUrl(FileResources.DOWNLOAD_LINK_IMAGE_LAYOUTS_RELATIVE_URL, SPRedirectFlags.RelativeToLayoutsPage | SPRedirectFlags.CheckUrl, Context, string.Empty, out downloadLinkImagePath);

					string oversizeImagePath;
					SPUtility.DetermineRedirectUrl(FileResources.DOWNLOAD_OVERSIZE_IMAGE_LAYOUTS_RELATIVE_URL, SPRedirectFlags.RelativeToLayoutsPage | SPRedirectFlags.CheckUrl, Context, string.Empty, out oversizeImagePath);

					GridViewRow dataRow = e.Row;
					DataRowView dataRowView = (DataRowView)dataRow.DataItem;

					var queryParams = new Dictionary<string, string>();
					queryParams.Add(ResultsDataColumns.FILENAME.ToString(), SPHttpUtility.UrlKeyValueEncode(dataRowView[ResultsDataColumns.FILENAME.ToString()].ToString()));
					queryParams.Add(ResultsDataColumns.SOURCE_URL.ToString(), SPHttpUtility.UrlKeyValueEncode(dataRowView[ResultsDataColumns.SOURCE_URL.ToString()].ToString()));
					queryParams.Add(ResultsDataColumns.TARGET_URL.ToString(), SPHttpUtility.UrlKeyValueEncode(dataRowView[ResultsDataColumns.TARGET_URL.ToString()].ToString()));
					queryParams.Add(ResultsDataColumns.STORAGE_ID.ToString(), SPHttpUtility.UrlKeyValueEncode(dataRowView[ResultsDataColumns.STORAGE_ID.ToString()].ToString()));
					queryParams.Add("StartDate", SPHttpUtility.UrlKeyValueEncode(DateRangeFilterPersisted.StartDate.ToString()));
					queryParams.Add("EndDate", SPHttpUtility.UrlKeyValueEncode(DateRangeFilterPersisted.EndDate.ToString()));

					if (rbCdbBackupSet.Checked)
					{
						queryParams.Add(ResultsDataColumns.BACKUP_JOB_ID.ToString(), SPHttpUtility.UrlKeyValueEncode(dataRowView[ResultsDataColumns.BACKUP_JOB_ID.ToString()].ToString()));
						queryParams.Add(ResultsDataColumns.BACKUP_JOB_RUN_SEQUENCE.ToString(), SPHttpUtility.UrlKeyValueEncode(dataRowView[ResultsDataColumns.BACKUP_JOB_RUN_SEQUENCE.ToString()].ToString()));
					}

					var queryStringParams = queryParams.Keys.Select((key) =>
					                                                string.Format("{0}={1}",
					                                                              SPHttpUtility.UrlKeyValueEncode(key),
					                                                              SPHttpUtility.UrlKeyValueEncode(queryParams[key]))).ToArray();

					string encodedQueryString = "?" + string.Join("&", queryStringParams);
					string destinationString = downloadPage + encodedQueryString;

					var downloadLink = (HyperLink)dataRow.FindControl("DownloadLink");
					if (downloadLink != null)
					{
						//Disable the download link if the filename is too long.
						if (Convert.ToBoolean(dataRowView[ResultsDataColumns.FILENAME_IS_TOO_LONG.ToString()].ToString()))
						{
							downloadLink.NavigateUrl = string.Empty;
							downloadLink.ImageUrl = oversizeImagePath;
							downloadLink.ToolTip = Resources.CAPTION_OVERSIZE_ITEM;
							downloadLink.Enabled = false;

							foreach (Control c in dataRow.Controls)
							{
								((WebControl)c).ForeColor = System.Drawing.Color.Maroon;
							}
						}
						else
						{
							downloadLink.NavigateUrl = destinationString;
							downloadLink.ImageUrl = downloadLinkImagePath;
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
		/// Column sort event handler for the searching results grid.
		/// </summary>
		/// <param name="sender">Object that raised the event.</param>
		/// <param name="e">Event arguments.</param>
		protected void SearchResultsGrid_Sorting(object sender, GridViewSortEventArgs e)
		{
			try
			{
				string newSortExpression = e.SortExpression;

				//Flip the sort direction if the user is resorting on the column they selected last time.
				if (newSortExpression == SearchResultsSortExpressionPersisted)
				{
					SearchResultsSortDirectionPersisted = (SearchResultsSortDirectionPersisted == SortDirection.Ascending)
					                                      	? SortDirection.Descending
					                                      	: SortDirection.Ascending;
				}
				else
				{
					SearchResultsSortDirectionPersisted = SortDirection.Ascending;
				}

				UlsLog.WriteLog(LOG_CATEGORY, string.Format("Search grid sort changing for user {0} on site collection {1}. New sort column: {2}, Sort order: {3}", LOG_SITE_USER, LOG_SITE_URL, newSortExpression, SearchResultsSortDirectionPersisted.ToString()), UlsLoggingSeverity.Verbose);
				SearchResultsSortExpressionPersisted = newSortExpression;
				BindSearchResultsTable();
			}
			catch (Exception ex)
			{
				DisplayBlockingIssue(Resources.MSG_EX_SEARCH_SORT, ex);
			}
		}

		/// <summary>
		/// Gets the default zone URL of the current web application, falling back to the URL of its first site collection.
		/// </summary>
		private string GetWebApplicationUrl()
		{
			string fullServerUrl = string.Empty;
			try
			{
				fullServerUrl = SPContext.Current.Web.Site.WebApplication.GetResponseUri(SPUrlZone.Default).AbsoluteUri;
			}
			catch (Exception ex)
			{
				UlsLog.WriteLog(LOG_CATEGORY, string.Format("Exception - GetWebApplicationUrl: {0}", ex), UlsLoggingSeverity.Unexpected);
				fullServerUrl = SPContext.Current.Web.Site.WebApplication.Sites[0].Url;
			}
			return fullServerUrl;
		}

		#endregion

		#region Main page handlers from codebehind (page load and init).

		/// <summary>
		/// Primary entry-point for UI processing of the self-service recovery page.
		/// </summary>
		/// <param name="sender">Object that raised the event.</param>
		/// <param name="e">Event arguments.</param>
		protected void Page_Load(object sender, EventArgs e)
		{
			if (Globals.IsFeatureActiveOnCurrentSiteCollection(this.Site))
			{
				try
				{
					if (Globals.IsSelfServiceRecoveryUser(SPContext.Current.Site.RootWeb.CurrentUser, this.Site))
					{
						NoSearchResultsPanel.Visible = false;

						//Perform a check for blocking issues before allowing the user to proceed with this webpage.
						string blockingIssueDescription = CheckForUIBlockingProblems();

						if (blockingIssueDescription == null)
						{
							//Register modal behavior supporting javascript to help ensure a smooth user experience.
							ScriptLink.Register(this, "SPbu/jquery-1.7.1.min.js", false);
							ScriptLink.Register(this, "SPbu/jquery.simplemodal.1.4.2.min.js", false);
							ScriptLink.Register(this, "SPbu/SelfServiceRecoveryPageUIControlScript.js", false);

							//Establish proper styles for modal dialogs.
							ModalImageDateDropDown.Src = SPUtility.GetServerRelativeUrlFromPrefixedUrl(Globals.GetRelativePath(FileResources.MODAL_DIALOG_WAIT_IMAGE_RELATIVE_URL));
							ModalImageSearchButton.Src = SPUtility.GetServerRelativeUrlFromPrefixedUrl(Globals.GetRelativePath(FileResources.MODAL_DIALOG_WAIT_IMAGE_RELATIVE_URL));
							ModalImageTreeViewNode.Src = SPUtility.GetServerRelativeUrlFromPrefixedUrl(Globals.GetRelativePath(FileResources.MODAL_DIALOG_WAIT_IMAGE_RELATIVE_URL));
							ModalImageTypeBackupSet.Src = SPUtility.GetServerRelativeUrlFromPrefixedUrl(Globals.GetRelativePath(FileResources.MODAL_DIALOG_WAIT_IMAGE_RELATIVE_URL));

							var css = new CssRegistration();
							css.Name = SPUtility.GetServerRelativeUrlFromPrefixedUrl(Globals.GetRelativePath(FileResources.CSS_GRIDSANDTREEVIEWS_LAYOUTS_RELATIVE_URL));
							this.Controls.Add(css);

							var css2 = new CssRegistration();
							css2.Name = SPUtility.GetServerRelativeUrlFromPrefixedUrl(Globals.GetRelativePath(FileResources.CSS_SIMPLEMODAL_LAYOUTS_RELATIVE_URL));
							this.Controls.Add(css2);

							//Create dynamic help link if configured to do so.
							if (SelfServiceSettings.IsHelpLinkActive)
							{
								HelpHyperlink.NavigateUrl = SelfServiceSettings.HelpLinkUrl;
								HelpHyperlink.Visible = true;
							}

							//Perform UI setup that should only occur during the user's first load of the page.
							if (!IsPostBack)
							{
								//Load date filter dropdown with values, and intialize the selection to nothing (meaning no valid filter).
								DateFilterDropDown.Items.Add(Resources.COMBO_ITEM_SELECT_DATE_RANGE);
								foreach (string dateSelection in Globals.RECOVERY_DATE_RANGE_SELECTIONS)
								{
									DateFilterDropDown.Items.Add(dateSelection);
								}

								//This is the expected first-load date filter setting (don't delare this as a const; we do want to allow the user to select inclusion of the last entire month).
								DateRangeFilterPersisted = new DateRangeFilter
								                           	{
								                           		StartDate = DateTime.Now.AddMonths(1),
								                           		EndDate = DateTime.Now.AddMonths(1)
								                           	};

								//Display the core recovery UI and suppress the issue display panel.
								AppropriateAccessPanel.Visible = true;
								ExceptionPanel.Visible = false;
							}

							//Enable/disable controls depending on whether or not a date filter has been defined.
							if (DateFilterDropDown.Text == Resources.COMBO_ITEM_SELECT_DATE_RANGE)
							{
								RecoveryModeOptionBrowse.Enabled = false;
								RecoveryModeOptionSearch.Enabled = false;
							}
							else
							{
								//Enable radio buttons
								RecoveryModeOptionBrowse.Enabled = true;
								RecoveryModeOptionSearch.Enabled = true;
							}
						}
						else
						{
							//There is a blocking issue, so issue message and suppress the core recovery UI.
							DisplayBlockingIssue(blockingIssueDescription);
						}
					}
					else
					{
						UlsLog.WriteLog(LOG_CATEGORY, string.Format("User {0} is not authorized for self-service recovery on site collection {1}. Processing halted.", LOG_SITE_USER, LOG_SITE_URL), UlsLoggingSeverity.Error);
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
				UlsLog.WriteLog(LOG_CATEGORY, string.Format("Self-Service Recovery feature is not active on site collection {0}. Processing halted.", LOG_SITE_URL), UlsLoggingSeverity.Error);
				DisplayBlockingIssue(Resources.MSG_FEATURE_NOT_ACTIVE);
			}
		}

		/// <summary>
		/// Pre-initialization actions particular to this page, that must occur before the user begins use of the page. This includes settting some vital stuff
		/// to use for later logging and for ULS/trace logging of an entire session where the user is using this page.
		/// </summary>
		/// <param name="sender">Object that raised the event.</param>
		/// <param name="e">Event arguments.</param>
		protected void Page_PreInit(object sender, EventArgs e)
		{
			try
			{
				//Initialize static helper references that need to preserved at all times.
				UlsLog.LoggingProductName = Resources.LOG_PRODUCT_NAME;
				UlsLog.LoggingThreshold = SelfServiceSettings.UlsLoggingSeverity;

				//Write the initial log entry for this session.
				UlsLog.WriteLog(LOG_CATEGORY, string.Format("SelfServiceRecoveryPage request started for user {0} on site collection {1}", LOG_SITE_USER, LOG_SITE_URL), UlsLoggingSeverity.Verbose);
				UlsLog.WriteLog(LOG_CATEGORY, string.Format("+ Begin SelfServiceRecoveryPage log marker: '{0}'. Associated log entries appear below.", LOG_MARKER), UlsLoggingSeverity.Verbose);


				//Create a temporary management services object for whatever initialization needs to take place at all times on the page, including functions
				//that can occur before requiring any event handlers (such as the Page_Load handler).
				_mgmtService = new ManagementServiceInteractions(ViewState);
			}
			catch (Exception ex)
			{
				UlsLog.WriteLog(LOG_CATEGORY, string.Format("Exception during Page_PreInit for user {0} on site collection {1}. Exception detail: {2}", LOG_SITE_USER, LOG_SITE_URL, ex), UlsLoggingSeverity.Unexpected);
			}
		}

		/// <summary>
		/// Post-execution actions particular to this page, that must occur after the navigation or user closes the browser.
		/// </summary>
		/// <param name="sender">Object that raised the event.</param>
		/// <param name="e">Event arguments.</param>
		protected void Page_Unload(object sender, EventArgs e)
		{
			try
			{
				UlsLog.WriteLog(LOG_CATEGORY, string.Format("+ End SelfServiceRecoveryPage log marker: '{0}'. Associated log entries appear above.", LOG_MARKER), UlsLoggingSeverity.Verbose);
			}
			catch (Exception ex)
			{
				UlsLog.WriteLog(LOG_CATEGORY, string.Format("Exception during Page_Unload for user {0} on site collection {1}. Exception detail: {2}", LOG_SITE_USER, LOG_SITE_URL, ex), UlsLoggingSeverity.Unexpected);
			}
		}

		#endregion

		protected void rdoBtnHierarchy_CheckedChanged(object sender, EventArgs e)
		{
			if (RecoveryModeOptionBrowse.Checked)
			{
				_mgmtService.SendSSRTelemetry(SsrTelemetryFeature.SelfServiceBrowse);
			}
		}

		#region Page-specific support functions.

		/// <summary>
		/// Binds data from the local ViewState-preserved data table object to the grid view object for browsing contents.
		/// </summary>
		private void BindBrowseContentsTable()
		{
			var dataView = new DataView(BrowseContentsDataTablePersisted);
			string sortOrder = (BrowseContentsSortDirectionPersisted == SortDirection.Ascending)
			                   	? string.Format("{0} ASC", BrowseContentsSortExpressionPersisted)
			                   	: string.Format("{0} DESC", BrowseContentsSortExpressionPersisted);

			dataView.Sort = sortOrder;
			BrowseContentsGrid.PageIndex = BrowseContentsPageIndexPersisted;
			BrowseContentsGrid.DataSource = dataView;
			BrowseContentsGrid.DataBind();
		}

		/// <summary>
		/// Binds data from the local ViewState-preserved data table object to the grid view object for search results.
		/// </summary>
		private void BindSearchResultsTable()
		{
			var dataView = new DataView(SearchResultsDataTablePersisted);
			string sortOrder = (SearchResultsSortDirectionPersisted == SortDirection.Ascending)
			                   	? string.Format("{0} ASC", SearchResultsSortExpressionPersisted)
			                   	: string.Format("{0} DESC", SearchResultsSortExpressionPersisted);

			dataView.Sort = sortOrder;
			SearchResultsGrid.PageIndex = SearchResultsPageIndexPersisted;
			SearchResultsGrid.DataSource = dataView;
			SearchResultsGrid.DataBind();
		}

		/// <summary>
		/// Builds a date filter from the selection made in date filter dropdown container, suitable for limiting the display content.
		/// In the case of browsing recovery, this filter will have an effect on the top level of content displayed in the browsing tree.
		/// In the case of searching recovery, this filter will actually perform content filtering on the results of searches independent
		/// of the view update from selection in this dropdown selector.
		/// </summary>
		/// <returns>A date range filter describing the start and end times of the filter criteria.</returns>
		private DateRangeFilter BuildDateFilterFromDropdownSelection()
		{
			var dateFilter = new DateRangeFilter();
			string selectedValue = DateFilterDropDown.Text;

			//End filter now allows for the inclusion of the last entire month, which is required by the recovery management service functions.
			dateFilter.EndDate = DateTime.Today;

			if (selectedValue == Globals.RECOVERY_DATE_RANGE_SELECTIONS[0])
			{
				dateFilter.StartDate = dateFilter.EndDate;
			}
			else if (selectedValue == Globals.RECOVERY_DATE_RANGE_SELECTIONS[1])
			{
				dateFilter.StartDate = dateFilter.EndDate.Subtract(TimeSpan.FromDays(7.0));
			}
			else if (selectedValue == Globals.RECOVERY_DATE_RANGE_SELECTIONS[2])
			{
				dateFilter.StartDate = dateFilter.EndDate.Subtract(TimeSpan.FromDays(14.0));
			}
			else if (selectedValue == Globals.RECOVERY_DATE_RANGE_SELECTIONS[3])
			{
				dateFilter.StartDate = dateFilter.EndDate.Subtract(TimeSpan.FromDays(30.0));
			}
			else
			{
				dateFilter.StartDate = Globals.DATETIME_ALL_RESULTS_START;
			}

			return dateFilter;
		}

		/// <summary>
		/// Recursively updates all parent nodes of the specified target node, if all child nodes are empty nodes.
		/// </summary>
		/// <param name="startingChildNode">The child to start recursively checking for siblings.</param>
		private void CheckAndSetEmptyParentNodes(TreeNode startingChildNode)
		{
			if (startingChildNode != null && startingChildNode.Depth != 0)
			{
				var parentCandidateNode = startingChildNode.Parent;

				//Recursively fist with empty icons if this node hasn't gotten the task yet.
				if (!parentCandidateNode.ImageUrl.Contains(FileResources.TREEVIEW_FULL_IMAGE_MODIFIER))
				{
					//This node hasn't already been marked non-empty, so check if any of its children have been purposefully updated with new image.
					bool hasEmptyChildren = true;
					foreach (var child in parentCandidateNode.ChildNodes)
					{
						if (!((TreeNode)child).ImageUrl.Contains(FileResources.TREEVIEW_EMPTY_IMAGE_MODIFIER))
						{
							hasEmptyChildren = false;
							break;
						}
					}

					//Assuming we didn't find any way the parent can't be an empty node, update the image and recursively continue. If not, we're done.
					if (hasEmptyChildren)
					{
						UpdateAppearanceOfNodeInTreeView(parentCandidateNode, BackupNodeContainerState.Empty);
						CheckAndSetEmptyParentNodes(parentCandidateNode);
					}
				}
			}
		}

		/// <summary>
		/// Performs tests to ensure the actions this UI seeks to enable are possible before starting up the processes that drive the UI. This includes services that need to be running,
		/// services that need to be able to be interacted with, and management servers that need to be successfully licensed to use this UI.
		/// </summary>
		/// <returns>Null if there are no problems, and a message describing the problem if there is a specific issue this function was actively testing for.</returns>
		private string CheckForUIBlockingProblems()
		{
			string message = null;
			bool exitTests = false;
			Exception detail;

			//Test management service connectivity.
			bool mgmtConnActive = _mgmtService.TestManagementServiceConnection(out detail);
			if (!mgmtConnActive)
			{
				UlsLog.WriteLog(LOG_CATEGORY, string.Format("TestManagementServiceConnection failed for user {0} on site collection {1}. Exception detail: {2}", LOG_SITE_USER, LOG_SITE_URL, detail.ToString()), UlsLoggingSeverity.Error);
				message = Resources.MSG_RECOVERY_MGMT_SVC_CONNECT;
				exitTests = true;
			}

			//Test recovery service repository database connectivity.
			if (!exitTests)
			{
				bool databaseConnActive = _mgmtService.TestRepositoryConnection(out detail);
				if (!databaseConnActive)
				{
					UlsLog.WriteLog(LOG_CATEGORY, string.Format("TestRepositoryConnection failed for user {0} on site collection {1}. Exception detail: {2}", LOG_SITE_USER, LOG_SITE_URL, detail.ToString()), UlsLoggingSeverity.Error);
					message = Resources.MSG_RECOVERY_REPOSITORY_CONNECT;
					exitTests = true;
				}
			}

			//Test for a valid license.
			if (!exitTests)
			{
				LicenseWarningType licenseStatus = LicenseWarningType.None; //This out parameter is only used for internal logging purposes, to help with debugging.
				bool licenseIsValid = _mgmtService.TestForValidLicense(out licenseStatus);
				if (!licenseIsValid)
				{
					UlsLog.WriteLog(LOG_CATEGORY, string.Format("TestForValidLicense failed for user {0} on site collection {1}. License state: {2}", LOG_SITE_USER, LOG_SITE_URL, licenseStatus.ToString()), UlsLoggingSeverity.Error);
					message = string.Format(Resources.MSG_RECOVERY_LICENSING, licenseStatus.ToString());
				}
			}

			return message;
		}

		/// <summary>
		/// Displays the control panel with the specified issue message, and makes sure the core recovery UI is suppressed.
		/// </summary>
		/// <param name="message">Message to display to the user about the specific problem encountered.</param>
		private void DisplayBlockingIssue(string message)
		{
			DisplayBlockingIssue(message, null);
		}

		/// <summary>
		/// Displays the control panel with the specified issue message and exception detail, and makes sure the core recovery UI is suppressed.
		/// </summary>
		/// <param name="message">Message to display to the user about the specific problem encountered.</param>
		/// <param name="detail">Additional exception detail for internal logging.</param>
		private void DisplayBlockingIssue(string message, Exception detail)
		{
			//This catches still-unresolved cases of thread abort that may not be accounted for all the time, and catches the case of a really bad exception during processing.
			//A standalone error page is written straight to the response, bypassing the normal page rendering.
			if (detail != null && detail is ThreadAbortException)
			{
				UlsLog.WriteLog(LOG_CATEGORY, string.Format("ThreadAbortException page being prepared and sent to user {0} on site collection {1}.", LOG_SITE_USER, LOG_SITE_URL), UlsLoggingSeverity.Error);

				//Pull the DOM from response file, update with contents, return it.
				var responseStringBuilder = new StringBuilder(Resources.HTML_THREADABORT_PAGE);
				responseStringBuilder.Replace("[[ERROR_MESSAGE]]", Resources.EX_THREADABORT_ERROR_MESSAGE);
				responseStringBuilder.Replace("[[ERROR_TITLE]]", Resources.EX_THREADABORT_ERROR_TITLE);
				responseStringBuilder.Replace("[[PAGE_TITLE]]", Resources.EX_THREADABORT_PAGE_TITLE);

				string errorGradientPath = SPUtility.GetServerRelativeUrlFromPrefixedUrl(Globals.GetRelativePath(FileResources.THREADABORT_GRADIENT_RELATIVE_URL));
				string errorImagePath = SPUtility.GetServerRelativeUrlFromPrefixedUrl(Globals.GetRelativePath(FileResources.THREADABORT_IMAGE_RELATIVE_URL));
				responseStringBuilder.Replace("[[ERROR_GRADIENT_URL]]", errorGradientPath);
				responseStringBuilder.Replace("[[ERROR_IMAGE_URL]]", errorImagePath);

				responseStringBuilder.Replace("[[LOG_MARKER]]", LOG_MARKER);
				responseStringBuilder.Replace("[[EXCEPTION_DETAIL]]", detail.ToString());

				UlsLog.WriteLog(LOG_CATEGORY, string.Format("Exception registered for user {0} on site collection {1}. Exception detail: {2}", LOG_SITE_USER, LOG_SITE_URL, detail), UlsLoggingSeverity.Unexpected);

				Response.Write(responseStringBuilder.ToString());
				Response.Flush();
				Response.End(); //This is dirty, but works in 2010 as well as in 2013.
			}

				//Processing for normal exceptions that were not thread aborted, or when just calling DisplayBlockingIssue(message).
			else
			{
				//Tracking guid.
				string logMarkerMessage = string.Format(Resources.MSG_LOGGING_TRACKING_GUID_LABEL, LOG_MARKER);
				ExceptionMessageGuid.Text = SPHttpUtility.HtmlEncode(logMarkerMessage);

				//Friendly message passed to the function.
				ExceptionMessageLabel.Text = SPHttpUtility.HtmlEncode(message);

				//Randomize error graphics path and title using SP relative paths, and use it to update the configurable graphics.
				var randomizedErrorComponents = new Random().Next(Globals.ERROR_FILES_AND_TITLES.Count);
				string randomizedFileName = Globals.ERROR_FILES_AND_TITLES.Keys.ElementAt(randomizedErrorComponents);
				string randomizedTitle = SPHttpUtility.HtmlEncode(Globals.ERROR_FILES_AND_TITLES.Values.ElementAt(randomizedErrorComponents));
				string errorImagePath = SPUtility.GetServerRelativeUrlFromPrefixedUrl(string.Format(FileResources.ERROR_FILE_RELATIVE_BASE_URL_2013, randomizedFileName));
				ExceptionImage.ImageUrl = errorImagePath;
				ExceptionImage.AlternateText = randomizedTitle;
				ExceptionTitleLabel.Text = randomizedTitle;

				//Exception detail logging, log only if we have a detail value.
				if (detail == null)
				{
					ExceptionDetailPanel.Visible = false;
				}
				else
				{
					UlsLog.WriteLog(LOG_CATEGORY, string.Format("Exception registered for user {0} on site collection {1}. Exception detail: {2}", LOG_SITE_USER, LOG_SITE_URL, detail), UlsLoggingSeverity.Unexpected);
					ExceptionDetailTextbox.Text = detail.ToString();
					ExceptionDetailPanel.Visible = true;
				}

				//Always hide the UI suppressed by possibly having to display the control panel (show just the control panel).
				AppropriateAccessPanel.Visible = false;
				ExceptionPanel.Visible = true;
			}
		}

		/// <summary>
		/// Evaluates error control information from the internal management services interaction object, and generates a detailed error message
		/// to display to the user.
		/// </summary>
		private void DisplayManagementServiceInteractionException()
		{
			Exception exceptionReceived = _mgmtService.LastException;
			_mgmtService.ClearLastException();

			string friendlyReason = Resources.MSG_MANAGEMENT_SVC_INTERACT_BASELINE;
			DisplayBlockingIssue(friendlyReason, exceptionReceived);
		}

		/// <summary>
		/// Initializes the browsing TreeView object to a clean state with the top level node in place.
		/// </summary>
		private void InitializeBrowseTreeView()
		{
			//Remove the old root node if it is present.
			if (BrowseContentsTreeView.Nodes.Count > 0)
			{
				BrowseContentsTreeView.Nodes.RemoveAt(0);
			}

			//Invalidate any state that may be present in a fully unexplored tree.
			BrowseContentsDataTablePersisted = _mgmtService.BuildEmptyResultsDataTable();
			BrowseContentsGrid.Visible = false;
			BrowseContentsGridLabel.Visible = false;

			//Generate the root node for an unexplored tree.
			var defaultRootNode = new TreeNode(SPHttpUtility.HtmlEncode(Site.Url));
			defaultRootNode.PopulateOnDemand = true;
			defaultRootNode.ImageUrl = SPUtility.GetServerRelativeUrlFromPrefixedUrl(Globals.GetRelativePath(FileResources.TREEVIEW_IMAGE_SITE_RELATIVE_URL));
			defaultRootNode.SelectAction = TreeNodeSelectAction.Expand;

			BrowseContentsTreeView.Nodes.Add(defaultRootNode);
		}

		/// <summary>
		/// Processes the contents of a list of nodeInfo objects into a specific location in the node tree.
		/// Decorates the TreeView with the proper icons and tooltips
		/// </summary>
		/// <param name="nodesToAttach">Contents to pull into the tree View for UI display.</param>
		/// <param name="attachPoint">Node in the tree view to use as the base level for attach behavior.</param>
		private void ProcessNodesIntoTreeView(List<BackupTreeNodeInfo> nodesToAttach, TreeNode attachPoint)
		{
			//Gather resource file paths.
			string tvDocLibPath = SPUtility.GetServerRelativeUrlFromPrefixedUrl(Globals.GetRelativePath(FileResources.TREEVIEW_IMAGE_DOCLIBRARY_RELATIVE_URL));
			string tvDocLibOversizePath = SPUtility.GetServerRelativeUrlFromPrefixedUrl(Globals.GetRelativePath(FileResources.TREEVIEW_IMAGE_DOCLIBRARY_OVERSIZE_RELATIVE_URL));
			string tvFolderPath = SPUtility.GetServerRelativeUrlFromPrefixedUrl(Globals.GetRelativePath(FileResources.TREEVIEW_IMAGE_FOLDER_RELATIVE_URL));
			string tvSitePath = SPUtility.GetServerRelativeUrlFromPrefixedUrl(Globals.GetRelativePath(FileResources.TREEVIEW_IMAGE_WEB_RELATIVE_URL));

			//Push appropriate child nodes into the content tree for all parent nodes, adding image files and tooltips depending on content type.
			foreach (BackupTreeNodeInfo currentNode in nodesToAttach.Distinct(new BackupTreeNodeInfoComparer()))
			{
				//NOTE: foreach iterator is closure (captures by reference), so get the uniqueId before making the node.
				//      Otherwise, all nodes will share the same uniqueId, namely the exit value from the outer loop.
				var uniqueId = nodesToAttach.Where(tln => tln.NodeName == currentNode.NodeName && tln.NodeType == currentNode.NodeType).ToList();

				var node = new TreeNode(currentNode.NodeName);
				node.Value = BackupTreeNodeInfo.GenerateCompactSerialString(uniqueId);
				node.SelectAction = TreeNodeSelectAction.SelectExpand;
				switch (currentNode.NodeType)
				{
					case BackupNodeContainerTypes.DocumentLibrary:
						node.ImageUrl = tvDocLibPath;
						node.PopulateOnDemand = true;
						node.SelectAction = TreeNodeSelectAction.SelectExpand;
						break;
					case BackupNodeContainerTypes.Folder:
						node.ImageUrl = tvFolderPath;
						node.PopulateOnDemand = true;
						node.SelectAction = TreeNodeSelectAction.SelectExpand;
						break;
					case BackupNodeContainerTypes.OversizeLibrary:
						node.ImageUrl = tvDocLibOversizePath;
						node.PopulateOnDemand = false;
						node.SelectAction = TreeNodeSelectAction.None;
						node.ToolTip = Resources.CAPTION_OVERSIZE_LIBRARY;
						break;
					case BackupNodeContainerTypes.Site:
						node.ImageUrl = tvSitePath;
						node.PopulateOnDemand = true;
						node.SelectAction = TreeNodeSelectAction.SelectExpand;
						break;
				}

				attachPoint.ChildNodes.Add(node);
			}
		}

		/// <summary>
		/// Updates the image of a node representing a library or folder within the tree view, to indicate when a level has been
		/// exhausted of contents, or when it has contents.
		/// </summary>
		/// <param name="targetNode">The node instance to update</param>
		/// <param name="newState">Appearance state to use</param>
		private void UpdateAppearanceOfNodeInTreeView(TreeNode targetNode, BackupNodeContainerState newState)
		{
			if (targetNode != null)
			{
				if (newState == BackupNodeContainerState.Empty && !targetNode.ImageUrl.Contains(FileResources.TREEVIEW_EMPTY_IMAGE_MODIFIER))
				{
					//Ensure standards for images (jpg or gif in the modifier).
					string originalImagePath = targetNode.ImageUrl;
					targetNode.ImageUrl = originalImagePath.Insert(originalImagePath.Length - 4, FileResources.TREEVIEW_EMPTY_IMAGE_MODIFIER);
				}
				else if (newState == BackupNodeContainerState.Full && !targetNode.ImageUrl.Contains(FileResources.TREEVIEW_FULL_IMAGE_MODIFIER))
				{
					//Ensure standards for images (jpg or gif in the modifier).
					string originalImagePath = targetNode.ImageUrl;
					targetNode.ImageUrl = originalImagePath.Insert(originalImagePath.Length - 4, FileResources.TREEVIEW_FULL_IMAGE_MODIFIER);
				}
			}
		}

		#endregion
	}
}
