/*
 * Builds the plain-English summary strings that describe a backup or restore job's settings and
 * state: storage location, schedules, site-collection locking, alerts, grooming, selected farm or
 * granular content, and mount and SQL target settings. It also works out a job's overall status,
 * time span and progress from its per-operation search results. Every method is static and
 * stateless, so each call depends only on its arguments. Most methods return an empty string for
 * null input rather than throwing. Callers combine these summaries themselves, and some pieces are
 * shaped to be joined, such as the leading space on the notification text or the {0} slot left in
 * the lock texts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Melretro.IO;
using Melretro.Dorvetro.Shared.Service.Management;
using Melretro.Dorvetro.Shared.Service.Management.Alerting;
using Melretro.Dorvetro.Shared.Service.Management.Schedule;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;
using Melretro.Dorvetro.Shared.SPWrappers.Live;
using Melretro.Dorvetro.Shared.VSS;

namespace Melretro.Dorvetro.Shared.Helpers
{
   /// <summary>
   /// Groups static formatting and status helpers that share no state, so calls can be made in any
   /// order.
   /// </summary>
   public static class ClientHelper
   {
      public static string GetStorageOptionsDisplayText( StorageOptions storageOptions, string backupSetDirectory )
      {
         // Without storage options the raw backup set directory is shown unchanged; otherwise the
         // options object builds the text from that directory.
         if( storageOptions == null )
         {
            return backupSetDirectory;
         }

         return storageOptions.GetStorageOptionsDisplayText( backupSetDirectory );
      }

      public static string GetScheduleBackupTypeText( ScheduleBase fullSchedule, ScheduleBase diffSchedule )
      {
         // The text depends only on whether a full schedule exists, so a differential schedule
         // without a full one still gives an empty string.
         if( fullSchedule != null )
         {
            // A differential schedule that exists but is disabled counts as absent, so only "Full
            // backups" is reported.
            if( diffSchedule == null || !diffSchedule.Enabled )
            {
               return "Full backups";
            }

            return "Full and differential backups";
         }

         return string.Empty;
      }

      public static string GetScheduleText( ScheduleBase schedule )
      {
         // Passing 0 turns off the escalation suffix, because the other overload only appends it
         // for values above zero.
         return GetScheduleText( schedule, 0 );
      }

      public static string GetScheduleText( ScheduleBase schedule, int backupEscalationSizePercentage )
      {
         if( schedule != null )
         {
            string text = schedule.GetScheduleText();

            // The escalation note is appended after a "; " separator. For example, 50 gives the
            // schedule text plus "; Run full backup when previous differential reaches 50% of the
            // last full backup."
            if( backupEscalationSizePercentage > 0 )
            {
               text += "; " + GetDifferentialEscalationText( backupEscalationSizePercentage );
            }

            return text;
         }

         return string.Empty;
      }

      public static string GetDifferentialEscalationText( int backupEscalationSizePercentage )
      {
         // Zero or negative percentages mean escalation is off, and the empty result lets callers
         // append the value unconditionally.
         if( backupEscalationSizePercentage <= 0 )
         {
            return string.Empty;
         }

         return String.Format( "Run full backup when previous differential reaches {0}% of the last full backup.", backupEscalationSizePercentage );
      }

      public static string GetSiteCollectionLockTypeText( SiteCollectionLockType fullOnlyLockType )
      {
         // The returned text keeps a {0} placeholder, so callers must pass it through
         // String.Format to fill in or remove a suffix.
         if( fullOnlyLockType == SiteCollectionLockType.FullOnlyLock )
         {
            return "Apply lock to make site collections read-only during backups{0}.";
         }

         return "Do not apply lock to make site collections read-only during backups{0}.";
      }

      public static string GetSiteCollectionLockTypeText( SiteCollectionLockType fullLockType, SiteCollectionLockType diffLockType )
      {
         // The two matching cases are checked first. The mixed cases that follow decide only by
         // the full-backup lock type, so the last return covers a full backup without a lock and a
         // differential backup with one.
         if( fullLockType == SiteCollectionLockType.FullOnlyLock && diffLockType == SiteCollectionLockType.FullOnlyLock )
         {
            return "Apply lock to make site collections read-only during full or differential backups{0}.";
         }

         if( fullLockType == SiteCollectionLockType.NoLock && diffLockType == SiteCollectionLockType.NoLock )
         {
            return "Do not apply lock to make site collections read-only during full or differential backups{0}.";
         }

         if( fullLockType == SiteCollectionLockType.FullOnlyLock )
         {
            return "Apply lock to make site collections read-only during full backups but do not lock during differential backups{0}.";
         }

         return "Do not apply lock to make site collections read-only during full backups but lock during differential backups{0}.";
      }

      public static string GetSiteCollectionLockTypeText( PartialBackupRequestConfig requestConfig )
      {
         // The lock text is only described when a main schedule exists. The two-type wording is
         // used only when a differential schedule is also configured.
         if( requestConfig != null && requestConfig.Schedule != null )
         {
            // Formatting with an empty argument fills the {0} placeholder with nothing, so this
            // overload returns finished text without a suffix.
            return String.Format( requestConfig.DifferentialSchedule != null
                                     ? GetSiteCollectionLockTypeText( requestConfig.FullLockType, requestConfig.DiffLockType )
                                     : GetSiteCollectionLockTypeText( requestConfig.FullLockType ), "" );
         }

         return string.Empty;
      }

      /// <summary>
      /// Starts the sentence with "Generate alerts for " on the first call and separates later
      /// parts with "; ". For example, two calls give "Generate alerts for failed backups;
      /// successful backups".
      /// </summary>
      private static string AddAlertSetting( string orig, string newPart )
      {
         if( string.IsNullOrEmpty( orig ) )
         {
            orig = "Generate alerts for ";
         }
         else
         {
            orig += "; ";
         }

         orig += newPart;

         return orig;
      }

      /// <summary>
      /// Checks triggers in a fixed order and appends one phrase for each trigger present. The
      /// period is added only when at least one trigger matched, so a config with no triggers gives
      /// an empty string.
      /// </summary>
      public static string GetAlertConfigSettingsText( AlertConfig alertConfig )
      {
         var sb = string.Empty;

         if( alertConfig == null )
         {
            return sb;
         }

         OperationFailedAlertTrigger operationFailedAlert;

         if( alertConfig.TryGetTrigger( out operationFailedAlert ) )
         {
            sb = AddAlertSetting( sb, "failed backups" );
         }

         OperationSucceededAlertTrigger operationSucceededAlert;

         if( alertConfig.TryGetTrigger( out operationSucceededAlert ) )
         {
            sb = AddAlertSetting( sb, "successful backups" );
         }

         OperationWarningAlertTrigger operationWarningAlert;

         if( alertConfig.TryGetTrigger( out operationWarningAlert ) )
         {
            sb = AddAlertSetting( sb, "successful backups with warnings" );
         }

         OperationCancelledAlertTrigger operationCancelledAlert;

         if( alertConfig.TryGetTrigger( out operationCancelledAlert ) )
         {
            sb = AddAlertSetting( sb, "canceled backups" );
         }

         OperationHandledBySecondaryBackupServiceAlertTrigger operationHandledBySecondaryBackupServiceAlert;

         if( alertConfig.TryGetTrigger( out operationHandledBySecondaryBackupServiceAlert ) )
         {
            sb = AddAlertSetting( sb, "primary backup server unavailable during backup" );
         }

         // This trigger is tested by type alone because its instance is not needed for the text.
         if( alertConfig.TriggerExists<DifferentialEscalatedToFullAlertTrigger>() )
         {
            sb = AddAlertSetting( sb, "differential backup promoted to full" );
         }

         OperationDurationTooLongAlertTrigger operationDurationTooLongAlert;

         if( alertConfig.TryGetTrigger( out operationDurationTooLongAlert ) )
         {
            sb = AddAlertSetting( sb, "backups that run longer than expected" );
         }

         if( !string.IsNullOrEmpty( sb ) )
         {
            sb += ".";
         }

         return sb;
      }

      public static string GetAlertNotificationSettingsText( AlertConfig alertConfig )
      {
         // Each sentence starts with a space, so the result can be appended straight after the
         // alert-trigger sentence in GetAlertConfigAndNotificationSettingsText.
         var sb = string.Empty;

         if( alertConfig == null )
         {
            return sb;
         }

         if( alertConfig.PublishToEventLog )
         {
            sb = " Alerts will write to event log";
         }

         if( alertConfig.PublishToSmtp )
         {
            // When event-log publishing is also on, the email clause extends the same sentence,
            // giving " Alerts will write to event log and send email to ..." instead of a second
            // sentence.
            if( !string.IsNullOrEmpty( sb ) )
            {
               sb += " and send email";
            }
            else
            {
               sb = " Alerts will send email";
            }

            // Recipient addresses are joined with ";" and no spaces. The footer clause is added
            // only when a footer is set.
            var emails = string.Join( ";", alertConfig.SmtpRecipients.Select( r => r.Email ).ToArray() );

            sb += " to " + emails;

            if( !string.IsNullOrEmpty( alertConfig.SmtpMessageFooter ) )
            {
               sb += String.Format( " with the following footer '{0}'", alertConfig.SmtpMessageFooter );
            }
         }

         // If neither event log nor SMTP publishing is on, the text falls back to saying alerts
         // only appear in the console. The closing period is therefore always added here.
         if( string.IsNullOrEmpty( sb ) )
         {
            sb = " Alerts are visible within management console";
         }

         sb += ".";

         return sb;
      }

      public static string GetAlertConfigAndNotificationSettingsText( AlertConfig alertConfig )
      {
         if( alertConfig != null )
         {
            // Trigger text comes first and notification text second. The notification part starts
            // with a space, so the two sentences read as one paragraph.
            return "Uses custom alert settings in addition to the default alert settings. " + GetAlertConfigSettingsText( alertConfig ) + GetAlertNotificationSettingsText( alertConfig );
         }

         return "Uses the default alert settings.";
      }

      public static string GetGroomingSettings( bool useCustomGrooming, int daysUntilBackupSetExpires, int numberOfGoodBackupsToRetain )
      {
         // The day and count values are ignored unless custom grooming is on.
         if( !useCustomGrooming )
         {
            return "Uses the default grooming settings.";
         }

         var sb = new StringBuilder( "Uses custom grooming settings. " );

         // A value of zero or less turns off that grooming limit. If both limits are off, grooming
         // is reported as disabled and every backup is kept.
         if( daysUntilBackupSetExpires > 0 || numberOfGoodBackupsToRetain > 0 )
         {
            if( daysUntilBackupSetExpires > 0 )
            {
               // The plural "s" is dropped only for exactly one. For example, 1 gives "1 day" and
               // 7 gives "7 days".
               sb.AppendFormat( "Backups will be deleted after {0} day{1}. ", daysUntilBackupSetExpires, daysUntilBackupSetExpires == 1 ? "" : "s" );
            }

            if( numberOfGoodBackupsToRetain > 0 )
            {
               sb.AppendFormat( "The last {0} successful backup{1} will be retained. ", numberOfGoodBackupsToRetain, numberOfGoodBackupsToRetain == 1 ? "" : "s" );

               // The retain-count rule alone gets an extra note that other backups are deleted.
               // For example, days 0 and count 3 give "The last 3 successful backups will be
               // retained. All other backups for this schedule will be deleted. "
               if( daysUntilBackupSetExpires <= 0 )
               {
                  sb.Append( "All other backups for this schedule will be deleted. " );
               }
            }
         }
         else
         {
            sb.Append( "Grooming is disabled. All backups for this schedule will be retained." );
         }

         return sb.ToString();
      }

      public static string GetGroomingSettings( RequestConfigBase requestConfig )
      {
         // Chooses the grooming source by the request's runtime type. Any other request type, or
         // null, gives an empty string.
         var pbrc = requestConfig as PartialBackupRequestConfig;

         if( pbrc != null )
         {
            return GetGroomingSettings( pbrc.UseCustomGrooming, pbrc.DaysUntilBackupSetExpires, pbrc.NumberOfGoodBackupsToRetain );
         }

         var vbrc = requestConfig as VssBackupRequestConfig;

         if( vbrc != null )
         {
            return GetGroomingSettings( vbrc.UseCustomGrooming, vbrc.DaysUntilBackupSetExpires, vbrc.NumberOfGoodBackupsToRetain );
         }

         return string.Empty;
      }

      public static string GetBackupContentText( RequestConfigBase requestConfig )
      {
         // Granular requests list web applications and sites, and VSS requests list farm
         // components by server. Other types, or null, give an empty string.
         var pbrc = requestConfig as PartialBackupRequestConfig;

         if( pbrc != null )
         {
            return GetGranularBackupContentText( pbrc );
         }

         var vbrc = requestConfig as VssBackupRequestConfig;

         if( vbrc != null )
         {
            return GetFarmBackupContentText( vbrc );
         }

         return string.Empty;
      }

      public static string GetFarmBackupContentText( VssBackupRequestConfig requestConfig )
      {
         if( requestConfig == null )
         {
            return string.Empty;
         }

         var components = requestConfig.Components;

         if( components == null )
         {
            return string.Empty;
         }

         // "Back up all" wins over any individual component selections. It is only checked after a
         // null component list has already returned empty.
         if( requestConfig.BackupAllComponents )
         {
            return "All farm components";
         }

         var sb = new StringBuilder();

         // Servers are visited in name order, and each distinct name is listed once. The matching
         // below ignores case, while the distinct step compares names exactly.
         foreach( var serverName in components.OrderBy( fc => fc.ServerName ).Select( fc => fc.ServerName ).Distinct() )
         {
            var renderedComponentList = new List<VssComponent>();

            // Only selected components on this server are kept, sorted by display name, so each
            // category block below comes out alphabetized.
            var selectedComponents = ( from c in components
                                       where c.ServerName.Equals( serverName, StringComparison.InvariantCultureIgnoreCase ) && c.Selected
                                       orderby c.GetDisplayName()
                                       select c ).ToList();

            // Servers with no selected components add no lines at all.
            if( selectedComponents.Any() )
            {
               // render the configuration database range first
               var dbConfig = selectedComponents.SingleOrDefault( c => c.GetComponentCategory() == VssComponentCategory.ConfigDatabase );

               if( dbConfig != null )
               {
                  // Database categories get a middle path segment, for example "SRV1\Content
                  // Databases\<name>". The file-system and system categories below use only server
                  // and display name.
                  sb.AppendLine( GetFarmComponentPath( serverName, "Configuration Database", dbConfig.GetDisplayName() ) );
                  // Each rendered component is recorded so the final pass can output only
                  // components whose category none of these blocks handled.
                  renderedComponentList.Add( dbConfig );
               }

               // render the content databases range
               foreach( var db in selectedComponents.Where( c => c.GetComponentCategory() == VssComponentCategory.ContentDatabase ) )
               {
                  sb.AppendLine( GetFarmComponentPath( serverName, "Content Databases", db.GetDisplayName() ) );
                  renderedComponentList.Add( db );
               }

               // render the service application range
               foreach( var db in selectedComponents.Where( c => c.GetComponentCategory() == VssComponentCategory.ServiceApplicationDatabase ) )
               {
                  sb.AppendLine( GetFarmComponentPath( serverName, "Service Applications", db.GetDisplayName() ) );
                  renderedComponentList.Add( db );
               }

               // render the .NET & Config Files range
               foreach( var c in selectedComponents.Where( c => c.GetComponentCategory() == VssComponentCategory.NetFrameworkConfig ) )
               {
                  sb.AppendLine( GetFarmComponentPath( serverName, c.GetDisplayName() ) );
                  renderedComponentList.Add( c );
               }

               // render the cert store range
               foreach( var c in selectedComponents.Where( c => c.GetComponentCategory() == VssComponentCategory.CertificateStore ) )
               {
                  sb.AppendLine( GetFarmComponentPath( serverName, c.GetDisplayName() ) );
                  renderedComponentList.Add( c );
               }

               // render the GAC range
               foreach( var c in selectedComponents.Where( c => c.GetComponentCategory() == VssComponentCategory.GlobalAssemblyCache ) )
               {
                  sb.AppendLine( GetFarmComponentPath( serverName, c.GetDisplayName() ) );
                  renderedComponentList.Add( c );
               }

               // render the IIS range
               foreach( var c in selectedComponents.Where( c => c.GetComponentCategory() == VssComponentCategory.IIS ) )
               {
                  sb.AppendLine( GetFarmComponentPath( serverName, c.GetDisplayName() ) );
                  renderedComponentList.Add( c );
               }

               // render the Registry range
               foreach( var c in selectedComponents.Where( c => c.GetComponentCategory() == VssComponentCategory.Registry ) )
               {
                  sb.AppendLine( GetFarmComponentPath( serverName, c.GetDisplayName() ) );
                  renderedComponentList.Add( c );
               }

               // render the Sharepoint Root folder range
               foreach( var db in selectedComponents.Where( c => c.GetComponentCategory() == VssComponentCategory.SharePointRoot ) )
               {
                  sb.AppendLine( GetFarmComponentPath( serverName, db.GetDisplayName() ) );
                  renderedComponentList.Add( db );
               }

               // render the web application roots
               foreach( var dc in selectedComponents.Where( c => c.GetComponentCategory() == VssComponentCategory.WebApplicationRoots ) )
               {
                  sb.AppendLine( GetFarmComponentPath( serverName, dc.GetDisplayName() ) );
                  renderedComponentList.Add( dc );
               }

               // render the remaining
               foreach( var dn in selectedComponents.Except( renderedComponentList ).OrderBy( c => c.GetDisplayName() ) )
               {
                  sb.AppendLine( GetFarmComponentPath( serverName, dn.GetDisplayName() ) );
               }
            }
         }

         return sb.ToString();
      }

      public static string GetFarmComponentPath( string serverName, string componentName )
      {
         // Passing an empty category gives the two-part "server\component" form.
         return GetFarmComponentPath( serverName, string.Empty, componentName );
      }

      public static string GetFarmComponentPath( string serverName, string categoryName, string componentName )
      {
         // A missing server or component name gives an empty string. When the result goes to
         // AppendLine, this adds a blank line.
         if( string.IsNullOrEmpty( serverName ) )
         {
            return string.Empty;
         }

         if( string.IsNullOrEmpty( componentName ) )
         {
            return string.Empty;
         }

         if( !string.IsNullOrEmpty( categoryName ) )
         {
            return string.Format( @"{0}\{1}\{2}", serverName, categoryName, componentName );
         }

         return string.Format( @"{0}\{1}", serverName, componentName );
      }

      /// <summary>
      /// Writes one "Web Application:" line for each tree, followed by its site collections and the
      /// chosen subsites indented underneath.
      /// </summary>
      public static string GetGranularBackupContentText( PartialBackupRequestConfig requestConfig )
      {
         if( requestConfig == null )
         {
            return string.Empty;
         }

         var webAppTree = requestConfig.ObjectTrees;

         if( webAppTree == null )
         {
            return string.Empty;
         }

         var sb = new StringBuilder();

         foreach( LivePBWebApplication webApp in webAppTree )
         {
            sb.AppendLine( "Web Application: " + webApp.Name );

            // A selected web application stands for all of its site collections, so its sites are
            // not examined.
            if( webApp.Selected == true )
            {
               sb.AppendLine( "Site collection: All site collections" );
               continue;
            }

            foreach( LivePBSite site in webApp.Sites )
            {
               var selectedSite = false;
               var subWebList = new List<string>();

               // A selected site collection skips the subsite scan, so its list stays empty and
               // the "All sites" branch below applies.
               if( site.Selected == true )
               {
                  selectedSite = true;
               }
               else
               {
                  AddSelectedSubsites( site.RootWeb, subWebList );
               }

               // An unselected site with no selected subsites adds no lines, though its web
               // application header has already been written.
               if( subWebList.Count > 0 )
               {
                  sb.AppendLine( "Site collection: " + GetSiteCollectionDisplayText( site ) );

                  foreach( var subWeb in subWebList )
                  {
                     sb.AppendLine( "   Site: " + subWeb );
                  }
               }
               else if( selectedSite )
               {
                  sb.AppendLine( "Site collection: " + GetSiteCollectionDisplayText( site ) );
                  sb.AppendLine( "   Site: All sites in site collection" );
               }
            }
         }

         return sb.ToString();
      }

      /// <summary>
      /// Walks the web tree depth first. A selected web is added and its descendants are not
      /// visited; an unselected web is searched further down.
      /// </summary>
      public static void AddSelectedSubsites( LivePBWeb parentWeb, ICollection<string> subWebList )
      {
         if( parentWeb == null || subWebList == null )
         {
            return;
         }

         foreach( LivePBWeb web in parentWeb.Webs )
         {
            if( web.Selected == true )
            {
               // A selected child is skipped when its parent is itself selected. This matters at
               // the top level, where parentWeb is the root web, which may be selected while the
               // site collection is not.
               if( parentWeb.Selected != true )
               {
                  subWebList.Add( GetDisplayText( web.ServerRelativeUrl, web.DisplayName ) );
               }
            }
            else
            {
               AddSelectedSubsites( web, subWebList );
            }
         }
      }

      public static string GetSiteCollectionDisplayText( LivePBSite site )
      {
         // A null site or root web is treated as empty names, so the result is then an empty
         // string.
         var siteUrl = site != null ? site.Name : string.Empty;
         var rootWebName = site != null && site.RootWeb != null ? site.RootWeb.Name : string.Empty;

         return GetDisplayText( siteUrl, rootWebName );
      }

      public static string GetDisplayText( string name, string displayName )
      {
         // Both inputs are trimmed before comparing. For example, "/sites/hr" and " HR " give
         // "/sites/hr (HR)", while equal values give only the name.
         var verifiedName = !string.IsNullOrEmpty( name ) ? name.Trim() : string.Empty;
         var verifiedDisplayName = !string.IsNullOrEmpty( displayName ) ? displayName.Trim() : string.Empty;

         // Without a name the result is empty, even if a display name exists.
         if( !string.IsNullOrEmpty( verifiedName ) )
         {
            if( !string.IsNullOrEmpty( verifiedDisplayName ) && verifiedName != verifiedDisplayName )
            {
               return string.Format( "{0} ({1})", verifiedName, verifiedDisplayName );
            }

            return verifiedName;
         }

         return string.Empty;
      }

      /// <summary>
      /// The outputs start as Error, no dates and zero progress. Exceptions are logged at debug
      /// level and not rethrown, so on failure the outputs keep whatever values were assigned
      /// before it.
      /// </summary>
      public static void GetJobStatus( RequestType requestType, List<SearchOperationResult> searchResults, out OperationStatusCode statusCode, out DateTime? startDate, out DateTime? endDate, out int percentProgess, out int avgThroughput )
      {
         statusCode = OperationStatusCode.Error;
         startDate = null;
         endDate = null;
         percentProgess = 0;
         avgThroughput = 0;

         try
         {
            if( searchResults == null || searchResults.Count <= 0 )
            {
               return;
            }

            var bsr = searchResults;

            var canceled = false;
            bool isVssType = requestType == RequestType.VssBackup || requestType == RequestType.VssRestore,
                 isGranularType = requestType == RequestType.PartialBackup || requestType == RequestType.PartialRestore,
                 isMountType = requestType == RequestType.CdbMount,
                 isPartialDbRestoreType = requestType == RequestType.CdbPartialRestore;

            if( isVssType )
            {
               // For VSS jobs the cancel state comes only from the master (non-dependent)
               // operation and overrides the status combined from all operations.
               canceled = IsMasterOperationCanceled( bsr );

               // Skip select the sub-operation with select component if there is any sub-operation was selected with components. Otherwise, select all sub-operations.
               var warningStatuses = new List<OperationStatusCode>( 2 )
                                        {
                                           OperationStatusCode.Error, OperationStatusCode.SuccessWithWarning
                                        };

               // Keeps operations that had components selected or ended in Error or
               // SuccessWithWarning, so failures are still counted. If nothing matches, all
               // operations are used.
               var selectedComponentSearchResult = bsr.Where( r => r.HasSelectedComponents || warningStatuses.Contains( r.OperationStatusCode ) ).ToList();

               // Set operation result
               if( selectedComponentSearchResult.Count > 0 )
               {
                  bsr = selectedComponentSearchResult;
               }
            }

            // When not canceled, the per-operation status codes are merged into one status by the
            // shared helper.
            statusCode = canceled ? OperationStatusCode.Canceled : SharedHelper.GetEffectiveOperationStatus( bsr.Select( o => o.OperationStatusCode ).ToList() );

            // DateTime.MinValue from the earliest start is taken to mean no start time, and
            // startDate then stays null.
            var mindt = bsr.Min( r => r.StartDatetime );

            if( mindt != DateTime.MinValue )
            {
               startDate = mindt;
            }

            // A missing end time counts as DateTime.MaxValue. So if any operation has not
            // finished, the maximum is MaxValue and endDate stays null.
            var maxdt = bsr.Max( r => r.EndDatetime.GetValueOrDefault( DateTime.MaxValue ) );

            if( maxdt != DateTime.MaxValue )
            {
               endDate = maxdt;
            }

            switch( statusCode )
            {
               // Progress and throughput are only worked out for running or successful jobs. Other
               // statuses keep zero progress.
               case OperationStatusCode.Processing:
               case OperationStatusCode.Success:
               case OperationStatusCode.SuccessWithWarning:
                  OperationMetrics metrics = null;

                  // Byte totals are summed over the operations chosen above, so for VSS jobs the
                  // filtered-out operations do not count.
                  var uncompressedBytes = bsr.Sum( r => r.OperationMetrics.UncompressedBytes );
                  var compressedBytes = bsr.Sum( r => r.OperationMetrics.CompressedBytes );

                  if( isVssType )
                  {
                     var vssTotalBytes = bsr.Sum( r => r.OperationMetrics.TotalUncompressedBytes );
                     metrics = new OperationMetrics( startDate, endDate, uncompressedBytes, compressedBytes, vssTotalBytes );
                  }
                  else if( isGranularType )
                  {
                     // Web counts are summed and widened to long before they are passed to the
                     // granular metrics constructor.
                     var totalWebs = (long)bsr.Sum( r => r.OperationMetrics.TotalWebs );
                     var processedWebs = (long)bsr.Sum( r => r.OperationMetrics.ProcessedWebs );

                     metrics = new OperationMetrics( statusCode, startDate, endDate, uncompressedBytes, compressedBytes, totalWebs, processedWebs );
                  }
                  else if( isMountType || isPartialDbRestoreType )
                  {
                     var percentComplete = 0.0m;

                     if( bsr.Count > 0 )
                     {
                        // Only the first result's percentage is used, divided by 100 before it is
                        // passed on. For example, 45 becomes 0.45.
                        percentComplete = bsr[ 0 ].OperationMetrics.PercentComplete / 100;
                     }

                     metrics = new OperationMetrics( startDate, endDate, percentComplete );
                  }

                  // Other request types leave metrics null, so their progress and throughput stay
                  // 0.
                  if( metrics != null )
                  {
                     // Progress is truncated, not rounded. For example, a PercentComplete of 0.457
                     // gives 45, while throughput is rounded to the nearest integer.
                     percentProgess = (int)Math.Truncate( metrics.PercentComplete * 100 );
                     avgThroughput = (int)Math.Round( metrics.AverageThroughput );
                  }

                  break;
            }
         }
         catch( Exception e )
         {
            Logger.Instance.Debug( e );
         }
      }

      public static bool IsMasterOperationCanceled( List<SearchOperationResult> searchResults )
      {
         try
         {
            // The master job is taken as the first result not marked as dependent. Without one the
            // method returns false.
            var mjob = ( from r in searchResults
                         where !r.IsDependentOperation
                         select r ).FirstOrDefault();

            if( mjob != null && mjob.OperationStatusCode == OperationStatusCode.Canceled )
            {
               return true;
            }
         }
         catch( Exception e )
         {
            Logger.Instance.Debug( e );
         }

         return false;
      }

      public static string GetMountSettings( MountOperationData postOperationData, bool useSchedule, Dictionary<string, string> resourcesString )
      {
         // Resource texts are looked up by fixed keys, and a missing key throws
         // KeyNotFoundException.
         string mountSettings = resourcesString[ "ContentDatabaseSelectedText" ];

         // Each database name is followed by ", ". For example, two names give "<label>db1, db2, "
         // before the trim below.
         foreach( var contentDbSelected in postOperationData.ContentDbsSelected )
         {
            mountSettings += string.Format( "{0}, ", contentDbSelected );
         }

         //Remove the extra comma and space that we added
         mountSettings = mountSettings.Substring( 0, mountSettings.Length - 2 );

         // The keep-count and size-limit parts are added only for scheduled mounts. The size limit
         // is shown with an " MB" suffix.
         if( useSchedule )
         {
            mountSettings += string.Format( "; {0} {1}", resourcesString[ "KeepMountedDatabaseText" ], postOperationData.MountedDatabasesToKeep.ToString() );
            mountSettings += string.Format( "; {0} {1} MB", resourcesString[ "DatabaseSizeLimitText" ], postOperationData.DatabaseSizeLimit.ToString() );
         }

         return mountSettings;
      }

      public static string GetTargetSQLSettings( MountOperationData postOperationData, bool useSchedule, string backupUserName, Dictionary<string, string> resourcesString )
      {
         String targetSQLSettings = string.Empty;

         targetSQLSettings += string.Format( "{0} {1}", resourcesString[ "SqlServerTargetText" ], postOperationData.SQLServerName );

         // A stored auth token means SQL Server login as the token's user. Without one the text
         // names the backup service account, using the backupUserName the caller passes in.
         if( postOperationData.AuthToken != null )
         {
            targetSQLSettings += string.Format( "; {0} {1}", resourcesString[ "AuthenticationTypeText" ], resourcesString[ "SqlServerLoginText" ] );
            targetSQLSettings += string.Format( "; {0} {1}", resourcesString[ "RunAsText" ], postOperationData.AuthToken.Username );
         }
         else
         {
            targetSQLSettings += string.Format( "; {0} {1}", resourcesString[ "AuthenticationTypeText" ], resourcesString[ "BackupServiceUserText" ] );
            targetSQLSettings += string.Format( "; {0} {1}", resourcesString[ "RunAsText" ], backupUserName );
         }

         return targetSQLSettings;
      }
   }
}
