using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;
using Lucene.Net.Index;
using System;
using System.Linq;

namespace Melretro.Dorvetro.Shared.SPWrappers.BackupSet
{
    /// <summary>
    /// This class is a copy of the PBFolder data model object class used to serialize and store the PBFolder object in the backup set.
    /// </summary>
    [Serializable]
    public sealed class BackupSetPBFolder : PBFolder
    {
        private readonly PBSerializedObjectList<BackupSetPBFile> files = new PBSerializedObjectList<BackupSetPBFile>();
        private readonly PBSerializedObjectList<BackupSetPBFolder> subFolders = new PBSerializedObjectList<BackupSetPBFolder>();

        public BackupSetPBFolder(Guid uniqueId, Guid parentWeb, Guid parentList, Guid? parentFolder, Guid containingDocumentLibrary,
                                 String name, String webRelativeUrl)
            : base(uniqueId, parentWeb, parentList, parentFolder, containingDocumentLibrary, name, webRelativeUrl)
        {
        }

        public PBSerializedObjectList<BackupSetPBFile> Files
        {
            get { return files; }
        }

        public PBSerializedObjectList<BackupSetPBFolder> SubFolders
        {
            get { return subFolders; }
        }


        public override void AddIndexDocuments(IndexWriter indexWriter, Guid backupSetGuid, String parentIds, String allParentIds, String parentPath)
        {
            AddIndexDocuments(indexWriter, backupSetGuid, parentIds, allParentIds, parentPath, false);
        }

        public void AddIndexDocuments(IndexWriter indexWriter, Guid backupSetGuid, String parentIds, String allParentIds, String parentPath, Boolean isListRootFolder)
        {
            base.AddIndexDocuments(indexWriter, backupSetGuid, parentIds, allParentIds, parentPath);

            // Build the SQL reference data for this folder
            String sqlParentIds = AddParentId(parentIds);
            String sqlAllParentIds = AddParentId(allParentIds);
            String sqlParentPath = isListRootFolder ? parentPath : AddParentPath(parentPath, Name);

            // Now build the data for the sub-objects
            foreach (BackupSetPBFile file in Files.Cast<BackupSetPBFile>())
            {
                file.AddIndexDocuments(indexWriter, backupSetGuid, sqlParentIds, sqlAllParentIds, sqlParentPath);
            }

            foreach (BackupSetPBFolder subFolder in SubFolders.Cast<BackupSetPBFolder>())
            {
                subFolder.AddIndexDocuments(indexWriter, backupSetGuid, sqlParentIds, sqlAllParentIds, sqlParentPath);
            }
        }

        // This method checks if folder may have been changed between full backups. If yes - we need to run incremental backup another time.
        public Boolean IsFolderChanged()
        {
            if (ChangeType != DifferentialChangeType.NoChange) return true;
            if (SubFolders.Count > 0) return true;
            if (Files.Count > 0) return true;
            return false;
        }
    }
}
