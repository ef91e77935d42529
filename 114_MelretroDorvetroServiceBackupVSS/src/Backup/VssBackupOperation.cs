/*
 * Runs one VSS backup operation from start to finish. It validates the configuration and the
 * caller, names the backup set directory, logs and reports the start, then runs one or two
 * VssBackupEngine passes whose type depends on the requested backup type and on each component's
 * pending last-full type. Each pass runs Backup and then WriteVssBackupSetMetadata. In the mixed
 * full and differential path, a failed pass can be downgraded to a warning in OperationMessages.
 * Those messages then decide between Success and SuccessButHadWarnings, which picks the output
 * text. Exceptions go to HandleOperationException, and the finally block stops the progress
 * monitor and notifies the protection provider whatever the outcome.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Shared.Service.Management;
using Melretro.Dorvetro.Shared;
using Melretro.IO;

namespace Melretro.Dorvetro.Service.Backup.VSS.Backup
{
    internal sealed class VssBackupOperation : VssOperation
    {
        #region Instance Fields

        /// <summary>
        /// The same object is passed to the base constructor, but it is kept here with its
        /// backup-specific type so components, remote dependencies, the dependency flag and sizes
        /// can be read, and the start and end dates written back.
        /// </summary>
        private readonly InternalVssBackupOperationConfig backupConfig;

        #endregion

        internal VssBackupOperation( InternalVssBackupOperationConfig backupConfig ) :
            base( backupConfig )
        {
            this.backupConfig = backupConfig;
        }

        /// <summary>
        /// The steps run in a fixed order: start date, validation and permission checks, directory
        /// name, start log and status, progress monitor, engine passes, then status and output. An
        /// exception at any step skips the rest, so a failed permission check is reported without
        /// any engine being created.
        /// </summary>
        internal override void Execute()
        {
            Stopwatch operationWatch = new Stopwatch();
            operationWatch.Start();
            try
            {
                // assign this operation as the current thread's name
                if ( string.IsNullOrEmpty( Thread.CurrentThread.Name ) )
                {
                    // A thread's name can be assigned only once, so a name the caller already set
                    // is kept and the operation GUID is used only on an unnamed thread.
                    Thread.CurrentThread.Name = this.backupConfig.OperationGuid.ToString( );
                }

                // One UTC reading is stored both on the config and as OperationStartTime, so both
                // report the same instant; BuildOperationSuccessOutput later subtracts it from
                // OperationEndTime.
                this.backupConfig.StartDate = OperationStartTime = DateTime.UtcNow;
                    
                ValidateBackupOperationConfig();
                ConfirmServiceUserIsFarmAdmin();
                ConfirmCallingUserIsSPFarmAdmin();
                ConfirmServicesAreStarted();
                GenerateBackupSetDirectoryName();
                LogOperationStart();
                SendStartStatus();

                // Start monitoring operation progress
                StartProgressStatusMonitor();

#pragma warning disable 612,618

                // True when at least one selected component has a last-full config whose pending
                // type is Full; components without a last-full config are ignored.
                bool fullIsConfigured = this.backupConfig.Components.Any(c => c.Selected && c.LastFullBackupConfig != null
                                                                              && (c.LastFullBackupConfig.VssBackupTypeToDo
                                                                                  ==
                                                                                  Shared.VssBackupType.Full));

                // The same test as the one above, but for a pending Differential type.
                bool differentialIsConfigured = this.backupConfig.Components.Any(c => c.Selected && c.LastFullBackupConfig != null
                                                                                                && 
                                                                                                (c.LastFullBackupConfig.VssBackupTypeToDo
                                                                                                 ==
                                                                                                 Shared.VssBackupType.Differential));
                // True only when both kinds are pending together. For example, component A pending
                // Full and component B pending Differential gives true, while both pending
                // Differential gives false and falls through to the plain differential branch.
                bool onlyDifferentialIsConfigured = fullIsConfigured && differentialIsConfigured;
                    
                // Mixed case: two separate engine passes, Full first and then Differential, each
                // writing its own metadata.
                if( backupConfig.BackupType == VssBackupType.Differential && onlyDifferentialIsConfigured )
                {
                    // Set when the full pass failed and was kept as a warning, so a later
                    // differential failure is no longer tolerated.
                    Boolean executeFullFallback = false;
                    if ( fullIsConfigured )
                    {
                        using ( VssBackupEngine backupEngine = new VssBackupEngine( this ) )
                        {
                            try
                            {
                                backupEngine.CurrentBackupType = VssBackupType.Full;
                                backupEngine.Backup();
                                backupEngine.WriteVssBackupSetMetadata();
                            }
                            catch( Exception e )
                            {
                                // Here a failed full pass becomes a warning because differential
                                // components also exist, and the differential pass still runs.
                                if( ! differentialIsConfigured )
                                {
                                    throw e;
                                }


                                string messageText = string.Format( LocalizedStrings.Differential_Exception, e.Message );

                                // Code 0 at Warning level; WarningsExist later turns this into
                                // SuccessButHadWarnings.
                                OperationMessages.Add( new OperationMessage( 0, messageText , Shared.OperationMessageLevel.Warning ) );

                                executeFullFallback = true;
                            }
                        }
                    }

                    if ( differentialIsConfigured )
                    {
                        try
                        {
#pragma warning restore 612,618
                            using( VssBackupEngine backupEngine = new VssBackupEngine( this ) )
                            {
                                backupEngine.CurrentBackupType = VssBackupType.Differential;
                                backupEngine.Backup();
                                backupEngine.WriteVssBackupSetMetadata();
                            }
                        }
                        catch( Exception e )
                        {
                            // A differential failure is rethrown unless full components exist and
                            // their pass succeeded. Full passed and differential failed gives only
                            // a warning; both failed rethrows the differential exception.
                            if( !fullIsConfigured || executeFullFallback )
                            {
                                throw e;
                            }


                            string messageText = string.Format( LocalizedStrings.Full_Exception , e.Message );

                            OperationMessages.Add( new OperationMessage( 0, messageText, Shared.OperationMessageLevel.Warning ) );
                        }
                    }
                }

#pragma warning disable 612,618
                else if ( backupConfig.BackupType == VssBackupType.Differential )
                {
                    // Plain differential request with one pass, raised to Full when any remote
                    // dependency has a pending Full. For example, three dependencies with one
                    // pending Full give a Full pass; none pending Full, or no dependencies, keep
                    // it Differential.
                    using ( VssBackupEngine backupEngine = new VssBackupEngine( this ) )
                    {
                        // Reads LastFullBackupConfig on every remote dependency directly, so each
                        // dependency is expected to carry one.
                        bool remoteDifferentialChangesNeedFull =
                            backupConfig.RemoteDependencies.Any( c => c.LastFullBackupConfig.VssBackupTypeToDo == VssBackupType.Full );

                        if ( this.backupConfig.RemoteDependencies.Count > 0 && remoteDifferentialChangesNeedFull )
                        {
                            backupEngine.CurrentBackupType = VssBackupType.Full;
                        }
                        else
                        {
                            backupEngine.CurrentBackupType = VssBackupType.Differential;
                        }
                        backupEngine.Backup();
                        backupEngine.WriteVssBackupSetMetadata();
                    }
                }
#pragma warning restore 612,618
                else if ( backupConfig.BackupType == VssBackupType.Full )
                {
                    // A Full request gives a single Full pass regardless of component state.
                    using ( VssBackupEngine backupEngine = new VssBackupEngine( this ) )
                    {
                        backupEngine.CurrentBackupType = VssBackupType.Full;
                        backupEngine.Backup();
                        backupEngine.WriteVssBackupSetMetadata();
                    }
                }

#pragma warning disable 612,618
                else if (backupConfig.BackupType == VssBackupType.Diagnostic)
                {
                    // A Diagnostic request runs one pass of its own type; a backup type outside
                    // these four branches runs no engine and continues to the status step.
                    using (VssBackupEngine backupEngine = new VssBackupEngine(this))
                    {
                        backupEngine.CurrentBackupType = VssBackupType.Diagnostic;
                        backupEngine.Backup();
                        backupEngine.WriteVssBackupSetMetadata();
                    }
                }
#pragma warning restore 612,618

                // Stopped before the end time and status are set; the finally block calls it again
                // to cover the failure path.
                StopProgressStatusMonitor();
                this.backupConfig.EndDate = OperationEndTime = DateTime.UtcNow;

                // No messages, or messages with none at warning level, give Success; any warning
                // gives SuccessButHadWarnings.
                if (OperationMessages.Count == 0 || !Shared.Service.Backup.OperationMessage.WarningsExist(this.OperationMessages))
                {
                    StatusCode = OperationStatusCode.Success;
                }
                else
                {
                    StatusCode = OperationStatusCode.SuccessButHadWarnings;
                }
                OperationSuccess = true;

                // Output has to be built before LogOperationSuccess, which puts it at the head of
                // its log text.
                BuildOperationSuccessOutput();
                LogOperationSuccess();
                SendSuccessfulEndStatus();
            }
            catch( Exception e )
            {
                // On failure, the cache manager's backup wait handle is signalled unless the
                // manager reports busy, and only then is the exception handled.
                if ( !Cache.VssCacheManager.Instance.IsBusy )
                {
                    Cache.VssCacheManager.Instance.BackupWaitHandle.Set();
                }
                HandleOperationException( e );
            }
            finally
            {
                // Runs on success and on failure; elapsed time is logged to three decimals, so
                // 12.3456 seconds appears as 12.346.
                operationWatch.Stop();
                Logger.Instance.Debug( string.Format( "Operation elapsed time: {0:0.000} seconds", operationWatch.Elapsed.TotalSeconds ) );

                StopProgressStatusMonitor();
                VssSPProtectionProvider.Instance.OnOperationCompleted( this );
            }
        }

        /// <summary>
        /// Dependent operations skip name generation; standalone ones use the base behaviour.
        /// </summary>
        protected internal override void GenerateBackupSetDirectoryName()
        {
            if( this.backupConfig.IsDependentOperation )
            {
                return;
            }
            base.GenerateBackupSetDirectoryName();
        }

        /// <summary>
        /// Directory creation follows the same rule as name generation: it is skipped for dependent
        /// operations.
        /// </summary>
        protected internal override void CreateBackupSetDirectory( StorageSession storageSession )
        {
            if( this.backupConfig.IsDependentOperation )
            {
                return;
            }
            base.CreateBackupSetDirectory( storageSession );
        }

        /// <summary>
        /// The suffix receives the inverse of IsDependentOperation, so true there marks a
        /// standalone operation.
        /// </summary>
        protected override void LogOperationStart()
        {
            StringBuilder  sb = new StringBuilder( );
            sb.AppendFormat( LocalizedStrings.EventLogVssBackupStarted, backupConfig.BackupSetName, backupConfig.BackupSetDirectory );
            sb.AppendLine();
            sb.AppendFormat( LocalizedStrings.EventLogVssOperationSuffix , !this.backupConfig.IsDependentOperation , backupConfig.OperationGuid );

            Logger.Instance.Info( sb.ToString( ) );
        }

        protected override void LogOperationSuccess()
        {
            StringBuilder sb = new StringBuilder( );
            sb.Append( Output );
            sb.AppendLine();
            sb.AppendFormat( LocalizedStrings.EventLogVssOperationSuffix , !this.backupConfig.IsDependentOperation , backupConfig.OperationGuid );
            Logger.Instance.Info( sb.ToString( ) );
        }

        /// <summary>
        /// The error text becomes the operation's Output as well as the log entry, so Output after
        /// a failure matches what was logged.
        /// </summary>
        protected override void LogOperationError(string errorText)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat(LocalizedStrings.EventLogVssBackupError, backupConfig.BackupSetName, errorText);
            sb.AppendLine();
            sb.AppendFormat( LocalizedStrings.EventLogVssOperationSuffix , !this.backupConfig.IsDependentOperation , backupConfig.OperationGuid );
            Output = sb.ToString( );
            Logger.Instance.Info(sb.ToString());
        }

        /// <summary>
        /// Chooses one of three headlines: messages with Success status add elapsed hours, minutes
        /// and seconds plus uncompressed bytes, messages with warnings use the warning format, and
        /// no messages use the plain success format. The elapsed parts are TimeSpan components, so
        /// 3725 seconds gives 1, 2 and 5.
        /// </summary>
        private void BuildOperationSuccessOutput()
        {
            bool hasOperationMessages = OperationMessages.Count > 0;
            StringBuilder sb = new StringBuilder();
            if (hasOperationMessages)
            {
                if (StatusCode == OperationStatusCode.Success)
                {
                    sb.AppendFormat(LocalizedStrings.EventLogVssBackupSuccessfullAdditionalInformation, (OperationEndTime - OperationStartTime).Hours, (OperationEndTime - OperationStartTime).Minutes, (OperationEndTime - OperationStartTime).Seconds, backupConfig.UncompressedBytes);
                }
                else
                {
                    sb.AppendFormat(LocalizedStrings.EventLogVssBackupWarning, backupConfig.BackupSetName);
                }
            }
            else
            {
                sb.AppendFormat(LocalizedStrings.EventLogVssBackupSuccess, backupConfig.BackupSetName);
            }

            // Every message, warning or not, is listed one per line after a line break and a blank
            // line.
            if (OperationMessages.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine();
                foreach (OperationMessage message in OperationMessages)
                {
                    sb.AppendLine(message.MessageText);
                }
            }

            Logger.Instance.Verbose(String.Format("The operation {0} was completed with {1} messages/warnings.", backupConfig.BackupSetName, OperationMessages.Count));


            Output = sb.ToString();
        }

        /// <summary>
        /// Runs the shared checks first, then two backup rules: shared-folder storage needs a UNC
        /// root, so a mapped drive letter or local path is rejected, and a dependent operation must
        /// name its backup server.
        /// </summary>
        private void ValidateBackupOperationConfig()
        {
            ValidateOperationConfig( backupConfig );

            if ( OperationConfig.StorageOptions.StorageType == StorageDevice.SharedFolder &&
                 !Melretro.IO.File.Helpers.PathIsUNC( backupConfig.RequestBackupSetRoot ) )
            {
                throw new PBException(
                    string.Format(
                        "The backup set root for this operation must be a UNC path; cannot use local path or mapped network drive {0}" ,
                        backupConfig.RequestBackupSetRoot ) );
            }

            if( backupConfig.IsDependentOperation && string.IsNullOrEmpty( backupConfig.BackupServerName ) )
            {
                throw new PBException( ErrorMessages._1210001 );
            }
        }
    }
}
