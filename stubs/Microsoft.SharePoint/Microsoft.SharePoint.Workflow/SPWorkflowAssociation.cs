// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;

namespace Microsoft.SharePoint.Workflow
{
    public class SPWorkflowAssociation
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool AllowAsyncManualStart { get; set; }
        public bool AllowManual { get; set; }
        public string AssociationData { get; set; }
        public int AutoCleanupDays { get; set; }
        public bool AutoStartChange { get; set; }
        public bool AutoStartCreate { get; set; }
        public SPWorkflowTemplate BaseTemplate { get; set; }
        public bool Enabled { get; set; }
        public string HistoryListTitle { get; set; }
        public bool LockItem { get; set; }
        public bool MarkedForDelete { get; set; }
        public SPBasePermissions PermissionsManual { get; set; }
        public string TaskListTitle { get; set; }
    }
}
