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

        // Added for the content backup provider.
        /// <summary>The ID of the template the association is based on.</summary>
        public Guid BaseId { get { return BaseTemplate == null ? Guid.Empty : BaseTemplate.Id; } }
        public DateTime Created { get; set; }
        public Guid TaskListId { get; set; }
        public Guid HistoryListId { get; set; }

        /// <summary>A new association of the template with a list, using these task and history lists; a list adds it.</summary>
        public static SPWorkflowAssociation CreateListAssociation(SPWorkflowTemplate baseTemplate, string name, SPList taskList, SPList historyList)
        {
            if (baseTemplate == null) throw new ArgumentNullException("baseTemplate");
            return new SPWorkflowAssociation
            {
                Id = Guid.NewGuid(), Name = name, BaseTemplate = baseTemplate, Enabled = true, AllowManual = true, Created = DateTime.Now,
                TaskListId = taskList == null ? Guid.Empty : taskList.ID, TaskListTitle = taskList == null ? null : taskList.Title,
                HistoryListId = historyList == null ? Guid.Empty : historyList.ID, HistoryListTitle = historyList == null ? null : historyList.Title,
            };
        }

        /// <summary>A new association of the template with a list content type; the content type adds it.</summary>
        public static SPWorkflowAssociation CreateListContentTypeAssociation(SPWorkflowTemplate baseTemplate, string name, SPList taskList, SPList historyList)
        {
            return CreateListAssociation(baseTemplate, name, taskList, historyList);
        }
    }
}
