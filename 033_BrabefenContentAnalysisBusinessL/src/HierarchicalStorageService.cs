/*
 * Copies a file from its storage location into a temporary stream, then sends it to the
 * hierarchical storage client together with the application id, job id, storage id and retention
 * date. The whole operation runs through Task.Run, and no caller cancellation token is passed into
 * it.
 */
namespace Brabefen.ContentAnalysis.BusinessLogic
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    using Brabefen.Cloud.Core.Server.Interfaces;
    using Brabefen.Cloud.HierarchicalStorage.Client.Contracts;
    using Brabefen.ContentAnalysis.CloudHelper;
    using Brabefen.ContentAnalysis.Common;
    using Brabefen.ContentAnalysis.Common.Entities;
    using Brabefen.ContentAnalysis.Common.Models;
    using Brabefen.ContentAnalysis.Utility;

    using Brabefen.Cloud.Streams;

    /// <summary>
    /// The hierarchical storage service
    /// </summary>
    public class HierarchicalStorageService : IHierarchicalStorageService
    {
        /// <summary>
        /// The hierarchical storage service client
        /// </summary>
        private readonly IHierarchicalStorageServiceClient _hierarchicalStorageServiceClient;

        /// <summary>
        /// Initializes a new instance of the <see cref="HierarchicalStorageService"/> class.
        /// </summary>
        /// <param name="hierarchicalStorageServiceClient">The hierarchical storage service client.</param>
        public HierarchicalStorageService(IHierarchicalStorageServiceClient hierarchicalStorageServiceClient)
        {
            // The client is stored without a null check, so a null client only fails when a save
            // is attempted.
            _hierarchicalStorageServiceClient = hierarchicalStorageServiceClient;
        }

        /// <summary>
        /// Saves the file on hierarchical storage asynchronous.
        /// </summary>
        /// <param name="storageProvider">The storage provider.</param>
        /// <param name="fileQueueInfo">The file queue information.</param>
        /// <param name="fileRetentionInfo">The file retention information.</param>
        /// <returns>File saving task</returns>
        public Task SaveFileOnHierarchicalStorageAsync(
                IFileStorageProvider storageProvider,
                FileQueueInfo fileQueueInfo,
                FileRetentionInfo fileRetentionInfo)
        {
            // Because the lambda is async, Task.Run returns a task that completes or faults only
            // when the copy and save finish, not when the lambda first yields.
            return Task.Run(
            async () =>
            {
                using (var sourceStream = new TempStream(4194304))
                {
                    CloudCoreHelper serviceClient = new CloudCoreHelper();
                    // The storage stream is disposed as soon as the copy ends; only the temporary
                    // copy is kept for the save.
                    using (var fileStream = serviceClient.GetSeekableStreamFromStorageLocation(fileQueueInfo.FileLocation, storageProvider))
                    {
                        await StreamHelper.CopyStreamDataAsync(this, fileStream, sourceStream, null, CancellationToken.None).ConfigureAwait(false);
                    }

                    // The copy leaves the position at the end of the temporary stream, so without
                    // this rewind the save would read from the end and send no data.
                    sourceStream.Seek(0, System.IO.SeekOrigin.Begin);
                    var fileData = new SavedFile(RegexHelper.StripFileNameSpecialCharacter(fileQueueInfo.FileName), sourceStream)
                    {
                        AppId = SettingHelper.GetSettingValue("AppId").ConvertToGuid(),
                        JobId = fileQueueInfo.CaJobId,
                        StorageId = fileRetentionInfo.StorageId,
                        Retention = fileRetentionInfo.FileRetention
                    };

                    // This await sits inside the using block, so the temporary stream stays open
                    // until the client has finished reading it.
                    await _hierarchicalStorageServiceClient.SaveFileAsync(fileData, CancellationToken.None).ConfigureAwait(false);
                }
            });
        }
    }
}
