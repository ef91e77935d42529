/*
 * Wraps a shared VssBackupOperationConfig for internal use. It keeps that config's
 * farm-configuration flag in a settable property and stamps the running service version as the
 * backup set version.
 */
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Shared.Service.Backup.VSS;

namespace Melretro.Dorvetro.Service.Backup.VSS.Backup
{
    internal sealed class InternalVssBackupOperationConfig : InternalVssOperationConfig
    {
        private bool backupFarmConfiguration;
        public bool BackupFarmConfiguration
        {
            get { return backupFarmConfiguration; }
            set { backupFarmConfiguration = value; }
        }

        internal InternalVssBackupOperationConfig(VssBackupOperationConfig backupConfig)
               : base(backupConfig)
        {
            backupFarmConfiguration = backupConfig.BackupFarmConfiguration;
            // Set in the constructor body, after the base constructor has run, so each backup set
            // built from this config records the version of the service creating it.
            BackupSetAssemblyVersion = Constants.ServiceCurrentVersion;
        }
    }
}
