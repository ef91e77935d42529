using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Melretro.Dorvetro.Application.SelfServiceCommon;
using Melretro.Dorvetro.Application.SelfServiceCommon.Properties;
using Melretro.Dorvetro.Shared.SelfService;

namespace Melretro.Dorvetro.Application.SelfService2013.Layouts.SPbu
{
    public class DelegateRecovery2013 : LayoutsPageBase
    {
        // page controls

        protected Panel AppropriateAccessPanel;
        protected Panel ExceptionDetailPanel;
        protected TextBox ExceptionDetailTextbox;
        protected Image ExceptionImage;
        protected Panel ExceptionPanel;
        protected Label ExceptionMessageGuid;
        protected Label ExceptionMessageLabel;
        protected Label ExceptionTitleLabel;
        protected Button OkButton;
        protected PeopleEditor RecoveryUsersPeopleEditor;
        protected FormDigest FormDigest;

        // constants and instance variables

        private readonly string LOG_CATEGORY = "DelegateRecoveryPage"; // category used for logging from this page
        private readonly string LOG_MARKER = Guid.NewGuid().ToString(); // marker string for non-local logging
        
        private readonly string LOG_SITE_URL = SPContext.Current.Site.Url.ToString(); // site collection url for non-local logging
        private readonly string LOG_SITE_USER = SPContext.Current.Site.RootWeb.CurrentUser.LoginName; // login name of current user

        // overridden properties

        protected override bool RequireSiteAdministrator
        {
            get
            {   // return default override to ensure that this page can ONLY be run
                // by SharePoint Site Collection Owners since they only can correctly
                // grant/revoke recovery agents permissions
                return true;
            }
        }

        public override string PageToRedirectOnCancel
        {
            get
            {
                string redirectUrl;
                SPUtility.DetermineRedirectUrl("settings.aspx", SPRedirectFlags.UseSource | SPRedirectFlags.RelativeToLayoutsPage,
                Context, string.Empty, out redirectUrl);
                return redirectUrl;
            }
        }

        // event handlers (methods that serve as CLR event handlers)

        protected void OkButton_Click(object sender, EventArgs e)
        {
            try
            {
                //// build up admins returned from the people picker control
                
                // add back the data from the picker control, the Entity can be a GroupPickerEntity or UserPickerEntity
                ArrayList peopleContainerEntities = RecoveryUsersPeopleEditor.ResolvedEntities;
                List<RecoveryUserListItem> proposedRecoveryDelegations = BuildSelfServiceRecoveryDelegationsList(peopleContainerEntities);

                //// now with a list of users, attempt to persist the users' recovery roles
                Globals.UpdateSelfServiceRecoveryDelegations(this.Site, proposedRecoveryDelegations);

                //// register the update
                UlsOps.Log.WriteLog(LOG_CATEGORY,
                        string.Format("Updated user delegations persisted for user {0} on site collection {1}. Persisted user count: {2}",
                        LOG_SITE_USER, LOG_SITE_URL, proposedRecoveryDelegations.Count.ToString()), UlsLoggingSeverity.INFO);

                // redirect to root web settings page
                SPUtility.Redirect("settings.aspx", SPRedirectFlags.UseSource | SPRedirectFlags.RelativeToLayoutsPage, HttpContext.Current);
            }
            catch (ThreadAbortException)
            {
                // the redirect ends the response by aborting the thread; let it proceed
                throw;
            }
            catch (Exception ex)
            {
                DisplayBlockingIssue(Resources.MSG_EX_DELEGATE_RECOVERY_ON_OK, ex);
            }
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            if (Globals.IsFeatureActiveOnCurrentSiteCollection(this.Site))
            {
                try
                {
                    // if it's the very first load of the page load current permissions
                    if (!IsPostBack)
                    {
                        // first load self-service recovery delegations
                        List<RecoveryUserListItem> currentSelfServiceRecoveryDelegations = Globals.GetSelfServiceRecoveryDelegations(this.Site);

                        if (currentSelfServiceRecoveryDelegations != null && currentSelfServiceRecoveryDelegations.Count > 0)
                        {
                            // set permissions consumables
                            StringBuilder permissionAccountNames = new StringBuilder();
                            foreach (RecoveryUserListItem selfServiceRecoveryDelegation in currentSelfServiceRecoveryDelegations)
                            {
                                permissionAccountNames.Append(selfServiceRecoveryDelegation.RecoveryUser.LoginName);
                                permissionAccountNames.Append(","); // delimiter supported by people picker control
                            }

                            // and put the recovery user data in the people picker editor control
                            RecoveryUsersPeopleEditor.CommaSeparatedAccounts = permissionAccountNames.ToString();
                        }

                        // register a count of users
                        string loadedDelegationUsersCountString = (currentSelfServiceRecoveryDelegations == null ? "-1" : currentSelfServiceRecoveryDelegations.Count.ToString());
                        UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format("User delegations loaded into UI for user {0} on site collection {1}. Current user count: {2}",
                            LOG_SITE_USER, LOG_SITE_URL, loadedDelegationUsersCountString), UlsLoggingSeverity.INFO);

                        // everything went well, showing body of page
                        this.AppropriateAccessPanel.Visible = true;
                        this.ExceptionPanel.Visible = false;
                    }
                }
                catch (Exception ex)
                {
                    DisplayBlockingIssue(Resources.MSG_EX_DELEGATE_RECOVERY_ON_LOAD, ex);
                }
            }
            else
            {
                UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format("Self-service recovery feature is not active on site collection {0}. Processing halted.",
                    LOG_SITE_URL), UlsLoggingSeverity.WARNING);
                DisplayBlockingIssue(Resources.MSG_FEATURE_NOT_ACTIVE);
            }
        }

        protected void Page_PreInit(object sender, EventArgs e)
        {
            // set up logging
            try
            {
                // set up logging
                UlsOps.Log.LoggingProductName = Resources.LOG_PRODUCT_NAME;
                UlsOps.Log.LoggingThreshold = SelfServiceSettings.UlsLoggingSeverity;

                // log today's usage for the current site collection
                UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format("DelegateRecoveryPage request started for user {0} on site collection {1}",
                            LOG_SITE_USER, LOG_SITE_URL), UlsLoggingSeverity.INFO);

                // log a marker for the begin of a log block associated with a page request
                UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format("+ Begin DelegateRecoveryPage log marker: '{0}'. Associated log entries appear below.",
                            LOG_MARKER), UlsLoggingSeverity.INFO);
            }
            catch (Exception ex)
            {   // exceptions that occur here won't be trapped and go to the error handler but should still be logged
                UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format("Exception during Page_PreInit for user {0} on site collection {1}. Exception detail: {2}",
                        LOG_SITE_USER, LOG_SITE_URL, ex.ToString()), UlsLoggingSeverity.CRITICAL);
            }
        }

        protected void Page_Unload(object sender, EventArgs e)
        {
            try
            {
                // log a marker for the end of a log block associated with a page request
                UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format("+ End DelegateRecoveryPage log marker: '{0}'. Associated log entries appear above.",
                            LOG_MARKER), UlsLoggingSeverity.INFO);
            }
            catch (Exception ex)
            {   // exceptions that occur here won't be trapped and go to the error handler but should still be logged
                UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format("Exception during Page_Unload for user {0} on site collection {1}. Exception detail: {2}",
                        LOG_SITE_USER, LOG_SITE_URL, ex.ToString()), UlsLoggingSeverity.CRITICAL);
            }
        }

        // helper methods

        private List<RecoveryUserListItem> BuildSelfServiceRecoveryDelegationsList(ArrayList pickerEntities)
        {
            List<RecoveryUserListItem> proposedSelfServiceRecoveryDelegations = new List<RecoveryUserListItem>();
            SPUser currentUser = this.Site.RootWeb.CurrentUser;
            foreach (PickerEntity pickerEntity in pickerEntities)
            {
                RecoveryUserListItem newUser = new RecoveryUserListItem();

                // the account might be new, try to ensure it (resolve it's login switch or create it)
                newUser.RecoveryUser = this.Site.RootWeb.EnsureUser(pickerEntity.Key);
                newUser.RecoveryGranter = currentUser;

                proposedSelfServiceRecoveryDelegations.Add(newUser);
            }

            return proposedSelfServiceRecoveryDelegations;
        }

        /// <summary>
        /// An overloaded method that signifies the page cannot display due to blocking error that should be displayed to the user and logs the exception.
        /// </summary>
        /// <param name="message">Message to display to the user which indicates why the exception was thrown/is important.</param>
        private void DisplayBlockingIssue(string message)
        {
            DisplayBlockingIssue(message, null);
        }

        /// <summary>
        /// An overloaded method that signifies the page cannot display due to blocking error that should be displayed to the user and logs the exception.
        /// This method should be used in the Catch-blocks of many methods on the page to ensure correct error handling of exceptions.
        /// </summary>
        /// <param name="message">Message to display to the user which indicates why the exception was thrown/is important.</param>
        /// <param name="detail">Exception details</param>
        private void DisplayBlockingIssue(string message, Exception detail)
        {
            // if the HTTP Response is attempted for a ThreadAbortException be warned that this
            //  exception always gets caught/thrown AFTER the response is:
            // As always, CLR apparently is working as designed:
            // http://stackoverflow.com/questions/3545440/response-end-throws-exception
            if (detail != null && detail is ThreadAbortException)
            {
                UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format("ThreadAbortException page being prepared and sent to user {0} on site collection {1}.", LOG_SITE_USER, LOG_SITE_URL), UlsLoggingSeverity.WARNING);

                // prepare a prioritized HTML-only error response anticipating potential hurdles in the SharePoint rendering process
                StringBuilder threadAbortErrorResponse = new StringBuilder(Resources.HTML_THREADABORT_PAGE);

                // embed the actual error message, its title and the page title
                threadAbortErrorResponse.Replace("[[ERROR_MESSAGE]]", Resources.EX_THREADABORT_ERROR_MESSAGE);
                threadAbortErrorResponse.Replace("[[ERROR_TITLE]]", Resources.EX_THREADABORT_ERROR_TITLE);
                threadAbortErrorResponse.Replace("[[PAGE_TITLE]]", Resources.EX_THREADABORT_PAGE_TITLE);

                // CSS and images required are small images and served from within the solution directly
                string localGradientImageUrl = SPUtility.GetServerRelativeUrlFromPrefixedUrl(Globals.GetRelativePath(FileResources.THREADABORT_GRADIENT_RELATIVE_URL));
                string localErrorImageUrl = SPUtility.GetServerRelativeUrlFromPrefixedUrl(Globals.GetRelativePath(FileResources.THREADABORT_IMAGE_RELATIVE_URL));
                threadAbortErrorResponse.Replace("[[ERROR_GRADIENT_URL]]", localGradientImageUrl);
                threadAbortErrorResponse.Replace("[[ERROR_IMAGE_URL]]", localErrorImageUrl);

                // log the exception and associate to a GUID for aid in troubleshooting
                threadAbortErrorResponse.Replace("[[LOG_MARKER]]", LOG_MARKER);
                threadAbortErrorResponse.Replace("[[EXCEPTION_DETAIL]]", detail.ToString());

                UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format("Exception registered for user {0} on site collection {1}. Exception detail: {2}",
                    LOG_SITE_USER, LOG_SITE_URL, detail.ToString()), UlsLoggingSeverity.CRITICAL);

                Response.Write(threadAbortErrorResponse.ToString());
                Response.Flush();
                Response.End(); // will abort thread with 'System.Threading.ThreadAbortException: Thread was being aborted.' error
            }
            else
            {   // standard error handling, output to page using server controls...

                // associate a GUID/marker to the description so that end-users can associate the error with the ULS entries for troubleshooting
                string markerLabelString = string.Format(Resources.MSG_LOGGING_TRACKING_GUID_LABEL, LOG_MARKER);
                this.ExceptionMessageGuid.Text = SPHttpUtility.HtmlEncode(markerLabelString);
                this.ExceptionMessageLabel.Text = SPHttpUtility.HtmlEncode(message);

                // select and display a randomly chosen error image with its title
                int errorFileIndex = new System.Random().Next(Globals.ERROR_FILES_AND_TITLES.Count);
                string selectedFileName = Globals.ERROR_FILES_AND_TITLES.Keys.ElementAt(errorFileIndex);
                string selectedTitleOrAltText = SPHttpUtility.HtmlEncode(Globals.ERROR_FILES_AND_TITLES.Values.ElementAt(errorFileIndex));
                string errorImageAssetRelativePath = SPUtility.GetServerRelativeUrlFromPrefixedUrl(string.Format(FileResources.ERROR_FILE_RELATIVE_BASE_URL_2013, selectedFileName));
                ExceptionImage.ImageUrl = errorImageAssetRelativePath;
                ExceptionImage.AlternateText = selectedTitleOrAltText;

                // combine a separate page title header and initial error message meant to be clear/comprehendable
                this.ExceptionTitleLabel.Text = selectedTitleOrAltText;

                if (detail == null)
                {   // hide detail display if an error detail is absent
                    this.ExceptionDetailPanel.Visible = false;
                }
                else
                {   // log the exception and output full detail for troubleshooting in a textbox as well
                    UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format("Exception registered for user {0} on site collection {1}. Exception detail: {2}",
                        LOG_SITE_USER, LOG_SITE_URL, detail.ToString()), UlsLoggingSeverity.CRITICAL);

                    this.ExceptionDetailTextbox.Text = detail.ToString();
                    this.ExceptionDetailPanel.Visible = true;
                }

                this.AppropriateAccessPanel.Visible = false;
                this.ExceptionPanel.Visible = true;
            }
        } // method
    } // class
} // namespace
