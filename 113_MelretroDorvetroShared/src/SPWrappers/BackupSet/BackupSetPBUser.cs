using System;

namespace Melretro.Dorvetro.Shared.SPWrappers.BackupSet
{
    /// <summary>
    /// This class is a copy of the PBUser data model object class used to serialize and store the PBUser object in the backup set.
    /// </summary>
    [Serializable]
    public sealed class BackupSetPBUser : PBUser
    {
        public BackupSetPBUser(Int32 id, String loginName, String name, String sid, Boolean isSiteAdmin, Boolean isDomainGroup)
            : base(id, loginName, name, sid, isSiteAdmin, isDomainGroup)
        {
        }        
    }
}
