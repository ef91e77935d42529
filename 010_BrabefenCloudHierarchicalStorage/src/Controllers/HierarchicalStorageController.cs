/*
 * Exposes the HierarchicalStorage OData entity set for upload and download. SaveFileAsync buffers
 * a multipart upload into a per-tenant temp folder and validates the form fields. It writes the
 * file through IHierarchicalStorageService under a date-based path, then measures and MD5-hashes
 * it. AutoMapper converts the DTO to a create command for AddAsync and the saved entity back to a
 * DTO. In cloud mode an audit event is queued, and temp files are removed on every exit path.
 * GetFileAsync loads the record by id and streams the stored file back as a binary attachment.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Routing;
using AutoMapper;
using Brabefen.Cloud.Audit.Client;
using Brabefen.Cloud.Core.Client.Helper;
using Brabefen.Cloud.Core.OData;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Core.Server.WebApi;
using Brabefen.Cloud.HierarchicalStorage.BusinessLayer.Commands;
using Brabefen.Cloud.HierarchicalStorage.BusinessLayer.Enumerations;
using Brabefen.Cloud.HierarchicalStorage.BusinessLayer.Interfaces;
using Brabefen.Cloud.HierarchicalStorage.Service.Models;
using IAuditService = Brabefen.Cloud.HierarchicalStorage.BusinessLayer.IAuditService;

namespace Brabefen.Cloud.HierarchicalStorage.Service.Controllers
{
    [SuppressMessage("Sonar Bug", "S3216:\"ConfigureAwait(false)\" should be used", Justification = "Cannot use ConfigureAwait in controller method ", Scope = "type", Target = "~T:Brabefen.Cloud.RedactionService.Controllers.RedactionController")]
    public class HierarchicalStorageController : ODataController
    {
        private readonly IMapper _mapper;
        /// <summary>
        /// Taken from traceManager.FileStorageComponent rather than injected directly.
        /// </summary>
        private readonly ITraceEventProvider _logger;
        private readonly IHierarchicalStorageService _hierarchicalStorageService;
        private readonly IAuditService _auditService;
        private readonly IUserContextProvider _userContextProvider;
        private readonly IConfigurationManager _configurationManager;

        /// <summary>
        /// Every constructor parameter, plus traceManager.FileStorageComponent, is null-checked
        /// through Guard before any field is set.
        /// </summary>
        public HierarchicalStorageController(
            IHierarchicalStorageService hierarchicalStorageService,
            ITraceManager traceManager,
            IMapper mapper,
            IFileStorageFactory fileStorageFactory,
            IAuditService auditService,
            IUserContextProvider userContextProvider,
            IConfigurationManager configurationManager)
        {
            Guard.ArgumentNotNull(hierarchicalStorageService, "hierarchicalStorageService");
            Guard.ArgumentNotNull(mapper, "mapper");
            Guard.ArgumentNotNull(traceManager, "traceManager");
            Guard.ArgumentNotNull(traceManager.FileStorageComponent, "FileStorageComponent");
            Guard.ArgumentNotNull(fileStorageFactory, "fileStorageFactory");
            Guard.ArgumentNotNull(auditService, "auditService");
            Guard.ArgumentNotNull(userContextProvider, "userContextProvider");
            Guard.ArgumentNotNull(configurationManager, "configurationManager");

            _hierarchicalStorageService = hierarchicalStorageService;
            _logger = traceManager.FileStorageComponent;
            _mapper = mapper;
            _auditService = auditService;
            _userContextProvider = userContextProvider;
            _configurationManager = configurationManager;
        }

        /// <summary>
        /// Post a file to hierarchical storage.
        /// </summary>
        /// <returns></returns>
        [HttpPost, ODataRoute("HierarchicalStorage")] // POST HierarchicalStorage
        [ResponseType(typeof(HierarchicalStorageDto))]
        [ValidateModel]
        [ODataErrorFilter(exceptionMessage: "Unable to save file on hierarchical storage.")]
        public async Task<IHttpActionResult> SaveFileAsync(CancellationToken cancellationToken)
        {
            // The token from TraceIn is passed to TraceOut in the finally block, so the trace is
            // closed on every return and exception path.
            Guid callToken = _logger.TraceIn();

            MultipartFormDataStreamProvider provider = null;
            // Starts as Guid.Empty, so errors thrown before the id is parsed are reported with an
            // empty storage id.
            Guid storageId = Guid.Empty;

            try
            {
                if (!Request.Content.IsMimeMultipartContent())
                {
                    return BadRequest("Mime is not multipart content.");
                }

                const string uploadFolder = "HierarchicalStorage";
                // Uploads are buffered per tenant. For example, tenant "t1" gives
                // <temp>\t1\HierarchicalStorage.
                var userSpecificBucket = Path.Combine(System.IO.Path.GetTempPath(), _userContextProvider.CurrentTenant, uploadFolder);

                if (!Directory.Exists(userSpecificBucket))
                {
                    Directory.CreateDirectory(userSpecificBucket);
                }

                // The provider writes each file part to its own local file in that folder and
                // collects non-file fields into FormData.
                provider = new MultipartFormDataStreamProvider(userSpecificBucket);
                await Request.Content.ReadAsMultipartAsync(provider);

                // Exactly one file part is accepted. Zero or several give 400, and the temp files
                // are still deleted in finally.
                if (provider == null || provider.FileData == null || provider.FileData.Count != 1)
                {
                    return BadRequest("Multipart content is not in correct format.");
                }

                // A missing DefaultFolderName becomes an empty string. That counts as relative, so
                // the stored path then starts at the year segment.
                var defaultFolderName = provider.FormData.Get("DefaultFolderName") ?? string.Empty;
                if (!IsRelativeFolderName(defaultFolderName))
                {
                    return BadRequest("DefaultFolderName must be a relative folder name.");
                }

                long fileSize = 0;

                var currentUtcTime = DateTime.UtcNow;

                // A StorageId that parses as a GUID is reused as the record id. A missing or
                // unparsable one is replaced with a new GUID.
                storageId = Guid.TryParse(provider.FormData.Get("StorageId"), out storageId) ? storageId : Guid.NewGuid();

                // Month and day are not zero-padded. For example, folder "docs", month 3 and day 5
                // give docs\<year>\3\5\<storageId> with the platform separator. This path is also
                // sent back as the download file name.
                var filePath = Path.Combine(new string[] {
                    defaultFolderName,
                    currentUtcTime.Year.ToString(),
                    currentUtcTime.Month.ToString(),
                    currentUtcTime.Day.ToString(),
                    storageId.ToString()                    
                    });

                byte[] fileHash;

                // The stream goes to the storage service first and is then rewound. Without the
                // Seek, the hash would only cover whatever the service left unread. The size is
                // the file's full length, not a count of bytes read.
                using (MD5 md5Hash = MD5.Create())
                {
                    using (var fileStream = File.OpenRead(provider.FileData[0].LocalFileName))
                    {
                        await _hierarchicalStorageService.SaveFileAsync(filePath, fileStream, cancellationToken);

                        fileStream.Seek(0, SeekOrigin.Begin);
                        fileSize = fileStream.Length;
                        fileHash = md5Hash.ComputeHash(fileStream);
                    }
                }

                Guid? appId = null;

                // AppId and JobId are optional: missing or empty gives null. A non-GUID value
                // returns 400, but by this point the file has already been written to storage.
                if (!string.IsNullOrEmpty(provider.FormData.Get("AppId")))
                {
                    Guid tenantAppId;
                    if (!Guid.TryParse(provider.FormData.Get("AppId"), out tenantAppId))
                    {
                        return BadRequest(String.Format("AppId is not in correct GUID format, Storage Id: {0}.", storageId));
                    }

                    appId = tenantAppId;
                }

                Guid? jobId = null;

                if (!string.IsNullOrEmpty(provider.FormData.Get("JobId")))
                {
                    Guid tenantJobId;
                    if (!Guid.TryParse(provider.FormData.Get("JobId"), out tenantJobId))
                    {
                        return BadRequest(String.Format("JobId is not in correct GUID format, Storage Id: {0}.", storageId));
                    }

                    jobId = tenantJobId;
                }
                // Any setting value other than exactly "AzureFileStorageProvider", including null,
                // selects UNC.
                var isAzureStorageProvider = await IsAzureFileStorageProviderEnabledAsync();
                var storageType = isAzureStorageProvider ? HierarchicalStorageType.Azure : HierarchicalStorageType.UNC;
                var storage = new HierarchicalStorageDto
                {
                    Id = storageId,
                    Tenant = _userContextProvider.CurrentTenant,
                    ConnectionType = (int)storageType,
                    LocationId = filePath,
                    FileSize = fileSize,
                    HashValue = fileHash                    
                };

                DateTime retention;
                // A missing or unparsable Retention gives null. DateTime.TryParse uses the current
                // culture's date formats.
                storage.Retention = DateTime.TryParse(provider.FormData.Get("Retention"), out retention) ? (DateTime?)retention : null;
                storage.AppId = appId;
                storage.JobId = jobId;

                // The response DTO is mapped from what AddAsync returns, not from the DTO built
                // above.
                var createHierarchicalStorageCommand = _mapper.Map<CreateHierarchicalStorageCommand>(storage);
                var hierarchicalStorage = await _hierarchicalStorageService.AddAsync(createHierarchicalStorageCommand, cancellationToken);
                var hierarchicalStorageDto = _mapper.Map<HierarchicalStorageDto>(hierarchicalStorage);

                // The audit call is fire-and-forget, so the response does not wait for it and is
                // not affected by its failure.
                LogAuditEventFileSavedOnHierarchicalStorage(storageId.ToString(), hierarchicalStorageDto.Retention);

                return Ok(hierarchicalStorageDto);
            }
            catch (Exception ex)
            {
                // Any exception gives 500, wrapping the original exception with the storage id
                // known at that point.
                var exception = new Exception(string.Format("Error occurred while saving file on Storage, Storage Id: {0}", storageId), ex);
                _logger.TraceError(exception);
                return InternalServerError(exception);
            }
            finally
            {
                // Runs on every exit, including 400 responses after the upload was read. Each
                // buffered part is deleted, and deletion errors are only logged.
                if (provider?.FileData != null)
                {
                    foreach (var fileData in provider.FileData)
                    {
                        RemoveTempFile(fileData?.LocalFileName);
                    }
                }
                _logger.TraceOut(callToken);
            }
        }

        /// <summary>
        /// Get a file from Hierarchical storage.
        /// </summary>
        /// <param name="hierarchicalStorageId">Hierarchical storage id</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>InMemoryFileStream of a requested file.</returns>
        [HttpGet, ODataRoute("HierarchicalStorage({hierarchicalStorageId})")] // GET HierarchicalStorage({hierarchicalStorageId})
        [ResponseType(typeof(Task<HttpResponseMessage>))]
        [ODataErrorFilter(exceptionMessage: "Unable to read file from hierarchical storage.")]
        public async Task<HttpResponseMessage> GetFileAsync([FromODataUri] Guid hierarchicalStorageId, CancellationToken cancellationToken)
        {
            // Two service calls are made: first the metadata lookup by id, then a read of the file
            // at the stored LocationId.
            var hierarchicalStorage = await _hierarchicalStorageService.GetByIdAsync(hierarchicalStorageId, cancellationToken);
            var fileStream = await _hierarchicalStorageService.GetFileAsync(hierarchicalStorage.LocationId, cancellationToken);
            var response = new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StreamContent(fileStream)
            };
            // The attachment name is the whole LocationId, including its folder and date segments.
            response.Content.Headers.ContentDisposition = new System.Net.Http.Headers.ContentDispositionHeaderValue("attachment")
            {
                FileName = hierarchicalStorage.LocationId,
                FileNameStar = hierarchicalStorage.LocationId
            };
            response.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
            // Content-Length comes from the stored FileSize metadata, not from the returned
            // stream.
            response.Content.Headers.ContentLength = hierarchicalStorage.FileSize;

            return response;
        }

        /// <summary>
        /// Returns true for null or empty names and for names like "a/b". It returns false for
        /// rooted names such as "/a" or "C:\a", and for any segment that trims to "..", such as "a/
        /// .. /b".
        /// </summary>
        private static bool IsRelativeFolderName(string folderName)
        {
            if (folderName == null)
            {
                return true;
            }

            if (Path.IsPathRooted(folderName))
            {
                return false;
            }

            // Both separators are split on, so "..\x" and "../x" are both caught.
            var segments = folderName.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return !Array.Exists(segments, segment => segment.Trim() == "..");
        }

        private async Task<bool> IsAzureFileStorageProviderEnabledAsync()
        {
            var fileStorageProvider = await _configurationManager.GetSettingAsync("FileStorageProvider").ConfigureAwait(false);
            // The comparison is exact and case-sensitive.
            return fileStorageProvider == "AzureFileStorageProvider";
        }

        /// <summary>
        /// Errors are logged rather than thrown, so cleanup in finally cannot replace the action's
        /// result. File.Exists returns false for a null path, so null entries are skipped.
        /// </summary>
        private void RemoveTempFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                _logger.TraceError(ex);
            }
        }

        /// <summary>
        /// Only runs in cloud mode. The event is built and submitted on a thread-pool task with
        /// CancellationToken.None. The continuation runs on completion, and only a faulted task is
        /// traced, with a message naming the storage id and AppName.
        /// </summary>
        private void LogAuditEventFileSavedOnHierarchicalStorage(string storageId, DateTime? retentionDate)
        {
            if (AppSettings.IsCloudMode())
            {
                var cancellationToken = CancellationToken.None;

                Task.Run(async () => {
                    var auditEvent = PrepareAuditEventDtoForFileSavedOnHierarchicalStorage(storageId, retentionDate);
                    await _auditService.SubmitAuditEventAsync(auditEvent, cancellationToken).ConfigureAwait(false);
                }, cancellationToken).ContinueWith(t => {
                    if (t.IsFaulted)
                    {
                        var ex = new Exception(string.Format("Error occurred while submitting audit entry for {0} in {1}.",
                                                storageId,
                                                Application.AppName));
                        _logger.TraceError(ex);
                    }
                }, cancellationToken);
            }
        }

        /// <summary>
        /// The action, actor and tenant appear both as top-level fields and again in Properties. A
        /// null retentionDate becomes an empty string through Convert.ToString.
        /// </summary>
        private AuditEventDTO PrepareAuditEventDtoForFileSavedOnHierarchicalStorage(string storageId, DateTime? retentionDate)
        {
            var auditEvent = new AuditEventDTO
            {
                Action = WellKnownAuditAction.Saved,
                Actor = _userContextProvider.UserName,
                FromTenant = _userContextProvider.CurrentTenant,
                Entity = WellKnownAuditEntity.Storage,
                EntityName = storageId,
                MetricId = new Guid(WellKnownAuditId.FileSavedOnHierarchicalStorage),
                EntitySnapshot = string.Empty
            };

            auditEvent.Properties.Add(WellKnowAuditProperties.Action, WellKnownAuditAction.Saved);
            auditEvent.Properties.Add(WellKnowAuditProperties.Actor, _userContextProvider.UserName);
            auditEvent.Properties.Add(WellKnowAuditProperties.RetentionDate, Convert.ToString(retentionDate));
            auditEvent.Properties.Add(WellKnowAuditProperties.FromTenant, _userContextProvider.CurrentTenant);

            return auditEvent;
        }
    }
}
