/*
 * Describes a stored-file entry as the repository keeps and returns it. Every property is
 * settable, so mapping and repositories can fill the entry after it is created.
 */
using System;

namespace Brabefen.Cloud.HierarchicalStorage.BusinessLayer.Interfaces
{
    public interface IHierarchicalStorage
    {
        Guid Id { get; set; }
        Guid? ConnectionId { get; set; }
        string ImpersonateUserId { get; set; }
        int ConnectionType { get; set; }
        string LocationId { get; set; }
        long FileSize { get; set; }
        DateTime? Retention { get; set; }
        Guid? JobId { get; set; }
        string LastModifiedBy { get; set; }
        Guid? AppId { get; set; }
        byte[] HashValue { get; set; }
        string Tenant { get; set; }
        /// <summary>
        /// No property in the command maps to Created or LastModified, so AddAsync does not set
        /// either one.
        /// </summary>
        DateTime? Created { get; set; }
        DateTime? LastModified { get; set; }
    }
}
