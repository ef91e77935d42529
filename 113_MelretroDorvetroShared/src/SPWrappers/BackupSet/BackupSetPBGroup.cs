using System;

namespace Melretro.Dorvetro.Shared.SPWrappers.BackupSet
{
    /// <summary>
    /// This class is a copy of the PBGroup data model object class used to serialize and store the PBGroup object in the backup set.
    /// </summary>
    [Serializable]
    public sealed class BackupSetPBGroup : PBGroup
    {
        public BackupSetPBGroup(Int32 id, String name, String description)
            : base(id, name, description)
        {
        }        
    }
}
