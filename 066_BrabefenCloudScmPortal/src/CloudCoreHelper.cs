using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Brabefen.Cloud.Audit;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Web;
using Brabefen.ContentAnalysis.Utility;

namespace Brabefen.Cloud.Scm.Portal
{
    /// <summary>
    /// The portal's audit helpers; audit entries are written in cloud mode only (as 064's AuditService does).
    /// </summary>
    public static class CloudCoreHelper
    {
        public static bool IsOperator(ICoreServiceFactory factory) => ContentAnalysis.CloudHelper.CloudCoreHelper.IsOperator(factory);

        public static IAuditServiceClient GetAuditClient(this ICoreServiceFactory factory, IAuditServiceFactory auditFactory)
        {
            if (!SettingHelper.IsCloudMode())
            {
                return null;
            }

            var auditService = factory.GetServiceCatalogProvider().GetService("AuditService");
            return auditFactory.CreateAppClient(new Uri(auditService.Url), new Guid(SettingHelper.GetSettingValue("AppId")), new RequestHandler(),
                logger: factory.GetTraceEventProvider("WebAppComponent"));
        }

        public static void WriteAuditEntry(IAuditServiceClient auditClient, Dictionary<string, string> properties, ICoreServiceFactory factory,
            string entityName, string entity, string auditAction, Guid auditEventId)
        {
            if (auditClient == null)
            {
                return;
            }

            var auditEvent = AuditServiceClient.CreateAuditEvent(auditEventId, factory, auditAction, entityName, entity, properties);
            Task.Run(() => auditClient.SendAuditEventAsync(auditEvent)).ContinueWith(
                t => factory.GetTraceEventProvider("WebAppComponent").TraceError(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
