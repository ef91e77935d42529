// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;
using System.Linq;
using System.Web;

namespace Microsoft.SharePoint
{
    /// <summary>The permissions a user holds on a securable object: site collection administrators hold all; others hold the
    /// permission levels bound to them, directly or through a SharePoint group, in the object's role assignments.</summary>
    internal static class SPPermissionCheck
    {
        /// <summary>The login of the request's authenticated user; null outside a request or for an anonymous one.</summary>
        internal static string RequestLogin
        {
            get
            {
                HttpContext context = HttpContext.Current;
                return context == null || context.User == null || !context.User.Identity.IsAuthenticated ? null : context.User.Identity.Name;
            }
        }

        internal static SPBasePermissions Of(SPWeb web, ISecurableObject securable, string login)
        {
            if (string.IsNullOrEmpty(login) || web == null) return SPBasePermissions.EmptyMask;
            SPUser user = web.SiteUsers.Find(u => string.Equals(u.LoginName, login, StringComparison.OrdinalIgnoreCase));
            if (user == null) return SPBasePermissions.EmptyMask;
            if (user.IsSiteAdmin) return SPBasePermissions.FullMask;
            SPBasePermissions held = SPBasePermissions.EmptyMask;
            foreach (SPRoleAssignment assignment in securable.RoleAssignments.Where(a => Holds(a.Member, user)))
                foreach (SPRoleDefinition level in assignment.RoleDefinitionBindings) held |= level.BasePermissions;
            return held;
        }

        private static bool Holds(SPPrincipal member, SPUser user)
        {
            if (member is SPUser) return member.ID == user.ID || string.Equals(member.LoginName, user.LoginName, StringComparison.OrdinalIgnoreCase);
            var group = member as SPGroup;
            return group != null && group.Users.Exists(u => u.ID == user.ID);
        }
    }

    public partial class SPWeb
    {
        /// <summary>The site user of the request's authenticated login; null without one.</summary>
        public SPUser CurrentUser
        {
            get
            {
                string login = SPPermissionCheck.RequestLogin;
                return login == null ? null : SiteUsers.Find(u => string.Equals(u.LoginName, login, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>The current user's permissions on this web.</summary>
        public SPBasePermissions EffectiveBasePermissions { get { return SPPermissionCheck.Of(this, this, SPPermissionCheck.RequestLogin); } }

        public bool DoesUserHavePermissions(SPBasePermissions permissionMask) { return (EffectiveBasePermissions & permissionMask) == permissionMask; }

        public bool DoesUserHavePermissions(string login, SPBasePermissions permissionMask)
        {
            return (SPPermissionCheck.Of(this, this, login) & permissionMask) == permissionMask;
        }
    }

    public partial class SPList
    {
        /// <summary>The current user's permissions on this list.</summary>
        public SPBasePermissions EffectiveBasePermissions { get { return SPPermissionCheck.Of(ParentWeb, this, SPPermissionCheck.RequestLogin); } }

        public bool DoesUserHavePermissions(SPBasePermissions permissionMask) { return (EffectiveBasePermissions & permissionMask) == permissionMask; }
    }
}
