/*
 * Declares the console's enumerations for schedule backup types, status time frames, content
 * views, navigation modes, settings pages, launch milestones, backup set load state, service
 * actions and farm connection status. Most rely on implicit numbering, so inserting a member
 * shifts the values of every member after it.
 */
#region Usings

#endregion

namespace Melretro.Dorvetro.Application.ManagementModels
{
  public enum ScheduleBackupType
  {
    FullOnly = 0,
    FullPlusDiffs = 1,
    /// <summary>
    /// This alias has the same value 1 as FullPlusDiffs, so the two names compare equal and
    /// ToString on 1 may print either.
    /// </summary>
    FullAndDifferential = FullPlusDiffs,
    CopyOnly = 2,
  }

  public enum StatusTimeFrame
  {
    Last7Days = 0,
    Last14Days = 1,
    Last30Days = 2,
    /// <summary>
    /// Implicit numbering continues from 2, so Yesterday is 3, Today 4 and Custom 5.
    /// </summary>
    Yesterday,
    Today,
    Custom,
  }
  public enum BackupContentViewType
  {
    BackupContentTree,
    SearchResultsTree,
    SearchResultsGrid
  }
  public enum NavigationMode
  {
    FullFarm=0,
    Granular,
    Configuration,
    // modes of earlier consoles that some of the models still test for
    Traditional,
    Central,
    Standard,
    Files
  }
  public enum PreferencesPage
  {
    All,
    BackupService,
    MgmtService,
    Console
  }
  public enum AlertSettingsPage
  {
    All,
    Generation,
    Notification,
    Grooming
  }
  public enum ApplicationLaunchMilestone
  {
    /// <summary>
    /// Because Prelaunch is -1, ApplicationStarted gets 0 and FinishedLaunch gets 6.
    /// </summary>
    Prelaunch      = -1,
    ApplicationStarted,
    LoadedUserPreferences,
    ContactedManagementService,
    VerifiedRepositoryConnection,
    LoadedHomepageStatus,
    LoadedResources,
    FinishedLaunch
  }
  public enum BackupSetLoadStatus 
  {
    Loaded,
    NotLoaded,
    NotFound,
    NeedsUpgrade
  }
  public enum BackupServiceAction
  {
    Install,
    Start,
    Stop,
    Upgrade
  }
  public enum FarmConnectionStatus
  {
    None,
    NotConnected,
    ManagementServiceConnected,
    RepositoryConnected,
    BackupServiceRegistered,
    ValidLicenseFound,
    Connected,
    RequireManagementServiceUpgrade,
    RemoteConnectionFailure
  }
}
