using System;
using System.Runtime.Serialization;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;
using Lucene.Net.Index;

namespace Melretro.Dorvetro.Shared.SPWrappers.BackupSet
{
    /// <summary>
    /// This class is a copy of the PBList data model object class used to serialize and store the PBList object in the backup set.
    /// </summary>
    [Serializable]
    public sealed class BackupSetPBList : PBList
    {
        private bool maxNumListItemsReached;
        private readonly PBSerializedObjectList<BackupSetPBListItem> listItemFolders =
            new PBSerializedObjectList<BackupSetPBListItem>();
        private readonly PBSerializedObjectList<BackupSetPBListItem> items =
            new PBSerializedObjectList<BackupSetPBListItem>();

        public BackupSetPBList(Guid id, String title, String description, String url, Boolean hidden,
                               Guid parentWeb, Int32 listTemplateType, Boolean hasUniqueRoleAssignments)
            : base(id, title, description, url, hidden, parentWeb, listTemplateType, hasUniqueRoleAssignments)
        {
        }

        public BackupSetPBFolder RootFolder { get; set; }

        public PBSerializedObjectList<BackupSetPBListItem> ListItemFolders
        {
            get { return listItemFolders; }
        }

        public PBSerializedObjectList<BackupSetPBListItem> Items
        {
            get { return items; }
        }

        public bool MaxNumListItemsReached
        {
            get { return maxNumListItemsReached; }
            set { maxNumListItemsReached = value; }
        }

        public override void AddIndexDocuments(IndexWriter indexWriter, Guid backupSetGuid, String parentIds,
                                               String allParentIds, String parentPath)
        {
            base.AddIndexDocuments(indexWriter, backupSetGuid, parentIds, allParentIds, parentPath);

            // Add references to parent object
            String sqlParentIds = AddParentId(parentIds);
            String sqlAllParentIds = AddParentId(allParentIds);
            String sqlParentPath = AddParentPath(parentPath, Name);

            // Add the root folder
            RootFolder.AddIndexDocuments(indexWriter, backupSetGuid, sqlParentIds, sqlAllParentIds, sqlParentPath, true);

            // Add the folders
            foreach (BackupSetPBListItem listItemFolder in ListItemFolders)
            {
                listItemFolder.AddIndexDocuments(indexWriter, backupSetGuid, sqlParentIds, sqlAllParentIds, sqlParentPath);
            }

            // Add the items
            foreach (BackupSetPBListItem item in Items)
            {
                item.AddIndexDocuments(indexWriter, backupSetGuid, sqlParentIds, sqlAllParentIds, sqlParentPath);
            }
        }

        // This method checks if List may have been changed between full backups. If yes - we need to run incremental backup another time.
        public Boolean IsListChanged()
        {
            if (ChangeType != DifferentialChangeType.NoChange) return true;
            if ((listItemFolders.Count > 0) || (items.Count > 0)) return true;
            return false;
        }

        [OnDeserializing]
        private void SetOptionalFields(StreamingContext sc)
        {
            this.maxNumListItemsReached = false;
        }

    }
}
