/*
 * Serializable base for a role assignment: one member paired with the list of role definitions
 * bound to it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Melretro.Dorvetro.Shared.SPWrappers
{
    [Serializable]
    [KnownType("GetServiceModelKnownTypes")]
    public abstract class PBRoleAssignment
    {
        private readonly PBMember member;
        public PBMember Member { get { return member; } }

        /// <summary>
        /// Created empty with the object and never replaced; callers add bindings through the
        /// returned list.
        /// </summary>
        private readonly List<PBRoleDefinition> roleDefinitionBindings = new List<PBRoleDefinition>();
        public List<PBRoleDefinition> RoleDefinitionBindings { get { return roleDefinitionBindings; } }

        protected PBRoleAssignment(PBMember member)
        {
            this.member = member;
        }

        /// <summary>
        /// Named by the KnownType attribute, so DataContractSerializer calls it to learn the
        /// BackupSet and Live subclasses. A new subclass must be listed here to serialize through
        /// the base type.
        /// </summary>
        protected static IEnumerable<System.Type> GetServiceModelKnownTypes()
        {
            return new[] {
                typeof(Melretro.Dorvetro.Shared.SPWrappers.BackupSet.BackupSetPBRoleAssignment),
                typeof(Melretro.Dorvetro.Shared.SPWrappers.Live.LivePBRoleAssignment),
            };
        }
    }
}
