/*
 * Serializable status announcing the start of a partial operation, carrying its GUID, start time,
 * partial backup type and backup set directory name.
 */
using System;
using Melretro.Dorvetro.Shared.Service.Status;

namespace Melretro.Dorvetro.Shared.Service.Backup.Partial
{
    [Serializable()]
    public sealed class PartialStartOperationStatus : StartOperationStatus
    {
        private readonly PartialBackupType partialBackupType;

        public PartialBackupType PartialBackupType
        {
            get { return partialBackupType; }
        }

        public PartialStartOperationStatus(Guid operationGuid, DateTime startTime, PartialBackupType partialBackupType, string backupSetDirectoryName)
            : base (operationGuid, backupSetDirectoryName)
        {
            // The base constructor takes only the GUID and directory name, so the start time is
            // set afterwards on the inherited property.
            StartTime = startTime;
            this.partialBackupType = partialBackupType;
        }
    }
}
