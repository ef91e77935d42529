/*
 * Records audit events for the current user through an audit service client. WriteAuditEntryAsync
 * builds the event from the user context that the core service factory supplies, then awaits the
 * send. WriteAuditEntry does nothing outside cloud mode. In cloud mode it starts that same path on
 * the thread pool without waiting, so callers never see its failures; those are only written to
 * the trace log.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Brabefen.Cloud.Core.Server.Interfaces;
using System;
using Newtonsoft.Json;
using System.Threading;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Audit.Client;
using Brabefen.ContentAnalysis.Utility;

namespace Brabefen.ContentAnalysis.CloudHelper
{
    public class AuditService : Common.IAuditService
    {
        private readonly IAuditServiceClient _auditClient;
        private readonly ICoreServiceFactory _factory;
        private readonly ITraceEventProvider _logger;

        /// <summary>
        /// The factory and trace manager are checked for null, but the audit client is stored as
        /// given. The logger is taken once from the trace manager's web-app component.
        /// </summary>
        public AuditService(ICoreServiceFactory factory, ITraceManager traceManager, IAuditServiceClient auditClient)
        {
            Guard.ArgumentNotNull(factory, nameof(factory));
            Guard.ArgumentNotNull(traceManager, nameof(traceManager));

            _factory = factory;
            _logger = traceManager.WebAppComponent;
            _auditClient = auditClient;
        }

        /// <summary>
        /// Task to write the audit entry
        /// </summary>
        public void WriteAuditEntry(Dictionary<string, string> properties, string entityName, string entity, string auditAction, Guid auditEventId)
        {
            if (SettingHelper.IsCloudMode())
            {
                // The resulting task is not awaited, so this method returns before the event has
                // been sent.
                Task.Run(async () =>
                {
                    await WriteAuditEntryAsync(properties, entityName, entity, auditAction, auditEventId).ConfigureAwait(false);
                }, CancellationToken.None).ContinueWith(t =>
                {
                    if (t.IsFaulted)
                    {
                        // The properties are serialized into the message so a failed entry can be
                        // identified from the log alone.
                        _logger.TraceError(new Exception($"Error while submitting audit entry for properties {JsonConvert.SerializeObject(properties)}.", t.Exception));
                    }
                }, CancellationToken.None);
            }
        }

        public async Task WriteAuditEntryAsync(Dictionary<string, string> properties, string entityName, string entity, string auditAction,
            Guid auditEventId)
        {
            var uc = _factory.GetUserContextProvider();
            // EntitySnapshot is always sent empty, and the auditEventId is carried as the metric
            // id.
            var auditEvent = new AuditEventDTO
            {
                Action = auditAction,
                Actor = uc.UserName,
                FromTenant = uc.CurrentTenant,
                Entity = entity,
                EntityName = entityName,
                MetricId = auditEventId,
                EntitySnapshot = string.Empty,
                Properties = properties
            };

            await _auditClient.SendAuditEventAsync(auditEvent, CancellationToken.None).ConfigureAwait(false);
        }
    }
}
