/*
 * Carries a rejected location, its reason and detail text to handlers. The constructor leaves
 * LocationId null. Result starts at 0, which matches no RejectedContentDisposition member until it
 * is set.
 */
using System;

namespace Brabefen.Cloud.Core.Interfaces
{
    public class ContentRejectionEventArgs : EventArgs
    {
        /// <summary>
        /// Construct a new event args to trigger ILocationAdapter's ContentRejectionOccurred event
        /// </summary>
        public ContentRejectionEventArgs(ILocation loc, ContentRejectedReason reason, string detail)
        {
            RejectedContent = loc;
            Reason = reason;
            Detail = detail;
        }

        public String LocationId { get; set; }
        public ILocation RejectedContent { get; set; }
        public ContentRejectedReason Reason { get; set; }
        public string Detail { get; set; }
        public RejectedContentDisposition Result { get; set; }
    }

}
