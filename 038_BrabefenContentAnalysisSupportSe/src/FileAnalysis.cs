/*
 * Runs content analysis on a single uploaded file and reports the outcome. ExecuteJob checks the
 * deleted flag, the tenant job Guid and the file id. StartFileAnalysis then marks the file in
 * progress, checks the profile against the user's access, streams the stored file into
 * FileAnalysisService and writes journal entries before and after. Results go to
 * SubmitJobForReplyQueue, and precondition failures also go through ExecutionFailed. The finally
 * block in StartFileAnalysis removes the stored upload where applicable, records the end date and
 * sets Failed status whenever an error message was recorded.
 */
namespace Brabefen.ContentAnalysis.SupportService.Jobs
{
    #region[ "Using Directives" ]

    using System;
    using System.IO;
    using System.Collections.Generic;
    using System.Linq;

    using Common;
    using Common.Entities;
    using Common.Enumerations;

    using BusinessLogic;

    using Utility;

    using CloudHelper;

    #endregion

    public class FileAnalysis : JobBase
    {

        #region[ "Overridden Methods" ]

        /// <summary>
        /// Perform the job action.
        /// </summary>
        public override void ExecuteJob()
        {
            // Reads the custom fields, then stops at the first precondition that fails: a deleted
            // job, an empty tenant job Guid, or a missing or zero file id.
            MemoryUsageHelper.LogUsage(string.Format("JobId:{0}, File Analysis is started", this.JobID));

            Dictionary<string, string> customFieldsList = CustomFieldsHelper.GetCustomFieldsValue(this.CustomFieldsValue);
            Guid coreJobId = Guid.Empty;
            if (this.CoreJobId.HasValue)
            {
                coreJobId = this.CoreJobId.Value;
            }

            // The dictionary indexer throws when UserContext is absent, and this method has no
            // catch for it.
            string userContext = customFieldsList[CustomFields.UserContext.ToString()].ToString();
            // A deleted job is answered with code 200 and "Success". The literal "Deleted" is
            // passed where a job id goes, so the result URL ends in "/Deleted/0".
            if (this.IsDeleted)
            {
                this.SubmitJobForReplyQueue(customFieldsList, "Deleted", 200, "Success");
                return;
            }

            // TenantJob must convert to a non-empty Guid. Otherwise the failure is reported
            // through ExecutionFailed with the empty Guid as the job id.
            Guid jobId = TenantJob.ConvertToGuid();
            string message;
            if (jobId == Guid.Empty)
            {
                message = string.Format("Not able to execute job, because WS-JobID '{0}' not exist.", this.TenantJob);
                Logger.Instance.Error(new Exception(message));
                this.ExecutionFailed(message, customFieldsList, jobId, coreJobId, userContext);
                return;
            }

            // FileID may be missing from the dictionary, but a missing key and a zero value lead
            // to the same failure.
            int fileId = 0;
            if (customFieldsList.ContainsKey(CustomFields.FileID.ToString()))
            {
                fileId = customFieldsList[CustomFields.FileID.ToString()].ConvertToInt32();
            }

            if (fileId == 0)
            {
                message = "Not able to execute job, because FileID is 0.";
                this.ExecutionFailed(message, customFieldsList, jobId, coreJobId, userContext);
                return;
            }

            this.StartFileAnalysis(jobId, fileId, coreJobId, customFieldsList, userContext);
        }

        #endregion

        #region[ "Private Methods" ]

        /// <summary>
        /// Start the file analysis process
        /// </summary>
        /// <param name="jobId">Job ID</param>
        /// <param name="fileId">File ID</param>
        private void StartFileAnalysis(Guid jobId, int fileId, Guid coreJobId, Dictionary<string, string> customFieldsList, string userContext)
        {
            // errorMessage drives the finally block: when it is non-empty, the file is set to
            // Failed with that text. Each failure path sets it, and the success path leaves it
            // empty after marking the file done.
            FileAnalysisService fileAnalysis = new FileAnalysisService();
            string errorMessage = string.Empty;
            CloudCoreHelper cloudCoreHelper = new CloudCoreHelper();
            try
            {
                Logger.Instance.Debug(string.Format("JobId:{0}, File Id: {1}, File Analysis is started", this.JobID, fileId));

                //Update the file to 'Analysis is In Progress' status
                fileAnalysis.UpdateFileStatus(fileId, FileAnalysisStatus.AnalysisInProgress, string.Empty);

                // Read inside the try, so a missing ProfileId key throws and is handled by the
                // catch below.
                var profileId = customFieldsList[CustomFields.ProfileId.ToString()].ConvertToInt32();
                // Both profile failures set errorMessage to "Invalid profile ID", so the finally
                // marks the file Failed. The reply and the journal entry go through
                // ExecutionFailed.
                if (profileId == 0)
                {
                    errorMessage = "Invalid profile ID";
                    this.ExecutionFailed("Not able to execute job, because ProfileID is 0", customFieldsList, jobId, coreJobId, userContext);
                }
                else if (!IsProfileAccessibleToUser(profileId, userContext))
                {
                    errorMessage = "Invalid profile ID";
                    this.ExecutionFailed(errorMessage, customFieldsList, jobId, coreJobId, userContext);
                }
                else
                {
                    //Get file info from WS-File file
                    FileAnalysisInfo fileInfo = fileAnalysis.GetWSFilesInfo(fileId, jobId);
                    Logger.Instance.Debug(string.Format("JobId:{0}, File Id: {1}, Get file detail from WS-File table", this.JobID, fileId));

                    SupportJobService jobService = new SupportJobService();

                    // A missing WS-File row or a job marked deleted is answered as deleted with a
                    // success reply. errorMessage is empty at this point, so the finally does not
                    // set Failed status, but it still deletes the stored file and records the end
                    // date.
                    if (fileInfo == null || jobService.IsDeletedJob(JobID))
                    {
                        this.SubmitJobForReplyQueue(customFieldsList, "Deleted", 200, "Success");
                        return;
                    }

                    var fileLocation = customFieldsList[CustomFields.FileLocation.ToString()].ToString();
                    // The stream is disposed when this block ends, which happens before the
                    // finally deletes the stored file.
                    using (Stream stream = cloudCoreHelper.GetStreamFromStorageLocation(fileInfo.TenantID, fileLocation))
                    {
                        MemoryUsageHelper.LogUsage(string.Format("JobId:{0}, File Id: {1}, Loaded file in memory either from storage or database", this.JobID, fileId));

                        Logger.Instance.Debug(string.Format("JobId:{0}, File Id: {1}, Read file from storage location", this.JobID, fileId));
                        // The two journal entries bracket the analysis under the core job id.
                        cloudCoreHelper.WriteJournalEntry(userContext, coreJobId, "Analysis", "Analysis",
                            string.Format("Analysis has been started for the file {0}", fileInfo.FileName), "Info");

                        Logger.Instance.Debug(string.Format("JobId:{0}, File Id: {1}, WriteJournalEntry - before analysis", this.JobID, fileId));

                        //Analysis the file here
                        string fileMetaData = fileAnalysis.FileAnalysisProcess(fileInfo.FileID, fileInfo.FileType, stream, profileId, this.ServerActivity, this.JobID, fileInfo.TenantID);

                        cloudCoreHelper.WriteJournalEntry(userContext, coreJobId, "Analysis", "Analysis",
                            string.Format("Analysis has been completed for the file {0}", fileInfo.FileName), "Info");
                        Logger.Instance.Debug(string.Format("JobId:{0}, File Id: {1}, WriteJournalEntry - after analysis", this.JobID, fileId));

                        // Checked again after the analysis. If the job is now marked deleted, the
                        // results for its tenant job are removed, yet the reply below still
                        // reports success and the file is marked done.
                        if (jobService.IsDeletedJob(JobID))
                        {
                            fileAnalysis.DeleteJobsByJobIds(fileInfo.TenantID, fileInfo.TenantJobID);
                        }

                        // On success the reply carries fileInfo.TenantJobID, whereas the failure
                        // paths pass the Guid converted from TenantJob.
                        this.SubmitJobForReplyQueue(customFieldsList, fileInfo.TenantJobID, 200, "Success");
                        Logger.Instance.Debug(string.Format("JobId:{0}, File Id: {1}, Submit Job For Reply Queue done.", this.JobID, fileId));

                        //Update the file to 'Analysis is Done' status except failed analysis
                        fileAnalysis.UpdateFileStatus(fileId, FileAnalysisStatus.AnalysisDone, fileMetaData);

                        // Already empty on this path, which keeps the finally from overwriting the
                        // AnalysisDone status.
                        errorMessage = string.Empty;
                    }
                }

                Logger.Instance.Debug(string.Format("JobId:{0}, File Id: {1}, File analysis is done", this.JobID, fileId));
            }
            catch (Exception ex)
            {
                // The original exception is wrapped with the job and file ids. An errorMessage set
                // before the throw is kept; otherwise a generic text is stored for the Failed
                // status.
                Exception innerException = new Exception(string.Format("JobId:{0}, File Id: {1}, Message: {2}", this.JobID, fileId, ex.Message), ex);
                errorMessage = string.IsNullOrEmpty(errorMessage) ? "Error occurred from analysis." : errorMessage;

                Logger.Instance.Error(innerException);
                this.SubmitJobForReplyQueue(customFieldsList, jobId.ToString(), 500, "Failed");

                this.FailedException = innerException;
                this.State = JobState.Failed;
                // The journal records the generic text, not the exception's message.
                cloudCoreHelper.WriteJournalEntry(userContext, coreJobId, "Analysis", "Analysis",
                    string.Format("Error: {0}", "Error occurred from analysis."), "Error");
            }
            finally
            {
                //Update the file to 'Failed' status if got failed
                if (!string.IsNullOrEmpty(errorMessage))
                {
                    fileAnalysis.UpdateFileStatus(fileId, FileAnalysisStatus.Failed, errorMessage);
                }

                // Runs on every path, including the early return for deleted jobs and every
                // failure, before the end date is stamped.
                this.DeleteFileFromStorageLocation(customFieldsList);
                fileAnalysis.UpdateLastFileAnalysedEndDate(jobId, fileId);
                MemoryUsageHelper.LogUsage(string.Format("JobId:{0}, File Id: {1}, File Analysis is done", this.JobID, fileId));
            }
        }

        /// <summary>
        /// Handle job execution failure. 
        /// </summary>
        /// <param name="message">Failure reason.</param>
        private void ExecutionFailed(string message, Dictionary<string, string> customFieldsList, Guid jobId, Guid coreJobId, string userContext)
        {
            // Used for precondition failures in both ExecuteJob and StartFileAnalysis. It replies
            // 500 with the TenantJob Guid, passes the message to JobManager.FailedJobException,
            // then journals the same message at Info level.
            CloudCoreHelper cloudCoreHelper = new CloudCoreHelper();
            this.SubmitJobForReplyQueue(customFieldsList, jobId.ToString(), 500, "Failed");
            Unity.JobManager.FailedJobException(message, this);
            cloudCoreHelper.WriteJournalEntry(userContext, coreJobId, "Analysis", "Analysis", message, "Info");
        }

        /// <summary>
        /// Submit job into the reply queue.
        /// </summary>
        /// <param name="customFieldsList">custom field list.</param>
        /// <param name="jobId">Job ID</param>
        /// <param name="resultCode">Result code</param>
        /// <param name="resultMessage">Result State</param>
        private void SubmitJobForReplyQueue(Dictionary<string, string> customFieldsList, string jobId, int resultCode, string resultMessage)
        {
            // Errors are logged and swallowed, so a failed reply does not change the job's state.
            try
            {
                // Posts only in cloud mode and only when the fields carry no SubscriptionId;
                // otherwise nothing is sent. When it does post, JobExchange, JobExchangeTopic and
                // UserContext must be present, or the indexer throws into the catch.
                if (SettingHelper.IsCloudMode() && !customFieldsList.ContainsKey(CustomFields.SubscriptionId.ToString()))
                {
                    CloudCoreHelper helper = new CloudCoreHelper();

                    var workSpaceId = customFieldsList[CustomFields.JobExchange.ToString()].ConvertToString();
                    var topic = customFieldsList[CustomFields.JobExchangeTopic.ToString()].ConvertToString();
                    var userContext = customFieldsList[CustomFields.UserContext.ToString()].ConvertToString();
                    var url = this.GenerateResultServiceURL(jobId);
                    helper.SubmitJobForReplyQueue(workSpaceId, topic, resultCode, resultMessage, userContext, url);
                }
            }
            catch (Exception ex)
            {
                string message = string.Format("An error occurred while submitting the reply queue for job id {0}", jobId);
                Logger.Instance.Error(new Exception(message, ex));
            }
        }

        /// <summary>
        /// Generate the Result service URL. 
        /// </summary>
        /// <param name="jobId">Job ID.</param>
        /// <returns>Result service URL.</returns>
        private string GenerateResultServiceURL(string jobId)
        {
            // A setting value R and job id J give "R/J/0"; the last segment is always 0.
            string resultServiceUrl = SettingHelper.GetSettingValue("ResultServiceURL");
            resultServiceUrl = string.Format("{0}/{1}/{2}", resultServiceUrl, jobId, 0);
            return resultServiceUrl;
        }

        /// <summary>
        /// Delete the file from the storage location.
        /// </summary>
        private void DeleteFileFromStorageLocation(Dictionary<string, string> customFieldsList)
        {
            // Deletes the file in on-premises mode, or when the fields carry a positive
            // SubscriptionId. A missing or zero SubscriptionId outside on-premises mode leaves the
            // file in place.
            int subscriptionId = 0;
            if (customFieldsList.ContainsKey(CustomFields.SubscriptionId.ToString()))
            {
                subscriptionId = customFieldsList[CustomFields.SubscriptionId.ToString()].ConvertToInt32();
            }

            if (SettingHelper.IsOnPremMode() || subscriptionId > 0)
            {
                CloudCoreHelper cloudCoreHelper = new CloudCoreHelper();
                // The FileLocation value, not the FileID, identifies what gets deleted.
                var fileId = customFieldsList[CustomFields.FileLocation.ToString()].ConvertToString();
                var userContext = customFieldsList[CustomFields.UserContext.ToString()].ConvertToString();
                cloudCoreHelper.DeleteFileFromStorageLocation(fileId, userContext);
            }
        }

        /// <summary>
        /// Check if profile is accessible to user
        /// </summary>
        /// <param name="profileId">Profile ID</param>
        /// <param name="userContext">User context</param>
        /// <returns>True if the user can access the profile.</returns>
        private bool IsProfileAccessibleToUser(int profileId, string userContext)
        {
            var userName = CloudCoreHelper.GetUsername(userContext);
            var tenantId = CloudCoreHelper.GetUserTenant(userContext);

            var fileAnalysis = new FileAnalysisService();

            //Get Profiles scoped to User
            var profileList = fileAnalysis.GetAccessibleProfilesByUser(tenantId);

            // Tenant admins and users in the ScmAdmin role keep the tenant's full profile list.
            // Everyone else gets the list filtered by user name through ProfileHelper.
            if (!CloudCoreHelper.IsTenantAdmin(userContext))
            {
                if (!CloudCoreHelper.IsUserInRoles(userContext, AppRoles.ScmAdmin))
                {
                    profileList = ProfileHelper.FilterProfileData(profileList, userName);
                }
            }

            // Access is granted when any remaining profile has the same ProfileID; an empty list
            // denies it.
            return profileList.Any(p => p.ProfileID == profileId);
        }

        #endregion
    }
}
