/*
 * Reads local files into upload objects, sends them as one batch to the file upload service, and
 * removes stale empty folders from a tenant's storage. SendFilesInBatch calls PrepareFileObject
 * for each file, so every upload carries the same profile, job, user context and content-analysis
 * job values. A file that fails to read is logged and left out instead of stopping the batch. Both
 * public operations block on asynchronous calls, so callers wait until the upload or cleanup has
 * finished.
 */
using Brabefen.Cloud.Core.Server.Interfaces.Client;
using Brabefen.Cloud.Core.Web;
using Brabefen.ContentAnalysis.Utility;
using System;
using ExtensionMethods = Brabefen.ContentAnalysis.Utility.ExtensionMethods;
using System.Collections.Generic;
using System.IO;
using Brabefen.CloudHelper;
using System.Threading;
using Brabefen.Cloud.Core.Server.Interfaces;

namespace Brabefen.ContentAnalysis.CloudHelper
{
    public class CoreClientHelper
    {
        #region Methods

        /// <summary>
        /// Returns the batch correlation ID as a string. The batch is sent even when the list is
        /// empty or every file failed. jobId appears only in log messages.
        /// </summary>
        public string SendFilesInBatch(List<FileInfo> files, string profileId, string tenantJobId, string userContext, Guid caJobId, Guid jobId)
        {
            string url = SettingHelper.GetSettingValue("FileUploadServiceUri");
            BatchUpload batch = new BatchUpload();
            foreach (FileInfo file in files)
            {
                try
                {
                    SendFile sendFile = PrepareFileObject(file.FullName, profileId, tenantJobId, userContext, caJobId);
                    batch.AddFiletoBatch(sendFile);
                }
                catch (Exception ex)
                {
                    Logger.Instance.Warning($"JobId:{jobId}, Batch Upload: Error while reading file '{file.FullName}', Exception Message: {ex.Message}");
                }
            }
            // Waits synchronously for the send, so CorrelationID is read only after the upload
            // completes. An empty Guid string is passed as the second argument.
            batch.SendFileBatch(url, Guid.Empty.ToString()).GetAwaiter().GetResult();
            return batch.CorrelationID.ConvertToString();
        }

        /// <summary>
        /// Loads the whole file into memory. The file name goes in as a file parameter and the
        /// other values as event parameters, and the full path travels as FileID. Open errors such
        /// as a missing file propagate to the caller, which SendFilesInBatch catches per file.
        /// </summary>
        public SendFile PrepareFileObject(string fileLocation, string profileId, string tenantJobId, string userContext, Guid caJobId)
        {
            SendFile sendFile = new SendFile();
            using (var fs = new FileStream(fileLocation, FileMode.Open, FileAccess.Read))
            {
                byte[] byteStream = new byte[fs.Length];
                var fileName = Path.GetFileName(fileLocation);

                // A zero-byte file is only logged and is still sent with an empty payload.
                if (fs.Read(byteStream, 0, byteStream.Length) == 0)
                {
                    Logger.Instance.Info($"File '{fileName}' has no content");
                }

                sendFile.PrepareSingleFileTransfer(byteStream);
                sendFile.AddParametertoSingleFile("FileName", fileName);
                sendFile.AddParametertoSingleFileEvent("Profile", profileId);
                sendFile.AddParametertoSingleFileEvent("JobID", tenantJobId);
                sendFile.AddParametertoSingleFileEvent("FileID", fileLocation);
                sendFile.AddParametertoSingleFileEvent("UserContext", userContext);
                sendFile.AddParametertoSingleFileEvent("CAJobID", caJobId.ConvertToString());
            }
            return sendFile;
        }

        /// <summary>
        /// Deletes folders listed under "Corpus" that are empty and have not been updated within
        /// the last minute.
        /// </summary>
        public void LazyFolderCleanup(string tenant)
        {
            CloudCoreHelper cloudCore = new CloudCoreHelper();
            var fileStorageProvider = cloudCore.GetCoreServiceFactory().GetFileStorageProvider(tenant);
            // Example: an empty folder updated 30 seconds ago is kept, while an empty folder
            // updated two minutes ago is deleted. The one-minute margin spares folders that were
            // just created and are not yet filled.
            var deleteTime = DateTime.Now.Subtract(TimeSpan.FromMinutes(1));
            var folders = fileStorageProvider.ListFoldersAsync(CancellationToken.None, "Corpus").GetAwaiter().GetResult();
            foreach (var folder in folders)
            {
                // Any error on one folder is swallowed, so the remaining folders are still
                // checked.
                try
                {
                    if (folder.GetLastUpdated() < deleteTime && folder.GetSize() == 0)
                    {
                        fileStorageProvider.DeleteFolderAsync(folder.GetPath(), CancellationToken.None).GetAwaiter().GetResult();
                    }
                }
                catch { }

            }
        }
        #endregion
    }
}
