using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Storage;
using System;

namespace Brabefen.Cloud.Core.Server.Models
{
    [SqlTable("CustomerFeedback")]
    public class CustomerFeedback : ITenantDataEntity
    {
        [SqlKey]
        public Guid Id { get; set; }


        /// <summary>
        /// The browser the user is using to access the customer's site.
        /// This will consist of a standard informational string as well as the browser version.
        /// </summary>
        public string Browser { get; set; }


        /// <summary>
        /// The URL of the tenant site the customer is currently at.
        /// </summary>
        public string Url { get; set; }


        /// <summary>
        /// Screenshot stored in a Base64EncodedString
        /// </summary>
        public string Screenshot { get; set; }


        /// <summary>
        /// The comments the user wish to send along with their feedback.
        /// </summary>
        public string Comments { get; set; }


        /// <summary>
        /// The tenant where the customer currently is.
        /// </summary>
        public string Tenant { get; set; }


        /// <summary>
        /// This is the actual tenant of the customer here in the cloud.
        /// </summary>
        public string FromTenant { get; set; }


        /// <summary>
        /// The username of the current user.
        /// </summary>
        public string Username { get; set; }


        /// <summary>
        /// True if the customer wished to provide positive feedback on the site.
        /// </summary>
        public bool PositiveFeedback { get; set; }

        public DateTime? Created { get; set; }


        [StorageIgnore]
        public DateTime? LastModified { get; set; }
    }
}
