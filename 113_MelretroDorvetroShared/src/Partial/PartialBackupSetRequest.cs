/*
 * Passes the backup set guid, storage options, root directory and version-folder name straight to
 * the BackupSetRequest constructor and adds no state or behavior of its own.
 */
using System;
using Melretro.IO;

namespace Melretro.Dorvetro.Shared.Partial
{
    /// <summary>
    /// Serializable is not inherited, so this attribute is what lets instances of this subclass go
    /// through .NET serialization.
    /// </summary>
    [Serializable]
    public sealed class PartialBackupSetRequest: BackupSetRequest
    {
        /// <summary>
        /// Create a new partial backup set that can be searched.
        /// </summary>
        /// <param name="backupSetGuid">Backup set guid</param>
        /// <param name="storageOptions">Storage options</param>
        /// <param name="backupSetRoot">Root Directory of the backup set</param>
        /// <param name="backupSetDirectoryName">Name of the folder containing the partial backup set versions</param>
        public PartialBackupSetRequest(Guid backupSetGuid, StorageOptions storageOptions, string backupSetRoot, string backupSetDirectoryName)
            : base(backupSetGuid, storageOptions, backupSetRoot, backupSetDirectoryName)
        {
        }

        /// <summary>
        /// Who asked for the operation on the backup set: a user name, or the name of the automated job (grooming).
        /// </summary>
        public string Username { get; set; } = string.Empty;
    }
}
