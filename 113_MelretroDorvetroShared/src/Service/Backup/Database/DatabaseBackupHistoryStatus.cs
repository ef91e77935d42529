/*
 * Records one database backup's history as an OperationStatus subtype. It holds the backup set's
 * name, description and user, the software version bytes, a UTC offset, four numeric log positions
 * stored as decimal, start and finish times, and the GUID of the backup set.
 */
namespace Melretro.Dorvetro.Shared.Service.Backup.Database
{
    using System;
    using Melretro.Dorvetro.Shared.Helpers;
    using Melretro.Dorvetro.Shared.Service.Status;

    [Serializable]
    public sealed class DatabaseBackupHistoryStatus :
            OperationStatus
    {
        public string BackupSetName { get; set; }
        public string BackupSetDescription { get; set; }
        public string Username { get; set; }

        public byte SoftwareMajorVersion { get; set; }
        public byte SoftwareMinorVersion { get; set; }

        public short UtcOffset { get; set; }

        public decimal FirstLsn { get; set; }
        public decimal LastLsn { get; set; }
        public decimal CheckpointLsn { get; set; }
        public decimal DatabaseBackupLsn { get; set; }

        public DateTime BackupStartDate { get; set; }
        public DateTime BackupFinishDate { get; set; }

        public Guid OperationBackupSetGuid { get; set; }
    }
}
