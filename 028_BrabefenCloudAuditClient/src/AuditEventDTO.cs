 using System;
 using System.Collections.Generic;
 
 namespace Brabefen.Cloud.Audit.Client
 {
    public class AuditEventDTO
    {
        /// <summary>
        /// Event ID
        /// </summary>
        public Guid Id { get; set; }
        /// <summary>
        /// Event action.
        /// </summary>
        public string Action { get; set; }

        /// <summary>
        /// Actor Id
        /// </summary>
        public string Actor { get; set; }

        /// <summary>
        /// Collection Date and time.
        /// </summary>
        public DateTime CollectionDateTime { get; set; }

        /// <summary>
        /// Correlation Id.
        /// </summary>
        public string CorrelationId { get; set; }

        /// <summary>
        /// Metric Id.
        /// </summary>
        public Guid MetricId { get; set; }

        /// <summary>
        /// Event entity.
        /// </summary>
        public string Entity { get; set; }

        /// <summary>
        /// Event properties.
        /// </summary>
        public IDictionary<string, string> Properties { get; set; }

        /// <summary>
        ///Item name for which event is logged.
        /// </summary>
        public string EntityName { get; set; }

        /// <summary>
        /// Tenant name.
        /// </summary>
        public string FromTenant { get; set; }

        public string UserMessage { get; set; }

        public string EntitySnapshot { get; set; }

        public string Category { get; set; }

        public AuditEventDTO()
        {
            Properties = new Dictionary<string, string>();
            CollectionDateTime = System.DateTime.UtcNow;
        }
    }
}
