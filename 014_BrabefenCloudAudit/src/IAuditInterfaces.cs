using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Brabefen.Cloud.Client;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces;

namespace Brabefen.Cloud.Audit
{
    /// <summary>An audit event as the audit service stores it.</summary>
    public interface IAuditEventDTO
    {
        Guid Id { get; set; }
        Guid MetricId { get; set; }
        DateTime CollectionDateTime { get; set; }
        string CorrelationId { get; set; }
        string FromTenant { get; set; }
        string Actor { get; set; }
        string Action { get; set; }
        string EntityName { get; set; }
        string Entity { get; set; }
        string UserMessage { get; set; }
        ODataPropertyBag<string> Properties { get; set; }
        string EntitySnapshot { get; set; }
    }

    public interface IAuditServiceClient
    {
        Task SendAuditEventAsync(IAuditEventDTO dto);
    }

    /// <summary>Makes audit events and audit service clients.</summary>
    public interface IAuditServiceFactory
    {
        IAuditEventDTO CreateAuditEvent(Guid metricId, ICoreServiceFactory factory, string action = null, string entityName = null,
            string entity = null, Dictionary<string, string> props = null, string entitySnapshot = null);
        IAuditServiceClient CreateClient(IRequestConfig callContext, Guid appId, IClientSessionManager mgr, ITraceEventProvider logger = null);
        IAuditServiceClient CreateClient(Uri serviceUrl, Guid appId, Guid sessionId, IClientSessionManager mgr, ITraceEventProvider logger = null);
        IAuditServiceClient CreateClient(IRequestConfig callContext, Guid appId, IAuthenticationServiceClient authClient, ITraceEventProvider logger = null);
        IAuditServiceClient CreateClient(Uri serviceUrl, Guid appId, IAuthenticationServiceClient authClient, string thumbPrint = null, ITraceEventProvider logger = null);
        IAuditServiceClient CreateAppClient(IRequestConfig callContext, Guid appId, Guid sessionId, IAppLocalSessionManager mgr, ITraceEventProvider logger = null);
        IAuditServiceClient CreateAppClient(Uri serviceUrl, Guid appId, Guid sessionId, IAppLocalSessionManager sessionMgr, string thumbPrint = null, ITraceEventProvider logger = null);
        IAuditServiceClient CreateAppClient(Uri serviceUrl, Guid appId, IRequestHandler handler, string thumbPrint = null, ITraceEventProvider logger = null);
    }
}
