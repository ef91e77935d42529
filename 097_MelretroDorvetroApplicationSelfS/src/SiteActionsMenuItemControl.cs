using System;
using System.Collections.Generic;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;


namespace Melretro.Dorvetro.Application.SelfServiceCommon
{
    public class SiteActionsMenuItemControl : SPSecurityTrimmedControl
    {

        protected Microsoft.SharePoint.WebControls.MenuItemTemplate _menuItem;
        private bool _shouldRender;


        protected override void CreateChildControls()
        {
            CreateAndAddMenuItem();
        }

        protected override void OnInit(EventArgs e)
        {
            SetAppPagePermissionProperties();
            base.OnInit(e);
        }

        protected override void OnLoad(EventArgs e)
        {
            //this call to EnsureChildControls() is required to make the MenuItemTemplate
            //get all of its properties populated. If this method call is not included,
            //the page is rendered correctly; however, the MenuItemTemplate rendering is
            //just an empty TBODY tag and it is any option in the SiteActions menu.
            this.EnsureChildControls();
            base.OnLoad(e);
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            //Although this "if/else" may seem obtuse, it is necessary due to the way
            //that the security trimmed control works. If the user does not have permissions,
            //we need to ensure that the control does not render at all. Otherwise,
            //we'll get the little arrows pointing left on the top with no text in the
            //Site Actions menu. Yes, this was a nightmare to figure out.
            if (CustomShouldRender)
            {
                _shouldRender = true;
            }
            else
            {
                _shouldRender = false;
                this.Visible = false;
            }
        }

        protected override void Render(HtmlTextWriter output)
        {
            //We can't call HtmlTextWriter.Write("") due to the same problem
            //identified in the OnPreRender method above.
            if (_shouldRender)
            {
                base.Render(output);
            }
            else
            {
                this.Visible = false;
            }
        }

        private void CreateAndAddMenuItem()
        {
            _menuItem = new MenuItemTemplate();
            _menuItem.ClientOnClickNavigateUrl = Globals.GetRelativePath(Melretro.Dorvetro.Application.SelfServiceCommon.Properties.FileResources.RECOVERY_SELF_SERVICE_PAGE_URL);
            _menuItem.Description = Melretro.Dorvetro.Application.SelfServiceCommon.Properties.Resources.MENU_ITEM_DESCRIPTION;
            _menuItem.ImageUrl = SPUtility.GetServerRelativeUrlFromPrefixedUrl(Globals.GetRelativePath(Melretro.Dorvetro.Application.SelfServiceCommon.Properties.FileResources.RECOVERY_SELF_SERVICE_MENU_IMAGE_URL));
            _menuItem.Sequence = 1100;
            _menuItem.Text = Melretro.Dorvetro.Application.SelfServiceCommon.Properties.Resources.MENU_ITEM_TITLE;
            _menuItem.Title = Melretro.Dorvetro.Application.SelfServiceCommon.Properties.Resources.MENU_ITEM_TITLE;
            Controls.Add(_menuItem); //add to the control hierarchy
        }

        private void SetAppPagePermissionProperties()
        {
            Permissions = AppPagePermissions;
            PermissionMode = PermissionMode.All;
            PermissionContext = PermissionContext.CurrentSite;
            AuthenticationRestrictions = AuthenticationRestrictions.AuthenticatedUsersOnly;
        }


        //Override the SPBasePermissions List to override viewPages permission,
        //the page being linked to will verify that the user actually has
        //appropriate permissions.
        protected virtual SPBasePermissions AppPagePermissions
        {
            get { return Permissions | SPBasePermissions.ViewFormPages; }
        }


        //ShouldRender is a property that has no setter on the SPSecurityTrimmedControl class
        //and both set and get as private in the SPControl base class. What we want to do
        //here is also check the SelfServiceUsers property on this instance. If either is false,
        //then we can NOT render the control. Use base.GetType().BaseType to find the
        //grandparent class of this class (SPControl) and get the private property
        //"ShouldRender". This works even though it's private. 
        protected bool CustomShouldRender
        {
            get
            {
                SPUser currentUser = SPContext.Current.Site.RootWeb.CurrentUser;
                SPSite site = SPContext.Current.Site;
                bool selfServiceUser = Globals.IsSelfServiceRecoveryUser(currentUser, site);
                object shouldRenderValue = base.GetType().BaseType.InvokeMember(
                   "ShouldRender",
                   BindingFlags.Instance | BindingFlags.GetProperty | BindingFlags.NonPublic,
                   null,
                   this,
                   new object[] { }
                    );
                if ((shouldRenderValue != null) && ((bool)shouldRenderValue))
                {
                    return selfServiceUser;
                }
                else
                {
                    return false;
                }
            }
        }
    }
}
