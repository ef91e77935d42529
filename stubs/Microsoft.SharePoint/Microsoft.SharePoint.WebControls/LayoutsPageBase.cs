// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;
using System.Web.UI;

namespace Microsoft.SharePoint.WebControls
{
    /// <summary>An application page under _layouts that anyone may open: its site and web are the request's (SPContext).</summary>
    public class UnsecuredLayoutsPageBase : Page
    {
        public SPWeb Web { get { return SPContext.Current.Web; } }
        public SPSite Site { get { return SPContext.Current.Site; } }

        protected virtual bool AllowAnonymousAccess { get { return false; } }
        protected virtual bool RequireSiteAdministrator { get { return false; } }

        /// <summary>Checks the user's rights before the page runs.</summary>
        /// <exception cref="UnauthorizedAccessException">The user may not open the page.</exception>
        protected override void OnPreInit(EventArgs e)
        {
            CheckRights();
            base.OnPreInit(e);
        }

        /// <summary>Anonymous users only where the page allows them; site collection administrators only where the page requires them.</summary>
        protected virtual void CheckRights()
        {
            SPUser user = Web.CurrentUser;
            if (user == null && !AllowAnonymousAccess) throw new UnauthorizedAccessException("Access denied: the page needs a signed-in user.");
            if (RequireSiteAdministrator && (user == null || !user.IsSiteAdmin)) throw new UnauthorizedAccessException("Access denied: the page needs a site collection administrator.");
        }
    }

    /// <summary>An application page under _layouts that needs the rights it names (by default, to open the web).</summary>
    public class LayoutsPageBase : UnsecuredLayoutsPageBase
    {
        protected virtual SPBasePermissions RightsRequired { get { return SPBasePermissions.Open; } }

        /// <summary>Where Cancel goes.</summary>
        public virtual string PageToRedirectOnCancel { get { return null; } }

        protected override void CheckRights()
        {
            base.CheckRights();
            if (!Web.DoesUserHavePermissions(RightsRequired)) throw new UnauthorizedAccessException("Access denied: the user lacks " + RightsRequired + ".");
        }
    }

    /// <summary>The hidden form digest field of a page that posts changes.</summary>
    public class FormDigest : Control
    {
    }
}
