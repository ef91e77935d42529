using System;

namespace Brabefen.Cloud.HierarchicalStorage.Client.Contracts
{
    /// <summary>
    /// Hierarchical Storage data transfer object with metadata associated with each file object.
    /// </summary>
    public class HierarchicalStorageDto
    {
        #region Public Properties

        /// <summary>
        /// Unique file Guid.
        /// </summary>
        public Guid Id { get; set; }

        public Guid? ConnectionId { get; set; }

        public int ConnectionType { get; set; }

        /// <summary>
        /// Complete URL address pointing to the actual content.
        /// </summary>
        public string LocationId { get; set; }

        /// <summary>
        /// Actual file size, in bytes.
        /// </summary>
        public long FileSize { get; set; }

        /// <summary>
        /// Related to the associated stored job retention value.
        /// </summary>
        public DateTime? Retention { get; set; }

        /// <summary>
        /// Related to the self-storage job execution Guid.
        /// </summary>
        public Guid? JobId { get; set; }

        /// <summary>
        /// LastModifiedBy property in the associated file content.
        /// </summary>
        public string LastModifiedBy { get; set; }

        /// <summary>
        /// Application responsible for the file storage request.
        /// </summary>
        public Guid? AppId { get; set; }

        /// <summary>
        /// Stored bytes array (file) hash value.
        /// </summary>
        public byte[] HashValue { get; set; }

        /// <summary>
        /// Id or tenant name, when Hierarchical Storage is configured under multi-tenant mode.
        /// </summary>
        public string Tenant { get; set; }

        /// <summary>
        /// Creation date on Azure Storage blob.
        /// </summary>
        public DateTime? Created { get; set; }

        /// <summary>
        /// Last modified date from the related file.
        /// </summary>
        public DateTime? LastModified { get; set; }

        /// <summary>
        /// Impersonate ConnectionUserId
        /// </summary>
        public string ImpersonateUserId { get; set; }

        #endregion
    }
}
