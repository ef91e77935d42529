using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brabefen.ContentAnalysis.Common.DataContract;
using Brabefen.ContentAnalysis.Common.Entities;
using Brabefen.ContentAnalysis.Common.Interfaces;
using Brabefen.ContentAnalysis.CloudHelper;
using Brabefen.ContentAnalysis.Data;
using Brabefen.ContentAnalysis.Data.Model;
using Brabefen.ContentAnalysis.Data.SupportService;
using Brabefen.ContentAnalysis.FileParser.Contracts.Interfaces;
using Brabefen.ContentAnalysis.FileParser.Unity;
using Brabefen.ContentAnalysis.Utility;
using Brabefen.ContentAnalysis.Common.Enumerations;
using Brabefen.Cloud.Core.Server.Interfaces;
using ExtensionMethods = Brabefen.ContentAnalysis.Utility.ExtensionMethods;
using Newtonsoft.Json;

namespace Brabefen.ContentAnalysis.BusinessLogic
{
    public class FileAnalysisService
    {
        private readonly JobsData _jobData;
        private readonly FileAnalysisData _analysisData;
        private readonly CloudCoreHelper _cloudHelper;
        private readonly int _noOfWordsPerParagraph = 50;
        private readonly int _overLappingWordsInParagraph = 25;

        public FileAnalysisService()
        {
            _analysisData = new FileAnalysisData();
            _jobData = new JobsData();
            _cloudHelper = new CloudCoreHelper();
            // Collects the word count for forming paragraph of file
            var noOfWordsPerParagraph = SettingHelper.GetSettingValue("NoOfWordsPerParagraph");
            // Collects over-lappping word count for forming paragraph of file
            var overLappingWordsInParagraph = SettingHelper.GetSettingValue("OverLappingWordsInParagraph");
            // ReSharper disable once SimplifyConditionalTernaryExpression            
            _noOfWordsPerParagraph = string.IsNullOrEmpty(noOfWordsPerParagraph) ? _noOfWordsPerParagraph : ExtensionMethods.ConvertToInt32(noOfWordsPerParagraph);
            _overLappingWordsInParagraph = string.IsNullOrEmpty(overLappingWordsInParagraph)
                // ReSharper disable once SimplifyConditionalTernaryExpression
                ? _overLappingWordsInParagraph
                : ExtensionMethods.ConvertToInt32(overLappingWordsInParagraph);
        }     

        /// <summary>
        /// Submits the tenant job.
        /// </summary>
        /// <param name="tenantId">The tenant identifier.</param>
        /// <param name="tenantJobId">The tenant job identifier.</param>
        /// <returns>System.Guid.</returns>
        public Guid SubmitTenantJob(string tenantId, int jobType, string tenantJobId)
        {
            return _jobData.InsertJob(tenantId, jobType, tenantJobId);
        }

        /// <summary>
        /// Submits the file for analysis.
        /// </summary>
        /// <param name="jobQueueInfo">The job queue information.</param>
        /// <param name="fileQueueInfo">The file queue information.</param>
        /// <param name="storageProvider">The storage provider.</param>
        /// <param name="logger">The logger.</param>
        /// <returns>Submit status</returns>
        public bool SubmitFileForAnalysis(JobQueueInfo jobQueueInfo, FileQueueInfo fileQueueInfo,
            IFileStorageProvider storageProvider, ITraceEventProvider logger)
        {
            try
            {
                string ext = Path.GetExtension(RegexHelper.StripFileNameSpecialCharacter(fileQueueInfo.FileName));
                ext = string.IsNullOrEmpty(ext) ? ext : ext.Substring(1);
                fileQueueInfo.FileExtention = ext;

                // Create instance of FileParser - FileParser factory implemented
                var commandParser = CommandManager.GetFileParser(ext, _noOfWordsPerParagraph, _overLappingWordsInParagraph, logger, storageProvider);

                fileQueueInfo.ControllingJobId = Guid.NewGuid();
                if (fileQueueInfo.CaJobId == Guid.Empty)
                {
                    fileQueueInfo.CaJobId = _jobData.InsertJob(jobQueueInfo.Tenant, (int)jobQueueInfo.JobType, jobQueueInfo.TenantJobId);
                }
                var file = _analysisData.SubmitFileForAnalysis(fileQueueInfo);
                fileQueueInfo.FileId = file.FileID;

                // Check Is Sub-file supported
                if (commandParser != null && commandParser.IsSubFileSupported)
                {
                    var tempFileQueueInfo = fileQueueInfo.Clone() as FileQueueInfo;
                    tempFileQueueInfo.ParentFileId = file.FileID;

                    // Get a seekable stream of the file from storage
                    using (Stream stream = _cloudHelper.GetSeekableStreamFromStorageLocation(fileQueueInfo.FileLocation, storageProvider))
                    {
                        // Get Sub-files
                        var subFileCollection = commandParser.GetSubFileCollection(stream, fileQueueInfo.FileLocation);
                        foreach (var subFile in subFileCollection) // submit sub-files recursively here
                        {
                            tempFileQueueInfo.FileName = subFile.Item1;
                            tempFileQueueInfo.FileLocation = subFile.Item2;
                            SubmitFileForAnalysis(jobQueueInfo, tempFileQueueInfo, storageProvider, logger);
                        }
                    }
                }

                // Insert Into Azure Queue
                SubmitQueue(jobQueueInfo, fileQueueInfo);
                return true;
            }
            catch (Exception exc)
            {
                var exception = new Exception(
                    $"Error while submitting file for analysis, WS-Job Id : {fileQueueInfo.CaJobId}, FileId: {fileQueueInfo.FileId}, FileName: {fileQueueInfo.FileName} ",
                    exc);

                Logger.Instance.Error(exception);
                logger.TraceError(exception);
                return false;
            }
        }

        /// <summary>
        /// Executes file analysis for passed filestream and initiates paragraph processing.
        /// </summary>
        /// <param name="fileId">The file identifier.</param>
        /// <param name="fileExtension">The file extension.</param>
        /// <param name="fileStream">The file stream.</param>
        /// <param name="profileId">The profile identifier.</param>
        /// <param name="serverActivity">The server state object.</param>
        /// <param name="jobId">Optional Job Id.</param>
        /// <returns>
        /// string.
        /// </returns>
        /// <remarks>Profile words analysis, parse file and process file's paragraph with profile.</remarks>
        public string FileAnalysisProcess(int fileId, string fileExtension, Stream fileStream, int profileId,
            IServerActivity serverActivity, Guid? jobId, string tenant)
        {
            var serviceFactory = CoreFactory.Instance.GetCoreFactory();
            var logger = serviceFactory.GetTraceEventProvider("WebAppComponent");
            var storageProvider = serviceFactory.GetFileStorageProvider(tenant);

            // Create instance of FileParser - FileParser factory implemented
            var commandParser = CommandManager.GetFileParser(fileExtension, _noOfWordsPerParagraph,
                _overLappingWordsInParagraph, logger, storageProvider);
            return FileAnalysisProcessWithParser(fileId, fileStream, commandParser, profileId, serverActivity, jobId,
                tenant);
        }

        /// <summary>
        /// Retrieves processed paragraph, profile and ProfileWord list for web service file.
        /// </summary>
        /// <param name="fileId">The file identifier.</param>
        /// <param name="jobId">The job identifier.</param>
        /// <returns>
        /// FileAnalysisInfo.
        /// </returns>
        public FileAnalysisInfo GetWSFilesInfo(int fileId, Guid jobId)
        {
            var fileAnalysisInfo = new FileAnalysisInfo() { FileID = fileId, JobID = jobId };
            return _analysisData.GetWSFileInfo(fileAnalysisInfo);
        }

        /// <summary>
        /// Gets the job results.
        /// </summary>
        /// <param name="tenantId">The tenant identifier.</param>
        /// <param name="tenantJobId">The tenant job identifier.</param>
        /// <param name="isSummary">The is summary.</param>
        /// <returns></returns>
        public JobResultInfo GetJobResults(string tenantId, string tenantJobId, int isSummary, string userName)
        {
            var response = _analysisData.GetJobResults(tenantId, tenantJobId, isSummary, userName);

            return UpdateResultServiceResponse(response);
        }

        /// <summary>
        /// Gets the job results with Content Type.
        /// </summary>
        /// <param name="tenantId">The tenant identifier.</param>
        /// <param name="tenantJobId">The tenant job identifier.</param>
        /// <param name="isSummary">The is summary.</param>
        /// <returns></returns>
        public JobResultInfo GetJobResultsWithContentType(string tenantId, string tenantJobId, int isSummary, string userName)
        {
            var response = _analysisData.GetJobResultsWithContentType(tenantId, tenantJobId, isSummary, userName);

            return UpdateResultServiceResponse(response);
        }

        public int GetGlobalQueueLength()
        {
            return _analysisData.GetGlobalQueueLength();
        }

        /// <summary>
        /// Deletes the jobs by job ids.
        /// </summary>
        /// <param name="tenantId">The tenant identifier.</param>
        /// <param name="tenantJobIds">The tenant job ids.</param>
        public void DeleteJobsByJobIds(string tenantId, string tenantJobIds)
        {
            new FileAnalysisJobData().DeleteJobsByJobIds(tenantId, tenantJobIds);
        }

        /// <summary>
        /// Updates the last file analysed end date.
        /// </summary>
        /// <param name="jobId">The job identifier.</param>
        /// <param name="fileId">The file identifier.</param>
        public void UpdateLastFileAnalysedEndDate(Guid jobId, int fileId)
        {
            _analysisData.UpdateLastFileAnalysedEndDate(jobId, fileId);
        }

        /// <summary>
        /// Updates the file status.
        /// </summary>
        /// <param name="fileId">The file identifier.</param>
        /// <param name="fileStatus">The file status.</param>
        /// <param name="message">The message.</param>
        public void UpdateFileStatus(int fileId, FileAnalysisStatus fileStatus, string message)
        {
            var fileInfo = new FileAnalysisInfo() { FileID = fileId, AnalysisStatus = fileStatus, Message = message };
            _analysisData.UpdateFileStatus(fileInfo);
        }

        /// <summary>
        /// Gets the accessible profiles by user.
        /// </summary>
        /// <param name="tenantId">The tenant identifier.</param>
        /// <returns></returns>
        public List<ProfileInfo> GetAccessibleProfilesByUser(string tenantId)
        {
            return _analysisData.GetAccessibleProfilesByUser(tenantId);
        }

        /// <summary>
        /// Gets count of scanned file by tenant
        /// </summary>
        /// <param name="tenant">Tenant</param>
        /// <returns>count of scanned file</returns>
        public int GetScannedFileCountByTenant(string tenant)
        {
            return _analysisData.GetScannedFileCountByTenant(tenant);
        }

        /// <summary>
        /// Submits the queue.
        /// </summary>
        /// <param name="jobQueueInfo">The job queue information.</param>
        /// <param name="fileQueueInfo">The file queue information.</param>
        private void SubmitQueue(JobQueueInfo jobQueueInfo, FileQueueInfo fileQueueInfo)
        {
            var customFields = new Dictionary<string, string>();
            customFields.Add(CustomFields.FileID.ToString(), ExtensionMethods.ConvertToString(fileQueueInfo.FileId));
            customFields.Add(CustomFields.ProfileId.ToString(), ExtensionMethods.ConvertToString(fileQueueInfo.ProfileId));
            if (!string.IsNullOrWhiteSpace(fileQueueInfo.FileLocation))
                customFields.Add(CustomFields.FileLocation.ToString(), fileQueueInfo.FileLocation);
            if (!string.IsNullOrWhiteSpace(jobQueueInfo.CorrelationId))
                customFields.Add(CustomFields.CorrelationID.ToString(), jobQueueInfo.CorrelationId);
            if (!string.IsNullOrWhiteSpace(jobQueueInfo.ReplyQueue))
                customFields.Add(CustomFields.ReplyQueue.ToString(), jobQueueInfo.ReplyQueue);
            if (fileQueueInfo.ParentFileId != null && fileQueueInfo.ParentFileId != default(int))
                customFields.Add(CustomFields.ParentFileID.ToString(), ExtensionMethods.ConvertToString(fileQueueInfo.ParentFileId));
            if (!string.IsNullOrEmpty(jobQueueInfo.UserContext))
                customFields.Add(CustomFields.UserContext.ToString(), jobQueueInfo.UserContext);

			var jobsInfo = new JobsInfo
			{
				Code = JobCode.FileAnalysis,
				CustomFields = CustomFieldsHelper.AssignCustomFieldsValue(customFields),
				LeaseExpiryDate = jobQueueInfo.LeaseExpiryDate,
				ControllingJobId = fileQueueInfo.ControllingJobId,
				TenantJob = ExtensionMethods.ConvertToString(fileQueueInfo.CaJobId),
				Tenant = jobQueueInfo.Tenant,
				CoreJobId = jobQueueInfo.CoreJobId == Guid.Empty ? (Guid?) null : jobQueueInfo.CoreJobId,
				ScheduleDate = DateTime.UtcNow
			};
			if (fileQueueInfo.CaJobId == Guid.Empty || (!jobsInfo.CoreJobId.HasValue && SettingHelper.IsCloudMode()))
			{
				Logger.Instance.Error(new Exception($"JobsInfo: {JsonConvert.SerializeObject(jobsInfo)}, JobQueueInfo : {JsonConvert.SerializeObject(jobQueueInfo)}, FileQueueInfo: {JsonConvert.SerializeObject(fileQueueInfo)}"));
			}
			_jobData.SubmitJob(jobsInfo);
		}

        /// <summary>
        /// Fires the profile analysis of file provided in file stream.
        /// </summary>
        /// <param name="fileId">The file identifier.</param>
        /// <param name="fileStream">The file stream.</param>
        /// <param name="commandParser">The command parser.</param>
        /// <param name="profileId">The profile identifier.</param>
        /// <param name="serverActivity">The server state object.</param>
        /// <param name="jobId">Optional Job Id.</param>
        /// <returns>string.</returns>
        /// <remarks>fires the service to analyse content of the file</remarks>
        private string FileAnalysisProcessWithParser(int fileId, Stream fileStream, IFileParser commandParser,
            int profileId, IServerActivity serverActivity, Guid? jobId, string tenant)
        {
            string message;
            var analyseFile = new Analysis {ServerActivity = serverActivity};
            // Check whether File is parsed or not
            if (commandParser != null)
            {
                serverActivity.UpdateRemarks("JobId:{0}, File parsing started for file Id {1}", jobId, fileId);

                // File parsing timeout task
                Action action = () =>
                {
                    commandParser.FileId = fileId;
                    commandParser.ParseFile(fileStream);
                };
                var isEndInvoke = false;
                Exception parseError = null;
                var thread = new System.Threading.Thread(() =>
                {
                    try
                    {
                        action();
                        isEndInvoke = true;
                    }
                    catch (Exception ex)
                    {
                        parseError = ex;
                    }
                });
                var timeout = (int)TimeSpan.FromMinutes(SettingHelper.GetSettingValue("FunctionExecutionTimeout").ConvertToInt32())
                                .TotalMilliseconds;
                thread.Start();
                thread.Join(timeout);
                if (parseError != null)
                {
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(parseError).Throw();
                }
                if (thread.IsAlive && !isEndInvoke)
                {
                    thread.Abort();
                    thread.Join();

                    if (fileStream != null)
                    {
                        fileStream.Close();
                        fileStream.Dispose();
                    }

                    Logger.Instance.Info(
                        $"JobId:{jobId}, File Id: {fileId}, Unable to Read: Timeout from parser.");
                    message = "Unable to Read";
                }
                else
                {
                    serverActivity.UpdateRemarks("JobId:{0}, File parsing done for file Id {1}", jobId, fileId);

                    // Log file information
                    Logger.Instance.Debug(
                        $"JobId:{jobId}, File Id: {fileId}, Total paragraphs : {commandParser.FileInformation.ListOfParagraphs.Count}");

                    if (fileStream != null)
                    {
                        fileStream.Close();
                        fileStream.Dispose();
                    }

                    // If paragraph not retrieved. send 'unable to read' message
                    if (commandParser.FileInformation.ListOfParagraphs.Count == 0)
                    {
                        message = "Unable to Read";
                    }
                    else
                    {
                        commandParser.ConvertToHash();

                        MemoryUsageHelper.LogUsage($"JobId:{jobId}, File Id: {fileId}, After Aspose parser");
                        // Start analysing file contents
                        bool copyfilescore = false;
                        if (SettingHelper.GetSettingValue("CopyFileScore").ConvertToBoolean())
                        {
                            int CompareFileId = _analysisData.GetMatchScanedFile(fileId, profileId, commandParser.FileInformation.FileHashValue);
                            if (CompareFileId != 0)
                            {

                                _analysisData.CopyFileResult(CompareFileId, fileId,
                                    SettingHelper.GetSettingValue("CanCollectMatches").ConvertToBoolean());
                                copyfilescore = true;

                                Logger.Instance.Info($"JobId:{jobId}, File {CompareFileId} was scanned with same content and same profile. Hence, use existing result for File {fileId}");
                            }
                        }

                        if (!copyfilescore)
                        {
                            analyseFile.ProcessParagraphs(fileId, commandParser.FileInformation.ListOfParagraphs,
                                profileId, jobId, tenant);
                        }
                        commandParser.FileInformation.ListOfParagraphs.Clear();
                        message = string.Empty;
                    }
                }
            }
            else
            {
                message = "Unable to Read";
            }
            return message;
        }

        /// <summary>
        /// Updates the result service response based on configuration
        /// </summary>
        private JobResultInfo UpdateResultServiceResponse(JobResultInfo jobResultInfo)
        {
            if (jobResultInfo.FileResults == null) return jobResultInfo;

            var FileResultsByFileId =
                jobResultInfo.FileResults.GroupBy(e => e.FileID)
                    .Where(groupList => groupList.Count() > 1)
                    .Select(groupList => groupList.ToList())
                    .Where(p => p != null)
                    .ToList();

            if (FileResultsByFileId != null)
            {
                foreach (var res in FileResultsByFileId)
                {
                    var ProfileGroup = res.SelectMany(x => x.Results.Distinct())
                        .GroupBy(z => z.Profile)
                        .ToList();

                    foreach (var profileName in ProfileGroup)
                    {
                        try
                        {
                            var maxValue = ExtensionMethods.ConvertToInt32(res.Select(x => x.Results.Where(y => y.Profile == profileName.Key).Max(y => y.Score)).Max());
                            var resultLevel = res.Select(x => x.Results.Find(y => ExtensionMethods.ConvertToInt32(y.Score) == maxValue && y.Profile == profileName.Key)).Where(z => z != null).FirstOrDefault().Result;
                            var fileName = res.Select(x => x.FileID).Distinct().FirstOrDefault();

                            jobResultInfo.FileResults.Where(x => x.FileID == fileName && x.Status.Contains("Completed"))
                                .ToList()
                                .ForEach(c => c.Results.Where(y => y.Profile == profileName.Key).ToList()
                                .ForEach(z => {
                                    z.Score = maxValue;
                                    z.Result = resultLevel;
                                }));
                        }
                        catch (Exception ex)
                        {
                            Logger.Instance.Error(ex);
                        }
                    }
                }
            }

            return jobResultInfo;
        }
    }
}
