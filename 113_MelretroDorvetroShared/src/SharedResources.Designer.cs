namespace Melretro.Dorvetro.Shared
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class SharedResources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal SharedResources()
        {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if ((resourceMan == null))
                {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Melretro.Dorvetro.Shared.SharedResources", typeof(SharedResources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        public static string Cdb_Mount_Bak
        {
            get
            {
                return ResourceManager.GetString("Cdb_Mount_Bak", resourceCulture);
            }
        }

        public static string Cdb_Mount_Farm_Backup
        {
            get
            {
                return ResourceManager.GetString("Cdb_Mount_Farm_Backup", resourceCulture);
            }
        }

        public static string Cdb_Mount_Linked_Cdb
        {
            get
            {
                return ResourceManager.GetString("Cdb_Mount_Linked_Cdb", resourceCulture);
            }
        }

        public static string Cdb_Mount_Mdf
        {
            get
            {
                return ResourceManager.GetString("Cdb_Mount_Mdf", resourceCulture);
            }
        }

        public static string Cdb_Mount_SharePoint_Farm_Backup
        {
            get
            {
                return ResourceManager.GetString("Cdb_Mount_SharePoint_Farm_Backup", resourceCulture);
            }
        }

        public static string Cdb_Mount_Unknown
        {
            get
            {
                return ResourceManager.GetString("Cdb_Mount_Unknown", resourceCulture);
            }
        }

        public static string Copyright
        {
            get
            {
                return ResourceManager.GetString("Copyright", resourceCulture);
            }
        }

        public static string Error_ExceptionValidatingUrl
        {
            get
            {
                return ResourceManager.GetString("Error_ExceptionValidatingUrl", resourceCulture);
            }
        }

        public static string Error_SiteCollectionUrl_ConsecutivePeriods
        {
            get
            {
                return ResourceManager.GetString("Error_SiteCollectionUrl_ConsecutivePeriods", resourceCulture);
            }
        }

        public static string Error_SiteCollectionUrl_EndsWithPeriod
        {
            get
            {
                return ResourceManager.GetString("Error_SiteCollectionUrl_EndsWithPeriod", resourceCulture);
            }
        }

        public static string Error_SiteCollectionUrl_InvalidCharacter
        {
            get
            {
                return ResourceManager.GetString("Error_SiteCollectionUrl_InvalidCharacter", resourceCulture);
            }
        }

        public static string Error_SiteCollectionUrl_Start
        {
            get
            {
                return ResourceManager.GetString("Error_SiteCollectionUrl_Start", resourceCulture);
            }
        }

        public static string EventLog_ServiceStarted
        {
            get
            {
                return ResourceManager.GetString("EventLog_ServiceStarted", resourceCulture);
            }
        }

        public static string EventLog_ServiceStopped
        {
            get
            {
                return ResourceManager.GetString("EventLog_ServiceStopped", resourceCulture);
            }
        }

        public static string EventLogBackupServiceConfigChanged
        {
            get
            {
                return ResourceManager.GetString("EventLogBackupServiceConfigChanged", resourceCulture);
            }
        }

        public static string EventLogBackupServiceConfigPending
        {
            get
            {
                return ResourceManager.GetString("EventLogBackupServiceConfigPending", resourceCulture);
            }
        }

        public static string Exception_BackupServiceConfig_UsingDefaultValues
        {
            get
            {
                return ResourceManager.GetString("Exception_BackupServiceConfig_UsingDefaultValues", resourceCulture);
            }
        }
        
        public static string Exception_BackupSetSearcher_ParseError
        {
            get
            {
                return ResourceManager.GetString("Exception_BackupSetSearcher_ParseError", resourceCulture);
            }
        }

        public static string Exception_BackupSetSearcher_TooManyClauses
        {
            get
            {
                return ResourceManager.GetString("Exception_BackupSetSearcher_TooManyClauses", resourceCulture);
            }
        }

        public static string Exception_CannotReadOldBackupSet
        {
            get
            {
                return ResourceManager.GetString("Exception_CannotReadOldBackupSet", resourceCulture);
            }
        }

        public static string Exception_CouldNotImpersonateUser
        {
            get
            {
                return ResourceManager.GetString("Exception_CouldNotImpersonateUser", resourceCulture);
            }
        }

        public static string Exception_CouldNotInitializeStatusQueue
        {
            get
            {
                return ResourceManager.GetString("Exception_CouldNotInitializeStatusQueue", resourceCulture);
            }
        }

        public static string Exception_CouldNotOpenBackupSetDirectory
        {
            get
            {
                return ResourceManager.GetString("Exception_CouldNotOpenBackupSetDirectory", resourceCulture);
            }
        }

        public static string Exception_InvalidRepositoryVersion
        {
            get
            {
                return ResourceManager.GetString("Exception_InvalidRepositoryVersion", resourceCulture);
            }
        }

        public static string Exception_ManagementServiceConfig_UsingDefaultValues
        {
            get
            {
                return ResourceManager.GetString("Exception_ManagementServiceConfig_UsingDefaultValues", resourceCulture);
            }
        }

        public static string Exception_ManagementServiceContactedRepositoryNotAvailable
        {
            get
            {
                return ResourceManager.GetString("Exception_ManagementServiceContactedRepositoryNotAvailable", resourceCulture);
            }
        }

        public static string Exception_NullObject
        {
            get
            {
                return ResourceManager.GetString("Exception_NullObject", resourceCulture);
            }
        }

        public static string Exception_NullOrEmpty
        {
            get
            {
                return ResourceManager.GetString("Exception_NullOrEmpty", resourceCulture);
            }
        }

        public static string Exception_RemoteServerNullOrEmpty
        {
            get
            {
                return ResourceManager.GetString("Exception_RemoteServerNullOrEmpty", resourceCulture);
            }
        }

        public static string Exception_ThreadCount
        {
            get
            {
                return ResourceManager.GetString("Exception_ThreadCount", resourceCulture);
            }
        }

        public static string Exception_Unable_To_Validate_Tcp
        {
            get
            {
                return ResourceManager.GetString("Exception_Unable_To_Validate_Tcp", resourceCulture);
            }
        }

        public static string Exception_UnableToReadRepositoryConnectionString
        {
            get
            {
                return ResourceManager.GetString("Exception_UnableToReadRepositoryConnectionString", resourceCulture);
            }
        }

        public static string FullFarmBackup_FarmConfigurationFolder
        {
            get
            {
                return ResourceManager.GetString("FullFarmBackup_FarmConfigurationFolder", resourceCulture);
            }
        }

        public static string VersionDebugString
        {
            get
            {
                return ResourceManager.GetString("VersionDebugString", resourceCulture);
            }
        }

        public static string VersionSharepointDebugString
        {
            get
            {
                return ResourceManager.GetString("VersionSharepointDebugString", resourceCulture);
            }
        }

        public static string Warning_BackupSetNotAvailable
        {
            get
            {
                return ResourceManager.GetString("Warning_BackupSetNotAvailable", resourceCulture);
            }
        }

        public static string Warning_CDB_Not_Available
        {
            get
            {
                return ResourceManager.GetString("Warning_CDB_Not_Available", resourceCulture);
            }
        }

        public static string Warning_FarmConfigurationFolderDoesNotExist
        {
            get
            {
                return ResourceManager.GetString("Warning_FarmConfigurationFolderDoesNotExist", resourceCulture);
            }
        }

        public static string Warning_InvalidBackupCacheSize
        {
            get
            {
                return ResourceManager.GetString("Warning_InvalidBackupCacheSize", resourceCulture);
            }
        }

        public static string Warning_InvalidBackupServiceTcpPort
        {
            get
            {
                return ResourceManager.GetString("Warning_InvalidBackupServiceTcpPort", resourceCulture);
            }
        }

        public static string Warning_InvalidBackupSetExpirationCheckTime
        {
            get
            {
                return ResourceManager.GetString("Warning_InvalidBackupSetExpirationCheckTime", resourceCulture);
            }
        }

        public static string Warning_InvalidCacheAgeLimitDays
        {
            get
            {
                return ResourceManager.GetString("Warning_InvalidCacheAgeLimitDays", resourceCulture);
            }
        }

        public static string Warning_InvalidCacheDirectory
        {
            get
            {
                return ResourceManager.GetString("Warning_InvalidCacheDirectory", resourceCulture);
            }
        }

        public static string Warning_InvalidDaysUntilBackupSetExpires
        {
            get
            {
                return ResourceManager.GetString("Warning_InvalidDaysUntilBackupSetExpires", resourceCulture);
            }
        }

        public static string Warning_InvalidDaysUntilHealthMonitoringEventExpires
        {
            get
            {
                return ResourceManager.GetString("Warning_InvalidDaysUntilHealthMonitoringEventExpires", resourceCulture);
            }
        }

        public static string Warning_InvalidDiskSpaceAlertMonitorTime
        {
            get
            {
                return ResourceManager.GetString("Warning_InvalidDiskSpaceAlertMonitorTime", resourceCulture);
            }
        }

        public static string Warning_InvalidEngineThreadPriority
        {
            get
            {
                return ResourceManager.GetString("Warning_InvalidEngineThreadPriority", resourceCulture);
            }
        }

        public static string Warning_InvalidFileCopierBufferSize
        {
            get
            {
                return ResourceManager.GetString("Warning_InvalidFileCopierBufferSize", resourceCulture);
            }
        }

        public static string Warning_InvalidFullBackupTemporalFolder
        {
            get
            {
                return ResourceManager.GetString("Warning_InvalidFullBackupTemporalFolder", resourceCulture);
            }
        }

        public static string Warning_InvalidManagementServiceTcpPort
        {
            get
            {
                return ResourceManager.GetString("Warning_InvalidManagementServiceTcpPort", resourceCulture);
            }
        }

        public static string Warning_InvalidMaxNumberConcurrentOperations
        {
            get
            {
                return ResourceManager.GetString("Warning_InvalidMaxNumberConcurrentOperations", resourceCulture);
            }
        }

        public static string Warning_InvalidNumberOfGoodBackupsToRetain
        {
            get
            {
                return ResourceManager.GetString("Warning_InvalidNumberOfGoodBackupsToRetain", resourceCulture);
            }
        }

        public static string Warning_InvalidNumberOfGoodLogsToRetain
        {
            get
            {
                return ResourceManager.GetString("Warning_InvalidNumberOfGoodLogsToRetain", resourceCulture);
            }
        }

        public static string Warning_InvalidNumListBackupThreads
        {
            get
            {
                return ResourceManager.GetString("Warning_InvalidNumListBackupThreads", resourceCulture);
            }
        }

        public static string Warning_InvalidRepositoryDatabaseName
        {
            get
            {
                return ResourceManager.GetString("Warning_InvalidRepositoryDatabaseName", resourceCulture);
            }
        }

        public static string Warning_InvalidRepositoryInstanceName
        {
            get
            {
                return ResourceManager.GetString("Warning_InvalidRepositoryInstanceName", resourceCulture);
            }
        }

        public static string Warning_InvalidRepositoryIntegratedSecurity
        {
            get
            {
                return ResourceManager.GetString("Warning_InvalidRepositoryIntegratedSecurity", resourceCulture);
            }
        }

        public static string Warning_InvalidRepositorySqlPassword
        {
            get
            {
                return ResourceManager.GetString("Warning_InvalidRepositorySqlPassword", resourceCulture);
            }
        }

        public static string Warning_InvalidRepositorySqlUserName
        {
            get
            {
                return ResourceManager.GetString("Warning_InvalidRepositorySqlUserName", resourceCulture);
            }
        }

        public static string Warning_InvalidWriteBlockSize
        {
            get
            {
                return ResourceManager.GetString("Warning_InvalidWriteBlockSize", resourceCulture);
            }
        }

        public static string Warning_ProblemOnTemporalFolderValidation
        {
            get
            {
                return ResourceManager.GetString("Warning_ProblemOnTemporalFolderValidation", resourceCulture);
            }
        }

        public static string Warning_ProblemOpeningADirectory
        {
            get
            {
                return ResourceManager.GetString("Warning_ProblemOpeningADirectory", resourceCulture);
            }
        }

        public static string Warning_Retrieving_Primary_Replica
        {
            get
            {
                return ResourceManager.GetString("Warning_Retrieving_Primary_Replica", resourceCulture);
            }
        }
    }
}
