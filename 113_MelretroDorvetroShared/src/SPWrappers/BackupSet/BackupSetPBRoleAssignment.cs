using System;

namespace Melretro.Dorvetro.Shared.SPWrappers.BackupSet
{
    /// <summary>
    /// This class is a copy of the PBRoleAssignment data model object class used to serialize and store the PBRoleAssignment object in the backup set.
    /// </summary>
    [Serializable]
    public sealed class BackupSetPBRoleAssignment : PBRoleAssignment
    {
        public BackupSetPBRoleAssignment(PBMember member) : base(member)
        {
        }        
    }
}
