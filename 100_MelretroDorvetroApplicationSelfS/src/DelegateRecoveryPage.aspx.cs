/*
 * Serves a settings page, limited to site collection administrators, for viewing and replacing the
 * users delegated for self-service recovery on the current site collection. On the first request
 * Page_Load reads the stored delegations and fills the people picker with their login names. On
 * OK, the resolved picker entries become new delegation items, each granted by the current user;
 * these are persisted, and the browser is redirected to settings.aspx. PreInit sets up the logger
 * and writes a begin marker, and Unload writes the matching end marker, so every entry for one
 * request carries the same per-instance GUID. Load or save failures, and an inactive feature, go
 * through DisplayBlockingIssue, which swaps the form panel for an error panel.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Text;
using System.Drawing;
using System.Security.Permissions;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;
using Melretro.Dorvetro.Application.SelfServiceCommon;
using Melretro.Dorvetro.Application.SelfServiceCommon.Properties;
using Melretro.Dorvetro.Shared.SelfService;

namespace Melretro.Dorvetro.Application.SelfService
{
    public class DelegateRecoveryPage : LayoutsPageBase
    {
        #region Controls

        /// <summary>
        /// AppropriateAccessPanel holds the normal form and ExceptionPanel the error view;
        /// Page_Load and DisplayBlockingIssue always set these two to opposite visibility.
        /// </summary>
        protected System.Web.UI.WebControls.Panel AppropriateAccessPanel;
        protected System.Web.UI.WebControls.Panel ExceptionDetailPanel;
        protected System.Web.UI.WebControls.TextBox ExceptionDetailTextbox;
        protected System.Web.UI.WebControls.Image ExceptionImage;
        protected System.Web.UI.WebControls.Panel ExceptionPanel;
        protected System.Web.UI.WebControls.Label ExceptionMessageGuid;
        protected System.Web.UI.WebControls.Label ExceptionMessageLabel;
        protected System.Web.UI.WebControls.Label ExceptionTitleLabel;
        protected System.Web.UI.WebControls.Button OkButton;
        /// <summary>
        /// Serves as both the source and the target of the delegations: it is pre-filled with
        /// comma-separated login names and read back through ResolvedEntities.
        /// </summary>
        protected PeopleEditor RecoveryUsersPeopleEditor;

        #endregion

        #region Instance Variables

        private readonly string LOG_CATEGORY = "DelegateRecoveryPage";
        /// <summary>
        /// A fresh GUID for each page instance, and so for each request; it is written in the begin
        /// and end log markers and shown on error screens so a user's report can be matched to the
        /// log.
        /// </summary>
        private readonly string LOG_MARKER = Guid.NewGuid().ToString();
        /// <summary>
        /// Both values are read from SPContext when the page is constructed, so a current site and
        /// a current user must exist before any handler runs; they appear only in log text.
        /// </summary>
        private readonly string LOG_SITE_URL = SPContext.Current.Site.Url.ToString();
        private readonly string LOG_SITE_USER = SPContext.Current.Site.RootWeb.CurrentUser.LoginName;

        #endregion

        #region Event Handlers

        /// <summary>
        /// Returning true makes the layouts page base reject anyone who is not a site collection
        /// administrator.
        /// </summary>
        protected override bool RequireSiteAdministrator
        {
            get { return true; }
        }

        public override string PageToRedirectOnCancel
        {
            get
            {
                string redirectUrl = string.Empty;
                // Resolves the same settings.aspx target that OkButton_Click redirects to after a
                // save.
                SPUtility.DetermineRedirectUrl("settings.aspx", SPRedirectFlags.CheckUrl | SPRedirectFlags.Static, Context, string.Empty, out redirectUrl);
                return redirectUrl;
            }
        }

        protected void OkButton_Click(Object sender, EventArgs e)
        {
            try
            {
                ArrayList peopleList = this.RecoveryUsersPeopleEditor.ResolvedEntities;
                List<RecoveryUserListItem> delegations = BuildSelfServiceRecoveryDelegationsList(peopleList);
                // Saving comes before the log entry and the redirect, so if it throws, the
                // redirect is skipped and the error panel is shown instead.
                Globals.UpdateSelfServiceRecoveryDelegations(this.Site, delegations);
                UlsOps.Log.WriteLog(LOG_CATEGORY,
                                    string.Format("Updated user delegations persisted for user {0} on site collection {1}. Persisted user count: {2}",
                                                  LOG_SITE_USER, LOG_SITE_URL, delegations.Count.ToString()), UlsLoggingSeverity.Debug);
                SPUtility.Redirect("settings.aspx", SPRedirectFlags.CheckUrl | SPRedirectFlags.Static, System.Web.HttpContext.Current);
            }
            catch (System.Threading.ThreadAbortException)
            {
                // the redirect ends the response by aborting the thread; let it proceed
                throw;
            }
            catch (Exception detail)
            {
                // The page stays on screen with the exception text in the detail box, and the form
                // panel is hidden.
                DisplayBlockingIssue(Resources.MSG_EX_DELEGATE_RECOVERY_ON_OK, detail);
            }
        }

        protected void Page_Load(Object sender, EventArgs e)
        {
            // The check runs on every request, postbacks included; when the feature is inactive,
            // only the message is shown and no exception detail.
            if (Globals.IsFeatureActiveOnCurrentSiteCollection(this.Site))
            {
                try
                {
                    // The picker is pre-filled only on the first request, so a postback does not
                    // overwrite the user's edits before OkButton_Click reads them.
                    if (!this.IsPostBack)
                    {
                        List<RecoveryUserListItem> delegations = Globals.GetSelfServiceRecoveryDelegations(this.Site);
                        // With no delegations the picker keeps its markup default, and the log
                        // still records a count of 0.
                        if (delegations.Count > 0)
                        {
                            StringBuilder peopleAccountNames = new StringBuilder();
                            foreach (RecoveryUserListItem row in delegations)
                            {
                                peopleAccountNames.Append(row.RecoveryUser.LoginName);
                                // Every name is followed by a comma, so logins "a" and "b" give
                                // "a,b," with a trailing comma.
                                peopleAccountNames.Append(",");
                            }
                            this.RecoveryUsersPeopleEditor.CommaSeparatedAccounts = peopleAccountNames.ToString();
                        }
                        UlsOps.Log.WriteLog(LOG_CATEGORY,
                                            string.Format("User delegations loaded into UI for user {0} on site collection {1}. Current user count: {2}",
                                                          LOG_SITE_USER, LOG_SITE_URL, delegations.Count.ToString()), UlsLoggingSeverity.Debug);
                        /* we can properly process the normal page, if they have access */
                        this.AppropriateAccessPanel.Visible = true;
                        this.ExceptionPanel.Visible = false;
                    }
                }
                catch (Exception detail)
                {
                    DisplayBlockingIssue(Resources.MSG_EX_DELEGATE_RECOVERY_ON_LOAD, detail);
                }
            }
            else
            {
                UlsOps.Log.WriteLog(LOG_CATEGORY,
                                    string.Format("Self-service recovery feature is not active on site collection {0}. Processing halted.",
                                                  LOG_SITE_URL), UlsLoggingSeverity.Warn);
                DisplayBlockingIssue(Resources.MSG_FEATURE_NOT_ACTIVE);
            }
        }

        protected void Page_PreInit(Object sender, EventArgs e)
        {
            try
            {
                // PreInit is the earliest handler, so the product name and threshold are set
                // before any other log call in this request.
                UlsOps.Log.LoggingProductName = Resources.LOG_PRODUCT_NAME;
                UlsOps.Log.LoggingThreshold = SelfServiceSettings.UlsLoggingSeverity;
                UlsOps.Log.WriteLog(LOG_CATEGORY,
                                    string.Format("DelegateRecoveryPage request started for user {0} on site collection {1}", LOG_SITE_USER, LOG_SITE_URL),
                                    UlsLoggingSeverity.Debug);
                UlsOps.Log.WriteLog(LOG_CATEGORY,
                                    string.Format("+ Begin DelegateRecoveryPage log marker: '{0}'. Associated log entries appear below.", LOG_MARKER),
                                    UlsLoggingSeverity.Debug);
            }
            catch (Exception err)
            {
                // A failure here is only logged, and the request goes on to load normally.
                UlsOps.Log.WriteLog(LOG_CATEGORY,
                                    string.Format("Exception during Page_PreInit for user {0} on site collection {1}. Exception detail: {2}",
                                                  LOG_SITE_USER, LOG_SITE_URL, err.ToString()), UlsLoggingSeverity.Fail);
            }
        }

        protected void Page_Unload(Object sender, EventArgs e)
        {
            try
            {
                // Pairs with the begin marker written in Page_PreInit, closing off this request's
                // entries in the log.
                UlsOps.Log.WriteLog(LOG_CATEGORY,
                                    string.Format("+ End DelegateRecoveryPage log marker: '{0}'. Associated log entries appear above.", LOG_MARKER),
                                    UlsLoggingSeverity.Debug);
            }
            catch (Exception err)
            {
                UlsOps.Log.WriteLog(LOG_CATEGORY,
                                    string.Format("Exception during Page_Unload for user {0} on site collection {1}. Exception detail: {2}",
                                                  LOG_SITE_USER, LOG_SITE_URL, err.ToString()), UlsLoggingSeverity.Fail);
            }
        }

        #endregion

        #region Helper Methods

        private List<RecoveryUserListItem> BuildSelfServiceRecoveryDelegationsList(ArrayList pickerEntities)
        {
            List<RecoveryUserListItem> delegations = new List<RecoveryUserListItem>();
            // Every delegation built in this call records the same granter, the administrator who
            // submitted the form.
            SPUser grantingUser = this.Site.RootWeb.CurrentUser;
            // An empty picker produces an empty list, which is still passed on to be saved.
            foreach (PickerEntity entity in pickerEntities)
            {
                RecoveryUserListItem delegation = new RecoveryUserListItem();
                // EnsureUser on the root web turns each picker key into an SPUser, adding the user
                // to the site if needed.
                delegation.RecoveryUser = this.Site.RootWeb.EnsureUser(entity.Key);
                delegation.RecoveryGranter = grantingUser;
                delegations.Add(delegation);
            }
            return delegations;
        }

        private void DisplayBlockingIssue(String message)
        {
            DisplayBlockingIssue(message, null);
        }

        /// <summary>
        /// Works in two modes: a ThreadAbortException gets a complete standalone HTML page written
        /// straight to the response, and any other case fills in the page's own error panel.
        /// </summary>
        private void DisplayBlockingIssue(String message, Exception detail)
        {
            if ((detail != null) && (detail is System.Threading.ThreadAbortException))
            {
                UlsOps.Log.WriteLog(LOG_CATEGORY,
                                    string.Format("ThreadAbortException page being prepared and sent to user {0} on site collection {1}.",
                                                  LOG_SITE_USER, LOG_SITE_URL), UlsLoggingSeverity.Warn);
                // The resource template holds [[...]] placeholders, which the Replace calls below
                // fill in one by one before the page is written out.
                StringBuilder threadAbortPage = new StringBuilder(Resources.HTML_THREADABORT_PAGE);
                threadAbortPage.Replace("[[ERROR_MESSAGE]]", Resources.EX_THREADABORT_ERROR_MESSAGE);
                threadAbortPage.Replace("[[ERROR_TITLE]]", Resources.EX_THREADABORT_ERROR_TITLE);
                threadAbortPage.Replace("[[PAGE_TITLE]]", Resources.EX_THREADABORT_PAGE_TITLE);
                String gradientUrl = SPUtility.GetServerRelativeUrlFromPrefixedUrl(Globals.GetRelativePath(FileResources.THREADABORT_GRADIENT_RELATIVE_URL));
                String imageUrl = SPUtility.GetServerRelativeUrlFromPrefixedUrl(Globals.GetRelativePath(FileResources.THREADABORT_IMAGE_RELATIVE_URL));
                threadAbortPage.Replace("[[ERROR_GRADIENT_URL]]", gradientUrl);
                threadAbortPage.Replace("[[ERROR_IMAGE_URL]]", imageUrl);
                threadAbortPage.Replace("[[LOG_MARKER]]", LOG_MARKER);
                threadAbortPage.Replace("[[EXCEPTION_DETAIL]]", detail.ToString());
                UlsOps.Log.WriteLog(LOG_CATEGORY,
                                    string.Format("Exception registered for user {0} on site collection {1}. Exception detail: {2}",
                                                  LOG_SITE_USER, LOG_SITE_URL, detail.ToString()), UlsLoggingSeverity.Fail);
                this.Response.Write(threadAbortPage.ToString());
                this.Response.Flush();
                // Flush sends the page before End stops processing, so nothing from the normal
                // page is rendered after it.
                this.Response.End();
                return;
            }
            // The tracking text includes LOG_MARKER so the user can quote it when reporting the
            // problem.
            string formattedTrackingMessage = String.Format(Resources.MSG_LOGGING_TRACKING_GUID_LABEL, LOG_MARKER);
            this.ExceptionMessageGuid.Text = SPHttpUtility.HtmlEncode(formattedTrackingMessage);
            this.ExceptionMessageLabel.Text = SPHttpUtility.HtmlEncode(message);
            Random selector = new Random();
            // Next(Count) returns an index from 0 to Count-1; with 3 entries that means 0, 1 or 2.
            // At least one entry is needed for ElementAt to find an element.
            int selection = selector.Next(Globals.ERROR_FILES_AND_TITLES.Count);
            String errorFileName = Globals.ERROR_FILES_AND_TITLES.Keys.ToList().ElementAt(selection);
            // The same index is used in Keys and in Values, which relies on both enumerating in
            // matching order so the image file and its title go together.
            String errorText = SPHttpUtility.HtmlEncode(Globals.ERROR_FILES_AND_TITLES.Values.ToList().ElementAt(selection));
            string errorUrl = SPUtility.GetServerRelativeUrlFromPrefixedUrl(
                                            String.Format(FileResources.ERROR_FILE_RELATIVE_BASE_URL, errorFileName));
            this.ExceptionImage.ImageUrl = errorUrl;
            this.ExceptionImage.AlternateText = errorText;
            this.ExceptionTitleLabel.Text = errorText;
            // A message without an exception, as for an inactive feature, hides the detail box and
            // writes no failure log.
            if (detail == null)
            {
                this.ExceptionDetailPanel.Visible = false;
            }
            else
            {
                UlsOps.Log.WriteLog(LOG_CATEGORY,
                                    string.Format("Exception registered for user {0} on site collection {1}. Exception detail: {2}",
                                                  LOG_SITE_USER, LOG_SITE_URL, detail.ToString()), UlsLoggingSeverity.Fail);
                this.ExceptionDetailTextbox.Text = detail.ToString();
                this.ExceptionDetailPanel.Visible = true;
            }
            this.AppropriateAccessPanel.Visible = false;
            this.ExceptionPanel.Visible = true;
        }

        #endregion
    }
}
