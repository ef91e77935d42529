/*
 * Records one permission assignment for backup: who holds it, which object it belongs to, and
 * which role definitions it grants. Both constructors look up the member among the groups and
 * users already collected in the given InternalPBWeb. When that web has role definitions, each
 * binding is looked up there as well, so entries come from the web's collections rather than being
 * built anew. One constructor reads an upgrade-format object; the other reads a live
 * SPRoleAssignment, with the parent id passed in.
 */
using System;
using Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.IndexedCollections;
using Microsoft.SharePoint;
using UpgradeObjects.Internal;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers
{
    [Serializable]
    internal sealed class InternalPBRoleAssignment
    {
        /// <summary>
        /// Stays null when the member name matches no group and the member id matches no user;
        /// nothing in this class reports that case.
        /// </summary>
        private readonly InternalPBMember member;
        private readonly Guid parent;
        private readonly InternalPBRoleDefinitionList roleDefinitionBindings;

        internal InternalPBMember Member
        {
            get { return member; }
        }

        internal Guid Parent
        {
            get { return parent; }
        }

        internal InternalPBRoleDefinitionList RoleDefinitionBindings
        {
            get { return roleDefinitionBindings; }
        }

        /// <summary>
        ///     Construye un InternalPBRoleAssignment a partir de un
        ///     <see cref="UpgradeInternalPBRoleAssignment" />
        /// </summary>
        /// <param name="roleAssignment">El rol de asignación</param>
        /// <param name="internalPBWeb">El sitio de la colección de Usuarios y Roles</param>
        internal InternalPBRoleAssignment(UpgradeInternalPBRoleAssignment roleAssignment, InternalPBWeb internalPBWeb)
        {
            // Groups are checked first, by name, and users only by id. A name found among the
            // groups wins even if a user with that id also exists. Groups and Users are
            // dereferenced without a check, so neither may be null.
            if (internalPBWeb.Groups.ContainsKey(roleAssignment.MemberName))
                member = internalPBWeb.Groups[roleAssignment.MemberName];
            else if (internalPBWeb.Users.ContainsKey(roleAssignment.MemberId))
                member = internalPBWeb.Users[roleAssignment.MemberId];
            // Here the parent id comes straight from the upgrade object, whereas the live
            // constructor takes it as a parameter.
            parent = roleAssignment.Parent;
            roleDefinitionBindings = new InternalPBRoleDefinitionList(roleAssignment.RoleDefinitionBindings.Count);
            foreach (UpgradeInternalPBRoleDefinition roleDefinitionBinding in roleAssignment.RoleDefinitionBindings)
            {
                // When the web has a role definition collection, each binding is looked up there
                // by id, so the assignment points at the web's entry. The id is passed straight to
                // that collection's indexer with no prior key check.
                if (internalPBWeb.RoleDefinitions != null)
                {
                    InternalPBRoleDefinition roleDefinition = internalPBWeb.RoleDefinitions[roleDefinitionBinding.Id];
                    roleDefinitionBindings.Add(roleDefinition);
                }
                else
                {
                    // Without that collection, a separate definition object is built for each
                    // binding, so two assignments granting the same role hold different objects.
                    roleDefinitionBindings.Add(new InternalPBRoleDefinition(roleDefinitionBinding));
                }
            }
        }

        /// <summary>
        ///     Construye un InternalPBRoleAssignment a partir de un <see cref="SPRoleAssignment" />
        /// </summary>
        /// <param name="roleAssignment">El rol de asignación</param>
        /// <param name="parent">El id del padre</param>
        /// <param name="internalPBWeb">El sitio de la colección de Usuarios y Roles</param>
        internal InternalPBRoleAssignment(SPRoleAssignment roleAssignment, Guid parent, InternalPBWeb internalPBWeb)
        {
            // Uses the same group-then-user lookup, keyed by the live member's Name and ID.
            if (internalPBWeb.Groups.ContainsKey(roleAssignment.Member.Name))
                member = internalPBWeb.Groups[roleAssignment.Member.Name];
            else if (internalPBWeb.Users.ContainsKey(roleAssignment.Member.ID))
                member = internalPBWeb.Users[roleAssignment.Member.ID];
            this.parent = parent;
            // The binding collection is read once into a local, and its Count sizes the list
            // before the loop runs.
            SPRoleDefinitionBindingCollection roleDefinitionBinding = roleAssignment.RoleDefinitionBindings;
            roleDefinitionBindings = new InternalPBRoleDefinitionList(roleDefinitionBinding.Count);
            foreach (SPRoleDefinition item in roleDefinitionBinding)
            {
                if (internalPBWeb.RoleDefinitions != null)
                {
                    InternalPBRoleDefinition roleDefinition = internalPBWeb.RoleDefinitions[item.Id];
                    roleDefinitionBindings.Add(roleDefinition);
                } else
                {
                    roleDefinitionBindings.Add(new InternalPBRoleDefinition(item));
                }
            }
        }
    }
}
