/*
 * Serializable snapshot of one list's settings and content, kept as plain auto-properties with no
 * logic. Scalar settings sit beside nested collections of content types, folders, items, fields,
 * role assignments, event receivers, workflow associations and views, so one instance carries the
 * whole list subtree. The parent web, root folder and alert template are held only as Guid values,
 * not as objects. Unlike the other concrete classes shown here, this one is not sealed.
 */
using System;
using System.Collections.Generic;

namespace UpgradeObjects.Internal;

[Serializable]
public class UpgradeInternalPBList : UpgradeInternalPBSerializedObject
{
    public string Title { get; set; }
    public bool AllowDeletion { get; set; }
    public bool AllowEveryoneViewItems { get; set; }
    public bool AllowMultiResponses { get; set; }
    public int AnonymousPermMask64 { get; set; }
    /// <summary>
    /// No initializer, so this and every other List property here starts as null until a caller
    /// assigns it, and readers must check before iterating.
    /// </summary>
    public List<UpgradeInternalPBContentType> ContentTypes { get; set; }
    public bool ContentTypesEnabled { get; set; }
    public Guid DefaultContentApprovalWorkflowId { get; set; }
    public int DefaultItemOpen { get; set; }
    public string Description { get; set; }
    public string Direction { get; set; }
    public int DraftVersionVisibility { get; set; }
    public string EmailAlias { get; set; }
    public bool EnableAssignToEmail { get; set; }
    public bool EnableAttachments { get; set; }
    public bool EnableDeployingList { get; set; }
    public bool EnableDeployWithDependentList { get; set; }
    public bool EnableFolderCreation { get; set; }
    public bool EnableMinorVersions { get; set; }
    public bool EnableModeration { get; set; }
    public bool EnableSchemaCaching { get; set; }
    public bool EnableSyndication { get; set; }
    public string EventSinkAssembly { get; set; }
    public string EventSinkClass { get; set; }
    public string EventSinkData { get; set; }
    public bool ForceCheckout { get; set; }
    public bool Hidden { get; set; }
    public bool IrmEnabled { get; set; }
    public bool IrmExpire { get; set; }
    public bool IrmReject { get; set; }
    public int MajorVersionLimit { get; set; }
    public int MajorWithMinorVersionsLimit { get; set; }
    public bool MultipleDataList { get; set; }
    public bool NoCrawl { get; set; }
    public bool OnQuickLaunch { get; set; }
    public bool Ordered { get; set; }
    public int ReadSecurity { get; set; }
    public bool RequestAccessEnabled { get; set; }
    public string SendToLocationName { get; set; }
    public string SendToLocationUrl { get; set; }
    public bool ShowUser { get; set; }
    public int WriteSecurity { get; set; }
    /// <summary>
    /// Folders and Items share the element type UpgradeInternalPBListItem, so which list an entry
    /// was added to is what places it in one or the other.
    /// </summary>
    public List<UpgradeInternalPBListItem> Folders { get; set; }
    public List<UpgradeInternalPBField> Fields { get; set; }
    public Guid ParentWeb { get; set; }
    public List<UpgradeInternalPBListItem> Items { get; set; }
    public int BaseType { get; set; }
    public int BaseTemplate { get; set; }
    public Guid TemplateFeatureId { get; set; }
    public bool EnableVersioning { get; set; }
    public Guid RootFolder { get; set; }
    /// <summary>
    /// HasUniqueRoleAssignments is set independently, and nothing here keeps it consistent with
    /// whether RoleAssignments is empty.
    /// </summary>
    public List<UpgradeInternalPBRoleAssignment> RoleAssignments { get; set; }
    public bool HasUniqueRoleAssignments { get; set; }
    public List<UpgradeInternalPBEventReceiverDefinition> EventReceivers { get; set; }
    public Guid AlertTemplate { get; set; }
    public List<UpgradeInternalPBWorkflowAssociation> WorkflowAssociations { get; set; }
    public string DocumentTemplateUrl { get; set; }
    public string RootFolderWebRelativeUrl { get; set; }
    public string RootFolderServerRelativeUrl { get; set; }
    public string ParentWebUrl { get; set; }
    public List<UpgradeInternalPBView> Views { get; set; }
}
