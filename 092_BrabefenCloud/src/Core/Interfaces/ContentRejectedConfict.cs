/*
 * Conflict describing rejected content: the location, its resource type, the ContentRejectedReason
 * and free-text detail.
 */
using Brabefen.Cloud.Platform.Contracts;

namespace Brabefen.Cloud.Core.Interfaces
{
    public class ContentRejectedConfict : CloudConfictException
    {
        public string LocationId { get; set; }
        public PlatformResourceType ResourceType { get; set; }
        public ContentRejectedReason Reason { get; set; }
        public string Detail { get; set; }
    }
}
