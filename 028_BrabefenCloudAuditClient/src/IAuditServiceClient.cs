 using System.Threading;
 using System.Threading.Tasks;
 
 namespace Brabefen.Cloud.Audit.Client
 {
    public interface IAuditServiceClient
    {
        /// <summary>
        /// Sends the given audit event.
        /// </summary>
       Task SendAuditEventAsync(AuditEventDTO dto, CancellationToken cancellationToken);
     }

 }
