/*
 * Gathers compile-time constants for the management console: display names for the console and its
 * services and repository, a product identifier and version string, web links, a sales contact
 * address, and two usage percentage thresholds. Being const, each value is copied into any
 * assembly that uses it when that assembly is compiled.
 */
using System;
using System.Windows.Forms;

namespace Melretro.Dorvetro.Application.ManagementModels
{
  public static class Constants
  {
     #region Branding

    public const string ProductName = "Brabefen SharePoint Backup";
    public const string OldProductName = "Melretro SharePoint backup";
    public const string ApplicationName = "Brabefen SharePoint Backup Management Console";

    #endregion

    public const string ApplicationName_BackupSvc = "Brabefen SharePoint Backup Service";
    public const string ApplicationName_MgmtSvc = "Brabefen SharePoint Backup Management Service";
    public const string ApplicationName_Repository = "Brabefen SharePoint Backup Repository";

    public const string ApplicationProductId = "dorvetro";
    public const string ApplicationProductVersion = "40000";

    public const string SupportUrl = "http://www.vendor.example/support/?utm_source=spbackup&utm_medium=in-app";
    public const string UpdatesUrl = "https://www.vendor.example/Downloads/SharePoint-Backup-Download.aspx";
    public const string BuyNowUrl = "http://www.vendor.example/contactus.aspx?utm_source=spbackup&utm_medium=in-app";
    public const string SalesEmailAddress = "sales@vendor.example";

    /// <summary>
    /// The critical threshold sits above the warning one; a usage of 92 is past 90 but still below
    /// 95.
    /// </summary>
    public const int    PercentUsedCriticalValue = 95;
    public const int    PercentUsedWarningValue = 90;
  }
}
