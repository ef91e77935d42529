// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;
using System.Linq;

namespace Microsoft.SharePoint
{
    /// <summary>The identity a site collection is opened as (see <see cref="SPSite(Guid, SPUserToken)"/>).</summary>
    public sealed class SPUserToken
    {
        internal SPUserToken(string loginName) { LoginName = loginName; }

        internal string LoginName { get; private set; }
    }

    public partial class SPUser
    {
        public SPUserToken UserToken { get { return new SPUserToken(LoginName); } }
    }

    public partial class SPGroup
    {
        /// <summary>Whether the request's user is a member of the group.</summary>
        public bool ContainsCurrentUser
        {
            get { string login = SPPermissionCheck.RequestLogin; return login != null && Users.Exists(u => string.Equals(u.LoginName, login, StringComparison.OrdinalIgnoreCase)); }
        }
    }

    public partial class SPSite
    {
        /// <summary>Opens the farm's site collection with this ID as the token's user; this farm checks no rights on opening.</summary>
        public SPSite(Guid id, SPUserToken userToken) : this(id) { }
    }

    public partial class SPWeb
    {
        public bool AllowUnsafeUpdates { get; set; }
    }

    public partial class SPListItem
    {
        /// <summary>The current user's permissions on this item.</summary>
        public SPBasePermissions EffectiveBasePermissions { get { return SPPermissionCheck.Of(ParentList.ParentWeb, this, SPPermissionCheck.RequestLogin); } }

        public bool DoesUserHavePermissions(SPBasePermissions permissionMask) { return (EffectiveBasePermissions & permissionMask) == permissionMask; }

        public bool DoesUserHavePermissions(SPUser user, SPBasePermissions permissionMask)
        {
            return user != null && (SPPermissionCheck.Of(ParentList.ParentWeb, this, user.LoginName) & permissionMask) == permissionMask;
        }
    }

    public partial class SPList
    {
        public bool DoesUserHavePermissions(SPUser user, SPBasePermissions permissionMask)
        {
            return user != null && (SPPermissionCheck.Of(ParentWeb, this, user.LoginName) & permissionMask) == permissionMask;
        }
    }

    /// <summary>A user value of a user field: "id;#name", resolved among the web's site users.</summary>
    public class SPFieldUserValue : SPFieldLookupValue
    {
        private readonly SPWeb m_web;

        public SPFieldUserValue(SPWeb web, string fieldValue) : base(fieldValue) { m_web = web; }

        public SPFieldUserValue(SPWeb web, int lookupId, string lookupValue) : base(lookupId, lookupValue) { m_web = web; }

        /// <summary>The site user with the value's id; null when the web has none.</summary>
        public SPUser User { get { return m_web.SiteUsers.FirstOrDefault(u => u.ID == LookupId); } }
    }

    public enum SPPrincipalType { None = 0, User = 1, DistributionList = 2, SecurityGroup = 4, SharePointGroup = 8, All = 15 }

    /// <summary>A user or group as the people picker and group expansion return it.</summary>
    public class SPPrincipalInfo
    {
        public SPPrincipalInfo(string loginName, SPPrincipalType principalType, string displayName)
        {
            LoginName = loginName;
            PrincipalType = principalType;
            DisplayName = displayName;
        }

        public string LoginName { get; private set; }
        public SPPrincipalType PrincipalType { get; private set; }
        public string DisplayName { get; private set; }
        public string Email { get; set; }
    }
}
