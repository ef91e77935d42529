/*
 * Passes audit events to the injected audit service client. Nothing is changed or buffered on the
 * way, and the cancellation token is handed on unchanged.
 */
using System.Threading;
using System.Threading.Tasks;

using Brabefen.Cloud.Audit.Client;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
namespace Brabefen.Cloud.HierarchicalStorage.BusinessLayer.Services
{
    public class AuditService : IAuditService
    {
        private readonly IAuditServiceClient _auditServiceClient;

        public AuditService(IAuditServiceClient auditServiceClient)
        {
            _auditServiceClient = auditServiceClient;
        }

        public async Task SubmitAuditEventAsync(AuditEventDTO auditEventDto, CancellationToken cancellationToken)
        {
            // A null event is refused here, before the client is called.
            Guard.ArgumentNotNull(auditEventDto, nameof(auditEventDto));
            await _auditServiceClient.SendAuditEventAsync(auditEventDto, cancellationToken).ConfigureAwait(false);
        }
    }
}
