using System;
using Melretro.Dorvetro.Shared;
using Microsoft.SharePoint;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers
{
    /// <summary>
    /// A list item change of a differential backup, resolved against its list: which item (unique id, ordinal id,
    /// web relative url), in which list and folder, and what happened to it.
    /// </summary>
    [Serializable]
    internal sealed class InternalPBChangeItem
    {
        internal Guid UniqueId { get; private set; }
        internal int OrdinalId { get; private set; }
        internal Guid ParentListId { get; private set; }
        internal Guid ParentFolderId { get; private set; }
        internal string WebRelativeUrl { get; private set; }
        internal DifferentialChangeType ChangeType { get; private set; }

        internal InternalPBChangeItem(SPChangeItem change, SPList spList)
        {
            UniqueId = change.UniqueId;
            OrdinalId = change.Id;
            ParentListId = change.ListId;
            ChangeType = change.ChangeType == SPChangeType.Add ? DifferentialChangeType.NewItem
                : change.ChangeType == SPChangeType.Delete ? DifferentialChangeType.ItemDeleted
                : DifferentialChangeType.Update;

            if (ChangeType == DifferentialChangeType.ItemDeleted)
                return;

            try
            {
                SPListItem spListItem = spList.GetItemByUniqueId(change.UniqueId);
                if (spListItem.FileSystemObjectType == SPFileSystemObjectType.Folder)
                {
                    // the root folder has no list item, so only real folders give a url here
                    WebRelativeUrl = spListItem.Folder.Url;
                    ParentFolderId = spListItem.Folder.ParentFolder.UniqueId;
                }
                else if (spListItem.File != null)
                {
                    WebRelativeUrl = spListItem.File.Url;
                    ParentFolderId = spListItem.File.ParentFolder.UniqueId;
                }
                else
                {
                    WebRelativeUrl = spListItem.Url;
                    ParentFolderId = spList.RootFolder.UniqueId;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Debug(string.Format("Could not resolve changed list item {0} ({1}) in list {2} because of: {3}", change.Id, change.UniqueId, spList.Title, ex.Message), ex);
            }
        }
    }
}
