/*
 * Backs a status page: methods called by the view raise task-click and refresh events, and the
 * model stores the figures the page shows. SetBackupPercentage compares the live web applications,
 * sites and webs against the Selected flags in each backup operation's object trees and stores
 * whole-number percentages in the backing fields. Each percentage is written only when its
 * denominator is nonzero and no exception occurs; otherwise the earlier value stays. The status
 * and alert counters are overwritten as groups by the Update methods and zeroed by the Clear
 * methods, while PercentItemsBackedUp is set only through its property.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melretro.Dorvetro.Application.ManagementModels.Utility;
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Shared.SPWrappers.Live;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;
using Melretro.Dorvetro.Shared;
using System.Collections;
using Melretro.Dorvetro.Shared.SPWrappers;
using Melretro.Dorvetro.Shared.Service.Backup.Partial;

namespace Melretro.Dorvetro.Application.ManagementModels
{
  public sealed class TodayStatusModel
  {
    public event EventHandler CommonTasksFaultToleranceClicked;
    /// <summary>
    /// Each Clicked method raises its matching event with a null sender and EventArgs.Empty, so
    /// handlers cannot identify the model from the sender; EventHelper.Raise skips the call when no
    /// handler is attached.
    /// </summary>
    public void ClickedBackup()
    {
      EventHelper.Raise(CommonTasksBackupClicked, null, EventArgs.Empty);
    }
    public event EventHandler CommonTasksBackupClicked;
    public void ClickedImportMount()
    {
      EventHelper.Raise(CommonTasksImportMountClicked, null, EventArgs.Empty);
    }
    public event EventHandler CommonTasksImportMountClicked;
    public void ClickedRestore()
    {
      EventHelper.Raise(CommonTasksRestoreClicked, null, EventArgs.Empty);
    }
    public event EventHandler CommonTasksRestoreClicked;
    public void ClickedLoadBalancing()
    {
      EventHelper.Raise(CommonTasksLoadBalancingClicked, null, EventArgs.Empty);
    }
    public event EventHandler CommonTasksLoadBalancingClicked;
    public void ClickedAlerts()
    {
      EventHelper.Raise(CommonTasksAlertsClicked, null, EventArgs.Empty);
    }
    public event EventHandler CommonTasksAlertsClicked;

    public void ClickedFaultTolerance()
    {
      EventHelper.Raise(CommonTasksFaultToleranceClicked, null, EventArgs.Empty);
    }

    public event EventHandler StatusRefreshClicked;
    public void ClickedStatusRefresh()
    {
      EventHelper.Raise(StatusRefreshClicked, null, EventArgs.Empty);
    }

    /// <summary>
    /// The percentage fields hold truncated whole numbers; the three set by SetBackupPercentage
    /// keep their previous value when a calculation is skipped or fails.
    /// </summary>
    private int _PercentWebApplicationsBackedUp;
    public int PercentWebApplicationsBackedUp
    {
      get { return _PercentWebApplicationsBackedUp; }
      set { _PercentWebApplicationsBackedUp = value; }
    }
    private int _PercentSitesBackedUp;
    public int PercentSitesBackedUp
    {
      get { return _PercentSitesBackedUp; }
      set { _PercentSitesBackedUp = value; }
    }
    private int _PercentWebSitesBackedUp;
    public int PercentWebSitesBackedUp
    {
      get { return _PercentWebSitesBackedUp; }
      set { _PercentWebSitesBackedUp = value; }
    }
    private int _PercentItemsBackedUp; 
    public int PercentItemsBackedUp
    {
      get { return _PercentItemsBackedUp; }
      set { _PercentItemsBackedUp = value; }
    }

    /// <summary>
    /// Runs the web application, site and web calculations in that order, and they share no state.
    /// A caught failure in one leaves the others' results intact. An exception while listing the
    /// live webs is not caught, so it propagates to the caller.
    /// </summary>
    public void SetBackupPercentage(PBSerializedObjectList<LivePBWebApplication> webApplicationList, IList<OperationConfig> operationList)
    {
      SetWebApplicationBackupPercentage(webApplicationList, operationList);
      SetSiteBackupPercentage(webApplicationList, operationList);
      SetWebSiteBackupPercentage(webApplicationList, operationList);
    }

    /// <summary>
    /// The denominator is the raw entry count of the live list, duplicates included. The numerator
    /// is the number of distinct web application ids marked Selected true in any backup operation.
    /// Example: 3 live entries and operations selecting A, then A and B, give 2 ids, so 2 / 3 * 100
    /// = 66.67, stored as 66.
    /// </summary>
    private void SetWebApplicationBackupPercentage(PBSerializedObjectList<LivePBWebApplication> webApplicationList, IList<OperationConfig> operationList)
    {
      int count = webApplicationList.Count;
      // With no live web applications the division is skipped and the previous percentage stays.
      if (count > 0)
      {
        try
        {
          List<string> backedUpWebApplications = new List<string>();
          // The foreach casts every operation to PartialOperationConfig, and backup operations are
          // then cast to PartialBackupOperationConfig. An entry of another type throws, is logged,
          // and leaves the percentage unchanged.
          foreach (PartialOperationConfig operation in operationList)
          {
            if (operation.OperationType == OperationType.Backup)
            {
              PartialBackupOperationConfig curr = (PartialBackupOperationConfig)operation;
              foreach (LivePBWebApplication webApplication in curr.ObjectTrees)
              {
                // Selected is a nullable flag: null entries are skipped and false ones are not
                // counted.
                if (webApplication.Selected != null)
                {
                  // Ids are compared as strings held in a list, so an item selected in several
                  // operations counts once; each lookup scans the whole list.
                  if (!backedUpWebApplications.Contains(webApplication.Id.ToString()))
                  {
                    if ((bool)webApplication.Selected)
                    {
                      backedUpWebApplications.Add(webApplication.Id.ToString());
                    }
                  }
                }
              }
            }
          }
          // Dividing as decimal keeps the fraction, where int division would give 0 for any
          // partial coverage; the final cast truncates rather than rounds.
          _PercentWebApplicationsBackedUp = (int)((decimal)backedUpWebApplications.Count / (decimal)count * 100);
        }
        catch (Exception ex)
        {
          Logger.Instance.Error(ex);
        }
      }
    }

    /// <summary>
    /// Unlike the web application case, the denominator here counts distinct site ids across all
    /// live web applications, so a site listed twice counts once. Building that list also runs
    /// inside the try.
    /// </summary>
    private void SetSiteBackupPercentage(PBSerializedObjectList<LivePBWebApplication> webApplicationList, IList<OperationConfig> operationList)
    {
      List<string> sites = new List<string>();
      try
      {
        foreach (LivePBWebApplication webApplication in webApplicationList)
        {
          foreach (LivePBSite site in webApplication.Sites)
          {
            if (!sites.Contains(site.Id.ToString()))
            {
              sites.Add(site.Id.ToString());
            }
          }
        }
        
        // With no live sites there is no division, and the previous value remains.
        if (sites.Count > 0)
        {
          List<string> backedUpSites = new List<string>();
          foreach (PartialOperationConfig operation in operationList)
          {
            if (operation.OperationType == OperationType.Backup)
            {
              PartialBackupOperationConfig curr = (PartialBackupOperationConfig)operation;
              foreach (LivePBWebApplication webApplication in curr.ObjectTrees)
              {
                foreach (LivePBSite site in webApplication.Sites)
                {
                  if (site.Selected != null)
                  {
                    if (!backedUpSites.Contains(site.Id.ToString()))
                    {
                      if ((bool)site.Selected)
                      {
                        backedUpSites.Add(site.Id.ToString());
                      }
                    }
                  }
                }
              }
            }
          }
          _PercentSitesBackedUp = (int)((decimal)backedUpSites.Count / (decimal)sites.Count * 100);
        }
      }
      catch (Exception ex)
      {
        Logger.Instance.Error(ex);
      }
    }

    /// <summary>
    /// Builds the denominator from each site's AllWebs plus their direct child webs, outside the
    /// try block, so a fault while walking the live tree reaches the caller. The numerator walks
    /// the same shape in the backup operations but descends further through child webs.
    /// </summary>
    private void SetWebSiteBackupPercentage(PBSerializedObjectList<LivePBWebApplication> webApplicationList, IList<OperationConfig> operationList)
    {
      List<string> webSites = new List<string>();
      foreach (LivePBWebApplication webApplication in webApplicationList)
      {
        foreach (LivePBSite site in webApplication.Sites)
        {
          foreach (LivePBWeb webSite in site.AllWebs)
          {
            if (!webSites.Contains(webSite.Id.ToString()))
            {
              webSites.Add(webSite.Id.ToString());
            }
            // With checkSelected false, GetSubWebSites adds only the immediate Webs of this web,
            // each id once, and does not recurse.
            webSites = GetSubWebSites(webSite, webSites, false);
          }
        }
      }

      if (webSites.Count > 0)
      {
        try
        {
          List<string> backedUpWebSites = new List<string>();
          foreach (PartialOperationConfig operation in operationList)
          {
            if (operation.OperationType == OperationType.Backup)
            {
              PartialBackupOperationConfig curr = (PartialBackupOperationConfig)operation;
              foreach (LivePBWebApplication webApplication in curr.ObjectTrees)
              {
                foreach (LivePBSite site in webApplication.Sites)
                {
                  foreach (LivePBWeb webSite in site.AllWebs)
                  {
                    if (webSite.Selected != null)
                    {
                      if (!backedUpWebSites.Contains(webSite.Id.ToString()))
                      {
                        if ((bool)webSite.Selected)
                        {
                          backedUpWebSites.Add(webSite.Id.ToString());
                        }
                      }
                    }
                    // With checkSelected true, child webs are searched recursively whether or not
                    // this web itself was selected.
                    backedUpWebSites = GetSubWebSites(webSite, backedUpWebSites, true);
                  }
                }
              }
            }
          }
          // This uses the same decimal division and truncation as the other percentages; for
          // example, 7 selected of 20 webs gives 35.
          _PercentWebSitesBackedUp = (int)((decimal)backedUpWebSites.Count / (decimal)webSites.Count * 100);
        }
        catch (Exception ex)
        {
          Logger.Instance.Error(ex);
        }
      }
    }

    /// <summary>
    /// Adds child web ids to the given list and returns that same list instance. In selected mode
    /// it adds children whose Selected is true and recurses into any child whose Selected is
    /// non-null, so a child with null Selected is not descended. In plain mode it adds every direct
    /// child once and does not recurse. Example: for web P with child C and grandchild G, both
    /// selected, selected mode adds C then G, while plain mode adds only C.
    /// </summary>
    private List<string> GetSubWebSites(LivePBWeb webSite, List<string> webSites, bool checkSelected)
    {
      foreach (LivePBWeb subSite in webSite.Webs)
      {
        if (checkSelected)
        {
          if (subSite.Selected != null)
          {
            if (!webSites.Contains(subSite.Id.ToString()))
            {
              if ((bool)subSite.Selected)
              {
                webSites.Add(subSite.Id.ToString());
              }
            }
            // Recursion happens even when the child's flag is false, so selected grandchildren of
            // an unselected web still count.
            webSites = GetSubWebSites(subSite, webSites, checkSelected);
          }
        }
        else
        {
          if (!webSites.Contains(subSite.Id.ToString()))
          {
            webSites.Add(subSite.Id.ToString());
          }
        }
      }
      return webSites;
    }

    /// <summary>
    /// The status summary counters are stored values that this class never computes; callers set
    /// them through UpdateStatusSummaryTotals or the properties.
    /// </summary>
    private int _StatusSummarySuccessfulBackups;
    public int StatusSummarySuccessfulBackups
    {
      get { return _StatusSummarySuccessfulBackups; }
      set { _StatusSummarySuccessfulBackups = value; }
    }
    private int _StatusSummarySuccessfulRestores;
    public int StatusSummarySuccessfulRestores
    {
      get { return _StatusSummarySuccessfulRestores; }
      set { _StatusSummarySuccessfulRestores = value; }
    }

    private int _StatusSummaryWarningBackups;
    public int StatusSummaryWarningBackups
    {
      get { return _StatusSummaryWarningBackups; }
      set { _StatusSummaryWarningBackups = value; }
    }
    private int _StatusSummaryWarningRestores;
    public int StatusSummaryWarningRestores
    {
      get { return _StatusSummaryWarningRestores; }
      set { _StatusSummaryWarningRestores = value; }
    }

    private int _StatusSummaryFailedBackups;
    public int StatusSummaryFailedBackups
    {
      get { return _StatusSummaryFailedBackups; }
      set { _StatusSummaryFailedBackups = value; }
    }
    private int _StatusSummaryFailedRestores;
    public int StatusSummaryFailedRestores
    {
      get { return _StatusSummaryFailedRestores; }
      set { _StatusSummaryFailedRestores = value; }
    }

    private int _StatusSummaryCanceledBackups;
    public int StatusSummaryCanceledBackups
    {
      get { return _StatusSummaryCanceledBackups; }
      set { _StatusSummaryCanceledBackups = value; }
    }
    private int _StatusSummaryCanceledRestores;
    public int StatusSummaryCanceledRestores
    {
      get { return _StatusSummaryCanceledRestores; }
      set { _StatusSummaryCanceledRestores = value; }
    }

    private int _StatusSummaryScheduledBackups;
    public int StatusSummaryScheduledBackups
    {
      get { return _StatusSummaryScheduledBackups; }
      set { _StatusSummaryScheduledBackups = value; }
    }

    /// <summary>
    /// Zeroes all nine status counters, including the scheduled backups count.
    /// </summary>
    public void ClearStatusSummaryTotals()
    {
      _StatusSummarySuccessfulBackups = 0;
      _StatusSummarySuccessfulRestores = 0;
      _StatusSummaryWarningBackups = 0;
      _StatusSummaryWarningRestores = 0;
      _StatusSummaryFailedBackups = 0;
      _StatusSummaryFailedRestores = 0;
      _StatusSummaryCanceledBackups = 0;
      _StatusSummaryCanceledRestores = 0;

      _StatusSummaryScheduledBackups = 0;
    }

    /// <summary>
    /// Overwrites every status counter with the given values rather than adding to them. There are
    /// no range checks, so negative counts are stored as given.
    /// </summary>
    public void UpdateStatusSummaryTotals(int successfulBackups, int successfulRestores, int warningBackups, int warningRestores, int failedBackups, int failedRestores, int canceledBackups, int canceledRestores, int scheduledBackups)
    {
      _StatusSummarySuccessfulBackups = successfulBackups;
      _StatusSummarySuccessfulRestores = successfulRestores;
      _StatusSummaryWarningBackups = warningBackups;
      _StatusSummaryWarningRestores = warningRestores;
      _StatusSummaryFailedBackups = failedBackups;
      _StatusSummaryFailedRestores = failedRestores;
      _StatusSummaryCanceledBackups = canceledBackups;
      _StatusSummaryCanceledRestores = canceledRestores;

      _StatusSummaryScheduledBackups = scheduledBackups;
    }

    private int _StatusSummaryAlert_SuccessAlerts;
    public int StatusSummaryAlert_SuccessAlerts
    {
      get { return _StatusSummaryAlert_SuccessAlerts; }
      set { _StatusSummaryAlert_SuccessAlerts = value; }
    }
    private int _StatusSummaryAlert_WarningAlerts;
    public int StatusSummaryAlert_WarningAlerts
    {
      get { return _StatusSummaryAlert_WarningAlerts; }
      set { _StatusSummaryAlert_WarningAlerts = value; }
    }
    private int _StatusSummaryAlert_CriticalAlerts;
    public int StatusSummaryAlert_CriticalAlerts
    {
      get { return _StatusSummaryAlert_CriticalAlerts; }
      set { _StatusSummaryAlert_CriticalAlerts = value; }
    }

    /// <summary>
    /// Zeroes the three alert counters; UpdateAlertSummaryTotals below replaces them rather than
    /// accumulating.
    /// </summary>
    public void ClearAlertSummaryTotals()
    {
      _StatusSummaryAlert_SuccessAlerts = 0;
      _StatusSummaryAlert_WarningAlerts = 0;
      _StatusSummaryAlert_CriticalAlerts = 0;
    }

    public void UpdateAlertSummaryTotals(int alert_SuccessAlerts, int alert_WarningAlerts, int alert_CriticalAlerts)
    {
      _StatusSummaryAlert_SuccessAlerts = alert_SuccessAlerts;
      _StatusSummaryAlert_WarningAlerts = alert_WarningAlerts;
      _StatusSummaryAlert_CriticalAlerts = alert_CriticalAlerts;
    }
  }
}
