/*
 * Carries a hierarchical storage record in the service layer; AutoMapper turns it into the create
 * command and fills it from the business-layer interface.
 */
using System;

namespace Brabefen.Cloud.HierarchicalStorage.Service.Models
{
    public class HierarchicalStorageDto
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
        /// <summary>
        /// Holds whatever byte array is assigned; no length is checked here.
        /// </summary>
        public byte[] HashValue { get; set; }
        public string Tenant { get; set; }
        public DateTime? Created { get; set; }
        public DateTime? LastModified { get; set; }
    }
}
