/*
 * Read-only event data that carries an imported OperationConfig together with the assembly Version
 * recorded for its backup set. The constructor sets both values once, stores nulls as given, and
 * the properties only read them back.
 */
using Melretro.Dorvetro.Shared.Service.Backup;
using System;

namespace Melretro.Dorvetro.Service.Backup.Events
{
    public class OperationConfigEventArgs : EventArgs
    {
        private readonly OperationConfig operationConfig;
        private readonly Version backupSetAssemblyVersion;

        public OperationConfigEventArgs(OperationConfig operationConfig, Version backupSetAssemblyVersion)
        {
            this.operationConfig = operationConfig;
            this.backupSetAssemblyVersion = backupSetAssemblyVersion;
        }

        public OperationConfig OperationConfig
        {
            get { return operationConfig; }
        }

        public Version BackupSetAssemblyVersion
        {
            get { return backupSetAssemblyVersion; }
        }
    }
}
