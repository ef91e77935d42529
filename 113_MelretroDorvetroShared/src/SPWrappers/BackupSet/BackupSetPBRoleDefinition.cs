using System;

namespace Melretro.Dorvetro.Shared.SPWrappers.BackupSet
{
    /// <summary>
    /// This class is a copy of the PBRoleDefinition data model object class used to serialize and store the PBRoleDefinition object in the backup set.
    /// </summary>
    [Serializable]
    public sealed class BackupSetPBRoleDefinition : PBRoleDefinition
    {
        public BackupSetPBRoleDefinition(Int32 id, Int32 basePermissions, String name, String description, Int32 order, PBRoleType roleType) 
            : base(id, basePermissions, name, description, order, roleType)
        {            
        }        
    }
}
