/*
 * Holds the input to AddAsync. AutoMapper copies these properties by name onto an
 * IHierarchicalStorage, and the tenant repository is picked from the user context, not from
 * Tenant.
 */
using System;

namespace Brabefen.Cloud.HierarchicalStorage.BusinessLayer.Commands
{
    public class CreateHierarchicalStorageCommand
    {
        public Guid Id { get; set; }
        public Guid? ConnectionId { get; set; }
        public string ImpersonateUserId { get; set; }
        public int ConnectionType { get; set; }
        public string LocationId { get; set; }
        public long FileSize { get; set; }
        public DateTime? Retention { get; set; }
        public Guid? JobId { get; set; }
        public string LastModifiedBy { get; set; }
        public Guid? AppId { get; set; }
        public byte[] HashValue { get; set; }
        public string Tenant { get; set; }
    }
}
