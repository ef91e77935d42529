namespace Brabefen.ContentAnalysis.BusinessLogic
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Threading;
    using System.Threading.Tasks;

    using Brabefen.Cloud.Core.Server.Interfaces;

    using Brabefen.ContentAnalysis.Common;
    using Brabefen.ContentAnalysis.Common.Entities;
    using Brabefen.ContentAnalysis.Common.Models;

    using Brabefen.Cloud.Streams;

    using Brabefen.ContentAnalysis.Utility;

    using System.Collections.Generic;

    using Brabefen.ContentAnalysis.CloudHelper;

    using Brabefen.Cloud.HierarchicalStorage.Client.Contracts;

    /// <summary>
    /// The Queue Services
    /// </summary>
    public class FileSubmitService : IFileSubmitService
    {
        /// <summary>
        /// The FileStorageProvider
        /// </summary>
        private readonly IFileStorageProvider _storageProvider;

        /// <summary>
        /// The trace manager provider
        /// </summary>
        private readonly ITraceEventProvider _logger;

        /// <summary>
        /// The hierarchical storage service
        /// </summary>
        private readonly IHierarchicalStorageService _hierarchicalStorageService;

        /// <summary>
        /// The retention service
        /// </summary>
        private readonly IRetentionService<FileRetentionInfo> _retentionService;

        /// <summary>
        /// Initializes a new instance of the <see cref="FileSubmitService"/> class.
        /// </summary>
        /// <param name="fileStorageFactory">The file storage factory.</param>
        /// <param name="traceManager">The trace manager.</param>
        /// <param name="userContext">The user context.</param>
        /// <param name="hierarchicalStorageService">The hierarchical storage service.</param>
        /// <param name="retentionService">The retention service.</param>
        public FileSubmitService(IFileStorageFactory fileStorageFactory, ITraceManager traceManager, IUserContextProvider userContext, IHierarchicalStorageService hierarchicalStorageService, IRetentionService<FileRetentionInfo> retentionService)
        {
            this._storageProvider = fileStorageFactory.GetFileStorageProvider(userContext.CurrentTenant);
            this._logger = traceManager.WebAppComponent;
            this._hierarchicalStorageService = hierarchicalStorageService;
            this._retentionService = retentionService;
        }

        /// <summary>
        /// Saves the file to storage asynchronous.
        /// </summary>
        /// <param name="jobInfo">The job information.</param>
        /// <param name="fileInfo">The file information.</param>
        /// <param name="ct">The ct.</param>
        /// <returns>Task completion state</returns>
        [SuppressMessage("Sonar Bug", "CS4014:Because this call is not awaited, execution of the current method continues before the call is completed", Justification = "No need to wait for this async call", Scope = "type")]
        public async Task SaveFileToStorageAsync(JobQueueInfo jobInfo, FileQueueInfo fileInfo, CancellationToken ct)
        {
            var currentDateTime = DateTime.Now;

            FileRetentionInfo fileRetentionInfo = new FileRetentionInfo
            {
                FileId = fileInfo.FileId,
                StorageId = Guid.NewGuid(),
                Tenant = jobInfo.Tenant,
                FileRetention = currentDateTime.AddDays(SettingHelper.GetSettingValue("FileRetentionPeriod").ConvertToInt16()).RemoveMilliseconds(),
                MatchesRetention = currentDateTime.AddDays(SettingHelper.GetSettingValue("MatchRetentionPeriod").ConvertToInt16()).RemoveMilliseconds(),
                Created = currentDateTime
            };

            await _retentionService.CreateAsync(fileRetentionInfo, ct).ConfigureAwait(false);

            _hierarchicalStorageService.SaveFileOnHierarchicalStorageAsync(_storageProvider, fileInfo, fileRetentionInfo)
           .ContinueWith(
               (t) =>
               {
                   if (t.IsCanceled || t.IsFaulted)
                   {
                       if (t.IsCanceled && t.Exception == null)
                       {
                           var canceledMessage = $"Task is canceled, Error while saving file on Hierarchical Storage, Storage Id: '{fileRetentionInfo.StorageId}', File Id: {fileInfo.FileId}";
                           Logger.Instance.Error(canceledMessage);
                           this._logger.TraceError(canceledMessage);
                       }
                       else
                       {
                           var exception = new Exception($"Error while saving file on Hierarchical Storage, Storage Id: '{fileRetentionInfo.StorageId}', File Id: {fileInfo.FileId}", t.Exception.Flatten());
                           Logger.Instance.Error(exception);
                           this._logger.TraceError(exception);
                       }

                       return;
                   }

                   try
                   {
                       var fieldsToUpdate = new List<string>
                       {
                           "Stored"
                       };

                       fileRetentionInfo.Stored = DateTime.Now;
                       _retentionService.UpdatePropertiesAsync(fileRetentionInfo, fieldsToUpdate, CancellationToken.None).GetAwaiter().GetResult();
                   }
                   catch (Exception ex)
                   {
                       var exception = new Exception($"Error while saving file retention information, Storage Id: '{fileRetentionInfo.StorageId}', File Id: {fileInfo.FileId}", ex);
                       Logger.Instance.Error(exception);
                       this._logger.TraceError(exception);
                   }
               },
               CancellationToken.None);
        }

        /// <summary>
        /// Submit the file for the analysis
        /// </summary>
        /// <param name="jobInfo">Job Information passed to the FA-server</param>
        /// <param name="fileInfo">File Information</param>
        /// <returns>IsFileSubmitted will return true if FA-completed submitted the file for the Analysis</returns>
        public async Task<bool> SubmitFileForAnalysisAsync(JobQueueInfo jobInfo, FileQueueInfo fileInfo)
        {
            FileAnalysisService fileAnalysis = new FileAnalysisService();
            var isFileSubmitted = fileAnalysis.SubmitFileForAnalysis(jobInfo, fileInfo, _storageProvider, _logger);
            if (fileInfo.FileId == 0)
            {
                var zeroFileIdMessage = $"File Id should not be zero, WS-Job Id : {fileInfo.CaJobId}, FileName : {fileInfo.FileName}";
                Logger.Instance.Error(zeroFileIdMessage);
                this._logger.TraceError(zeroFileIdMessage);
            }

            return await Task.FromResult(isFileSubmitted).ConfigureAwait(false);
        }

        /// <summary>
        /// gets the Right flow to execute, when it is system test or Real flow.
        /// </summary>
        /// <param name="tenantJobId">The Tenant job Id</param>
        /// <param name="fileName">The File Name</param>
        /// <param name="tenant">The tenant</param>
        public bool IsSystemTestJob(string tenantJobId, string fileName, string tenant)
        {
            var isSystemTest = tenantJobId.Equals("SystemTestJob", StringComparison.OrdinalIgnoreCase)
                                        && fileName.Equals("test.txt", StringComparison.OrdinalIgnoreCase)
                                        && (SettingHelper.IsOnPremMode() || tenant.Equals("core", StringComparison.OrdinalIgnoreCase));
            return isSystemTest;
        }
    }
}
