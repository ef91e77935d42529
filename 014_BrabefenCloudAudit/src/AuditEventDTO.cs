using System;
using System.Collections.Generic;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;

namespace Brabefen.Cloud.Audit
{
    /// <summary>
    /// Represents an audit event to send to the audit service
    /// </summary>
    public class AuditEventDTO : IAuditEventDTO
    {
        /// <summary>
        /// ctor
        /// </summary>
        public AuditEventDTO()
        {
            Id = Guid.Empty;
            MetricId = Guid.Empty;
            CollectionDateTime = DateTime.UtcNow;
            MetricId = Guid.Empty;
            Properties = new ODataPropertyBag<string>();
        }

        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="metricId">The id of the metric, stored in the global catalog, that this event will be associated with</param>
        /// <param name="factory">Service factory. Required so that the user context, correlation and tenant Ids can be retrieved from the appropriate places</param>
        /// <param name="action">Short, static description of the action being performed</param>
        /// <param name="entityName">Name of the object that is being affected</param>
        /// <param name="entity">Identifier of the object being affected</param>
        /// <param name="props">Dictionary of key/value pairs of extra properties</param>
        /// <param name="entitySnapshot">Serialized string of data about the entity pertinent to the audit event</param>
        public AuditEventDTO(Guid metricId, ICoreServiceFactory factory, string action = null, string entityName = null, string entity = null, Dictionary<string, string> props = null, string entitySnapshot = null)
        {
            Guard.ArgumentNotNull(factory, "factory");
            IUserContextProvider ctxProvider = factory.GetUserContextProvider();

            Id = Guid.Empty;
            Actor = ctxProvider.UserName;
            FromTenant = ctxProvider.CurrentTenant;
            CorrelationId = ctxProvider.CorrelationId;
            CollectionDateTime = DateTime.UtcNow;

            MetricId = metricId;
            Action = action;
            EntityName = entityName;
            Entity = entity;
            Properties = new ODataPropertyBag<string>(props);
            EntitySnapshot = entitySnapshot;
        }

        public AuditEventDTO(Guid metricId, string action, string entityName, string entity, string correlationId, string actor, Dictionary<string, string> props = null)
        {
            Id = Guid.Empty;
            Actor = actor;
            CorrelationId = correlationId;
            CollectionDateTime = DateTime.UtcNow;
            MetricId = metricId;
            Action = action;
            EntityName = entityName;
            Entity = entity;
            Properties = new ODataPropertyBag<string>(props);
            EntitySnapshot = null;
        }

        /// <summary>
        /// The id of the event
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// The id of the metric, stored in the global catalog, that this event should be associated with
        /// </summary>
        public Guid MetricId { get; set; }

        /// <summary>
        /// When the event occurred on the client
        /// </summary>
        public DateTime CollectionDateTime { get; set; }

        /// <summary>
        /// TracingId used to tie all events that occur to on a certain operation together
        /// </summary>
        public string CorrelationId { get; set; }

        /// <summary>
        /// Tenant calling service
        /// </summary>
        public string FromTenant { get; set; }

        /// <summary>
        /// Username of client calling service
        /// </summary>
        public string Actor { get; set; }

        /// <summary>
        /// Additional detail to differentiate between actions associated with same metric id
        /// </summary>
        public string Action { get; set; }

        /// <summary>
        /// Name of the object being acted upon. Useful in situations where the audit event could potentially apply to more than one type of entity. Optional.
        /// </summary>
        public string EntityName { get; set; }

        /// <summary>
        /// Identifier of the object that is being acted upon. Optional.
        /// </summary>
        public string Entity { get; set; }

        /// <summary>
        /// User facing message
        /// </summary>
        public string UserMessage { get; set; }

        public ODataPropertyBag<string> Properties { get; set; }

        public string EntitySnapshot { get; set; }
    }
}
