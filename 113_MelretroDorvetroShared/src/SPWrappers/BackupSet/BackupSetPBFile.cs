using System;

namespace Melretro.Dorvetro.Shared.SPWrappers.BackupSet
{
    /// <summary>
    /// This class is a copy of the PBFile data model object class used to serialize and store the PBFile object in the backup set.
    /// </summary>
    [Serializable]
    public sealed class BackupSetPBFile : PBFile
    {
        public BackupSetPBFile(Guid id, Guid parentFolder, String name, Guid listItemUniqueId, Boolean hasUniqueRoleAssignments, Int64 length)
            : base(id, parentFolder, name, listItemUniqueId, hasUniqueRoleAssignments, length)
        {
           
        }        
    }
}
