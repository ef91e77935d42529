/*
 * Serializable settings of one workflow association, stored as auto-properties. The base template
 * is kept as both BaseTemplateGuid and BaseTemplateName. The history and task lists are named by
 * title strings rather than Guids, and nothing here keeps the paired values in sync.
 */
using System;

namespace UpgradeObjects.Internal;

[Serializable]
public sealed class UpgradeInternalPBWorkflowAssociation : UpgradeInternalPBSerializedObject
{
    public bool AllowAsyncManualStart { get; set; }
    public bool AllowManual { get; set; }
    public string AssociationData { get; set; }
    public int AutoCleanupDays { get; set; }
    public bool AutoStartChange { get; set; }
    public bool AutoStartCreate { get; set; }
    public Guid BaseTemplateGuid { get; set; }
    public string BaseTemplateName { get; set; }
    public string Description { get; set; }
    public bool Enabled { get; set; }
    public string HistoryListTitle { get; set; }
    public bool LockItem { get; set; }
    public bool MarkedForDelete { get; set; }
    public int PermissionsManual { get; set; }
    public string TaskListTitle { get; set; }
}
