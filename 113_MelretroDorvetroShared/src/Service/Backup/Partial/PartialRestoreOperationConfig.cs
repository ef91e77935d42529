/*
 * Serializable settings for a partial restore, built from a PartialRestoreRequestConfig, with the
 * service name and port passed to the base. The constructor copies the restore type, backup set
 * directory name, object and content trees, search results, target parent tree, overwrite flag and
 * the related differential backup set's id, root and directory name. Only the object and content
 * trees can be replaced after construction. RelatedDifferentialBackupSetDirectory joins the stored
 * root and directory name into one path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Melretro.Dorvetro.Shared.ContentDB;
using Melretro.Dorvetro.Shared.Partial;
using Melretro.Dorvetro.Shared.Service.Management;
using Melretro.Dorvetro.Shared.Service.Status;
using Melretro.Dorvetro.Shared.SPWrappers;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;
using Melretro.Dorvetro.Shared.SPWrappers.Live;

namespace Melretro.Dorvetro.Shared.Service.Backup.Partial
{
    [Serializable()]
    public sealed class PartialRestoreOperationConfig : PartialOperationConfig
    {
        private readonly PartialRestoreType restoreType;
        /// <summary>
        /// readonly fixes only the list reference; its items can still be added or removed through
        /// the SearchResults getter.
        /// </summary>
        private readonly List<SearchResult> searchResults;
        private readonly LivePBWebApplication targetParentTree;
        private readonly bool overwrite;
        private readonly Guid relatedDifferentialBackupSetId;
        private readonly string relatedDifferentialBackupSetRoot;
        private readonly string relatedDifferentialBackupSetDirectoryName;

        public PartialRestoreType RestoreType
        { 
            get { return restoreType; }
        }

        public PBSerializedObjectList<PBSerializedObject> ObjectTrees { get; set; }
        public List<SpContentTree> SpContentTrees { get; set; }

        public List<SearchResult> SearchResults
        {
            get { return searchResults; }
        }

        public LivePBWebApplication TargetParentTree
        {
            get { return targetParentTree; }
        }

        public bool Overwrite
        {
            get { return overwrite; }
        }

        public Guid RelatedDifferentialBackupSetId
        {
            get { return relatedDifferentialBackupSetId; }
        }

        public string RelatedDifferentialBackupSetDirectory
        {
            get
            {
                // Both parts must be non-empty; if either is null or empty, the result is null
                // rather than a partial path.
                if (!string.IsNullOrEmpty(RelatedDifferentialBackupSetRoot) && !string.IsNullOrEmpty(RelatedDifferentialBackupSetDirectoryName))
                {
                    // For example, root "D:\Backups" and name "Set1" give "D:\Backups\Set1"; if
                    // the name is itself rooted, Path.Combine returns the name alone.
                    return Path.Combine(RelatedDifferentialBackupSetRoot, RelatedDifferentialBackupSetDirectoryName);
                }
                return null;
            }
        }

        public string RelatedDifferentialBackupSetRoot
        {
            get { return relatedDifferentialBackupSetRoot; }
        }

        public string RelatedDifferentialBackupSetDirectoryName
        {
            get { return relatedDifferentialBackupSetDirectoryName; }
        }

        public PartialRestoreOperationConfig(PartialRestoreRequestConfig requestConfig, string managementServiceName, int managementServiceTcpPort) 
            : base(requestConfig, managementServiceName, managementServiceTcpPort)
        {
            restoreType = requestConfig.RestoreType;
            // The inherited BackupSetDirectoryName is overwritten here with the request's value.
            BackupSetDirectoryName = requestConfig.BackupSetDirectoryName;
            ObjectTrees = requestConfig.ObjectTrees;
            SpContentTrees = requestConfig.SpContentTrees;
            searchResults = requestConfig.SearchResults;
            targetParentTree = requestConfig.TargetParentTree;
            overwrite = requestConfig.Overwrite;
            relatedDifferentialBackupSetId = requestConfig.RelatedDifferentialBackupSetId;
            relatedDifferentialBackupSetRoot = requestConfig.RelatedDifferentialBackupSetRoot;
            relatedDifferentialBackupSetDirectoryName = requestConfig.RelatedDifferentialBackupSetDirectoryName;
        }
    }
}
