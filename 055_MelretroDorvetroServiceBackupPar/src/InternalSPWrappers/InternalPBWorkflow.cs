using System;
using System.Collections.Generic;
using Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.IndexedCollections;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers
{
    /// <summary>
    /// A workflow that ran on a list item: the association and template it ran from, its tasks and the ids of its
    /// history items in the history list.
    /// </summary>
    [Serializable]
    internal sealed class InternalPBWorkflow : InternalPBSerializedObject
    {
        internal Guid BaseTemplateId { get; private set; }
        internal Guid AssociationId { get; private set; }
        internal Guid HistoryListId { get; private set; }
        internal Guid TaskListId { get; private set; }
        internal InternalPBWorkflowTaskList Tasks { get; private set; }
        internal InternalPBWorkflowModificationList Modifications { get; private set; }
        internal List<Guid> WorkflowHistoryItems { get; private set; }

        internal InternalPBWorkflow(Guid id) : this(id, null, Guid.Empty, Guid.Empty, Guid.Empty, Guid.Empty) { }

        internal InternalPBWorkflow(Guid instanceId, string name, Guid baseTemplateId, Guid associationId, Guid historyListId, Guid taskListId)
            : base(instanceId, name)
        {
            BaseTemplateId = baseTemplateId;
            AssociationId = associationId;
            HistoryListId = historyListId;
            TaskListId = taskListId;
            Tasks = new InternalPBWorkflowTaskList();
            Modifications = new InternalPBWorkflowModificationList();
            WorkflowHistoryItems = new List<Guid>();
        }

        /// <summary>
        /// A workflow of a list item as the backup finds it: its tasks and the items it wrote to its history list, in order.
        /// </summary>
        internal InternalPBWorkflow(SPWorkflow spWorkflow)
            : this(spWorkflow.InstanceId, spWorkflow.ParentAssociation.Name, spWorkflow.ParentAssociation.BaseId, spWorkflow.AssociationId,
                   spWorkflow.HistoryListId, spWorkflow.TaskListId)
        {
            foreach (SPWorkflowTask spTask in spWorkflow.Tasks)
            {
                Tasks.Add(new InternalPBWorkflowTask(spTask.UniqueId, spTask.DisplayName, null,
                                                     SPWorkflowTask.GetExtendedPropertiesAsHashtable(spTask), spTask.Xml));
            }

            SPList historyList = spWorkflow.HistoryList;
            if (historyList != null)
            {
                string instanceId = "{" + spWorkflow.InstanceId + "}";
                foreach (SPListItem historyItem in historyList.Items)
                {
                    if (string.Equals(Convert.ToString(historyItem["WorkflowInstance"]), instanceId, StringComparison.OrdinalIgnoreCase))
                        WorkflowHistoryItems.Add(historyItem.UniqueId);
                }
            }
        }
    }
}
