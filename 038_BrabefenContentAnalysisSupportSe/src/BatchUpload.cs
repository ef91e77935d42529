/*
 * Collects every file under a configured folder tree, creates a content analysis job record for
 * them and uploads the files in batches limited by total size and file count. ExecuteJob reads the
 * folder, profile, tenant job and user context from the job's custom fields, validates the mode
 * and path, then walks the folder with GetFiles. SendFilesInBatches passes each file through
 * SkipLargeFile, which reads the per-file byte limit that ExecuteJob stores in
 * _maxFileSizeSupported, so that field must be set before batching starts. Every batch goes
 * through CoreClientHelper with the encrypted user context and the new job Guid.
 */
namespace Brabefen.ContentAnalysis.SupportService.Jobs
{
    #region[ "Using Directives" ]
    using System;
    using System.IO;
    using System.Collections.Generic;
    using System.Linq;
    using Brabefen.Cloud.Core.Server.Models;
    using CloudHelper;
    using Common.Enumerations;
    using Newtonsoft.Json;
    using BusinessLogic;
    using Utility;
    using Data.SupportService;
    #endregion

    public class BatchUpload : JobBase
    {

        #region Variables

        /// <summary>
        /// Kept as a float so the size conversions are done in floating point; in
        /// SendFilesInBatches an int setting multiplied by ByteSize squared gives a float limit.
        /// </summary>
        private const float ByteSize = 1024;
        /// <summary>
        /// Set from the FolderLocation custom field. It stays empty when that field is absent, and
        /// Validation then rejects it because an empty string does not start with a backslash.
        /// </summary>
        private string _fileFolderPath = string.Empty;
        /// <summary>
        /// Per-file size limit in bytes, derived in ExecuteJob from the MaxFileSizeSupported
        /// setting, which is given in gigabytes. SkipLargeFile reads it.
        /// </summary>
        private double _maxFileSizeSupported;

        #endregion

        #region "Overridden Methods"

        /// <summary>
        /// Perform the job action.
        /// </summary>
        public override void ExecuteJob()
        {
            // Exceptions from settings, JSON parsing, job creation or uploads end in the catch,
            // which records the exception and marks the job Failed. The early returns below only
            // log and leave the job state unchanged.
            try
            {
                this.ServerActivity.UpdateRemarks("BatchUpload Started");

                var profileId = string.Empty;
                var tenantJobId = string.Empty;
                var userContext = string.Empty;

                var maxFileSizeSupported = SettingHelper.GetSettingValue("MaxFileSizeSupported").ConvertToDouble();
                // The setting is in gigabytes and 1073741824 is 1024 cubed, so a setting of 2
                // gives a limit of 2147483648 bytes.
                this._maxFileSizeSupported = maxFileSizeSupported * 1073741824L;

                var customFieldsList = CustomFieldsHelper.GetCustomFieldsValue(this.CustomFieldsValue);
                if (customFieldsList.ContainsKey(CustomFields.FolderLocation.ToString()))
                {
                    this._fileFolderPath = customFieldsList[CustomFields.FolderLocation.ToString()].ConvertToString();
                }

                // ProfileId, CoreJobID and UserContext are all required. A missing one logs an
                // Info entry and ends the job without marking it failed.
                if (customFieldsList.ContainsKey(CustomFields.ProfileId.ToString()))
                {
                    profileId = customFieldsList[CustomFields.ProfileId.ToString()].ConvertToString();
                }
                else
                {
                    Logger.Instance.Info(string.Format("JobId:{0}, Could not find profile Id in custom field", this.JobID));
                    return;
                }

                if (customFieldsList.ContainsKey(CustomFields.CoreJobID.ToString()))
                {
                    tenantJobId = customFieldsList[CustomFields.CoreJobID.ToString()].ConvertToString();
                }
                else
                {
                    Logger.Instance.Info(string.Format("JobId:{0}, Could not find tenant job Id in custom field", this.JobID));
                    return;
                }

                if (customFieldsList.ContainsKey(CustomFields.UserContext.ToString()))
                {
                    userContext = customFieldsList[CustomFields.UserContext.ToString()].ConvertToString();
                }
                else
                {
                    Logger.Instance.Info(string.Format("JobId:{0}, Could not find userContext in custom field", this.JobID));
                    return;
                }

                // Runs only after every required field is present. It rejects cloud mode and
                // folder paths that don't start with a backslash.
                if (!this.Validation())
                {
                    return;
                }

                var files = new List<string>();
                // The recursive walk fills the list in place and skips folders it cannot read, so
                // an empty list can mean either an empty tree or an inaccessible root.
                this.GetFiles(this._fileFolderPath, files);

                if (!files.Any())
                {
                    Logger.Instance.Info(string.Format(@"JobId:{0}, Folder path '{1}' doesn't have any files or it is inaccessible.", this.JobID, this._fileFolderPath));
                    return;
                }

                // UserContext holds JSON for a UserContext object, and its CurrentTenant becomes
                // the tenant of the new analysis job.
                var profileDetail = JsonConvert.DeserializeObject<UserContext>(userContext);

                // The job row is inserted before any upload so that every batch can carry its
                // Guid. Guid.Empty is treated as a failed insert.
                var caJobId = this.EnsureCAJob(profileDetail.CurrentTenant, AnalysisJobType.MultipleFiles.ConvertToInt32(), tenantJobId);

                if (caJobId.Equals(Guid.Empty))
                {
                    Logger.Instance.Info(string.Format("TenantJobId:{0} with JobId {1}, Error while creating job.", tenantJobId, caJobId));
                    return;
                }

                Logger.Instance.Info(string.Format("TenantJobId:{0} with JobId {1} is created successfully.", tenantJobId, caJobId));

                // Encrypted only after the plain JSON has been parsed above; the batches receive
                // the protected form.
                userContext = MachineKeyProtector.EncryptText(userContext);

                this.SendFilesInBatches(profileId, tenantJobId, userContext, caJobId, files);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                this.FailedException = ex;
                this.State = JobState.Failed;
            }
            finally
            {
                // Runs on success, on every early return and on failure, so the remark is written
                // even when nothing was uploaded.
                this.ServerActivity.UpdateRemarks("BatchUpload Completed");
            }
        }

        /// <summary>
        /// Get all the files in folder and its nested subfolders.
        /// </summary>
        /// <param name="path">Directory path.</param>
        /// <param name="files">List of files .</param>
        private void GetFiles(string path, List<string> files)
        {
            // Walks the tree depth first, adding the files of the current folder before recursing
            // into each subfolder. Each recursive call has its own catch, so a failing subfolder
            // is logged and its siblings are still walked. If listing subfolders fails, the files
            // already added from this folder remain in the list.
            try
            {
                Array.ForEach(Directory.GetFiles(path), s => { files.Add(s); });
                Array.ForEach(Directory.GetDirectories(path), s => { this.GetFiles(s, files); });
            }
            catch (UnauthorizedAccessException)
            {
                Logger.Instance.Warning("Access is denied to the path : " + path);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
            }
        }

        /// <summary>
        /// Validates for appropriate OnPrem mode and UNC path format.
        /// </summary>
        /// <returns>returns either true or false on successful execution.</returns>
        private bool Validation()
        {
            // Cloud mode is refused first, so the job runs only outside cloud mode.
            if (SettingHelper.IsCloudMode())
            {
                Logger.Instance.Info(string.Format(@"JobId:{0}, Job type is only supported for OnPrem mode", this.JobID));
                return false;
            }

            // Only the leading character is tested, so any path that begins with a backslash
            // passes, including the double-backslash UNC form.
            if (!this._fileFolderPath.StartsWith(@"\", StringComparison.OrdinalIgnoreCase))
            {
                Logger.Instance.Info(string.Format(@"JobId:{0}, Folder path '{1}' must be in UNC format.", this.JobID, this._fileFolderPath));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Check the file size against the supported maximum.
        /// </summary>
        /// <param name="fileDetail">File detail.</param>
        /// <returns>returns the file length, or -1 if the file is skipped.</returns>
        private long SkipLargeFile(FileInfo fileDetail)
        {
            // Returns -1 to signal a skip and the length otherwise. The caller compares the result
            // with -1 and then reads Length again itself.
            try
            {
                // Reading Length goes to the file system, so failures while reading the size are
                // caught below and become a skip instead of stopping the job.
                if (fileDetail.Length > this._maxFileSizeSupported)
                {
                    // TrimStart removes all leading backslashes and the format string puts one
                    // back, so the name is logged with a single leading backslash.
                    var message = string.Format(@"JobId:{0}, File '\{1}' is skipped due to large size: {2} GB.", this.JobID, fileDetail.FullName.TrimStart(new[] { '\\' }), this.ConvertBytesToGigaBytes(fileDetail.Length).ToString("0.##"));
                    Logger.Instance.Info(message);
                    return -1;
                }

                return fileDetail.Length;
            }
            catch (PathTooLongException pathTooLongEx)
            {
                var message = string.Format(@"JobId:{0}, File is skipped due to long path.Error: {1}", this.JobID, pathTooLongEx.Message);
                Logger.Instance.Info(message);
                return -1;
            }
            catch (Exception ex)
            {
                var message = string.Format(@"JobId:{0}, An error occurred while retrieving file detail.Error: {1}", this.JobID, ex.Message);
                Logger.Instance.Error(new Exception(message, ex));
                return -1;
            }
        }

        /// <summary>
        /// Convert bytes to Gigabytes
        /// </summary>
        /// <param name="bytes">Size in bytes .</param>
        /// <returns>returns size in Gigabytes.</returns>
        private float ConvertBytesToGigaBytes(long bytes)
        {
            // Divides by 1024 cubed in float, so 3221225472 bytes gives 3. The caller prints the
            // result with up to two decimals.
            return bytes / (ByteSize * ByteSize * ByteSize);
        }

        /// <summary>
        /// Groups the files into batches and sends each batch.
        /// </summary>
        /// <param name="profileId">Profile Id.</param>
        /// <param name="tenantJobId">Tenant Job Id.</param>
        /// <param name="userContext">User's Context.</param>
        /// <param name="caJobId">The CA JobId.</param>
        /// <param name="files">List of files.</param>
        private void SendFilesInBatches(string profileId, string tenantJobId, string userContext, Guid caJobId, IList<string> files)
        {
            // BatchUploadSize is in megabytes, so a setting of 50 gives 52428800 bytes.
            // NumberOfFilesInBatch caps how many files a batch may hold.
            var batchSize = SettingHelper.GetSettingValue("BatchUploadSize").ConvertToInt32() * (ByteSize * ByteSize);
            var numberOfFilesInABatch = SettingHelper.GetSettingValue("NumberOfFilesInBatch").ConvertToInt32();

            var batchCount = 0;
            double currentBatchSize = 0;
            var currentBatchFiles = 0;
            var batchCorrelationId = string.Empty;
            var currentBatchFileList = new List<FileInfo>();

            CoreClientHelper helper = new CoreClientHelper();

            Logger.Instance.Info(string.Format(@"JobId:{0}, Batch Upload: {1} total files read from file system", JobID, files.Count));
            foreach (string file in files)
            {
                var fileDetail = new FileInfo(file);

                // Skipped files add nothing to the running size or count.
                if (this.SkipLargeFile(fileDetail) != -1)
                {

                    // The running totals include the current file before the test, so a file joins
                    // the batch only if the batch still fits with it added.
                    currentBatchSize += fileDetail.Length;
                    currentBatchFiles++;

                    // Example with a 10 MB limit, 3 files per batch and three 4 MB files: the
                    // first two fit (8 MB, count 2). The third raises the total to 12 MB, so the
                    // batch of two is sent, the size restarts at 4 MB and the count at 1, and the
                    // third file opens a new batch that is sent after the loop.
                    if (currentBatchSize <= batchSize && currentBatchFiles <= numberOfFilesInABatch)
                    {
                        currentBatchFileList.Add(fileDetail);
                    }
                    else
                    {
                        // This guard avoids sending an empty batch when no file has been added
                        // yet. The current file is then added alone.
                        if (currentBatchFileList.Count > 0)
                        {
                            batchCount++;
                            Logger.Instance.Info(string.Format("JobId:{0}, Batch Upload: Start sending batch {1} with {2} files", this.JobID, batchCount, currentBatchFileList.Count));
                            // Each batch is sent synchronously, and the returned correlation id is
                            // only logged.
                            batchCorrelationId = helper.SendFilesInBatch(currentBatchFileList, profileId, tenantJobId, userContext, caJobId, JobID);
                            Logger.Instance.Info(string.Format(@"JobId:{0}, Batch Upload: End sending batch {1} with {2} files. Batch CorrelationId: {3}", JobID, batchCount, currentBatchFileList.Count, batchCorrelationId));

                            // The next batch starts with the current file's size and, after the
                            // increment below, a count of one.
                            currentBatchSize = fileDetail.Length;
                            currentBatchFiles = 0;

                            currentBatchFileList.Clear();
                        }

                        currentBatchFileList.Add(fileDetail);
                        currentBatchFiles++;
                    }
                }
            }

            // handle remaining batch items
            if (currentBatchFileList.Count > 0)
            {
                batchCount++;
                Logger.Instance.Info(string.Format("JobId:{0}, Batch Upload: Start sending batch {1} with {2} files ", this.JobID, batchCount, currentBatchFileList.Count));
                batchCorrelationId = helper.SendFilesInBatch(currentBatchFileList, profileId, tenantJobId, userContext, caJobId, JobID);
                Logger.Instance.Info(string.Format(@"JobId:{0}, Batch Upload: End sending batch {1} with {2} files. Batch CorrelationId: {3} ", JobID, batchCount, currentBatchFileList.Count, batchCorrelationId));
            }
        }

        /// <summary>
        /// Insert a CA job in jobs table in CA DB and return its job Id.
        /// </summary>
        /// <param name="tenantId">The Tenant Id.</param>
        /// <param name="jobType">The Job Type.</param>
        /// <param name="tenantJobId">The tenant JobId.</param>
        /// <returns>The CA JobId.</returns>
        private Guid EnsureCAJob(string tenantId, int jobType, string tenantJobId)
        {
            // Each call inserts a new row. The Guid from InsertJob is returned unchanged, and
            // ExecuteJob treats Guid.Empty as a failure.
            JobsData jobsData = new JobsData();
            return jobsData.InsertJob(tenantId, jobType, tenantJobId);
        }
        #endregion

    }
}
