/*
 * Exposes two POST endpoints that take a JSON ServiceRequestMessage, answer Success at once for
 * health-check requests, and otherwise normalize its extended properties before acting on them.
 * The file-submit action builds a JobQueueInfo and a FileQueueInfo through the two private
 * builders, confirms the file exists in the tenant's storage, and hands both to the file submit
 * service. On success it may also save the file when the IsHssEnabled setting is on. The manifest
 * action makes sure a CAJobID exists, then packs the properties into custom fields queued as a
 * DiscoverManifest job. Both actions journal progress and errors, audit success, and turn any
 * exception into a 500.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;

using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.ContentAnalysis.BusinessLogic;
using Brabefen.ContentAnalysis.Common;
using Brabefen.ContentAnalysis.Common.Entities;
using Brabefen.ContentAnalysis.Common.Enumerations;
using Brabefen.ContentAnalysis.CloudHelper;
using Brabefen.ContentAnalysis.Utility;

using Newtonsoft.Json;

namespace Brabefen.ContentAnalysis.FileSubmitService.Controllers
{
    [SuppressMessage(
    "Sonar Bug", "S3216:\"ConfigureAwait(false)\" should be used", Justification = "Cannot use ConfigureAwait in controller method ", Scope = "type", Target = "~T:Brabefen.ContentAnalysis.FileSubmitService.Controllers.FileSubmitController")]
    public class FileSubmitController : ApiController
    {
        private readonly ITraceEventProvider _logger;
        private readonly IFileStorageFactory _fileStorageFactory;
        private readonly IUserContextProvider _userContext;
        private readonly IJournalService _journalService;
        private readonly IAuditService _auditService;
        private readonly IFileSubmitService _fileSubmitService;
        private readonly IFileTypeService _fileTypeService;

        public FileSubmitController(IFileStorageFactory fileStorageFactory, ITraceManager traceManager, IUserContextProvider userContext, IJournalService journalService, IAuditService auditService, IFileSubmitService fileSubmitService, IFileTypeService fileTypeService)
        {
            _logger = traceManager.WebAppComponent;
            _fileStorageFactory = fileStorageFactory;
            _userContext = userContext;
            _journalService = journalService;
            _auditService = auditService;
            _fileSubmitService = fileSubmitService;
            _fileTypeService = fileTypeService;
        }

        /// <summary>
        /// Reads the body as a string rather than binding a model, so an empty body gets a 400
        /// before any JSON parsing. The cancellation token reaches only the storage existence check
        /// and the save to storage; the analysis submission is not given it.
        /// </summary>
        [Route("api/v1.0/filesubmit")]
        [HttpPost]
        public async Task<IHttpActionResult> FileSubmitAsync(CancellationToken ct)
        {
            // These are declared before the try so the catch can report whatever was reached. If
            // the failure comes before parsing, they stay Guid.Empty, empty and null, and
            // SerializeObject renders the null as "null".
            Guid corejobId = Guid.Empty;
            string fileName = string.Empty;
            Dictionary<string, string> requestProperties = null;
            try
            {
                var strResult = await Request.Content.ReadAsStringAsync();
                _logger.TraceInfo("Read content from request");
                if (string.IsNullOrEmpty(strResult))
                {
                    return BadRequest("Could not find content in the request.");
                }

                ServiceRequestMessage originalMessage = JsonConvert.DeserializeObject<ServiceRequestMessage>(strResult);

                // Health checks are answered before CheckExtendedProperties and before any storage
                // or journal work. A probe with HealthCheck set to true, in any letter case, gets
                // 200 Success without the other properties.
                if (originalMessage.ExtendedProperties.ContainsKey("HealthCheck")
                    && string.Equals(originalMessage.ExtendedProperties["HealthCheck"],
                                     "true",
                                     StringComparison.OrdinalIgnoreCase))
                {
                    return Ok("Success");
                }

                var cph = new CloudCoreHelper();
                // The normalized dictionary replaces the message's own, so requestProperties and
                // the audit copy made on success read the same object.
                originalMessage.ExtendedProperties = cph.CheckExtendedProperties(originalMessage.ExtendedProperties);

                requestProperties = originalMessage.ExtendedProperties;
                if (requestProperties == null || requestProperties.Count == 0)
                {
                    _logger.TraceError("Could not find extended properties in the request content.");
                    // The correlation id is not parsed yet at this point, so this journal entry is
                    // written under Guid.Empty.
                    _journalService.WriteJournalEntryAsync(_logger, corejobId, "Analysis", "Analysis", "Extended properties not found.", EntryType.Error);

                    return BadRequest("Could not find extended properties in the request content.");
                }

                // A missing FileName key makes the indexer throw, which the catch turns into a 500
                // rather than a 400.
                fileName = requestProperties["FileName"];
                // Only the text before the first '@' is converted. For a correlation id of the
                // form "<guid>@<suffix>", the guid part becomes the core job id; an id with no '@'
                // is converted whole.
                corejobId = originalMessage.CorrelationId.Split('@')[0].ConvertToGuid();

                JobQueueInfo jobInfo = GetJobQueueInfo(corejobId, requestProperties, originalMessage);
                FileQueueInfo fileInfo = GetFileQueueInfo(fileName, requestProperties);

                _logger.TraceInfo($"Getting file from Storage, file location : {fileInfo.FileLocation}, core job Id : {corejobId}");

                bool isStoredFileExist = await _fileStorageFactory.GetFileStorageProvider(_userContext.CurrentTenant).FileExistsAsync(fileInfo.FileLocation, ct);

                if (!isStoredFileExist)
                {
                    // Blanking the serialized user context keeps it out of the job JSON written
                    // into the log message below.
                    jobInfo.UserContext = "";

                    string message = $"File doesn't exists on storage location, File Properties: {JsonConvert.SerializeObject(fileInfo)}, Job Properties: {JsonConvert.SerializeObject(jobInfo)}";
                    Logger.Instance.Error(message);
                    _logger.TraceError(message);

                    // A missing file is answered with 200 and the message text, not an error
                    // status. Nothing is submitted, journaled or audited.
                    return Ok(message);
                }

                _logger.TraceInfo($"file exists on Storage, file location : {fileInfo.FileLocation}, core job Id : {corejobId}");

                // Saving to storage, the success journal entry and the audit entry all depend on
                // the submission returning true. A false result yields a 500 with an error journal
                // entry.
                if (await _fileSubmitService.SubmitFileForAnalysisAsync(jobInfo, fileInfo))
                {
                    bool isHssEnabled = SettingHelper.GetSettingValue("IsHssEnabled").ConvertToBoolean();
                    // The setting is read on every request. The file is saved only when the
                    // setting is enabled and the job is not a system test job for this tenant, job
                    // id and file name.
                    if (isHssEnabled && !_fileSubmitService.IsSystemTestJob(jobInfo.TenantJobId, fileInfo.FileName, jobInfo.Tenant))
                    {
                        // An unsupported extension only skips the save and is logged. The request
                        // still goes on to the journal, the audit and the Success response.
                        if (_fileTypeService.IsSupportedFileType(fileInfo.FileExtention))
                        {
                            await _fileSubmitService.SaveFileToStorageAsync(jobInfo, fileInfo, ct);
                        }
                        else
                        {
                            string message = $"File {fileInfo.FileId} could not stored on storage location due to unsupported file type '{fileInfo.FileExtention}'. JobId: {jobInfo.TenantJobId}";
                            Logger.Instance.Debug(message);
                            _logger.TraceInfo(message);
                        }
                    }
                    _journalService.WriteJournalEntryAsync(_logger, corejobId, "Analysis", "Analysis", $"File '{fileInfo.FileId}' is submitted for analysis.", EntryType.Info);

                    // The copy leaves the request dictionary unchanged while adding Reason. The
                    // initializer uses Add, so a request that already carries a Reason key throws
                    // here and lands in the catch, after the submission has happened.
                    var additionalProperties = new Dictionary<string, string>(originalMessage.ExtendedProperties) { { "Reason", "analysis" } };
                    _auditService.WriteAuditEntry(additionalProperties, "File", "File", "Submitted",
                        WellKnownAuditId.FileSubmitId);
                }
                else
                {
                    _journalService.WriteJournalEntryAsync(_logger, corejobId, "Analysis", "Analysis", $"Error while submitting File '{fileInfo.FileId}' for analysis.", EntryType.Error);
                    return InternalServerError(new Exception($"Error while submitting File '{fileInfo.FileId}' for analysis."));
                }

                return Ok("Success");
            }
            catch (Exception ex)
            {
                // The original exception is kept as the inner exception, and the wrapper adds the
                // file name, core job id and request properties. The same wrapper is traced,
                // logged and returned in the 500.
                var exp = new Exception($"Error in submitting file for analysis, file: {fileName}, Core Job Id: {corejobId}, Request Properties: {JsonConvert.SerializeObject(requestProperties)}", ex);
                _logger.TraceError(exp);
                Logger.Instance.Error(exp);
                _journalService.WriteJournalEntryAsync(_logger, corejobId, "Analysis", "Analysis", "Error in submitting file for analysis", EntryType.Error);

                return InternalServerError(exp);
            }
        }

        [Route("api/v1.0/discovermanifest")]
        [HttpPost]
        public async Task<IHttpActionResult> DiscoverManifest()
        {
            Guid corejobId = Guid.Empty;
            try
            {
                var strResult = await Request.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (string.IsNullOrEmpty(strResult))
                {
                    return BadRequest("Could not find content in the request.");
                }

                ServiceRequestMessage originalMessage = Newtonsoft.Json.JsonConvert.DeserializeObject<ServiceRequestMessage>(strResult);

                if (originalMessage.ExtendedProperties.ContainsKey("HealthCheck")
                    && string.Equals(originalMessage.ExtendedProperties["HealthCheck"],
                                     "true",
                                     StringComparison.OrdinalIgnoreCase))
                {
                    return Ok("Success");
                }

                var cph = new CloudCoreHelper();
                originalMessage.ExtendedProperties = cph.CheckExtendedProperties(originalMessage.ExtendedProperties);

                var requestProperties = originalMessage.ExtendedProperties;
                string correlationId = originalMessage.CorrelationId;
                // This is parsed before the properties check, so even that error journal entry
                // carries the core job id. As in FileSubmitAsync, only the text before the first
                // '@' is converted.
                corejobId = correlationId.Split('@')[0].ConvertToGuid();

                if ((requestProperties == null) || (requestProperties.Count == 0))
                {
                    _journalService.WriteJournalEntryAsync(_logger, corejobId, "Analysis", "Analysis", "Extended properties not found.", EntryType.Error);

                    return BadRequest("Could not find extended properties in the request content.");
                }
                string replyQueue = originalMessage.ReplyQueue;

                // A request without CAJobID first gets a tenant job created from its JobID. The
                // new id is written back into the same dictionary, so the manifest submission and
                // the audit copy built from ExtendedProperties both see it.
                if (!requestProperties.ContainsKey("CAJobID"))
                {
                    var service = new FileAnalysisService();
                    var jobId = service.SubmitTenantJob(_userContext.CurrentTenant,
                                                        2,
                                                        requestProperties["JobID"].ConvertToString());
                    requestProperties["CAJobID"] = jobId.ConvertToString();
                }

                // Submission is synchronous and returns no result to check. Only an exception
                // prevents the journal and audit entries that follow.
                SubmitJobForManifestDiscovery(requestProperties,
                                              replyQueue,
                                              correlationId,
                                              corejobId,
                                              _userContext);

                _journalService.WriteJournalEntryAsync(_logger, corejobId, "Analysis", "Analysis", $"Job '{requestProperties["JobID"].ConvertToString()}' is submitted for analysis.", EntryType.Info);

                var additionalProperties = new Dictionary<string, string>(originalMessage.ExtendedProperties);
                // As in FileSubmitAsync, an existing Reason key makes Add throw after the job was
                // already submitted.
                additionalProperties.Add("Reason", "analysis");
                _auditService.WriteAuditEntry(additionalProperties, "ManifestFile", "ManifestFile",
                    "Submitted", WellKnownAuditId.DiscoverManifest);

                return Ok("Success");
            }
            catch (Exception ex)
            {
                // Unlike the file-submit path, the exception is logged and returned unwrapped,
                // without the request properties.
                _logger.TraceError(ex);
                Logger.Instance.Error(ex);
                _journalService.WriteJournalEntryAsync(_logger, corejobId, "Analysis", "Analysis", "Error in submitting job for analysis", EntryType.Error);

                return InternalServerError(ex);
            }
        }

        /// <summary>
        /// Flattens the request into the custom message fields of a DiscoverManifest support job.
        /// JobID, Profile, ManifestFileLocation and CAJobID must be present as keys or indexing
        /// throws. CAJobId and ProfileId are always sent. The other fields are added only when
        /// non-blank or, for ConnectionID and ImpersonateUserID, only when the key exists.
        /// </summary>
        private void SubmitJobForManifestDiscovery(
       IDictionary<string, string> requestProperties,
       string replyQueue,
       string correlationId,
       Guid corejobId,
       IUserContextProvider userContext)
        {
            var analysisService = new SupportJobService();
            // The whole user context provider is serialized to JSON and travels in the UserContext
            // field, while the tenant name is passed to SubmitJob separately.
            var userContextProvider = JsonConvert.SerializeObject(userContext);
            var tenantName = userContext.CurrentTenant;
            var jobId = requestProperties["JobID"].ConvertToString();
            var profileId = requestProperties["Profile"].ConvertToString();
            var manifestFileLocation = requestProperties["ManifestFileLocation"];
            var caJobId = requestProperties["CAJobID"].ConvertToGuid();

            var customMessageFields = new Dictionary<string, string>
                                      {
                                          { CustomFields.CAJobId.ToString(), caJobId.ConvertToString() },
                                          {CustomFields.ProfileId.ToString(), profileId }
                                      };
            if (!string.IsNullOrWhiteSpace(jobId))
            {
                customMessageFields.Add(CustomFields.JobID.ToString(), jobId);
            }
            if (!string.IsNullOrWhiteSpace(manifestFileLocation))
            {
                customMessageFields.Add(CustomFields.FileLocation.ToString(), manifestFileLocation);
            }
            if (!string.IsNullOrWhiteSpace(correlationId))
            {
                customMessageFields.Add(CustomFields.CorrelationID.ToString(), correlationId);
            }
            if (!string.IsNullOrWhiteSpace(replyQueue))
            {
                customMessageFields.Add(CustomFields.ReplyQueue.ToString(), replyQueue);
            }
            if (!string.IsNullOrEmpty(userContextProvider))
            {
                customMessageFields.Add(CustomFields.UserContext.ToString(), userContextProvider);
            }

            if (requestProperties.ContainsKey("ConnectionID"))
            {
                customMessageFields.Add(CustomFields.ConnectionId.ToString(), requestProperties["ConnectionID"].ConvertToString());
            }

            if (requestProperties.ContainsKey("ImpersonateUserID"))
            {
                customMessageFields.Add(CustomFields.ImpersonateUserId.ToString(), requestProperties["ImpersonateUserID"].ConvertToString());
            }
            // Lease expiry defaults to two hours after the current UTC time, the same rule as
            // GetJobQueueInfo. A request handled at 10:00 UTC without LeaseExpiry expires at 12:00
            // UTC.
            DateTime? expirationTime = requestProperties.ContainsKey("LeaseExpiry") ?
                    requestProperties["LeaseExpiry"].ConvertToDateTime() :
                    DateTime.UtcNow.AddHours(2);

            analysisService.SubmitJob(JobCode.DiscoverManifest, customMessageFields, expirationTime, caJobId.ConvertToString(), tenantName, corejobId);
        }

        /// <summary>
        /// Builds the per-file queue record from the request and the current user context. Profile,
        /// FileID and FileLocation are required keys. When their keys are absent, CAJobID falls
        /// back to Guid.Empty, ConnectionId to null and ImpersonateUserId to an empty string.
        /// </summary>
        private FileQueueInfo GetFileQueueInfo(string fileName, IDictionary<string, string> requestProperties)
        {
            var fileInfo = new FileQueueInfo
            {
                CaJobId = requestProperties.ContainsKey("CAJobID") ? requestProperties["CAJobID"].ConvertToGuid() : Guid.Empty,
                FileName = fileName,
                ProfileId = requestProperties["Profile"].ConvertToInt32(),
                TenantFileId = requestProperties["FileID"],
                Username = _userContext.UserName,
                FileLocation = requestProperties["FileLocation"],
                Tenant = _userContext.CurrentTenant,
                ConnectionId = requestProperties.ContainsKey("ConnectionID") ? (Guid?)requestProperties["ConnectionID"].ConvertToGuid() : null,
                ImpersonateUserId = requestProperties.ContainsKey("ImpersonateUserID") ? requestProperties["ImpersonateUserID"].ConvertToString() : string.Empty,
            };
            return fileInfo;
        }

        /// <summary>
        /// Builds the single-file job record. JobID is required, and the user context is stored as
        /// JSON.
        /// </summary>
        private JobQueueInfo GetJobQueueInfo(Guid corejobId, IDictionary<string, string> requestProperties, ServiceRequestMessage originalMessage)
        {
            var jobInfo = new JobQueueInfo
            {
                Tenant = _userContext.CurrentTenant,
                JobType = AnalysisJobType.SingleFile,
                CorrelationId = originalMessage.CorrelationId,
                ReplyQueue = originalMessage.ReplyQueue,
                UserContext = JsonConvert.SerializeObject(_userContext),
                CoreJobId = corejobId,
                TenantJobId = requestProperties["JobID"],
                LeaseExpiryDate = requestProperties.ContainsKey("LeaseExpiry") ?
                    requestProperties["LeaseExpiry"].ConvertToDateTime() :
                    DateTime.UtcNow.AddHours(2)
            };
            return jobInfo;
        }


    }
}
