/*
 * Serves one file out of backup data to a SharePoint user as a browser download, or shows an error
 * panel instead. Page_PreInit sets up logging and creates the management-service helper over the
 * view state. Page_Load then checks, in order, that the feature is active, that the user is a
 * self-service recovery user, and that the management service, repository and license all pass,
 * before it reads the query string. Requests whose query string has a repository connection-string
 * key go through DownloadFileForSSR, and all others through DownloadFileForRecovery; both fetch
 * bytes, enforce a size limit and hand them to TransmiteContent. Failures found in Page_Load and
 * in the download methods are shown through DisplayBlockingIssue, and a per-request log marker,
 * written at PreInit and at Unload, brackets the log entries and appears on the error page.
 */
using System;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Melretro.Dorvetro.Application.SelfServiceCommon;
using PBShared=Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.SelfService;

namespace Melretro.Dorvetro.Application.SelfService
{
    /// <summary>
    /// Downloads a file contained within a Recovery Point.
    /// </summary>
    public class SelfServiceDownloaderPage : UnsecuredLayoutsPageBase
    {
        #region private fields

        /// <summary>
        /// Category passed with every log entry from this page, so its entries can be filtered
        /// together.
        /// </summary>
        private readonly string LOG_CATEGORY = "SelfServiceDownloaderPage";

        /// <summary>
        /// A new GUID for each page instance, so each request has its own marker. It is logged at
        /// PreInit and Unload and shown to the user on errors, which ties a reported error to the
        /// log entries between the two markers.
        /// </summary>
        private readonly string LOG_MARKER = Guid.NewGuid().ToString();

        /// <summary>
        /// Evaluated in the field initializer, so SPContext.Current must already exist when the
        /// page object is constructed; otherwise construction itself throws.
        /// </summary>
        private readonly string LOG_SITE_URL = SPContext.Current.Site.Url.ToString();

        /// <summary>
        /// Falls back to the literal "anonymous" when the root web has no current user, so log
        /// messages always have a user name.
        /// </summary>
        private readonly string LOG_SITE_USER = SPContext.Current.Site.RootWeb.CurrentUser != null ? SPContext.Current.Site.RootWeb.CurrentUser.LoginName : "anonymous";

        /// <summary>
        /// Created in Page_PreInit and used by every later check and download call. If its creation
        /// fails, the exception is only logged, and the first call on the null field in Page_Load
        /// throws into that method's catch.
        /// </summary>
        ManagementServiceInteractions _mgmtService;

        #endregion private fields

        #region controls

        /// <summary>
        /// Error display controls, filled only by DisplayBlockingIssue.
        /// </summary>
        protected Panel ExceptionDetailPanel;

        protected TextBox ExceptionDetailTextbox;

        protected System.Web.UI.WebControls.Image ExceptionImage;

        protected Panel ExceptionPanel;

        protected Label ExceptionMessageGuid;

        protected Label ExceptionMessageLabel;

        protected Label ExceptionTitleLabel;

        #endregion controls

        #region page handlers

        /// <summary>
        /// Runs the gate checks in order and stops at the first one that fails, showing its
        /// message. An exception from anywhere inside the try, including a malformed GUID or date
        /// in the query string, is caught below and shown with its detail.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            // The feature check is outside the try, so an exception thrown here is not caught by
            // this handler.
            if (Globals.IsFeatureActiveOnCurrentSiteCollection(this.Site))
            {
                try
                {
                    // Only users accepted by this check reach the connection and license tests or
                    // any download.
                    if (Globals.IsSelfServiceRecoveryUser(SPContext.Current.Site.RootWeb.CurrentUser, this.Site))
                    {
                        // A null result means the management service, repository and license
                        // checks all passed.
                        string blockingIssueMessage = CheckForUIBlockingProblems();
                        if (blockingIssueMessage == null)
                        {
                            // Downloads run only on the first GET; a postback is just logged and
                            // produces no file.
                            if (!IsPostBack)
                            {
                                UlsOps.Log.WriteLog(LOG_CATEGORY,
                                                    String.Format(
                                                        "Download request query string processing beginning for user {0} on site collection {1}. Raw URL: {2}",
                                                        LOG_SITE_USER, LOG_SITE_URL, Request.RawUrl), UlsLoggingSeverity.DEBUG);

                                // if connStr is present then we are downloading directly from the repository, otherwise
                                // the file is retrieved from a backup set. The repository is the one in which the search of
                                // this site's content database backups finds the node, never one the query string names.
                                if (Request.QueryString[ResultsDataColumns.RepositoryConnectionString.ToString()] != null)
                                {
                                    // Each query value is URL-decoded before use. A missing key
                                    // passes null along, and the date parses below throw on null,
                                    // which lands in the catch further down.
                                    var nodeUrl = SPHttpUtility
                                        .UrlKeyValueDecode(Request.QueryString[ResultsDataColumns.BackupNode.ToString()]);
                                    var fileName = SPHttpUtility
                                        .UrlKeyValueDecode(Request.QueryString[ResultsDataColumns.Name.ToString()]);
                                    // The start and end dates limit the search for the node. A
                                    // null connection string is passed on unchanged and reported
                                    // by DownloadFileForSSR as a missing file.
                                    var connStr = _mgmtService.GetCdbNodeConnectionString(fileName, nodeUrl,
                                        DateTime.Parse(SPHttpUtility.UrlKeyValueDecode(Request.QueryString["StartDate"])),
                                        DateTime.Parse(SPHttpUtility.UrlKeyValueDecode(Request.QueryString["EndDate"])));
                                    // DownloadFileForSSR has no catch of its own, so its
                                    // exceptions reach this method's catch.
                                    DownloadFileForSSR(nodeUrl, fileName, connStr);
                                }
                                else
                                {
                                    // The backup-set path needs the item name, three GUIDs and a
                                    // date range, all read from the query string.
                                    string itemName = SPHttpUtility
                                        .UrlKeyValueDecode(Request.QueryString[ResultsDataColumns.Name.ToString()]);
                                    // The Guid constructor throws FormatException on a malformed
                                    // value, or ArgumentNullException when the key is absent;
                                    // either is shown by the catch below.
                                    Guid itemGuid =
                                        new Guid(
                                            SPHttpUtility
                                                .UrlKeyValueDecode(Request.QueryString[ResultsDataColumns.ItemGuid.ToString()]));
                                    Guid topLevelObjectGuid =
                                        new Guid(
                                            SPHttpUtility
                                                .UrlKeyValueDecode(Request.QueryString[ResultsDataColumns.TopLevelObjectGuid.ToString()]));
                                    Guid backupSetGuid =
                                        new Guid(
                                            SPHttpUtility
                                                .UrlKeyValueDecode(
                                                    Request.QueryString[ResultsDataColumns.RepositoryBackupEventGuid.ToString()]));
                                    // DateTime.Parse uses the server's current culture, so the
                                    // dates must be written in a format that culture accepts.
                                    DateTime startDate =
                                        DateTime.Parse(
                                            SPHttpUtility
                                                .UrlKeyValueDecode(Request.QueryString["StartDate"]));
                                    DateTime endDate =
                                        DateTime.Parse(
                                            SPHttpUtility
                                                .UrlKeyValueDecode(Request.QueryString["EndDate"]));
                                    UlsOps.Log.WriteLog(LOG_CATEGORY,
                                                        String.Format(
                                                            "Download request query string processing complete for user {0} on site collection {1}. itemName: {2}, itemGuid: {3}, topLevelObjectGuid: {4}, backupSetGuid: {5}, startDate: {6}, endDate: {7}",
                                                            LOG_SITE_USER, LOG_SITE_URL, itemName, itemGuid.ToString(),
                                                            topLevelObjectGuid.ToString(), backupSetGuid.ToString(),
                                                            startDate.ToString(), endDate.ToString()), UlsLoggingSeverity.DEBUG);
                                    // Exceptions from this call are handled inside
                                    // DownloadFileForRecovery rather than here.
                                    DownloadFileForRecovery(itemName, itemGuid, topLevelObjectGuid, backupSetGuid, startDate, endDate);
                                }
                            }
                            else
                            {
                                    // Nothing is rendered into the controls on a postback, so the
                                    // page renders without a file or an error message.
                                    UlsOps.Log.WriteLog(LOG_CATEGORY,
                                        String.Format(
                                            "Post-back detected for user {0} on site collection {1}. Postbacks on downloader page may indicate a problem.",
                                            LOG_SITE_USER, LOG_SITE_URL), UlsLoggingSeverity.INFO);
                            }
                        }
                        else
                        {
                            // Shows the first failing check's message, with no exception detail.
                            DisplayBlockingIssue(blockingIssueMessage);
                        }
                    }
                    else
                    {
                        UlsOps.Log.WriteLog(LOG_CATEGORY,
                                            String.Format(
                                                "User {0} is not authorized for self-service secovery on site collection {1}. Processing halted.",
                                                LOG_SITE_USER, LOG_SITE_URL), UlsLoggingSeverity.WARN);
                        DisplayBlockingIssue(SelfServiceCommon.Properties.Resources.MSG_NOT_SELF_SERVICE_USER);
                    }
                }
                catch (Exception ex)
                {
                    // Catches anything thrown by the checks, the query-string parsing or
                    // DownloadFileForSSR, and shows the exception detail to the user.
                    DisplayBlockingIssue(SelfServiceCommon.Properties.Resources.MSG_EX_SELF_SERVICE_DOWNLOADER_ON_LOAD, ex);
                }
            }
            else
            {
                UlsOps.Log.WriteLog(LOG_CATEGORY,
                                    String.Format(
                                        "Self-Service Recovery feature is not active on site collection {0}. Processing halted.",
                                        LOG_SITE_URL), UlsLoggingSeverity.WARN);
                DisplayBlockingIssue(SelfServiceCommon.Properties.Resources.MSG_FEATURE_NOT_ACTIVE);
            }
        }

        /// <summary>
        /// Runs before Page_Load, so logging settings and _mgmtService are ready before any check
        /// uses them.
        /// </summary>
        protected void Page_PreInit(object sender, EventArgs e)
        {
            try
            {
                // The product name and severity threshold are set before the first WriteLog so
                // that the entries below use them.
                UlsOps.Log.LoggingProductName = SelfServiceCommon.Properties.Resources.LOG_PRODUCT_NAME;
                UlsOps.Log.LoggingThreshold = SelfServiceCommon.SelfServiceSettings.UlsLoggingSeverity;
                UlsOps.Log.WriteLog(LOG_CATEGORY, String.Format("SelfServiceDownloaderPage request started for user {0} on site collection {1}", LOG_SITE_USER, LOG_SITE_URL), UlsLoggingSeverity.DEBUG);
                UlsOps.Log.WriteLog(LOG_CATEGORY, String.Format("+ Begin SelfServiceDownloaderPage log marker: '{0}'. Associated log entries appear below.", LOG_MARKER), UlsLoggingSeverity.DEBUG);

                // The helper receives this page's ViewState.
                _mgmtService = new ManagementServiceInteractions(ViewState);
            }
            catch (Exception ex)
            {
                // Only logged; the page goes on to Page_Load, which reports the resulting failure.
                UlsOps.Log.WriteLog(LOG_CATEGORY, String.Format("Exception during Page_PreInit for user {0} on site collection {1}. Exception detail: {2}", LOG_SITE_USER, LOG_SITE_URL, ex.ToString()), UlsLoggingSeverity.ERROR);
            }
        }

        /// <summary>
        /// Writes the closing log marker, which pairs with the opening one from Page_PreInit.
        /// </summary>
        protected void Page_Unload(object sender, EventArgs e)
        {
            try
            {
                UlsOps.Log.WriteLog(LOG_CATEGORY, String.Format("+ End SelfServiceDownloaderPage log marker: '{0}'. Associated log entries appear above.", LOG_MARKER), UlsLoggingSeverity.DEBUG);
            }
            catch (Exception ex)
            {
                UlsOps.Log.WriteLog(LOG_CATEGORY, String.Format("Exception during Page_Unload for user {0} on site collection {1}. Exception detail: {2}", LOG_SITE_USER, LOG_SITE_URL, ex.ToString()), UlsLoggingSeverity.ERROR);
            }
        }

        #endregion page handlers

        #region private helper methods

        /// <summary>
        /// Runs up to three checks and returns the message of the first one that fails, or null
        /// when all pass. Each later check runs only if abort is still false, so one failure stops
        /// the rest. For example, a failed management-service test skips both the repository and
        /// the license tests.
        /// </summary>
        private String CheckForUIBlockingProblems()
        {
            String blockingIssueMessage = null;
            bool abort = false;
            Exception capturedEx;

            // capturedEx is dereferenced in the log call below, so a failed test must supply an
            // exception.
            if (!_mgmtService.TestManagementServiceConnection(out capturedEx))
            {
                UlsOps.Log.WriteLog(LOG_CATEGORY,
                    String.Format(
                        "TestManagementServiceConnection failed for user {0} on site collection {1}. Exception detail: {2}",
                        LOG_SITE_USER, LOG_SITE_URL, capturedEx.ToString()), UlsLoggingSeverity.WARN);
                blockingIssueMessage = SelfServiceCommon.Properties.Resources.MSG_RECOVERY_MGMT_SVC_CONNECT;
                abort = true;
            }

            if (!abort && !_mgmtService.TestRepositoryConnection(out capturedEx))
            {
                UlsOps.Log.WriteLog(LOG_CATEGORY,
                    String.Format(
                        "TestRepositoryConnection failed for user {0} on site collection {1}. Exception detail: {2}",
                        LOG_SITE_USER, LOG_SITE_URL, capturedEx.ToString()), UlsLoggingSeverity.WARN);
                blockingIssueMessage = SelfServiceCommon.Properties.Resources.MSG_RECOVERY_REPOSITORY_CONNECT;
                abort = true;
            }

            // Starts at 0 so that warning has a value even if TestForValidLicense is never called.
            PBShared.LicenseWarningType warning = 0;
            // The license test runs only after both connection tests pass. Its warning state is
            // logged and formatted into the user message.
            if (!abort && blockingIssueMessage == null && !_mgmtService.TestForValidLicense(out warning))
            {
                UlsOps.Log.WriteLog(LOG_CATEGORY,
                    String.Format(
                        "TestForValidLicense failed for user {0} on site collection {1}. License state: {2}",
                        LOG_SITE_USER, LOG_SITE_URL, warning.ToString()), UlsLoggingSeverity.WARN);
                blockingIssueMessage = String.Format(SelfServiceCommon.Properties.Resources.MSG_RECOVERY_LICENSING, warning.ToString());
                abort = true;
            }

            // Returning null means no blocking issue.
            return blockingIssueMessage;
        }

        private void DisplayBlockingIssue(String message)
        {
            DisplayBlockingIssue(message, null);
        }

        /// <summary>
        /// Has two ways to report. When detail is a ThreadAbortException, it writes a standalone
        /// HTML page built from a template by replacing its [[...]] placeholders and then ends the
        /// response. In every other case it fills the page's error controls and leaves rendering to
        /// the normal page lifecycle.
        /// </summary>
        private void DisplayBlockingIssue(String message, Exception detail)
        {
            // This branch never touches the page's controls; the whole response body comes from
            // the resource template.
            if (detail != null && (detail is System.Threading.ThreadAbortException))
            {
                UlsOps.Log.WriteLog(LOG_CATEGORY,
                    String.Format("ThreadAbortException page being prepared and sent to user {0} on site collection {1}.",
                    LOG_SITE_USER, LOG_SITE_URL), UlsLoggingSeverity.WARN);

                // StringBuilder.Replace substitutes every occurrence of each placeholder in the
                // template.
                StringBuilder threadAbortWebPage = new StringBuilder(SelfServiceCommon.Properties.Resources.HTML_THREADABORT_PAGE);
                threadAbortWebPage.Replace("[[ERROR_MESSAGE]]", SelfServiceCommon.Properties.Resources.EX_THREADABORT_ERROR_MESSAGE);
                threadAbortWebPage.Replace("[[ERROR_TITLE]]", SelfServiceCommon.Properties.Resources.EX_THREADABORT_ERROR_TITLE);
                threadAbortWebPage.Replace("[[PAGE_TITLE]]", SelfServiceCommon.Properties.Resources.EX_THREADABORT_PAGE_TITLE);
                // The gradient and image paths are turned into server-relative URLs so the
                // standalone page can load them.
                String threadAbortGradientUrl =
                    SPUtility.GetServerRelativeUrlFromPrefixedUrl(SelfServiceCommon.Globals.GetRelativePath(SelfServiceCommon.Properties.FileResources.THREADABORT_GRADIENT_RELATIVE_URL));
                String threadAbortImageUrl =
                    SPUtility.GetServerRelativeUrlFromPrefixedUrl(SelfServiceCommon.Globals.GetRelativePath(SelfServiceCommon.Properties.FileResources.THREADABORT_IMAGE_RELATIVE_URL));
                threadAbortWebPage.Replace("[[ERROR_GRADIENT_URL]]", threadAbortGradientUrl);
                threadAbortWebPage.Replace("[[ERROR_IMAGE_URL]]", threadAbortImageUrl);
                threadAbortWebPage.Replace("[[LOG_MARKER]]", LOG_MARKER);
                threadAbortWebPage.Replace("[[EXCEPTION_DETAIL]]", detail.ToString());
                UlsOps.Log.WriteLog(LOG_CATEGORY,
                    String.Format("Exception registered for user {0} on site collection {1}. Exception detail: {2}",
                    LOG_SITE_USER, LOG_SITE_URL, detail.ToString()), UlsLoggingSeverity.ERROR);
                
                // Response.End stops the request by raising ThreadAbortException, so no code after
                // it runs and the page does not render.
                Response.Write(threadAbortWebPage.ToString());
                Response.Flush();
                Response.End();
            }
            else
            {

                // The label carries the per-request log marker so a user can quote it when
                // reporting the error.
                String labelMessage = String.Format(SelfServiceCommon.Properties.Resources.MSG_LOGGING_TRACKING_GUID_LABEL, LOG_MARKER);
                ExceptionMessageGuid.Text = SPHttpUtility.HtmlEncode(labelMessage);

                // Label.Text is rendered without encoding, so the message and marker are
                // HTML-encoded first.
                ExceptionMessageLabel.Text = SPHttpUtility.HtmlEncode(message);
                // Random.Next(n) returns a value from 0 to n - 1. For example, with 3 entries the
                // index is 0, 1 or 2, which selects one error image and title. An empty collection
                // gives index 0, and ElementAt then throws.
                int random = new Random().Next(SelfServiceCommon.Globals.ERROR_FILES_AND_TITLES.Count);
                // Uses the same index on Keys and Values, relying on both listing the entries in
                // the same order so the image file matches its title.
                String errorFile = SelfServiceCommon.Globals.ERROR_FILES_AND_TITLES.Keys.ElementAt(random);
                String errorTitle = SPHttpUtility.HtmlEncode(SelfServiceCommon.Globals.ERROR_FILES_AND_TITLES.Values.ElementAt(random));
                String imageUrl =
                    SPUtility.GetServerRelativeUrlFromPrefixedUrl(
                        String.Format(SelfServiceCommon.Properties.FileResources.ERROR_FILE_RELATIVE_BASE_URL, errorFile));
                ExceptionImage.ImageUrl = imageUrl;
                ExceptionImage.AlternateText = errorTitle;
                ExceptionTitleLabel.Text = errorTitle;
                // The detail panel is hidden for plain messages and shown only when an exception
                // was passed in.
                if (detail == null)
                {
                    ExceptionDetailPanel.Visible = false;
                }
                else
                {
                    UlsOps.Log.WriteLog(LOG_CATEGORY,
                        String.Format("Exception registered for user {0} on site collection {1}. Exception detail: {2}",
                        LOG_SITE_USER, LOG_SITE_URL, detail.ToString()), UlsLoggingSeverity.ERROR);
                    // The full exception text, stack trace included, is shown in the textbox and
                    // also logged above.
                    ExceptionDetailTextbox.Text = detail.ToString();
                    ExceptionDetailPanel.Visible = true;
                }
            }
        }

        /// <summary>
        /// Retrieve the file specified directly from the repository and send it to the page response pipeline.
        /// Missing or oversized files, and a null repository (the node was not found), are reported on the page instead.
        /// </summary>
        /// <param name="nodeUrl">Url to the binary content.</param>
        /// <param name="fileName">Name to serve to the downloader.</param>
        /// <param name="connectionString">Repository containing the binary content.</param>
        private void DownloadFileForSSR(String nodeUrl, String fileName, String connectionString)
        {
            // A null connection string skips the fetch entirely and is treated the same as missing
            // content.
            byte[] content = connectionString == null ? null : _mgmtService.GetNodeBinaryContent(nodeUrl, connectionString);
            // The setting is in megabytes and is converted to bytes; for example, a setting of 10
            // gives 10 * 1024 * 1024 = 10,485,760 bytes.
            uint maxDownloadSize = SelfServiceSettings.MaximumDownloadSize * 1024 * 1024;
            // Order matters: the null check comes first because the size check reads
            // content.Length.
            if (content == null)
            {
                DisplayBlockingIssue(SelfServiceCommon.Properties.Resources.MSG_DOWNLOAD_FILE_NULL);
            }
            else if (content.Length > maxDownloadSize)
            {
                DisplayBlockingIssue(SelfServiceCommon.Properties.Resources.MSG_DOWNLOAD_FILE_TOO_LARGE);
            }
            else
            {
                TransmiteContent(content, fileName);
            }
        }

        /// <summary>
        /// Retrieve the file specified from a backup set and send it to the page response pipeline.
        /// Missing or oversized files and any exception are reported on the page instead.
        /// </summary>
        /// <param name="itemName">Name of the file to serve to the client.</param>
        /// <param name="itemGuid">Guid of the item to retrieve.</param>
        /// <param name="topLevelObjectGuid">Guid of the item's top level object.</param>
        /// <param name="backupSetGuid">Guid of the backup set holding the item.</param>
        /// <param name="startDate">Beginning of a date range in which the recovery point may be found.</param>
        /// <param name="endDate">End of a date range in which the recovery point may be found.</param>
        private void DownloadFileForRecovery(String itemName, Guid itemGuid, Guid topLevelObjectGuid, Guid backupSetGuid, DateTime startDate, DateTime endDate)
        {
            // Unlike the direct-repository path, this method catches its own exceptions, logs them
            // and shows them on the page.
            try
            {
                DateRangeFilter filter = new DateRangeFilter();
                filter.StartDate = startDate;
                filter.EndDate = endDate;

                // Same megabytes-to-bytes conversion as in DownloadFileForSSR.
                uint maxDownloadSize = SelfServiceSettings.MaximumDownloadSize * 1024 * 1024;
                byte[] content = _mgmtService.GetFileFromBackupSet(itemName, itemGuid, topLevelObjectGuid,
                                                                   backupSetGuid, filter);
                if (content == null)
                {
                    UlsOps.Log.WriteLog(LOG_CATEGORY,
                        String.Format("GetFileFromBackupSet returned a null value for user {0} on site collection {1}. This should not occur and may indicate parameter tampering.",
                        LOG_SITE_USER, LOG_SITE_URL), UlsLoggingSeverity.WARN);

                    // A null result may come with an exception stored on the shared service
                    // helper; if one is there, it is shown as the detail.
                    Exception capturedException = _mgmtService.LastException;
                    if (capturedException == null)
                    {
                        DisplayBlockingIssue(SelfServiceCommon.Properties.Resources.MSG_DOWNLOAD_FILE_NULL);
                    }
                    else
                    {
                        // The stored exception is cleared before it is displayed, so a later null
                        // result from the same helper does not report it again.
                        _mgmtService.ClearLastException();
                        DisplayBlockingIssue(SelfServiceCommon.Properties.Resources.MSG_DOWNLOAD_FILE_NULL, capturedException);
                    }
                }
                else if (content.Length > maxDownloadSize)
                {
                    // The size allowed in this log message is the megabyte setting, while the file
                    // size is in bytes.
                    UlsOps.Log.WriteLog(LOG_CATEGORY,
                        String.Format("GetFileFromBackupSet returned a file too large for download (file array size: {2}; max size allowed: {3}) for user {0} on site collection {1}.",
                        LOG_SITE_USER, LOG_SITE_URL, content.Length, SelfServiceSettings.MaximumDownloadSize), UlsLoggingSeverity.WARN);

                    DisplayBlockingIssue(SelfServiceCommon.Properties.Resources.MSG_DOWNLOAD_FILE_TOO_LARGE);
                }
                else
                {
                    TransmiteContent(content, itemName);
                }
            }
            catch (Exception ex)
            {
                // Catches failures in the fetch, the size check and TransmiteContent.
                UlsOps.Log.WriteLog(LOG_CATEGORY, String.Format("Exception during DownloadFileForRecovery for user {0} on site collection {1}. Exception detail: {2}", LOG_SITE_USER, LOG_SITE_URL, ex.ToString()), UlsLoggingSeverity.ERROR);
                DisplayBlockingIssue(SelfServiceCommon.Properties.Resources.MSG_EX_SELF_SERVICE_DOWNLOADER_FILE_DOWNLOAD, ex);
            }
        }

        /// <summary>
        /// Sends the specified content to the client as an attachment, then flushes and closes the response.
        /// </summary>
        /// <param name="content">Bytes of the file to stream.</param>
        /// <param name="fileName">Name of the file to serve to the client.</param>
        private void TransmiteContent(byte[] content, String fileName)
        {
            // Clearing the headers and the buffered content makes sure none of the page's own
            // markup is sent ahead of or mixed into the file bytes.
            Response.ClearHeaders();
            Response.ClearContent();
            // The content type is chosen from the file name.
            Response.ContentType = SelfServiceCommon.Globals.GetContentType(fileName);
            // Sending it as an attachment makes the browser save the file under this name instead
            // of showing it inline.
            Response.AppendHeader("Content-Disposition", String.Format("Attachment; Filename=\"{0}\"", fileName));
            Response.AppendHeader("Content-Length", content.Length.ToString());
            // The first Flush sends the headers before the body.
            Response.Flush();
            UlsOps.Log.WriteLog(LOG_CATEGORY,
                                String.Format("File download for user {0} on site collection {1} has begun. itemName: {2} (content length: {3})",
                                              LOG_SITE_USER, LOG_SITE_URL, fileName, content.Length.ToString()), UlsLoggingSeverity.DEBUG);
            // The whole byte array is written in one call, so the full file is held in memory;
            // that is why both callers enforce the size limit first.
            Response.OutputStream.Write(content, 0, content.Length);
            Response.Flush();
            // Close ends the connection to the client, so nothing that runs later in the page
            // lifecycle reaches the downloaded file.
            Response.Close();
            UlsOps.Log.WriteLog(LOG_CATEGORY,
                                String.Format("File download for user {0} on site collection {1} has completed. itemName: {2} (content length: {3})",
                                              LOG_SITE_USER, LOG_SITE_URL, fileName, content.Length.ToString()), UlsLoggingSeverity.DEBUG);
        }

        #endregion private helper methods
    }
}
