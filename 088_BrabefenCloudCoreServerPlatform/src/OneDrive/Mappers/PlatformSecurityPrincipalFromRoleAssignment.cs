/*
 * Converts a SharePoint `RoleAssignment` into a platform security principal. It creates a
 * `CloudGroup` for SharePoint groups and a `CloudUser`, with email, for any other member. It
 * copies id, login and title, then adds one role per bound role definition, skipping Guest roles.
 * Each role gets a permission entry for every `PermissionKind` flag that its `BasePermissions`
 * contain. The member and its `RoleDefinitionBindings` must be loaded before the call.
 */
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Models;
using Microsoft.SharePoint.Client;
using System;

namespace Brabefen.Cloud.Core.Server.Platform.OneDrive.Mappers
{
    public class PlatformSecurityPrincipalFromRoleAssignment : IMapper<RoleAssignment, IPlatformSecurityPrincipal>
    {

        #region Constructor

        public PlatformSecurityPrincipalFromRoleAssignment()
        {

        }

        #endregion Constructor

        #region IMapper

        public IPlatformSecurityPrincipal MapFrom(RoleAssignment roleAssignment)
        {
            PlatformSecurityPrincipal principal = null;

            // SharePoint groups become `CloudGroup`. Users, security groups and every other
            // principal type become `CloudUser`.
            if (roleAssignment.Member.PrincipalType == Microsoft.SharePoint.Client.Utilities.PrincipalType.SharePointGroup)
            {
                principal = new Server.Interfaces.Models.CloudGroup() { Platform = PlatformType.OneDrive };
            }
            else
            {
                principal = new Server.Models.CloudUser() { Platform = PlatformType.OneDrive }; 

                //SharePointGroups do not have Emails, just trying to cast it here to fetch the email for CloudUsers
                Microsoft.SharePoint.Client.User sharePointUser = roleAssignment.Member as User;
                // When the member is not a `User`, the `as` cast gives null and the email stays
                // null.
                principal.Email = sharePointUser?.Email;
            }

            principal.Id = roleAssignment.Member.Id.ToString();
            principal.Login = roleAssignment.Member.LoginName;
            principal.Name = roleAssignment.Member.Title;

            foreach (RoleDefinition roleDefinition in roleAssignment.RoleDefinitionBindings)
            {
                // Guest role definitions are left out, so they add no role to the principal.
                if (roleDefinition.RoleTypeKind == Microsoft.SharePoint.Client.RoleType.Guest)
                    continue;

                var role = new Server.Interfaces.Models.PlatformRole() { Name = roleDefinition.Name };
                GetPermissions(roleDefinition.BasePermissions, role);
                principal.AddRole(role);
            }

            return principal;
        }

        /// <summary>
        /// Only the single-argument overload is supported, and this one always throws.
        /// </summary>
        public IPlatformSecurityPrincipal MapFrom(RoleAssignment input, Func<IPlatformSecurityPrincipal> creator)
        {
            throw new NotSupportedException();
        }

        private void GetPermissions(BasePermissions permission, IPlatformRole platformRole)
        {
            // Each named `PermissionKind` value except `EmptyMask` is tested against the role's
            // mask, and a matching flag adds one permission. The mask string is the enum's integer
            // value, so `ViewListItems` is stored with the mask "1".
            var permissionKinds = Enum.GetValues(typeof(PermissionKind));
            foreach (PermissionKind kind in permissionKinds)
            {
                if (kind == PermissionKind.EmptyMask)
                    continue;

                if (permission.Has(kind))
                {
                    platformRole.AddPermission(new Server.Interfaces.Models.PlatformPermission() { Name = kind.ToString(), PermissionMask = ((int)kind).ToString() });
                }
            }
        }


        #endregion IMapper
    }
}
