/*
 * Describes an activity lease on a job, keyed by CorrelationId; LeaseStart, Expiration and Expired
 * are read-only here, so only implementations set them.
 */
using System;

namespace Brabefen.Cloud.Client.Interfaces
{
    public interface IJobActivityLeaseDTO
    {
        String CorrelationId { get; set; }

        Guid JobId { get; set; }

        DateTime LeaseStart { get; }

        DateTime? Expiration { get; }

        Boolean Expired { get; }

        TimeSpan LeaseDuration { get; set; }

        String ActivityUrl { get; set; }
    }
}
