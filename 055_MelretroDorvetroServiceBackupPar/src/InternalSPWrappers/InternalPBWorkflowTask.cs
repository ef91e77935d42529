using System;
using System.Collections;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers
{
    /// <summary>
    /// A task of a workflow: the task's own fields, its extended properties and its xml as the task list held it.
    /// </summary>
    [Serializable]
    internal sealed class InternalPBWorkflowTask : InternalPBSerializedObject
    {
        /// <summary>Values of the task's fields that its content type does not know ("magic" fields of the workflow).</summary>
        internal Hashtable CustomFields { get; private set; }
        internal Hashtable ExtendedProperties { get; private set; }
        internal string TaskXml { get; private set; }

        internal InternalPBWorkflowTask(Guid id) : this(id, null, null, null, null) { }

        internal InternalPBWorkflowTask(Guid id, string name, Hashtable customFields, Hashtable extendedProperties, string taskXml)
            : base(id, name)
        {
            CustomFields = customFields ?? new Hashtable();
            ExtendedProperties = extendedProperties ?? new Hashtable();
            TaskXml = taskXml;
        }
    }
}
