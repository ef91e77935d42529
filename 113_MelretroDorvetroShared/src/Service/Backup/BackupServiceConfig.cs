using System;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Melretro.Dorvetro.Shared.Service.Management;

namespace Melretro.Dorvetro.Shared.Service.Backup
{
    /// <summary>
    /// The backup service's own settings, kept beside the shared ones in the appSettings of its configuration
    /// file. Each setting below is read and written under the key named in Keys; a missing or unreadable value
    /// keeps the default.
    /// </summary>
    public partial class BackupServiceConfig
    {
        private static readonly string[][] Keys =
        {
            new[] { "ManagementService", SharedConstants.AppSettings_ManagementService },
            new[] { "BackupServiceHost", "backupServiceHost" },
            new[] { "SendStatus", SharedConstants.AppSettings_SendStatus },
            new[] { "HeartbeatInterval", SharedConstants.AppSettings_HeartbeatInterval },
            new[] { "VssComponentsRefreshInterval", SharedConstants.AppSettings_VssComponentsRefreshInterval },
            new[] { "LiveServersRefreshInterval", SharedConstants.AppSettings_LiveServersRefreshInterval },
            new[] { "SoaTimeout", SharedConstants.AppSettings_SoaTimeoutSeconds },
            new[] { "TemporalFolder", SharedConstants.AppSettings_BackupServiceVolumeExposureFolder },
            new[] { "VssTimeoutInSeconds", SharedConstants.AppSettings_VssTimeoutInSeconds },
            new[] { "MaxNumberConcurrentOperations", SharedConstants.AppSettings_MaxNumberConcurrentOperations },
            new[] { "MaxNumWorkflowHistoryListItems", SharedConstants.AppSettings_MaxNumWorkflowHistoryListItems },
            new[] { "ServiceStatusTimeout", SharedConstants.AppSettings_ServiceStatusTimeout },
            new[] { "TsmClientOptionsFilePath", SharedConstants.AppSettings_TsmClientOptionsFilePath },
            new[] { "SpFileRestoreTempFileDirectory", SharedConstants.AppSettings_SpFileRestoreTempFileDirectory },
            new[] { "SpFileMemoryRestoreLimit", SharedConstants.AppSettings_SpFileMemoryRestoreLimit },
            new[] { "WriteBlockSize", SharedConstants.AppSettings_WriteBlockSize },
            new[] { "FileCopierBufferSize", SharedConstants.AppSettings_FileCopierBufferSize },
            new[] { "FileReadNoCache", SharedConstants.AppSettings_FileReadNoCache },
            new[] { "FileOpenNoBuffering", SharedConstants.AppSettings_FileOpenNoBuffering },
            new[] { "WaitForDestinationFileClose", SharedConstants.AppSettings_WaitForDestinationFileClose },
            new[] { "AsyncFlushCache", "asyncFlushCache" },
            new[] { "VdiConfigurationTimeout", "vdiConfigurationTimeout" },
            new[] { "NumListBackupThreads", SharedConstants.AppSettings_NumListBackupThreads },
            new[] { "IndexMaxBufferedDocs", SharedConstants.AppSettings_IndexMaxBufferedDocs },
            new[] { "IndexRamBufferSizeMB", SharedConstants.AppSettings_IndexRamBufferSizeMB },
            new[] { "ProgressStatusInterval", SharedConstants.AppSettings_ProgressStatusInterval },
            new[] { "EngineThreadPriority", SharedConstants.AppSettings_EngineThreadPriority },
            new[] { "StatusCacheDir", "statusCacheDir" },
        };

        public BackupServiceConfig()
        {
            StatusCacheDir = "StatusCache";
        }

        public string ManagementService { get; set; } = "localhost";
        /// <summary>The host name or address the backup service listens on.</summary>
        public string BackupServiceHost { get; set; } = Environment.MachineName;
        public bool SendStatus { get; set; } = true;
        public int HeartbeatInterval { get; set; } = SharedConstants.HeartbeatIntervalDefault;
        public int VssComponentsRefreshInterval { get; set; } = SharedConstants.VssComponentsRefreshIntervalDefault;
        public int LiveServersRefreshInterval { get; set; } = SharedConstants.LiverServersRefreshIntervalDefault;
        public int SoaTimeout { get; set; } = SharedConstants.BackupServiceSoaTimeoutSecondsDefault;
        public string TemporalFolder { get; set; } = System.IO.Path.GetTempPath();
        public int VssTimeoutInSeconds { get; set; } = SharedConstants.VssTimeoutDefault;
        public int MaxNumberConcurrentOperations { get; set; } = 4;
        public int MaxNumWorkflowHistoryListItems { get; set; } = SharedConstants.MaxNumberWorkflowHistoryListItemsDefault;
        public int ServiceStatusTimeout { get; set; } = SharedConstants.ServiceStatusTimeoutDefault;
        public string TsmClientOptionsFilePath { get; set; } = string.Empty;
        public string SpFileRestoreTempFileDirectory { get; set; } = System.IO.Path.GetTempPath();
        public long SpFileMemoryRestoreLimit { get; set; } = SharedConstants.SpFileMemoryRestoreLimitDefault;
        public int WriteBlockSize { get; set; } = 1024 * 1024;
        public int FileCopierBufferSize { get; set; } = 1024 * 1024;
        public bool FileReadNoCache { get; set; }
        public bool FileOpenNoBuffering { get; set; }
        public bool WaitForDestinationFileClose { get; set; }
        public bool AsyncFlushCache { get; set; }
        public int VdiConfigurationTimeout { get; set; } = 60;
        public int NumListBackupThreads { get; set; } = SharedConstants.NumListBackupThreadsDefault;
        public int IndexMaxBufferedDocs { get; set; } = SharedConstants.IndexMaxBufferedDocsDefault;
        public double IndexRamBufferSizeMB { get; set; } = SharedConstants.IndexRamBufferSizeMBDefault;
        public int ProgressStatusInterval { get; set; } = SharedConstants.ProgressStatusIntervalDefault;
        public ThreadPriority EngineThreadPriority { get; set; } = ThreadPriority.Normal;

        /// <summary>Where the backup service is reached, through the configured transport.</summary>
        public Uri BackupServiceEndpoint
        {
            get { return new Uri(Broker.GetBaseAddressForProvider(BackupServiceHost, BackupServiceTcpPort)); }
        }

        /// <summary>Reads the settings from this program's configuration file.</summary>
        public void ReadValues()
        {
            ReadValues(ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None));
        }

        public override void ReadValues(System.Configuration.Configuration config)
        {
            base.ReadValues(config);
            foreach (string[] key in Keys)
            {
                KeyValueConfigurationElement setting = config.AppSettings.Settings[key[1]];
                if (setting == null || string.IsNullOrEmpty(setting.Value))
                    continue;
                PropertyInfo property = GetType().GetProperty(key[0]);
                try
                {
                    property.SetValue(this, property.PropertyType.IsEnum
                        ? Enum.Parse(property.PropertyType, setting.Value, true)
                        : Convert.ChangeType(setting.Value, property.PropertyType, System.Globalization.CultureInfo.InvariantCulture), null);
                }
                catch (Exception e)
                {
                    Logger.Instance.Debug(string.Format("Setting {0} has an unreadable value '{1}'; the default stays.", key[1], setting.Value), e);
                }
            }
        }

        /// <summary>The shared settings, then these, each key replaced.</summary>
        protected new void WriteValues(System.Configuration.Configuration config)
        {
            base.WriteValues(config);
            foreach (string[] key in Keys)
            {
                config.AppSettings.Settings.Remove(key[1]);
                object value = GetType().GetProperty(key[0]).GetValue(this, null);
                config.AppSettings.Settings.Add(key[1], Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Takes the intervals a management service hands back with a heartbeat; true when any changed.
        /// Zero leaves an interval as it is.
        /// </summary>
        public bool SyncValues(RefreshIntervals intervals)
        {
            if (intervals == null)
                return false;
            bool updated = false;
            if (intervals.HeartbeatInterval > 0 && intervals.HeartbeatInterval != HeartbeatInterval)
            {
                HeartbeatInterval = intervals.HeartbeatInterval;
                updated = true;
            }
            if (intervals.VssRefreshInterval > 0 && intervals.VssRefreshInterval != VssComponentsRefreshInterval)
            {
                VssComponentsRefreshInterval = intervals.VssRefreshInterval;
                updated = true;
            }
            if (intervals.LiveServersInterval > 0 && intervals.LiveServersInterval != LiveServersRefreshInterval)
            {
                LiveServersRefreshInterval = intervals.LiveServersInterval;
                updated = true;
            }
            return updated;
        }

        public override string ToString()
        {
            var text = new StringBuilder("BackupServiceConfig:");
            text.AppendFormat(" debug={0}, sqlQueryTimeout={1}, managementServiceTcpPort={2}, backupServiceTcpPort={3}",
                Debug, SqlQueryTimeout, ManagementServiceTcpPort, BackupServiceTcpPort);
            foreach (string[] key in Keys)
                text.AppendFormat(", {0}={1}", key[1], GetType().GetProperty(key[0]).GetValue(this, null));
            return text.ToString();
        }
    }
}
