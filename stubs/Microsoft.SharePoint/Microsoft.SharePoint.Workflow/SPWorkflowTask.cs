// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System.Collections;

namespace Microsoft.SharePoint.Workflow
{
    /// <summary>A workflow task: an item of a task list whose extended properties are kept beside its fields.</summary>
    public class SPWorkflowTask : SPListItem
    {
        internal SPWorkflowTask(SPList taskList) : base(taskList) { }

        private readonly Hashtable m_extendedProperties = new Hashtable();

        public static Hashtable GetExtendedPropertiesAsHashtable(SPListItem task)
        {
            var workflowTask = task as SPWorkflowTask;
            return workflowTask == null ? new Hashtable() : (Hashtable)workflowTask.m_extendedProperties.Clone();
        }

        /// <summary>Sets the task's extended properties: fields of the task list by that name, the rest kept as extended properties.</summary>
        public static bool AlterTask(SPListItem task, Hashtable htData, bool fSynchronous)
        {
            var workflowTask = task as SPWorkflowTask;
            foreach (DictionaryEntry entry in htData)
            {
                string name = (string)entry.Key;
                if (task.Fields.ContainsField(name)) task[name] = entry.Value;
                else if (workflowTask != null) workflowTask.m_extendedProperties[name] = entry.Value;
            }
            task.Update();
            return true;
        }
    }

    public class SPWorkflowTaskCollection : System.Collections.Generic.List<SPWorkflowTask>
    {
    }
}
