using System;
using Melretro.Dorvetro.Shared.Service.Management;

namespace Melretro.Dorvetro.Shared.Service.Backup.VSS
{
    /// <summary>A VSS backup of farm components, made from a VSS backup request.</summary>
    [Serializable]
    public sealed class VssBackupOperationConfig : VssOperationConfig
    {
        public VssBackupOperationConfig(VssBackupRequestConfig requestConfig)
            : this(requestConfig, null, 0)
        {
        }

        public VssBackupOperationConfig(VssBackupRequestConfig requestConfig, string managementServiceName, int managementServiceTcpPort)
            : base(requestConfig, managementServiceName, managementServiceTcpPort)
        {
            BackupFarmConfiguration = requestConfig.BackupFarmConfiguration;
        }

        /// <summary>Whether the farm's configuration is backed up with the components.</summary>
        public bool BackupFarmConfiguration { get; set; }
    }
}
