/*
 * Holds string constants used by the controller's audit code. Application.AppName appears in the
 * audit-failure message. The action, entity and property-key strings are written into audit
 * events. WellKnownAuditId.FileSavedOnHierarchicalStorage is parsed into the event's MetricId
 * Guid. The structs only group const fields.
 */
namespace Brabefen.Cloud.HierarchicalStorage.Service
{
    internal struct Application
    {
        internal const string AppId = "225E3BE6-C7B9-4855-9D6C-C45A2A1EAF17";
        internal const string AppName = "Hierarchical Storage Service";
    }

    internal struct WellKnownAuditAction
    {
        internal const string Saved = "Saved";
    }

    internal struct WellKnownAuditEntity
    {
        internal const string Storage = "Storage";
    }

    /// <summary>
    /// The property keys match the names of the event fields whose values the controller copies
    /// into Properties.
    /// </summary>
    internal struct WellKnowAuditProperties
    {
        internal const string Action = "Action";
        internal const string Actor = "Actor";
        internal const string RetentionDate = "RetentionDate";
        internal const string FromTenant = "FromTenant";
    }

    internal struct WellKnownAuditId
    {
        internal const string FileSavedOnHierarchicalStorage = "14A998D6-2677-4758-A933-48E06E2081FD";
    }
}
