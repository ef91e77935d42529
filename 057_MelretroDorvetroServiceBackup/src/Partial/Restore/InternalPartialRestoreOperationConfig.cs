using System;
using System.Collections.Generic;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Service;
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Shared.Service.Backup.Partial;
using Melretro.Dorvetro.Shared.Partial;
using Melretro.Dorvetro.Shared.SPWrappers;
using Melretro.Dorvetro.Shared.SPWrappers.Live;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;
using Melretro.Dorvetro.Shared.Utility;

namespace Melretro.Dorvetro.Service.Backup.Partial.Restore
{
    internal sealed class InternalPartialRestoreOperationConfig : InternalPartialOperationConfig
    {
        private readonly PartialRestoreType restoreType;
        private readonly PBSerializedObjectList<PBSerializedObject> objectTrees;
        private readonly List<SearchResult> searchResults;
        private readonly LivePBWebApplication targetParentTree;

        internal PartialRestoreType RestoreType { get { return restoreType; } }
        internal PBSerializedObjectList<PBSerializedObject> ObjectTrees { get { return objectTrees; } }
        internal List<SearchResult> SearchResults { get { return searchResults; } }
        internal LivePBWebApplication TargetParentTree { get { return targetParentTree; } }

        internal string TargetParentObjectName { get; set; }
        internal bool Overwrite { get; set; }

        /// <summary>The differential backup set restored on top of this (full) backup set, or null.</summary>
        internal string RelatedDifferentialBackupSetDirectory { get; private set; }
        internal bool HasRelatedDifferential { get { return !string.IsNullOrEmpty(RelatedDifferentialBackupSetDirectory); } }

        // FileBytes is used in the case of "Download" operation, which is simply
        // a 'Restore' operation with RestoreType of 'LocalFile' (restores the 
        // file(s) into memory, rather than containing the file(s) to a SharePoint
        // object).  Therefore, this property won't even exist in the external
        // configuration.
        private byte[] fileBytes = new byte[0];
        internal byte[] FileBytes
        {
            get
            { 
                return fileBytes; 
            }
            set
            {
                if (restoreType != PartialRestoreType.LocalFile)
                {
                    throw new System.NotSupportedException();
                }
                fileBytes = value;
            }
        }

        internal InternalPartialRestoreOperationConfig(PartialRestoreOperationConfig restoreConfig) : base (restoreConfig)
        {
            restoreType = restoreConfig.RestoreType;
            objectTrees = restoreConfig.ObjectTrees;
            searchResults = restoreConfig.SearchResults;
            targetParentTree = restoreConfig.TargetParentTree;
            Overwrite = restoreConfig.Overwrite;
            RelatedDifferentialBackupSetDirectory = restoreConfig.RelatedDifferentialBackupSetDirectory;
        }
    }
}
