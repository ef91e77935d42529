/*
 * Sends one audit event, and the call can be cancelled.
 */
using System.Threading;
using System.Threading.Tasks;

using Brabefen.Cloud.Audit.Client;

namespace Brabefen.Cloud.HierarchicalStorage.BusinessLayer
{
    public interface IAuditService
    {
        Task SubmitAuditEventAsync(AuditEventDTO auditEventDto, CancellationToken cancellationToken);
    }
}
