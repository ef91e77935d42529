// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System.Web.UI;

namespace Microsoft.SharePoint.WebControls
{
    public enum PermissionMode { All, Any }

    public enum PermissionContext { CurrentFolder, CurrentItem, CurrentList, CurrentSite, RootSite }

    [System.Flags]
    public enum AuthenticationRestrictions { AllUsers = 0, AuthenticatedUsersOnly = 1, AnonymousUsersOnly = 2 }

    /// <summary>A control that renders its children only for users with the given permissions on the current context's web or list.</summary>
    public class SPSecurityTrimmedControl : Control
    {
        public SPBasePermissions Permissions { get; set; }
        public PermissionMode PermissionMode { get; set; }
        public PermissionContext PermissionContext { get; set; }
        public AuthenticationRestrictions AuthenticationRestrictions { get; set; }

        /// <summary>Whether the current user passes the authentication restriction and holds all (or any) of the permissions.</summary>
        private bool ShouldRender
        {
            get
            {
                SPContext context = SPContext.Current;
                if (context == null) return false;
                SPUser user = context.Web.CurrentUser;
                if ((AuthenticationRestrictions & AuthenticationRestrictions.AuthenticatedUsersOnly) != 0 && user == null) return false;
                if ((AuthenticationRestrictions & AuthenticationRestrictions.AnonymousUsersOnly) != 0 && user != null) return false;
                if (Permissions == SPBasePermissions.EmptyMask) return true;
                SPBasePermissions held;
                switch (PermissionContext)
                {
                    case PermissionContext.RootSite: held = context.Site.RootWeb.EffectiveBasePermissions; break;
                    case PermissionContext.CurrentList:
                    case PermissionContext.CurrentFolder:
                    case PermissionContext.CurrentItem: held = context.List != null ? context.List.EffectiveBasePermissions : context.Web.EffectiveBasePermissions; break;
                    default: held = context.Web.EffectiveBasePermissions; break;
                }
                return PermissionMode == PermissionMode.All ? (held & Permissions) == Permissions : (held & Permissions) != 0;
            }
        }

        protected override void Render(HtmlTextWriter writer)
        {
            if (ShouldRender) base.Render(writer);
        }
    }
}
