/*
 * A backup set request that adds nothing to BackupSetRequest. The constructor forwards its four
 * arguments unchanged.
 */
using System;
using Melretro.IO;

namespace Melretro.Dorvetro.Shared.VSS
{
    [Serializable]
    public sealed class VssBackupSetRequest : BackupSetRequest
    {
        public VssBackupSetRequest(Guid backupSetGuid, StorageOptions storageOptions, string backupSetRoot, string backupSetDirectoryName)
            : base(backupSetGuid, storageOptions, backupSetRoot, backupSetDirectoryName)
        {
        }
    }
}
