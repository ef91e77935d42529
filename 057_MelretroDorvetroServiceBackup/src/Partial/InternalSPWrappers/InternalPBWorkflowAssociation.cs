/*
 * Snapshot of a SharePoint workflow association for backup, built from a live
 * SPWorkflowAssociation or from an upgrade-format object. Both constructors pass id and name to
 * the InternalPBSerializedObject base, log a debug entry and copy the same fifteen settings. The
 * live constructor also records the task list id, history list id and creation time, and it
 * flattens the base workflow template into an id and a name.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;
using UpgradeObjects.Internal;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers
{
    [Serializable]
    internal sealed class InternalPBWorkflowAssociation : InternalPBSerializedObject
    {
        #region Properties

        internal Boolean AllowAsyncManualStart
        {
            get;
            private set;
        }
        internal Boolean AllowManual
        {
            get;
            private set;
        }
        internal String AssociationData
        {
            get;
            private set;
        }
        internal Int32 AutoCleanupDays
        {
            get;
            private set;
        }
        internal Boolean AutoStartChange
        {
            get;
            private set;
        }
        internal Boolean AutoStartCreate
        {
            get;
            private set;
        }
        internal Guid BaseTemplateGuid
        {
            get;
            private set;
        }
        internal String BaseTemplateName
        {
            get;
            private set;
        }
        internal String Description
        {
            get;
            private set;
        }
        internal Boolean Enabled
        {
            get;
            private set;
        }
        internal String HistoryListTitle
        {
            get;
            private set;
        }
        internal Boolean LockItem
        {
            get;
            private set;
        }
        internal Boolean MarkedForDelete
        {
            get;
            private set;
        }
        internal Int32 PermissionsManual
        {
            get;
            private set;
        }
        internal String TaskListTitle
        {
            get;
            private set;
        }
        #endregion

        /// <summary>
        /// Does not set TaskListId, HistoryListId or Created, so associations rebuilt from upgrade
        /// objects carry Guid.Empty, Guid.Empty and DateTime.MinValue. Only the list titles
        /// identify the task and history lists in that case.
        /// </summary>
        internal InternalPBWorkflowAssociation(UpgradeInternalPBWorkflowAssociation workflow) : base(workflow.Id, workflow.Name)
        {
            Melretro.Dorvetro.Shared.Logger.Instance.Debug(
				String.Format("Backup: Workflow association to workflow {0}", base.Name));

            AllowAsyncManualStart = workflow.AllowAsyncManualStart;
            AllowManual = workflow.AllowManual;
            AssociationData = workflow.AssociationData;
            AutoCleanupDays = workflow.AutoCleanupDays;
            AutoStartChange = workflow.AutoStartChange;
            AutoStartCreate = workflow.AutoStartCreate;
            BaseTemplateGuid = workflow.BaseTemplateGuid;
            BaseTemplateName = workflow.BaseTemplateName;
            Description = workflow.Description;
            Enabled = workflow.Enabled;
            HistoryListTitle = workflow.HistoryListTitle;
            LockItem = workflow.LockItem;
            MarkedForDelete = workflow.MarkedForDelete;
            PermissionsManual = workflow.PermissionsManual;
            TaskListTitle = workflow.TaskListTitle;
        }

        /// <summary>
        /// These three properties are set only by the SPWorkflowAssociation constructor.
        /// </summary>
        internal Guid TaskListId { get; private set; }

        internal Guid HistoryListId { get; private set; }

        internal DateTime Created { get; private set; }

        internal InternalPBWorkflowAssociation(SPWorkflowAssociation spWorkflow) : base(spWorkflow.Id, spWorkflow.Name)
        {
            TaskListId = spWorkflow.TaskListId;
            HistoryListId = spWorkflow.HistoryListId;
            Created = spWorkflow.Created;
            Melretro.Dorvetro.Shared.Logger.Instance.Debug(
				String.Format("Backup: Workflow association to workflow {0}", base.Name));

            AllowAsyncManualStart = spWorkflow.AllowAsyncManualStart;
            AllowManual = spWorkflow.AllowManual;
            AssociationData = spWorkflow.AssociationData;
            AutoCleanupDays = spWorkflow.AutoCleanupDays;
            AutoStartChange = spWorkflow.AutoStartChange;
            AutoStartCreate = spWorkflow.AutoStartCreate;
            // BaseTemplate is dereferenced for both id and name, so the association's base
            // template must be resolvable when this runs.
            BaseTemplateGuid = spWorkflow.BaseTemplate.Id;
            BaseTemplateName = spWorkflow.BaseTemplate.Name;
            Description = spWorkflow.Description;
            Enabled = spWorkflow.Enabled;
            HistoryListTitle = spWorkflow.HistoryListTitle;
            LockItem = spWorkflow.LockItem;
            MarkedForDelete = spWorkflow.MarkedForDelete;
            // PermissionsManual is narrowed to Int32 by an explicit cast; in the default unchecked
            // context, only the low 32 bits of the permission flags are kept.
            PermissionsManual = (Int32)spWorkflow.PermissionsManual;
            TaskListTitle = spWorkflow.TaskListTitle;
        }
    }
}
