/*
 * Serializable base for a permission role with no setters: id, a permission mask held as an int,
 * name, description, order and role type. It carries the same known-type hook as PBRoleAssignment,
 * so both of its subclasses serialize through the base type.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Melretro.Dorvetro.Shared.SPWrappers
{
    [Serializable]
    [KnownType("GetServiceModelKnownTypes")]
    public abstract class PBRoleDefinition
    {
        private readonly int id;
        /// <summary>
        /// The permission mask is kept as one 32-bit int and is not split into separate flags here.
        /// </summary>
        private readonly int basePermissions;
        private readonly string name;
        private readonly string description;
        private readonly int order;
        private readonly PBRoleType roleType;

        public int Id { get { return id; } }
        public int BasePermissions { get { return basePermissions; } }
        public string Name { get { return name; } }
        public string Description { get { return description; } }
        public int Order { get { return order; } }
        public PBRoleType RoleType { get { return roleType; } }

        protected PBRoleDefinition(int id, int basePermissions, string name, string description, int order,
                                   PBRoleType roleType)
        {
            this.id = id;
            this.basePermissions = basePermissions;
            this.name = name;
            this.description = description;
            this.order = order;
            this.roleType = roleType;
        }

        /// <summary>
        /// Called through the KnownType attribute by DataContractSerializer; lists the BackupSet
        /// and Live subclasses, and a new subclass must be added here.
        /// </summary>
        protected static IEnumerable<System.Type> GetServiceModelKnownTypes()
        {
            return new[] {
                typeof(Melretro.Dorvetro.Shared.SPWrappers.BackupSet.BackupSetPBRoleDefinition),
                typeof(Melretro.Dorvetro.Shared.SPWrappers.Live.LivePBRoleDefinition),
            };
        }
    }
}
