using System;
using System.Runtime.Serialization;
using Brabefen.Cloud.Client.Interfaces;

namespace Brabefen.Cloud.Client.Models
{
    /// <inheritdoc/>
    [DataContract]
    public class JobActivityLeaseDTO: IJobActivityLeaseDTO
    {
        /// <inheritdoc/>
        [IgnoreDataMember]
        public bool Expired => DateTime.UtcNow > this.Expiration;

        /// <inheritdoc/>
        [DataMember]
        public DateTime? Expiration { get; private set; }

        /// <inheritdoc/>
        [DataMember]
        public string CorrelationId { get; set; } = string.Empty;


        /// <inheritdoc/>
        [DataMember]
        public Guid JobId { get; set; } = Guid.Empty;

        /// <inheritdoc/>
        [DataMember]
        public DateTime LeaseStart { get; private set; } = DateTime.UtcNow;

        /// <inheritdoc/>
        [DataMember]
        public TimeSpan LeaseDuration { get; set; } = TimeSpan.Zero;

        /// <inheritdoc/>
        [DataMember]
        public string ActivityUrl { get; set; } = "https://example.com";
    }
}
