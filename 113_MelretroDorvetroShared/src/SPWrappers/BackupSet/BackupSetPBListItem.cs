using System;

namespace Melretro.Dorvetro.Shared.SPWrappers.BackupSet
{
    /// <summary>
    /// This class is a copy of the PBListItem data model object class used to serialize and store the PBListItem object in the backup set.
    /// </summary>
    [Serializable]
    public sealed class BackupSetPBListItem : PBListItem
    {
        public BackupSetPBListItem(Guid uniqueId, Int32 ordinalId, String name, String displayName, String url, Guid parentList, Boolean hasUniqueRoleAssignments)
            : base(uniqueId, ordinalId, name, displayName, url, parentList, hasUniqueRoleAssignments)
        {
        }

    }
}
