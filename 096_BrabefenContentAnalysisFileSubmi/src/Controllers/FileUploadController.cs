/*
 * Web API controller that accepts multipart uploads only in on-prem mode and writes them under the
 * configured storage root, in a per-tenant FileUpload folder. It turns manifest parameters into a
 * job record and a file record for the analysis queue. The single-file route expects a file part
 * followed by a manifest part. The batch routes expect a zip with a Manifest.txt holding one
 * parameter line per file; each line is submitted on its own, and a failed line is recorded
 * without stopping the rest. On every route, when submission succeeds and the IsHssEnabled setting
 * is true, supported non-test files are also saved to storage. After a batch finishes, a
 * background task removes stale empty upload folders, using a static lock shared by every
 * controller instance.
 */
using Ionic.Zip;
using Brabefen.Cloud.Core;
using Brabefen.Cloud.Core.Server.Instrumentation;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Streams;
using Brabefen.ContentAnalysis.BusinessLogic;
using Brabefen.ContentAnalysis.CloudHelper;
using Brabefen.ContentAnalysis.Common;
using Brabefen.ContentAnalysis.Common.Entities;
using Brabefen.ContentAnalysis.Common.Enumerations;
using Brabefen.ContentAnalysis.FileSubmitService.Models;
using Brabefen.ContentAnalysis.Utility;
using Newtonsoft.Json;
using Nito.AsyncEx;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;

namespace Brabefen.ContentAnalysis.FileSubmitService.Controllers
{
    [SuppressMessage("Sonar Bug", "S3216:\"ConfigureAwait(false)\" should be used", Justification = "Cannot use ConfigureAwait in controller method ", 
        Scope = "type", Target = "~T:Brabefen.ContentAnalysis.FileSubmitService.Controllers.FileUploadController")]
    public class FileUploadController : ApiController
    {
        /// <summary>
        /// Static, so every controller instance and every background cleanup task shares one lock,
        /// and concurrent batch requests take turns checking and deleting folders.
        /// </summary>
        private static readonly AsyncLock _mutex = new AsyncLock();
        private readonly ICoreServiceFactory _factory;
        private readonly IFileSubmitService _fileSubmitService;
        private readonly IFileTypeService _fileTypeService;

        /// <summary>
        /// Subfolder under the tenant directory that receives uploads; the cleanup task also lists
        /// folders by this name.
        /// </summary>
        private const string FileUploadFolderName = "FileUpload";

        public FileUploadController(ICoreServiceFactory factory, IFileSubmitService fileSubmitService, IFileTypeService fileTypeService)
        {
            _factory = factory;
            _fileSubmitService = fileSubmitService;
            _fileTypeService = fileTypeService;
        }

        /// <summary>
        /// This rest call is for single file insertion
        /// </summary>
        /// <returns></returns>
        [Route("api/v1.1/fileupload")]
        [HttpPost]
        public async Task<HttpResponseMessage> UploadFileAsync(CancellationToken ct)
        {
            // Holds the error message text on the failure paths below.
            string partitionName = string.Empty;
            try
            {
                // Rejects the request before any disk work when the service is not in on-prem mode
                // or the body is not multipart.
                ValidateRequest();

                var userContext = _factory.GetUserContextProvider();
                var configManager = _factory.GetConfigurationManager();
                var systemStoragePath = await configManager.GetSettingAsync("FileSystemStorageRoot");
                // For example, a storage root of root and tenant T1 give root/T1/FileUpload;
                // single uploads share this folder and have no per-request subfolder.
                string filePath = Path.Combine(systemStoragePath, userContext.CurrentTenant, FileUploadFolderName);
                if (!Directory.Exists(filePath))
                {
                    Directory.CreateDirectory(filePath);
                }
                var fileStreamProvider = new CustomMultipartFileStreamProvider(filePath);
                // Writes every part of the body to a file in filePath; FileData lists them in
                // request order.
                await Request.Content.ReadAsMultipartAsync(fileStreamProvider);

                // Needs at least two parts, and the order matters: index 0 is taken as the
                // uploaded file and index 1 as the manifest.
                if (fileStreamProvider.FileData == null || fileStreamProvider.FileData.Count < 2)
                {
                    //throw exception as File or Manifest was not submitted
                    partitionName = "An error occurred with Multipart Memory Stream Provider ";
                    throw WebErrorHandling.AsODataException(partitionName, new Exception(partitionName), HttpStatusCode.InternalServerError);
                }

                string manifestFilePath = fileStreamProvider.FileData[1].LocalFileName;

                //Read the manifest file
                using (var manifestFileStream = File.OpenRead(manifestFilePath))
                {
                    var manifestReader = new StreamReader(manifestFileStream);
                    // The queue receives a relative location. For example, a stored part named
                    // abc.dat gives FileUpload/abc, with the extension dropped.
                    string fileLocation = Path.Combine("FileUpload", Path.GetFileNameWithoutExtension(fileStreamProvider.FileData[0].LocalFileName));

                    // Replace strips every occurrence of "parameters=", not just a leading one;
                    // the remaining text is URL-decoded before it is parsed into a key/value
                    // collection.
                    var fileParaCollection = FileUploadHelper.GetFileParameters(HttpUtility.UrlDecode(manifestReader.ReadToEnd().Replace("parameters=", string.Empty)));
                    // If the manifest already holds a FileLocation key, this Add fails, and the
                    // generic catch turns that into a 500 response.
                    fileParaCollection.Add("FileLocation", fileLocation);

                    // Copies the current user context into a concrete UserContext, which the job
                    // record serializes.
                    var userContext1 = GetUserContext(userContext);
                    var jobInfo = GetJobQueueInfo(userContext1, fileParaCollection);
                    var fileInfo = GetFileQueueInfo(userContext1, fileParaCollection, fileLocation);

                    var isFileSubmitted = await _fileSubmitService.SubmitFileForAnalysisAsync(jobInfo, fileInfo);
                    var isHssEnabled = SettingHelper.GetSettingValue("IsHssEnabled").ConvertToBoolean();
                    // Saving to storage is an extra step on top of queue submission: it runs only
                    // if submission succeeded, the setting is on, the job is not a system test job
                    // and the extension is supported.
                    if (isFileSubmitted && isHssEnabled)
                    {
                        if (!_fileSubmitService.IsSystemTestJob(jobInfo.TenantJobId, fileInfo.FileName, jobInfo.Tenant))
                        {
                            if (_fileTypeService.IsSupportedFileType(fileInfo.FileExtention))
                            {
                                await _fileSubmitService.SaveFileToStorageAsync(jobInfo, fileInfo, ct);
                            }
                            else
                            {
                                var filesNotSaved = $"File {fileInfo.FileId} could not be stored on storage location due to unsupported file type '{fileInfo.FileExtention}'. JobId: {jobInfo.TenantJobId}";
                                Logger.Instance.Debug(filesNotSaved);
                            }
                        }
                    }
                }
                // Only the manifest is removed; the uploaded part stays at the location recorded
                // in FileLocation. This line is skipped when an exception occurs, so the manifest
                // then stays on disk.
                File.Delete(manifestFilePath);

                return Request.CreateResponse(HttpStatusCode.OK, "File is submitted to Workflow Queue");
            }
            catch (HttpResponseException hrex)
            {
                Logger.Instance.Error(hrex);
                throw;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                partitionName = $"An error occurred. {ex.Message}";
                return Request.CreateResponse(HttpStatusCode.InternalServerError, partitionName);
            }
        }

        /// <summary>
        /// This rest call is for batch file insertion
        /// </summary>
        /// <returns></returns>
        [Route("api/v1.1/batchfileupload")]
        [HttpPost]
        public async Task<HttpResponseMessage> UploadBatch(CancellationToken ct)
        {
            try
            {
                Logger.Instance.Info("Start sending the batch");
                ValidateRequest();
                // The per-file results are discarded here, so this route answers OK even if some
                // manifest lines were marked Failed.
                await BatchUploadService(ct);

                return Request.CreateResponse(HttpStatusCode.OK, "All files are submitted to Workflow Queue");
            }
            catch (HttpResponseException hrex)
            {
                Logger.Instance.Error(hrex);
                throw;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                var errorMessage = $"An error occurred. {ex.Message}";
                return Request.CreateResponse(HttpStatusCode.InternalServerError, errorMessage);
            }
        }

        /// <summary>
        /// This rest call is for batch file insertion plus will return with parameters of individual files
        /// </summary>
        /// <returns></returns>
        [Route("api/v1.2/batchfileupload")]
        [HttpPost]
        public async Task<HttpResponseMessage> UploadBatchWithFileResults(CancellationToken ct)
        {
            try
            {
                ValidateRequest();
                // Same batch flow as v1.1, but the response body is the list of per-file results,
                // each holding its name, Success or Failed, and its parsed parameters.
                var fileStatusCollection = await BatchUploadService(ct);
                return Request.CreateResponse(HttpStatusCode.OK, fileStatusCollection);
            }
            catch (HttpResponseException hrex)
            {
                Logger.Instance.Error(hrex);
                throw;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                var errorMessage = $"An error occured. {ex.Message}";
                return Request.CreateResponse(HttpStatusCode.InternalServerError, errorMessage);
            }
        }

        /// <summary>
        /// Unpacks one zipped batch into a folder per request, then submits each manifest line for
        /// analysis. Failures in a single line are collected as results, while failures before or
        /// around the loop propagate to the caller.
        /// </summary>
        private async Task<List<FileStatusDto>> BatchUploadService(CancellationToken ct)
        {
            var errorMessage = string.Empty;
            string zipFilePath = string.Empty;
            string manifestFilePath = string.Empty;
            // Set only by the outer catch, so that the finally block keeps the zip and manifest on
            // disk when the batch fails as a whole.
            bool preserveBatchBecauseOfUnexpectedError = false;
            var fileStatusCollection = new List<FileStatusDto>();
            try
            {
                var userContext = _factory.GetUserContextProvider();
                var configManager = _factory.GetConfigurationManager();

                var systemStoragePath = await configManager.GetSettingAsync("FileSystemStorageRoot").ConfigureAwait(false);
                // Each batch gets its own subfolder named after the request correlation id, so
                // concurrent batches never write into the same directory.
                string correlationId = InstrumentationUtility.GetCorrelationId(); //Used to track log statements for an entire request
                Logger.Instance.Info($"FileUpload Batch CorrelationId: {correlationId}");
                string storagePath = Path.Combine(systemStoragePath, userContext.CurrentTenant, FileUploadFolderName, correlationId);
                if (!Directory.Exists(storagePath))
                {
                    Directory.CreateDirectory(storagePath);
                }
                // Unlike the single-file route, this uses the standard provider, so stored parts
                // get generated names.
                var fileStreamProvider = new MultipartFileStreamProvider(storagePath);
                await Request.Content.ReadAsMultipartAsync(fileStreamProvider).ConfigureAwait(false);

                // Only the first part is used as the zip; any further parts are written to disk
                // but ignored.
                if (fileStreamProvider.FileData == null || fileStreamProvider.FileData.Count < 1)
                {
                    //throw exception as Zip File is not submitted
                    errorMessage = "An error occurred with Multipart Memory Stream Provider ";
                    throw WebErrorHandling.AsODataException(errorMessage, new Exception(errorMessage), HttpStatusCode.InternalServerError);
                }

                zipFilePath = fileStreamProvider.FileData[0].LocalFileName;
                var storageProvider = _factory.GetFileStorageProvider(userContext.CurrentTenant);
                // Extraction stops with an exception at the first entry that resolves outside
                // storagePath, and nothing from the manifest is processed in that case.
                await ExtractZipFileAsync(zipFilePath, storagePath, storageProvider, ct).ConfigureAwait(false);

                Dictionary<string, string> fileParaCollection = null;
                UserContext userContext1 = null;
                // The manifest must sit at the zip root under this exact name; if it is missing,
                // opening the reader throws and the outer catch keeps the batch files.
                manifestFilePath = Path.Combine(storagePath, "Manifest.txt");
                var fileCounter = 0;

                using (var manifestReader = new StreamReader(manifestFilePath))
                {
                    string parameterLine;
                    while ((parameterLine = manifestReader.ReadLine()) != null)
                    {
                        //if one file in a batch is uploaded with an error then go for next file
                        FileStatusDto fileStatus = new FileStatusDto();
                        fileParaCollection = null;
                        userContext1 = null;
                        try
                        {
                            // Unlike the single-file manifest, a batch line is not URL-decoded
                            // before parsing.
                            parameterLine = parameterLine.Replace("parameters=", string.Empty);
                            fileParaCollection = FileUploadHelper.GetFileParameters(parameterLine);

                            // A missing FileName key throws here, so the line is marked Failed
                            // with no file name set.
                            fileStatus.FileName = fileParaCollection["FileName"].ConvertToString();

                            //UserContext could come from the nested JSON or current context
                            if (fileParaCollection.ContainsKey(CustomFields.UserContext.ToString()))
                            {
                                // A per-line user context arrives encrypted; it is decrypted and
                                // then deserialized, which lets one batch carry files for
                                // different users.
                                userContext1 = JsonConvert.DeserializeObject<UserContext>(MachineKeyProtector.DecryptText(fileParaCollection[CustomFields.UserContext.ToString()]));
                            }
                            else
                            {
                                userContext1 = GetUserContext(userContext);
                            }

                            // For example, a BatchFileName of a.pdf gives
                            // FileUpload/<correlationId>/a.pdf relative to the tenant root.
                            string fileLocation = Path.Combine("FileUpload", correlationId, Convert.ToString(fileParaCollection["BatchFileName"]));
                            // Guards against names such as ../other/x.pdf that would resolve
                            // outside this batch's folder; such a line is marked Failed and the
                            // rest of the batch continues.
                            if (!IsWithinFolder(storagePath, Path.Combine(storagePath, Convert.ToString(fileParaCollection["BatchFileName"]))))
                            {
                                throw new InvalidOperationException($"Batch file '{fileParaCollection["BatchFileName"]}' points outside of the batch folder.");
                            }


                            fileParaCollection.Add("FileLocation", fileLocation);

                            var jobInfo = GetJobQueueInfo(userContext1, fileParaCollection);
                            var fileInfo = GetFileQueueInfo(userContext1, fileParaCollection, fileLocation);

                            var isFileSubmitted = await _fileSubmitService.SubmitFileForAnalysisAsync(jobInfo, fileInfo).ConfigureAwait(false);
                            var isHssEnabled = SettingHelper.GetSettingValue("IsHssEnabled").ConvertToBoolean();
                            // A file counts as Success once it is queued, even if it was skipped
                            // for storage because of its type or because it is a test job.
                            if (isFileSubmitted)
                            {
                                if (isHssEnabled)
                                {
                                    if (!_fileSubmitService.IsSystemTestJob(jobInfo.TenantJobId, fileInfo.FileName, jobInfo.Tenant))
                                    {
                                        if (_fileTypeService.IsSupportedFileType(fileInfo.FileExtention))
                                        {
                                            await _fileSubmitService.SaveFileToStorageAsync(jobInfo, fileInfo, ct).ConfigureAwait(false);
                                        }
                                        else
                                        {
                                            var filesNotSaved = $"File {fileInfo.FileId} could not be stored on storage location due to unsupported file type '{fileInfo.FileExtention}'. JobId: {jobInfo.TenantJobId}";
                                            Logger.Instance.Debug(filesNotSaved);
                                        }
                                    }
                                }
                                fileStatus.Status = "Success";
                                fileCounter++;
                            }
                            else
                            {
                                fileStatus.Status = "Failed";
                            }

                        }
                        catch (Exception ex)
                        {
                            // Any error in one line is logged and recorded as Failed, and the loop
                            // moves on to the next line.
                            Logger.Instance.Error(ex);
                            fileStatus.Status = "Failed";
                        }

                        // Parameters include FileLocation only if the line got that far; they are
                        // null if parsing failed.
                        fileStatus.Parameters = fileParaCollection;
                        fileStatusCollection.Add(fileStatus);
                    }
                }

                Logger.Instance.Info($"Batch Upload: {fileCounter} total files send for analysis");
                // Started without awaiting, so the response does not wait for the folder scan.
                LazyFolderCleanup(storageProvider); //Do not wait
                return fileStatusCollection;
            }
            catch
            {
                preserveBatchBecauseOfUnexpectedError = true;
                throw;
            }
            finally
            {
                // On success only the zip and manifest are deleted, and the extracted files stay
                // for analysis. File.Exists returns false for an empty path, so a failure before
                // the paths are assigned deletes nothing.
                if (!preserveBatchBecauseOfUnexpectedError)
                {
                    if (File.Exists(zipFilePath))
                    {
                        File.Delete(zipFilePath);
                    }
                    if (File.Exists(manifestFilePath))
                    {
                        File.Delete(manifestFilePath);
                    }
                }
            }
        }

        /// <summary>
        /// FileName, Profile and FileID are required keys, and a missing one throws
        /// KeyNotFoundException. CAJobID is optional and defaults to Guid.Empty.
        /// </summary>
        private FileQueueInfo GetFileQueueInfo(UserContext userContext, IDictionary<string, string> fileParaCollection, string fileLocation)
        {
            return new FileQueueInfo
            {
                CaJobId = fileParaCollection.ContainsKey("CAJobID") ? fileParaCollection["CAJobID"].ConvertToGuid() : Guid.Empty,
                FileName = fileParaCollection["FileName"].ConvertToString(),
                ProfileId = fileParaCollection["Profile"].ConvertToInt32(),
                TenantFileId = fileParaCollection["FileID"].ConvertToString(),
                Username = userContext.UserName,
                FileLocation = fileLocation,
                Tenant = userContext.CurrentTenant,
                ConnectionId = null,
                ImpersonateUserId = null
            };
        }

        /// <summary>
        /// Every upload, including each batch line, becomes its own SingleFile job keyed by the
        /// required JobID value, with the user context stored as a JSON string.
        /// </summary>
        private JobQueueInfo GetJobQueueInfo(UserContext userContext, IDictionary<string, string> fileParaCollection)
        {
            return new JobQueueInfo
            {
                Tenant = userContext.CurrentTenant,
                JobType = AnalysisJobType.SingleFile,
                TenantJobId = fileParaCollection["JobID"].ConvertToString(),
                CorrelationId = string.Empty,
                ReplyQueue = string.Empty,
                UserContext = JsonConvert.SerializeObject(userContext),
                CoreJobId = Guid.Empty,
                LeaseExpiryDate = null
            };
        }

        /// <summary>
        /// A JSON round trip copies the provider's serializable public properties into a
        /// UserContext; properties with no matching member are dropped.
        /// </summary>
        private UserContext GetUserContext(IUserContextProvider iUserContext)
        {
            var json = JsonConvert.SerializeObject(iUserContext);
            return JsonConvert.DeserializeObject<UserContext>(json);
        }

        /// <summary>
        /// The mode check comes first, so a request in cloud mode gets Unauthorized even when its
        /// body is not multipart.
        /// </summary>
        private void ValidateRequest()
        {
            //Check if system is not in 'Cloud Mode' as FileUpload API is only supported in OnPrem Mode
            if (!SettingHelper.IsOnPremMode())
            {
                var errorMessage = "Unauthorized request as it is cloud mode.";
                var error = new Exception(errorMessage);
                Logger.Instance.Error(error);
                throw WebErrorHandling.AsODataException(errorMessage, error, HttpStatusCode.Unauthorized);
            }

            if (!Request.Content.IsMimeMultipartContent())
            {
                var errorMessage = "Mime is not Multipart Content";
                var error = new Exception(errorMessage);
                Logger.Instance.Error(error);
                throw WebErrorHandling.AsODataException(errorMessage, error, HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Perform Folders Cleanup in background so that batch upload is not laging due to a file/folders scannig
        /// </summary>
        private void LazyFolderCleanup(IFileStorageProvider storageProvider)
        {
            // The cutoff is taken before the task starts, so only folders last updated more than a
            // minute before this call qualify.
            var createdBefore = DateTime.Now.Subtract(TimeSpan.FromMinutes(1));
            // Not awaited; errors while listing folders are never seen by the request.
            Task.Run(async () =>
            {
                var batchFoldersInvolvedInUpload = await storageProvider.ListFoldersAsync(CancellationToken.None, FileUploadFolderName).ConfigureAwait(false);
                foreach (var reqFolder in batchFoldersInvolvedInUpload)
                {
                    // The lock is taken per folder, so another cleanup run can interleave between
                    // folders but never on the same one.
                    using (await _mutex.LockAsync().ConfigureAwait(false))
                    {
                        var folderPath = reqFolder.GetPath();
                        var folderExists = await storageProvider.FolderExistsAsync(folderPath, CancellationToken.None).ConfigureAwait(false);
                        try
                        {
                            // Only folders that exist, are older than the cutoff and have size
                            // zero are deleted. A just-finished batch still holds its extracted
                            // files, so its folder survives.
                            if (folderExists && reqFolder.GetLastUpdated() < createdBefore && reqFolder.GetSize() == 0)
                            {
                                await storageProvider.DeleteFolderAsync(reqFolder.GetPath(), CancellationToken.None).ConfigureAwait(false);
                            }
                        }
                        catch
                        {
                            //It may happen that file got deleted in between
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Each entry is checked against storagePath before it is written, so an entry such as ../x
        /// aborts extraction, and the entries before it remain on disk. File creation through the
        /// storage provider is awaited synchronously for each entry.
        /// </summary>
        private async Task ExtractZipFileAsync(string zipFilePath, string storagePath, IFileStorageProvider storageProvider, CancellationToken ct)
        {
            using (var fileStream = File.OpenRead(zipFilePath))
            using (var zipStream = await WrapToSeekableStreamAsync(fileStream, ct).ConfigureAwait(false))
            using (ZipFile zipFile = ZipFile.Read(fileStream))
            {
                foreach (ZipEntry e in zipFile)
                {
                    // If an entry name is rooted, Path.Combine returns that name alone, and the
                    // check below rejects it unless it falls inside storagePath.
                    var entryPath = Path.Combine(storagePath, e.FileName);
                    if (!IsWithinFolder(storagePath, entryPath))
                    {
                        throw new InvalidOperationException($"Zip entry '{e.FileName}' points outside of the extraction folder.");
                    }
                    using (var subStream = storageProvider.CreateFileAsync(entryPath, CancellationToken.None).GetAwaiter().GetResult().OpenWrite())
                        e.Extract(subStream);
                }
            }
        }

        /// <summary>
        /// Both paths are resolved to full form, and a trailing separator is forced onto the
        /// folder. Without it, folder root/batch would wrongly accept root/batch2/x. The comparison
        /// ignores case.
        /// </summary>
        private static bool IsWithinFolder(string folderPath, string candidatePath)
        {
            var folderFullPath = Path.GetFullPath(folderPath);
            if (!folderFullPath.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                folderFullPath += Path.DirectorySeparatorChar;
            }
            return Path.GetFullPath(candidatePath).StartsWith(folderFullPath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Ionic library requires seekable streams - we operate on streams from cloud that don't guarantee such mode
        /// Even if we read stream to the end, seek position is not set to the beginning which is also needed
        /// </summary>
        /// <param name="stream"></param>
        /// <returns></returns>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        private async Task<Stream> WrapToSeekableStreamAsync(Stream stream, CancellationToken ct)
        {
            // A seekable input is returned as-is. Otherwise its data is copied into a TempStream
            // created with 4 * 1024 * 1024 = 4,194,304 as its argument.
            Stream seekableStream;
            if (stream.CanSeek)
            {
                seekableStream = stream;
            }
            else
            {
                seekableStream = new TempStream(4 * 1024 * 1024);
                await StreamHelper.CopyStreamDataAsync(this, stream, seekableStream, null, ct).ConfigureAwait(false);
            }
            // Rewinds to the start, because a stream that has been read or copied is left at its
            // end.
            if (seekableStream.Position != 0)
            {
                seekableStream.Seek(0, SeekOrigin.Begin);
            }
            return seekableStream;
        }

    }
}
