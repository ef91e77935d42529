// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;

namespace Microsoft.SharePoint.Workflow
{
    /// <summary>A workflow instance running on a list item. The stand-in has no workflow engine: an instance is
    /// a record of its start, with the tasks and history that code or a test adds.</summary>
    public class SPWorkflow
    {
        internal SPWorkflow(SPListItem item, SPWorkflowAssociation association)
        {
            InstanceId = Guid.NewGuid();
            ParentItem = item;
            ParentAssociation = association;
            Created = DateTime.Now;
        }

        public Guid InstanceId { get; private set; }
        public SPListItem ParentItem { get; private set; }
        public SPWorkflowAssociation ParentAssociation { get; private set; }
        public Guid AssociationId { get { return ParentAssociation.Id; } }
        public Guid TaskListId { get { return ParentAssociation.TaskListId; } }
        public Guid HistoryListId { get { return ParentAssociation.HistoryListId; } }
        public DateTime Created { get; private set; }
        public SPWorkflowTaskCollection Tasks { get; } = new SPWorkflowTaskCollection();

        /// <summary>The association's history list, in the item's web.</summary>
        public SPList HistoryList { get { return ParentItem.ParentList.ParentWeb.Lists.Find(l => l.ID == HistoryListId); } }
    }

    /// <summary>The workflows of one list item.</summary>
    public class SPWorkflowCollection : System.Collections.Generic.List<SPWorkflow>
    {
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<SPListItem, SPWorkflowCollection> s_itemWorkflows =
            new System.Runtime.CompilerServices.ConditionalWeakTable<SPListItem, SPWorkflowCollection>();

        /// <summary>The workflows of this item (for SPListItem.Workflows).</summary>
        internal static SPWorkflowCollection Of(SPListItem item) { return s_itemWorkflows.GetValue(item, i => new SPWorkflowCollection()); }

        /// <summary>The instance with this ID, or null.</summary>
        public SPWorkflow this[Guid instanceId] { get { return Find(w => w.InstanceId == instanceId); } }
    }

    /// <summary>Starts workflows in a site collection.</summary>
    public class SPWorkflowManager
    {
        /// <summary>Starts an instance of the association on the item and returns it.</summary>
        public SPWorkflow StartWorkflow(object context, SPWorkflowAssociation association, string eventData)
        {
            var item = context as SPListItem;
            if (item == null) throw new ArgumentException("Workflows are started on list items.", "context");
            if (association == null) throw new ArgumentNullException("association");
            if (!association.Enabled) throw new SPException("The workflow association " + association.Name + " is not enabled.");
            var workflow = new SPWorkflow(item, association);
            SPWorkflowCollection workflows = SPWorkflowCollection.Of(item);
            lock (workflows) workflows.Add(workflow);
            return workflow;
        }
    }
}
