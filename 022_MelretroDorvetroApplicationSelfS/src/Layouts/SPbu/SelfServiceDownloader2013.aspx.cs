/*
 * Serves one file out of backup storage as a browser download from a SharePoint layouts page, or
 * shows an error panel when it can't. Page_PreInit sets up logging and builds the
 * management-service helper. Page_Load runs after it and depends on that helper: it checks the
 * feature, the user's rights, and server, repository and license health before it reads the query
 * string. The query string picks one of two fetch paths. Each path ends with a size check and then
 * either TransmiteContent, which writes the bytes straight to the response, or
 * DisplayBlockingIssue. A per-request GUID marker brackets the log entries and appears on error
 * output, so a user's report can be matched to the log.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Text;
using System.Linq;
using System.Security.Principal;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Application.SelfServiceCommon;
using Melretro.Dorvetro.Application.SelfServiceCommon.Properties;
using Melretro.Dorvetro.Shared.SelfService;

namespace Melretro.Dorvetro.Application.SelfService2013.Layouts.SPbu
{
    /// <summary>
    /// Code-behind for the download page; when a download succeeds, the response body is replaced
    /// by the file bytes instead of the page markup.
    /// </summary>
    public class SelfServiceDownloader2013 : LayoutsPageBase
    {
        private readonly string LOG_CATEGORY = "SelfServiceDownloaderPage";
        /// <summary>
        /// A new GUID per page instance, so each request gets its own marker; it is logged at the
        /// start and end of the request and shown to the user on error pages.
        /// </summary>
        private readonly string LOG_MARKER = Guid.NewGuid().ToString();
        /// <summary>
        /// Read once when the page object is built, so every log line of the request names the same
        /// site collection and user; these initializers dereference the current site and its root
        /// web's current user.
        /// </summary>
        private readonly string LOG_SITE_URL = SPContext.Current.Site.Url.ToString();
        private readonly string LOG_SITE_USER = SPContext.Current.Site.RootWeb.CurrentUser.LoginName;

        /// <summary>
        /// Created in Page_PreInit; it stays null if that setup throws, and then its first use in
        /// Page_Load throws into that method's catch block.
        /// </summary>
        private ManagementServiceInteractions _mgmtService;

        /// <summary>
        /// Controls declared in the page markup; DisplayBlockingIssue fills them to show an error
        /// in place of a download.
        /// </summary>
        protected Panel ExceptionDetailPanel;
        protected TextBox ExceptionDetailTextbox;
        protected Image ExceptionImage;
        protected Panel ExceptionPanel;
        protected Label ExceptionMessageGuid;
        protected Label ExceptionMessageLabel;
        protected Label ExceptionTitleLabel;

        #region Page event handlers

        protected void Page_Load(object sender, EventArgs e)
        {
            // Confirm feature is active

            if (Globals.IsFeatureActiveOnCurrentSiteCollection(this.Site))
            {
                // Everything below, including query-string parsing and the self-service download,
                // is covered by this catch; a missing or malformed Guid or date parameter throws
                // here and is shown with the on-load message.
                try
                {
                    // Only users who pass this check for this site reach the health checks or any
                    // file access.
                    if (Globals.IsSelfServiceRecoveryUser(SPContext.Current.Site.RootWeb.CurrentUser, this.Site))
                    {
                        // Perform initial checks that may prevent normal self-service page operation

                        string blockingIssue = CheckForUIBlockingProblems();

                        // Null means all three health checks passed.
                        if (blockingIssue == null)
                        {
                            // Only the initial request downloads; a postback is logged and the
                            // page renders without sending a file.
                            if (!IsPostBack)
                            {
                                UlsOps.Log.WriteLog(LOG_CATEGORY, String.Format(@"Download request query string processing beginning for user {0} on site collection {1}. Raw URL: {2}", LOG_SITE_USER, LOG_SITE_URL, Request.RawUrl), UlsLoggingSeverity.Trace);

                                // An ItemGuid query string param signals self-service (present) / recovery (absent)
                                // Self-service reads the repository in which the search of this site's content database backups
                                // finds the node, never one the query string names.

                                if (Request.QueryString[ResultsDataColumns.ItemGuid.ToString()] != null)
                                {
                                    // Self-service path: the node's name and URL and the date
                                    // range are passed to a lookup that returns the connection
                                    // string used for the fetch.
                                    string fileName =  SPHttpUtility.UrlKeyValueDecode(Request.QueryString[ResultsDataColumns.ItemName.ToString()]);
                                    string fileUrl =  SPHttpUtility.UrlKeyValueDecode(Request.QueryString[ResultsDataColumns.NodeUrl.ToString()]);
                                    // A null result is not handled here; DownloadFileForSSR treats
                                    // it as a file that was not found.
                                    string connectionString = _mgmtService.GetCdbNodeConnectionString(fileName, fileUrl,
                                        DateTime.Parse(SPHttpUtility.UrlKeyValueDecode(Request.QueryString["StartDate"])),
                                        DateTime.Parse(SPHttpUtility.UrlKeyValueDecode(Request.QueryString["EndDate"])));

                                    DownloadFileForSSR(fileUrl, fileName, connectionString);
                                }
                                else
                                {
                                    // Recovery path: all four identifiers and both dates must be
                                    // present and parseable, or the Guid constructor or
                                    // DateTime.Parse throws into the catch below.
                                    string itemName = SPHttpUtility.UrlKeyValueDecode(Request.QueryString[ResultsDataColumns.ItemName.ToString()]);
                                    Guid itemGuid = new Guid(SPHttpUtility.UrlKeyValueDecode(Request.QueryString[ResultsDataColumns.ObjectGuid.ToString()]));
                                    Guid topLevelObjectGuid = new Guid(SPHttpUtility.UrlKeyValueDecode(Request.QueryString[ResultsDataColumns.TopLevelObjectGuid.ToString()]));
                                    Guid backupSetGuid = new Guid(SPHttpUtility.UrlKeyValueDecode(Request.QueryString[ResultsDataColumns.BackupSetGuid.ToString()]));
                                    DateTime startDate = DateTime.Parse(SPHttpUtility.UrlKeyValueDecode(Request.QueryString["StartDate"]));
                                    DateTime endDate = DateTime.Parse(SPHttpUtility.UrlKeyValueDecode(Request.QueryString["EndDate"]));

                                    UlsOps.Log.WriteLog(LOG_CATEGORY, String.Format(@"Download request query string processing complete for user {0} on site collection {1}. itemName: {2}, itemGuid: {3}, topLevelObjectGuid: {4}, backupSetGuid: {5}, startDate: {6}, endDate: {7}",
                                        LOG_SITE_USER, LOG_SITE_URL, itemName, itemGuid.ToString(), topLevelObjectGuid.ToString(), backupSetGuid.ToString(), startDate.ToString(), endDate.ToString()),
                                        UlsLoggingSeverity.Trace);

                                    DownloadFileForRecovery(itemName, itemGuid, topLevelObjectGuid, backupSetGuid, startDate, endDate);
                                }
                            }
                            else
                            {
                                UlsOps.Log.WriteLog(LOG_CATEGORY, String.Format(@"Post-back detected for user {0} on site collection {1}. Postbacks on downloader page may indicate a problem.", LOG_SITE_USER, LOG_SITE_URL), UlsLoggingSeverity.Medium);
                            }
                        }
                        else
                        {
                            DisplayBlockingIssue(blockingIssue);
                        }
                    }
                    else
                    {
                        UlsOps.Log.WriteLog(LOG_CATEGORY, String.Format(@"User {0} is not authorized for self-service recovery on site collection {1}. Processing halted.", LOG_SITE_USER, LOG_SITE_URL), UlsLoggingSeverity.Error);

                        DisplayBlockingIssue(Resources.MSG_NOT_SELF_SERVICE_USER);
                    }
                }
                catch (Exception ex)
                {
                    DisplayBlockingIssue(Resources.MSG_EX_SELF_SERVICE_DOWNLOADER_ON_LOAD, ex);
                }
            }
            else
            {
                UlsOps.Log.WriteLog(LOG_CATEGORY, String.Format(@"Self-Service Recovery feature is not active on site collection {0}. Processing halted.", LOG_SITE_URL), UlsLoggingSeverity.Error);

                DisplayBlockingIssue(Resources.MSG_FEATURE_NOT_ACTIVE);
            }
        }

        protected void Page_PreInit(object sender, EventArgs e)
        {
            try
            {
                // Logging is configured before any log call, and PreInit runs before Load, so
                // every later entry of the request uses this product name and threshold.
                UlsOps.Log.LoggingProductName = Resources.LOG_PRODUCT_NAME;
                UlsOps.Log.LoggingThreshold = SelfServiceSettings.UlsLoggingSeverity;

                UlsOps.Log.WriteLog(LOG_CATEGORY, String.Format(@"SelfServiceDownloaderPage request started for user {0} on site collection {1}", LOG_SITE_USER, LOG_SITE_URL), UlsLoggingSeverity.Trace);
                UlsOps.Log.WriteLog(LOG_CATEGORY, String.Format(@"+ Begin SelfServiceDownloaderPage log marker: '{0}'. Associated log entries appear below.", LOG_MARKER), UlsLoggingSeverity.Trace);

                _mgmtService = new ManagementServiceInteractions(ViewState);
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed so the page still reaches Page_Load, where a
                // missing helper then surfaces to the user.
                UlsOps.Log.WriteLog(LOG_CATEGORY, String.Format(@"Exception during Page_PreInit for user {0} on site collection {1}. Exception detail: {2}", LOG_SITE_USER, LOG_SITE_URL, ex.ToString()), UlsLoggingSeverity.Unexpected);
            }
        }

        /// <summary>
        /// Closes the log bracket opened in PreInit with the same marker, so searching the log for
        /// the marker isolates this request.
        /// </summary>
        protected void Page_Unload(object sender, EventArgs e)
        {
            try
            {
                UlsOps.Log.WriteLog(LOG_CATEGORY, String.Format(@"+ End SelfServiceDownloaderPage log marker: '{0}'. Associated log entries appear above.", LOG_MARKER), UlsLoggingSeverity.Trace);
            }
            catch (Exception ex)
            {
                UlsOps.Log.WriteLog(LOG_CATEGORY, String.Format(@"Exception during Page_Unload for user {0} on site collection {1}. Exception detail: {2}", LOG_SITE_USER, LOG_SITE_URL, ex.ToString()), UlsLoggingSeverity.Unexpected);
            }
        }

        #endregion

        #region Pre-load checks

        /// <summary>
        /// Runs three health checks in order: management service, repository, license. It returns
        /// the user-facing message of the first one that fails, or null if all pass. Once a failure
        /// is recorded the later checks are skipped; for example, if the management service is
        /// down, the repository test never runs.
        /// </summary>
        private string CheckForUIBlockingProblems()
        {
            string blockingIssue = null;
            bool blockingIssueDetected = false;
            Exception ex;
            LicenseWarningType licenseState = LicenseWarningType.NoWarning;

            // Can we connect to the server?

            if (!_mgmtService.TestManagementServiceConnection(out ex))
            {
                UlsOps.Log.WriteLog(LOG_CATEGORY, String.Format(@"TestManagementServiceConnection failed for user {0} on site collection {1}. Exception detail: {2}", LOG_SITE_USER, LOG_SITE_URL, ex.ToString()), UlsLoggingSeverity.Error);

                blockingIssue = Resources.MSG_RECOVERY_MGMT_SVC_CONNECT;
                blockingIssueDetected = true;
            }

            // Can we connect to the repository?

            if ((!blockingIssueDetected) && (!_mgmtService.TestRepositoryConnection(out ex)))
            {
                UlsOps.Log.WriteLog(LOG_CATEGORY, String.Format(@"TestRepositoryConnection failed for user {0} on site collection {1}. Exception detail: {2}", LOG_SITE_USER, LOG_SITE_URL, ex.ToString()), UlsLoggingSeverity.Error);

                blockingIssue = Resources.MSG_RECOVERY_REPOSITORY_CONNECT;
                blockingIssueDetected = true;
            }

            // Is licensing valid? (No warning state)

            if ((!blockingIssueDetected) && (blockingIssue == null) && (!_mgmtService.TestForValidLicense(out licenseState)))
            {
                UlsOps.Log.WriteLog(LOG_CATEGORY, String.Format(@"TestForValidLicense failed for user {0} on site collection {1}. License state: {2}", LOG_SITE_USER, LOG_SITE_URL, licenseState.ToString()), UlsLoggingSeverity.Error);

                // The license state's enum name is formatted into the resource message.
                blockingIssue = String.Format(Resources.MSG_RECOVERY_LICENSING, licenseState.ToString());
                blockingIssueDetected = true;
            }

            return blockingIssue;
        }

        /// <summary>
        /// Shows a message with no exception detail.
        /// </summary>
        private void DisplayBlockingIssue(string message)
        {
            DisplayBlockingIssue(message, null);
        }

        /// <summary>
        /// Shows an error in one of two ways. A ThreadAbortException gets a self-contained HTML
        /// page written straight to the response, which is then ended. Any other case, with or
        /// without an exception, fills the page's error controls.
        /// </summary>
        private void DisplayBlockingIssue(string message, Exception detail)
        {

            // ThreadAbortException requires self-containment (cannot use MasterPage control and Page_Load events, apparently)
            // Press forward and generate content, then forcefully close the response

            if ((detail != null) && (detail is System.Threading.ThreadAbortException))
            {
                UlsOps.Log.WriteLog(LOG_CATEGORY, String.Format(@"ThreadAbortException page being prepared and sent to user {0} on site collection {1}.", LOG_SITE_USER, LOG_SITE_URL), UlsLoggingSeverity.Error);

                // Each placeholder token in the HTML template resource is replaced in turn with a
                // resource string, a resolved URL, the log marker or the exception text.
                StringBuilder sb = new StringBuilder(Resources.HTML_THREADABORT_PAGE);

                sb.Replace("[[ERROR_MESSAGE]]", Resources.EX_THREADABORT_ERROR_MESSAGE);
                sb.Replace("[[ERROR_TITLE]]", Resources.EX_THREADABORT_ERROR_TITLE);
                sb.Replace("[[PAGE_TITLE]]", Resources.EX_THREADABORT_PAGE_TITLE);

                // Prepend prefix for hosted image URLs
                string gradientUrl = SPUtility.GetServerRelativeUrlFromPrefixedUrl(Globals.GetRelativePath(
                    FileResources.THREADABORT_GRADIENT_RELATIVE_URL));
                // Both image paths are turned into server-relative URLs before they go into the
                // raw template.
                string threadAbortImageUrl = SPUtility.GetServerRelativeUrlFromPrefixedUrl(Globals.GetRelativePath(
                    FileResources.THREADABORT_IMAGE_RELATIVE_URL));

                sb.Replace("[[ERROR_GRADIENT_URL]]", gradientUrl);
                sb.Replace("[[ERROR_IMAGE_URL]]", threadAbortImageUrl);

                // tracking GUID value
                sb.Replace("[[LOG_MARKER]]", LOG_MARKER);

                sb.Replace("[[EXCEPTION_DETAIL]]", detail.ToString());

                UlsOps.Log.WriteLog(LOG_CATEGORY, String.Format(@"Exception registered for user {0} on site collection {1}. Exception detail: {2}", LOG_SITE_USER, LOG_SITE_URL, detail.ToString()), UlsLoggingSeverity.Unexpected);

                // Writes the finished page, flushes it and ends the response; Response.End stops
                // further processing of the request.
                Response.Write(sb.ToString());
                Response.Flush();
                Response.End();
                return;
            }

            // If we get here, this is NOT a ThreadAbortException. Process normally for application and SharePoint exceptions.

            // Compose tracking GUID string

            string msgLogger = String.Format(Resources.MSG_LOGGING_TRACKING_GUID_LABEL, LOG_MARKER);
            // The tracking label, the message and the image title are HTML-encoded before they go
            // into labels.
            ExceptionMessageGuid.Text = SPHttpUtility.HtmlEncode(msgLogger);

            // Assign main message

            ExceptionMessageLabel.Text = SPHttpUtility.HtmlEncode(message);

            // Select random image, and assign URL properties

            int imageIndex = new Random().Next(Globals.ERROR_FILES_AND_TITLES.Count);
            // The same random index picks both the key and the value, so the image file and its
            // title come from the same position; Next(Count) yields 0 to Count-1, for example 0 to
            // 3 with four entries.
            string imageFile = Globals.ERROR_FILES_AND_TITLES.Keys.ElementAt<string>(imageIndex);
            string imageTitle = SPHttpUtility.HtmlEncode(Globals.ERROR_FILES_AND_TITLES.Values.ElementAt<string>(imageIndex));

            // The chosen key is formatted into the 2013 base URL pattern and then resolved to a
            // server-relative URL.
            string imageUrl = SPUtility.GetServerRelativeUrlFromPrefixedUrl(String.Format(FileResources.ERROR_FILE_RELATIVE_BASE_URL_2013, imageFile));
            ExceptionImage.ImageUrl = imageUrl;
            ExceptionImage.AlternateText = imageTitle;
            ExceptionTitleLabel.Text = imageTitle;

            // Display technical detail.

            if (detail != null)
            {
                // Only calls that carry an exception are logged here; callers that pass a plain
                // message do their own logging or none.
                UlsOps.Log.WriteLog(LOG_CATEGORY, String.Format(@"Exception registered for user {0} on site collection {1}. Exception detail: {2}", LOG_SITE_USER, LOG_SITE_URL, detail.ToString()), UlsLoggingSeverity.Unexpected);

                ExceptionDetailTextbox.Text = detail.ToString();
                ExceptionDetailPanel.Visible = true;
            }
            else
            {
                // Hidden explicitly so a plain message shows no empty detail box.
                ExceptionDetailPanel.Visible = false;
            }
        }

        #endregion

        #region File transfer functionality

        /// <summary>
        /// Fetches the node's bytes with the connection string found earlier. There is no catch
        /// here, so exceptions reach Page_Load's handler and show the on-load message, not the
        /// download message.
        /// </summary>
        private void DownloadFileForSSR(string nodeUrl, string fileName, string connectionString)
        {
            // A null connection string: the node was not found in this site's backups
            byte[] fileArray = (connectionString == null) ? null : _mgmtService.GetNodeBinaryContent(nodeUrl, connectionString);
            // The setting is in megabytes and becomes bytes: 10 gives 10 * 1024 * 1024 =
            // 10,485,760, so a file of 10,485,761 bytes is refused.
            uint maxFileSize = SelfServiceSettings.MaximumDownloadSize * 1024 * 1024;

            // A null array covers both a missing connection string and an empty fetch, and both
            // show the same message.
            if (fileArray == null)
            {
                DisplayBlockingIssue(Resources.MSG_DOWNLOAD_FILE_NULL);
            }
            else if (fileArray.Length > maxFileSize)
            {
                DisplayBlockingIssue(Resources.MSG_DOWNLOAD_FILE_TOO_LARGE);
            }
            else
            {
                TransmiteContent(fileArray, fileName);
            }
        }

        /// <summary>
        /// Fetches a file by its backup identifiers within the given date range. Failures inside
        /// are shown with the download-specific message instead of the on-load one.
        /// </summary>
        private void DownloadFileForRecovery(string itemName, Guid itemGuid, Guid topLevelObjectGuid, Guid backupSetGuid, DateTime startDate, DateTime endDate)
        {
            try
            {
                // Build filter
                DateRangeFilter dateRangeFilter = new DateRangeFilter();

                // The date range from the query string bounds the backup search.
                dateRangeFilter.StartDate = startDate;
                dateRangeFilter.EndDate = endDate;

                // Specify file size limits

                uint maxFileSize = SelfServiceSettings.MaximumDownloadSize * 1024 * 1024;

                // Attempt to get file content

                byte[] fileArray = _mgmtService.GetFileFromBackupSet(itemName, itemGuid, topLevelObjectGuid, backupSetGuid, dateRangeFilter);

                // A null result may come with an exception stored on the helper, which is then
                // shown as detail.
                if (fileArray == null)
                {
                    UlsOps.Log.WriteLog(LOG_CATEGORY, String.Format(@"GetFileFromBackupSet returned a null value for user {0} on site collection {1}. This should not occur and may indicate parameter tampering.", LOG_SITE_USER, LOG_SITE_URL), UlsLoggingSeverity.Error);

                    // LastException is read first and then cleared, so a later call on the same
                    // helper does not report this stale error.
                    Exception lastException = _mgmtService.LastException;

                    if (lastException == null)
                    {
                        DisplayBlockingIssue(Resources.MSG_DOWNLOAD_FILE_NULL);
                    }
                    else
                    {
                        _mgmtService.ClearLastException();
                        DisplayBlockingIssue(Resources.MSG_DOWNLOAD_FILE_NULL, lastException);
                    }
                }
                else if (fileArray.Length > maxFileSize)
                {
                    // The file was found but exceeds the limit; it is refused without sending any
                    // bytes.
                    UlsOps.Log.WriteLog(LOG_CATEGORY, String.Format(@"GetFileFromBackupSet returned a file too large for download (file array size: {2}; max size allowed: {3}) for user {0} on site collection {1}.",
                        LOG_SITE_USER, LOG_SITE_URL, fileArray.Length, SelfServiceSettings.MaximumDownloadSize), UlsLoggingSeverity.Error);

                    DisplayBlockingIssue(Resources.MSG_DOWNLOAD_FILE_TOO_LARGE);
                }
                else
                {
                    // The item name from the query string becomes the download's file name and
                    // drives its content type.
                    TransmiteContent(fileArray, itemName);
                }
            }
            catch (Exception ex)
            {
                UlsOps.Log.WriteLog(LOG_CATEGORY, String.Format(@"Exception during DownloadFileForRecovery for user {0} on site collection {1}. Exception detail: {2}", LOG_SITE_USER, LOG_SITE_URL, ex.ToString()), UlsLoggingSeverity.Unexpected);

                DisplayBlockingIssue(Resources.MSG_EX_SELF_SERVICE_DOWNLOADER_FILE_DOWNLOAD, ex);
            }
        }

        /// <summary>
        /// Replaces the page response with the raw file. The headers go out first, then the body,
        /// and then the connection is closed.
        /// </summary>
        private void TransmiteContent(byte[] fileArray, string itemName)
        {
            // Clearing headers and buffered content keeps anything already written by the page
            // from coming before the file.
            Response.ClearHeaders();
            Response.ClearContent();

            // The content type is derived from the item name by a shared helper.
            Response.ContentType = Globals.GetContentType(itemName);
            // An attachment disposition makes the browser save the file under the item name
            // instead of showing it inline.
            Response.AppendHeader("Content-Disposition", String.Format(@"Attachment; Filename=""{0}""", itemName));
            Response.AppendHeader("Content-Length", fileArray.Length.ToString());
            // This first flush sends the headers before any body bytes.
            Response.Flush();

            UlsOps.Log.WriteLog(LOG_CATEGORY, String.Format(@"File download for user {0} on site collection {1} has begun. itemName: {2} (content length: {3})", LOG_SITE_USER, LOG_SITE_URL, 
                itemName, fileArray.Length.ToString()), UlsLoggingSeverity.Trace);

            Response.OutputStream.Write(fileArray, 0, fileArray.Length);
            Response.Flush();
            // Closing after the bytes means nothing rendered later in the page lifecycle reaches
            // the client.
            Response.Close();

            // Logged after Close, so "completed" means the bytes were handed to the response, not
            // that the client confirmed receipt.
            UlsOps.Log.WriteLog(LOG_CATEGORY, String.Format(@"File download for user {0} on site collection {1} has completed. itemName: {2} (content length: {3})", LOG_SITE_USER, LOG_SITE_URL, 
                itemName, fileArray.Length.ToString()), UlsLoggingSeverity.Trace);
        }

        #endregion
    }
}
