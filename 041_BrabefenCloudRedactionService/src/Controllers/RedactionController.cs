/*
 * Serves a POST that redacts the words of a wishlist from a stored file and returns the result as
 * a download. The request is audited as started, validated, and then looked up in the results
 * service to get the file type and storage id. The extension picks a redaction command; the file
 * is fetched from hierarchical storage, made seekable and redacted into a temporary stream that
 * becomes the response body. Each exit writes a completed or completed-with-error audit, though
 * audits are sent only in cloud mode. The structs at the end hold the audit action text, metric
 * GUID strings and property keys.
 */
namespace Brabefen.Cloud.RedactionService.Controllers
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.Diagnostics.CodeAnalysis;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Web.Http;
    using Microsoft.AspNet.OData;
    using Microsoft.AspNet.OData.Routing;
    using Brabefen.Cloud.Core.Server.Interfaces;
    using Brabefen.Cloud.Core.Server.Utilities;
    using TempStream = Brabefen.Cloud.Streams.TempStream;
    using Brabefen.Cloud.HierarchicalStorage.Client.Contracts;
    using Brabefen.ContentAnalysis.ResultsService.Client.Contracts;
    using Brabefen.Cloud.RedactionService.Models;
    using Brabefen.Cloud.Redaction.Contracts;
    using Brabefen.Cloud.Redaction.Contracts.Interfaces;
    using Brabefen.Cloud.Redaction.Unity;
    using System.Net.Http.Headers;
    using System.Security.Claims;
    using Brabefen.Cloud.Audit.Client;

    /// <summary>
    /// Redaction controller to handle redaction API
    /// </summary>
    [SuppressMessage("Sonar Bug", "S3216:\"ConfigureAwait(false)\" should be used", Justification = "Cannot use ConfigureAwait in controller method ", Scope = "type", Target = "~T:Brabefen.Cloud.RedactionService.Controllers.RedactionController")]
    public class RedactionController : ODataController
    {
        /// <summary>
        /// Traces from this controller go to the trace manager's FileStorageComponent source.
        /// </summary>
        private readonly ITraceEventProvider _logger;
        private readonly IHierarchicalStorageServiceClient _hierarchicalStorageServiceClient;
        private readonly Brabefen.ContentAnalysis.ResultsService.Client.Contracts.IResultsServiceClient _resultServiceClient;
        private readonly Brabefen.Cloud.Audit.Client.IAuditServiceClient _auditServiceClient;
        private readonly IUserContextProvider _userContextProvider;

        /// <summary>
        /// default constructor to initialize different client required for redaction action
        /// </summary>
        /// <param name="traceManager">The objects of trace manager to handle trace of controller</param>
        /// <param name="hierarchicalStorageServiceClient">The object of hierarchical storage service client</param>
        /// <param name="resultServiceClient">The object of result service client</param>
        /// <param name="auditServiceClient">The object of audit service client</param>
        /// <param name="userContextProvider">The object of user context provider to identify active user in the system</param>
        public RedactionController(ITraceManager traceManager, IHierarchicalStorageServiceClient hierarchicalStorageServiceClient,
            Brabefen.ContentAnalysis.ResultsService.Client.Contracts.IResultsServiceClient resultServiceClient, Brabefen.Cloud.Audit.Client.IAuditServiceClient auditServiceClient,
            IUserContextProvider userContextProvider)
        {
            _logger = traceManager.FileStorageComponent;
            _hierarchicalStorageServiceClient = hierarchicalStorageServiceClient;
            _resultServiceClient = resultServiceClient;
            _auditServiceClient = auditServiceClient;
            _userContextProvider = userContextProvider;
        }

        /// <summary>
        /// Redacts the words of the wishlist in the file stored for the given file id and returns the redacted file.
        /// </summary>
        /// <param name="parameters">The file id and the redaction options</param>
        /// <param name="cancellationToken">The cancellation token</param>
        [HttpPost]
        [ODataRoute("Redaction")]
        public async Task<HttpResponseMessage> Post([FromBody] RedactionDto parameters, CancellationToken cancellationToken)
        {
            // The start event is sent before validation, so a rejected request still records a
            // start event followed by an error event.
            await AuditRedactionAsync(parameters.FileId, WellKnownAuditAction.RedactionStarted, WellKnownAuditId.RedactionStarted, cancellationToken);

            // A null result means every check passed; otherwise the ready-made 400 response is
            // returned unchanged.
            var invalidResponse = await ValidateParametersAsync(parameters, cancellationToken);
            if (invalidResponse != null)
            {
                return invalidResponse;
            }

            var fileInfo = await _resultServiceClient.GetRetentionInfoAsync(parameters.FileId, cancellationToken);
            // The stored type's leading dots are trimmed, so ".pdf" becomes "pdf"; a missing
            // record or type gives an empty extension.
            var extension = (fileInfo?.FileType ?? string.Empty).TrimStart('.');
            var options = new RedactionCommandOptions(parameters.Wishlist, parameters.Color, parameters.Character, parameters.CanCleanAuthorship, parameters.CanRedactChildFiles);
            // The resolver returns null for an extension it cannot handle, which becomes a 400
            // naming the extension.
            var command = CommandResolver.GetCommand(extension, options, _logger, cancellationToken);
            if (command == null)
            {
                return await InvalidRequestParametersAsync(parameters.FileId, HttpStatusCode.BadRequest, $"Unsupported file type '{extension}'", cancellationToken);
            }

            // The response content takes ownership of this stream and reads it after the method
            // returns, so it is disposed here only on the failure paths.
            var redactedStream = new TempStream(4194304);
            try
            {
                // The using block disposes the seekable stream as soon as redaction finishes,
                // before the response is built.
                using (var fileStream = WrapToSeekableStream(await _hierarchicalStorageServiceClient.GetFileAsync(fileInfo.StorageId, cancellationToken)))
                {
                    // Reads the source file and writes the redacted copy into redactedStream.
                    command.Redaction(fileStream, redactedStream);
                }
            }
            catch (PasswordProtectedException)
            {
                // A password-protected file is reported to the caller as a 400 with an error audit
                // rather than as a server error.
                redactedStream.Dispose();
                return await InvalidRequestParametersAsync(parameters.FileId, HttpStatusCode.BadRequest, "The file is password protected", cancellationToken);
            }
            catch (Exception exception)
            {
                // Any other failure is traced and audited, then rethrown with its stack intact so
                // Web API's exception handler builds the response.
                redactedStream.Dispose();
                _logger.TraceError(exception);
                await AuditRedactionAsync(parameters.FileId, WellKnownAuditAction.RedactionCompletedWithError, WellKnownAuditId.RedactionCompletedWithError, cancellationToken);
                throw;
            }

            await AuditRedactionAsync(parameters.FileId, WellKnownAuditAction.RedactionCompleted, WellKnownAuditId.RedactionCompleted, cancellationToken);

            // Redaction leaves the position at the end, and StreamContent reads from the current
            // position, so the stream is rewound first.
            redactedStream.Seek(0, SeekOrigin.Begin);
            var response = Request.CreateResponse(HttpStatusCode.OK);
            response.Content = new StreamContent(redactedStream);
            response.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            // The download is named from the file id and extension, for example id 42 and "pdf"
            // give "42.pdf".
            response.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment") { FileName = $"{parameters.FileId}.{extension}" };
            return response;
        }

        /// <summary>
        /// Checks run in order and the first failure wins: an empty wishlist (Error-7), then a
        /// character that is a letter, digit or whitespace (Error-4), then a color name that is not
        /// a known color (Error-5). For example, '*' passes while 'a' or ' ' is rejected.
        /// </summary>
        private async Task<HttpResponseMessage> ValidateParametersAsync(RedactionDto parameters, CancellationToken cancellationToken)
        {
            if (!parameters.Wishlist.Any())
            {
                return await InvalidRequestParametersAsync(parameters.FileId, HttpStatusCode.BadRequest, "Error-7 Wishlist should not be empty", cancellationToken);
            }

            if (parameters.Character.HasValue)
            {
                if (Char.IsLetterOrDigit(parameters.Character.Value) ||
                    Char.IsWhiteSpace(parameters.Character.Value))
                {
                    return await InvalidRequestParametersAsync(parameters.FileId, HttpStatusCode.BadRequest, "Error-4 Unsupported character. Please use special characters like '*/#/@'", cancellationToken);
                }
            }

            // An empty or whitespace color skips the color check, so the redaction command
            // receives it unvalidated.
            if (!string.IsNullOrWhiteSpace(parameters.Color))
            {
                // Color.FromName returns a Color for any text, so IsKnownColor is what tells
                // "Blue" (accepted) from "Bluish" (rejected).
                var knownColor = Color.FromName(parameters.Color);
                if (!knownColor.IsKnownColor)
                {
                    return await InvalidRequestParametersAsync(parameters.FileId, HttpStatusCode.BadRequest, "Error-5 Unsupported color", cancellationToken);
                }
            }

            return null;
        }

        /// <summary>
        /// Every rejection records a completed-with-error audit before the response with the given
        /// status and message is built.
        /// </summary>
        private async Task<HttpResponseMessage> InvalidRequestParametersAsync(int fileId, HttpStatusCode httpStatusCode, string message, CancellationToken cancellationToken)
        {
            await AuditRedactionAsync(fileId, WellKnownAuditAction.RedactionCompletedWithError, WellKnownAuditId.RedactionCompletedWithError, cancellationToken)
                .ConfigureAwait(false);
            return Request.CreateResponse(httpStatusCode, message);
        }

        /// <summary>
        /// Seekable streams are used as they are; others are first copied in full into a temporary
        /// stream. In both cases the result is rewound to position 0 before it is returned.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        private Stream WrapToSeekableStream(Stream stream)
        {
            Stream toReturn;
            if (stream.CanSeek)
            {
                toReturn = stream;
            }
            else
            {
                toReturn = new TempStream(4194304);
                StreamHelper.CopyStreamData(this, stream, toReturn, null);
            }
            if (toReturn.Position != 0)
            {
                toReturn.Seek(0, SeekOrigin.Begin);
            }
            return toReturn;
        }

        /// <summary>
        /// Does nothing outside cloud mode. The actor, tenant, action and file id are written both
        /// as event fields and as entries in Properties.
        /// </summary>
        private async Task AuditRedactionAsync(int? entityName, string auditAction, string metricId, CancellationToken ct)
        {
            if (AppSettings.IsCloudMode())
            {
                // The metric id string is parsed as a GUID, so each WellKnownAuditId value must
                // stay valid GUID text or the audit throws before it is sent.
                var auditEvent = new AuditEventDTO
                {
                    Action = auditAction,
                    Actor = _userContextProvider.UserName,
                    FromTenant = _userContextProvider.CurrentTenant,
                    Entity = WellKnownAuditEntity.Entity,
                    EntityName = Convert.ToString(entityName),
                    MetricId = new Guid(metricId),
                    EntitySnapshot = String.Empty
                };
                auditEvent.Properties.Add(WellKnowAuditProperties.Action, auditAction);
                auditEvent.Properties.Add(WellKnowAuditProperties.Actor, _userContextProvider.UserName);
                auditEvent.Properties.Add(WellKnowAuditProperties.FileId, Convert.ToString(entityName));
                auditEvent.Properties.Add(WellKnowAuditProperties.FromTenant, _userContextProvider.CurrentTenant);

                await _auditServiceClient.SendAuditEventAsync(auditEvent, ct);
            }
        }
    }
}

namespace Brabefen.Cloud.RedactionService
{
    /// <summary>
    /// Identity of this application
    /// </summary>
    public struct Application
    {
        public const string AppId = "00000000-0000-0000-0000-000000000000";
        public const string AppName = "Redaction Service";
    }

    /// <summary>
    /// Information known about the Redaction Audit Event. 
    /// </summary>
    public struct WellKnownAuditEntity
    {
        public const string Entity = "File";
    }

    /// <summary>
    /// Information known about the Redaction Audit Event. 
    /// </summary>
    public struct WellKnownAuditAction
    {
        /// <summary>
        /// Each action text is used both as the event's Action and as its Action property.
        /// </summary>
        public const string RedactionStarted = "Redaction started";
        public const string RedactionCompleted = "Redaction completed";
        public const string RedactionCompletedWithError = "Redaction completed with error";
    }

    /// <summary>
    /// Information known about the Redaction Audit Event. 
    /// </summary>
    public struct WellKnownAuditId
    {
        public const string RedactionStarted = "9861C432-5B41-472C-8BAD-8634E8921F34";
        public const string RedactionCompleted = "9E2F8699-5CA5-4408-8D57-F1D6B31A9FB8";
        public const string RedactionCompletedWithError = "4C5093ED-387E-433F-B05D-089AAE14DD3A";
    }
    /// <summary>
    /// Information known about the Redaction Audit Event.
    /// </summary>
    /// <remarks>
    /// For cloud mode.
    /// </remarks>
    public struct WellKnowAuditProperties
    {
        /// <summary>
        /// Keys of the Properties entries added to each audit event in cloud mode.
        /// </summary>
        public const string Action = "Action";
        public const string Actor = "Actor";
        public const string FileId = "FileId";
        public const string FromTenant = "FromTenant";
    }
}
