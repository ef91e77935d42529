/*
 * Immutable serializable pair tying an object GUID to a backup set file name; both are fixed in
 * the constructor and not checked, so an empty GUID or a null name is stored as given.
 */
using System;

namespace Melretro.Dorvetro.Shared.Service.Backup.Partial
{
    [Serializable()]
    public class PartialBackupSetObjectInfo
    {
        private readonly Guid objectGuid;
        private readonly string backupSetFileName;

        public Guid ObjectGuid
        {
            get
            {
                return objectGuid;
            }
        }

        public string BackupSetFileName
        {
            get
            {
                return backupSetFileName;
            }
        }

        public PartialBackupSetObjectInfo(Guid objectGuid, string backupSetFileName)
        {
            this.objectGuid = objectGuid;
            this.backupSetFileName = backupSetFileName;
        }
    }
}
