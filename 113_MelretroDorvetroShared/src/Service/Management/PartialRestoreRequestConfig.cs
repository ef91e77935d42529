using System.Collections.Generic;
using System.IO;
using Melretro.Dorvetro.Shared.CrossProcess.Messages;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;
using Melretro.Dorvetro.Shared.SPWrappers.Live;
using Melretro.Dorvetro.Shared.SPWrappers;
using Melretro.Dorvetro.Shared.SPWrappers.BackupSet;
using Melretro.Dorvetro.Shared.ContentDB;
using Melretro.Dorvetro.Shared.Partial;
using System;

namespace Melretro.Dorvetro.Shared.Service.Management
{
    /// <summary>
    /// AE config object in the distributed environment between the UI and Service
    /// </summary>
    [Serializable]
    public sealed class PartialRestoreRequestConfig : PartialRequestConfig
    {
        private readonly PartialRestoreType restoreType;
        /// <summary>
        /// List of root objects of the object tree.
        /// These will almost always be BackupSetPBWeb/List/File objects and
        /// can only be site objects for RestoreType == Full
        /// </summary>
        public PBSerializedObjectList<PBSerializedObject> ObjectTrees { get; set; }
        public List<SpContentTree> SpContentTrees { get; set; }

        /// <summary>
        /// List of SearchResult objects
        /// </summary>
        private readonly List<SearchResult> searchResults;

        /// <summary>
        /// Target for restore
        /// </summary>
        private readonly LivePBWebApplication targetParentTree;

        private readonly bool overwrite;

        private string backupSetDirectoryName;
        
        /// <summary>
        /// Guid of differential backup set corresponding to full backup set selected in UI; used in generation of restore manifest.
        /// </summary>
        Guid relatedDifferentialBackupSetId;

        /// <summary>
        /// Backup source  of differential backup set corresponding to full backup set selected in UI; used in generation of restore manifest.
        /// </summary>
        string relatedDifferentialBackupSetRoot;

        /// <summary>
        /// File system name of differential backup set corresponding to full backup set selected in UI; used in generation of restore manifest.
        /// </summary>
        string relatedDifferentialBackupSetDirectoryName;

        /// <summary>
        /// In-place or out-of-place restore
        /// </summary>
        public PartialRestoreType RestoreType
        {
            get { return restoreType; }
        }
        /// <summary>
        /// List of SearchResult objects
        /// </summary>
        public List<SearchResult> SearchResults
        {
            get { return searchResults; }
        }

        /// <summary>
        /// Target in the backup repository parent object tree for out-of-place restore
        /// </summary>
        public LivePBWebApplication TargetParentTree
        {
            get { return targetParentTree; }
        }

        public bool Overwrite
        {
            get { return overwrite; }
        }

        /// <summary>
        /// Guid of differential backup set corresponding to full backup set selected in UI; used in generation of restore manifest.
        /// </summary>
        public Guid RelatedDifferentialBackupSetId
        {
            get { return relatedDifferentialBackupSetId; }
            set { relatedDifferentialBackupSetId = value; }
        }

        /// <summary>
        /// Backup source  of differential backup set corresponding to full backup set selected in UI; used in generation of restore manifest.
        /// </summary>
        public string RelatedDifferentialBackupSetRoot
        {
            get { return relatedDifferentialBackupSetRoot; }
            set { relatedDifferentialBackupSetRoot = value; }
        }

        /// <summary>
        /// File system name of differential backup set corresponding to full backup set selected in UI; used in generation of restore manifest.
        /// </summary>
        public string RelatedDifferentialBackupSetDirectoryName
        {
            get { return relatedDifferentialBackupSetDirectoryName; }
            set { relatedDifferentialBackupSetDirectoryName = value; }
        }

        /// <summary>
        /// Location of backup set being restored (Backupsource + BackupSetDirectoryName properties, concatenated
        /// with Path.Combine).
        /// </summary>
        public string BackupSetDirectory
        {
            get 
            {
                if (!string.IsNullOrEmpty(RequestBackupSetRoot) && !string.IsNullOrEmpty(BackupSetDirectoryName))
                    return Path.Combine(RequestBackupSetRoot, BackupSetDirectoryName);
                else
                    throw new PBException("RequestBackupSetRoot and/or BackupSetDirectoryName is null");
            }
        }

        /// <summary>
        /// Backup set file system location.
        /// </summary>
        public string BackupSetDirectoryName
        {
            get
            {
                return this.backupSetDirectoryName;
            }
            set
            {
                this.backupSetDirectoryName = value;
            }
        }

        /// <summary>
        /// File system location of the differential backup set corresponding to the full backup set being
        /// restored (used in generation of restore manifest).
        /// </summary>
        public string RelatedDifferentialBackupSetDirectory
        {
            get
            {
                if (!string.IsNullOrEmpty(relatedDifferentialBackupSetRoot) && !string.IsNullOrEmpty(relatedDifferentialBackupSetDirectoryName))
                    return Path.Combine(relatedDifferentialBackupSetRoot, relatedDifferentialBackupSetDirectoryName);
                else
                    return null;

            }
        }

        /// <summary>
        /// Constructor intended essentially only for full restore.
        /// </summary>
        /// <param name="fileSystemRoot"></param>
        /// <param name="username"></param>
        /// <param name="objectTrees"></param>
        /// <param name="settings"></param>
        public PartialRestoreRequestConfig(PartialRestoreType restoreType, PartialBackupType partialBackupType, bool overwrite, PBSerializedObjectList<PBSerializedObject> objectTrees,
            System.Guid requestBackupSetGuid, Melretro.IO.StorageOptions storageOptions, string requestBackupSetRoot, string backupSetDirectory, string username, RequestSourceType requestSource, Guid farmId)
            : this(restoreType, partialBackupType, overwrite, objectTrees, null, requestBackupSetGuid,storageOptions, requestBackupSetRoot, backupSetDirectory, username, requestSource, farmId)
        {
        }

        /// <summary>
        /// Constructor intended for full or out-of-place restore.
        /// </summary>
        /// <param name="fileSystemRoot"></param>
        /// <param name="username"></param>
        /// <param name="objectTrees"></param>
        /// <param name="targetParentTree">out-of-place restore target</param>
        /// <param name="settings"></param>
        public PartialRestoreRequestConfig(PartialRestoreType restoreType, PartialBackupType partialBackupType, bool overwrite, PBSerializedObjectList<PBSerializedObject> objectTrees,
            LivePBWebApplication targetParentTree, System.Guid requestBackupSetGuid, Melretro.IO.StorageOptions storageOptions, string requestBackupSetRoot, string backupSetDirectoryName, string username, RequestSourceType requestSource,  Guid farmId)
            : base(RequestType.PartialRestore, OperationType.Restore, partialBackupType, storageOptions, requestBackupSetRoot, username, requestSource, farmId)
        {
            this.overwrite = overwrite;
            this.restoreType = restoreType;
            ObjectTrees = objectTrees;
            this.targetParentTree = targetParentTree;
            this.RequestBackupSetGuid = requestBackupSetGuid;
            this.backupSetDirectoryName = backupSetDirectoryName;

            if (objectTrees == null)
                throw new PBException("Object tree list cannot be null");

            foreach (PBSerializedObject pbObject in objectTrees)
            {
                if (!(pbObject is BackupSetPBSite || pbObject is BackupSetPBWeb || pbObject is BackupSetPBList))
                    throw new PBException("Top-level objects of object tree must be BackupSetPBSite, BackupSetPBWeb, or BackupSetPBList");
            }
        }

        /// <summary>
        /// Constructor 
        /// </summary>
        /// <param name="searchResultInfos"></param>
        /// <param name="fileSystemRoot"></param>
        /// <param name="username"></param>
        /// <param name="backupSetGuid"></param>
        /// <param name="settings"></param>
        public PartialRestoreRequestConfig(PartialRestoreType restoreType, PartialBackupType partialBackupType, bool overwrite, List<SearchResult> searchResults,
            Melretro.IO.StorageOptions storageOptions, string requestBackupSetRoot, string backupSetDirectory, string username, RequestSourceType requestSource, Guid farmId)
            : this(restoreType, partialBackupType, overwrite, searchResults, null, storageOptions, requestBackupSetRoot, backupSetDirectory, username, requestSource, farmId)
        {
        }

        /// <summary>
        /// Constructor 
        /// </summary>
        /// <param name="searchResultInfos"></param>
        /// <param name="fileSystemRoot"></param>
        /// <param name="username"></param>
        /// <param name="backupSetGuid"></param>
        /// <param name="targetParentTree"></param>
        /// <param name="settings"></param>
        public PartialRestoreRequestConfig(PartialRestoreType restoreType, PartialBackupType partialBackupType, bool overwrite, List<SearchResult> searchResults,
            LivePBWebApplication targetParentTree, Melretro.IO.StorageOptions storageOptions, string requestBackupSetRoot, string backupSetDirectoryName, string username, RequestSourceType requestSource, Guid farmId)
            : base(RequestType.PartialRestore, OperationType.Restore, partialBackupType, storageOptions, requestBackupSetRoot, username, requestSource, farmId)
        {
            this.restoreType = restoreType;
            this.overwrite = overwrite;
            this.searchResults = searchResults;
            this.targetParentTree = targetParentTree;
            this.backupSetDirectoryName = backupSetDirectoryName;

            if (searchResults == null || searchResults.Count == 0)
                throw new PBException("Search result collection cannot be null or empty");

            // Set the backup set being restored from the search result
            this.RequestBackupSetGuid = searchResults[0].BackupSetGuid;

            // Verify that all search results belong to the same backup set
            if (restoreType == PartialRestoreType.OutOfPlace)
            {
                if (searchResults.Count > 1)
                    throw new PBException("This is not an in-place restore; only one object can be selected for restore");
            }
            else
            {
                foreach (SearchResult info in searchResults)
                {
                    if (!info.BackupSetGuid.Equals(RequestBackupSetGuid))
                        throw new PBException("All search results to be restored must be from the same backup set");
                }
            }
        }
    }
}
