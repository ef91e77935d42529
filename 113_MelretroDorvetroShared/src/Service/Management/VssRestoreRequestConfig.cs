/*
 * Restore request settings for a VSS operation. The constructor fixes the restore type, overwrite
 * flag, backup set GUID and directory name, while the related differential backup set's id, root
 * and directory name are set afterwards. Two computed properties combine a root with a directory
 * name. The main backup set path throws when either part is missing, while the differential one
 * returns null, so callers can test for an absent differential set without catching an exception.
 * FileCopyRestorePath may be set only for the CopyFilesOnly or PrepareForMount restore types.
 */
using System;
using System.IO;
using Melretro.IO;
using Melretro.Dorvetro.Shared.Exceptions;

namespace Melretro.Dorvetro.Shared.Service.Management
{
    [Serializable]
    public class VssRestoreRequestConfig : VssRequestConfig
    {
        private readonly VssRestoreType restoreType;
        private readonly bool overwrite;
        private readonly string backupSetDirectoryName;
        private string fileCopyRestorePath;
        private Guid relatedDifferentialBackupSetId;
        private string relatedDifferentialBackupSetRoot;
        private string relatedDifferentialBackupSetDirectoryName;

        public VssRestoreType RestoreType
        {
            get { return restoreType; }
        }

        public bool Overwrite
        {
            get { return overwrite; }
        }

        public string BackupSetDirectoryName
        {
            get { return backupSetDirectoryName; }
        }

        public Guid RelatedDifferentialBackupSetId
        {
            get { return relatedDifferentialBackupSetId; }
            set { relatedDifferentialBackupSetId = value; }
        }

        public string RelatedDifferentialBackupSetRoot
        {
            get { return relatedDifferentialBackupSetRoot; }
            set { relatedDifferentialBackupSetRoot = value; }
        }

        public string RelatedDifferentialBackupSetDirectoryName
        {
            get { return relatedDifferentialBackupSetDirectoryName; }
            set { relatedDifferentialBackupSetDirectoryName = value; }
        }

        public string BackupSetDirectory
        {
            get
            {
                // Path.Combine joins the two parts; for example, C:\Backups and Set1 give
                // C:\Backups\Set1 on Windows.
                if (!string.IsNullOrEmpty(RequestBackupSetRoot) && !string.IsNullOrEmpty(this.BackupSetDirectoryName))
                {
                    return System.IO.Path.Combine(RequestBackupSetRoot, this.BackupSetDirectoryName);
                }
                else
                {
                    throw new PBException("RequestBackupSetRoot and/or BackupSetDirectoryName is null");
                }
            }
        }

        public string RelatedDifferentialBackupSetDirectory
        {
            get
            {
                // If either the root or the directory name is empty, this returns null rather than
                // throwing, unlike BackupSetDirectory.
                if (!string.IsNullOrEmpty(relatedDifferentialBackupSetRoot) && !string.IsNullOrEmpty(this.relatedDifferentialBackupSetDirectoryName))
                {
                    return System.IO.Path.Combine(relatedDifferentialBackupSetRoot, this.relatedDifferentialBackupSetDirectoryName);
                }
                else
                {
                    return null;
                }
            }
        }

        public string FileCopyRestorePath
        {
            get { return fileCopyRestorePath; }
            set
            {
                // restoreType is readonly and set in the constructor, so whether this setter
                // throws stays the same for the object's whole lifetime.
                if (restoreType != VssRestoreType.CopyFilesOnly && restoreType != VssRestoreType.PrepareForMount)
                {
                    throw new PBApplicationException("Property FileCopyRestorePath can only be set for CopyFilesOnly restore type");
                }
                fileCopyRestorePath = value;
            }
        }

        public VssRestoreRequestConfig(VssBackupType vssBackupType, VssRestoreType restoreType, StorageOptions storageOptions,
            string requestBackupSetRoot, string backupSetDirectoryName, Guid requestBackupSetGuid, string username,
            RequestSourceType requestSource, bool overwrite, Guid farmId)
            : base(RequestType.VssRestore, OperationType.Restore, storageOptions, requestBackupSetRoot, username, requestSource, vssBackupType, farmId)
        {
            this.restoreType = restoreType;
            this.overwrite = overwrite;
            // The caller supplies the GUID of the backup set being restored, whereas a backup
            // config generates a new one.
            this.RequestBackupSetGuid = requestBackupSetGuid;
            this.backupSetDirectoryName = backupSetDirectoryName;
        }
    }
}
