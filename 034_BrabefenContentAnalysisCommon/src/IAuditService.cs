/*
 * Writes one audit entry from a property map, an entity name, an entity, an action and an event
 * id, in either a blocking or a Task-returning form.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Brabefen.ContentAnalysis.Common
{
    public interface IAuditService
    {
        void WriteAuditEntry(Dictionary<string, string> properties, string entityName, string entity, string auditAction, Guid auditEventId);

        Task WriteAuditEntryAsync(Dictionary<string, string> properties, string entityName, string entity, string auditAction, Guid auditEventId);
    }
}
