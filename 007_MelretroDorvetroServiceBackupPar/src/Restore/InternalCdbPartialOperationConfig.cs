/*
 * Turns a public partial content-database restore config into the internal one by copying its
 * progress, restore kind, mounted-database details and restore model, then sets fast compression,
 * and lets the operation run in parallel with anything except another partial restore config.
 */
using System;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Shared.Service.Backup.Partial;

namespace Melretro.Dorvetro.Service.Backup.Partial.Restore
{
    internal sealed class InternalCdbPartialOperationConfig : InternalOperationConfig
    {
        public int PercentComplete { get; set; }

        public PartialRestoreType restoreType { get; set; }
        public CdbMountType BackupType { get; set; }
        public Guid MountedDataBaseId { get; set; }
        public string MountedDataBaseName { get; set; }
        public string MountedDataBaseServer { get; set; }
        public Shared.ContentDB.RestoreModels.BasicRestoreModel RestoreModel { get; set; }

        public InternalCdbPartialOperationConfig(CdbPartialRestoreOperationConfig operationConfig) : base(operationConfig)
        {
            PercentComplete = operationConfig.PercentComplete;
            restoreType = operationConfig.RestoreType;
            MountedDataBaseId = operationConfig.MountedDataBaseId;
            MountedDataBaseName = operationConfig.MountedDataBaseName;
            MountedDataBaseServer = operationConfig.MountedDataBaseServer;
            RestoreModel = operationConfig.RestoreModel;
            // Assigned after the base constructor runs, so this overrides any level the base set.
            CompressionLevel = IO.CompressionLevel.Fast;
        }

        public override bool CanBeExecutedInParallel(OperationConfig anotherOp)
        {
            // The 'is' check is false for null, so a null operation counts as compatible.
            return !(anotherOp is CdbPartialRestoreOperationConfig);
        }
    }
}
