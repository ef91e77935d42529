/*
 * Turns one SharePoint list into a serializable snapshot for partial backup, built either from a
 * live SPList or from an UpgradeInternalPBList. Each constructor copies the list's settings and
 * wraps its fields, content types, views, event receivers and workflow associations; role
 * assignments are wrapped only when the list has unique ones. A ProcessFolderAndListItemHierarchy
 * overload must run after construction. It opens two compressed streams keyed by the list Id,
 * builds the root folder (which fills fileLocators) and writes each folder item and list item into
 * the object stream with BinaryFormatter, keeping one locator per object. The Get methods later
 * read those objects back through the locators, and listChanged and HighestListItemOrdinalId are
 * updated along the way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using Melretro.Dorvetro.Service.Backup.Partial.Backup;
using Melretro.Dorvetro.Service.Backup.Partial.Compression;
using Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.IndexedCollections;
using Melretro.Dorvetro.Shared;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Workflow;
using UpgradeObjects.Internal;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers
{
    /// <summary>
    ///  This is the serialization wrapper for Microsoft.SharePoint.SPList.
    ///  Only pertinent data is retrieved from the SPList.
    /// </summary>
    [Serializable]
    internal class InternalPBList : InternalPBFolderParent
    {
        private readonly Guid alertTemplate;
        private readonly bool allowDeletion;
        private readonly bool allowEveryoneViewItems;
        private readonly bool allowMultiResponses;
        private readonly SPBasePermissions anonymousPermMask64;
        private readonly SPListTemplateType baseTemplate;
        private readonly SPBaseType baseType;
        private readonly InternalPBContentTypeList contentTypes;
        private readonly bool contentTypesEnabled;
        private readonly Guid defaultContentApprovalWorkflowId;
        private readonly DefaultItemOpen defaultItemOpen;
        private readonly string description;
        private readonly string direction;
        private readonly string documentTemplateUrl;
        private readonly DraftVisibilityType draftVersionVisibility;
        private readonly string emailAlias;
        private readonly bool enableAssignToEmail;
        private readonly bool enableAttachments;
        private readonly bool enableDeployingList;
        private readonly bool enableDeployWithDependentList;
        private readonly bool enableFolderCreation;
        private readonly bool enableMinorVersions;
        private readonly bool enableModeration;
        private readonly bool enableSchemaCaching;
        private readonly bool enableSyndication;
        private readonly bool enableVersioning;
        private readonly string eventSinkAssembly;
        private readonly string eventSinkClass;
        private readonly string eventSinkData;
        private readonly InternalPBEventReceiverDefinitionList eventReceivers;
        private readonly InternalPBFieldList fields;
        /// <summary>
        /// Not readonly because they are assigned in ProcessFolderAndListItemHierarchy, not in a
        /// constructor; both stay null until that method has run.
        /// </summary>
        private InternalPBListItemLocatorList listItemFolderLocators;
        private InternalPBListItemLocatorList listItemLocators;
        /// <summary>
        /// Created empty here; the InternalPBFolder built in ProcessFolderAndListItemHierarchy
        /// receives this instance and adds the locators of the archived files to it.
        /// </summary>
        private readonly InternalPBFileLocatorList fileLocators = new InternalPBFileLocatorList();
        private readonly bool forceCheckout;
        private readonly bool hasUniqueRoleAssignments;
        private readonly bool hidden;
        private readonly bool irmEnabled;
        private readonly bool irmExpire;
        private readonly bool irmReject;
        private readonly int majorVersionLimit;
        private readonly int majorWithMinorVersionsLimit;
        private readonly bool multipleDataList;
        private readonly bool noCrawl;
        private readonly bool onQuickLaunch;
        private readonly bool ordered;
        /// <summary>
        /// The Id of the InternalPBWeb passed to the constructor, not a value read from the list.
        /// </summary>
        private readonly Guid parentWeb;
        private readonly int readSecurity;
        private readonly bool requestAccessEnabled;
        /// <summary>
        /// Null when the list inherits its permissions, because both constructors fill it only when
        /// hasUniqueRoleAssignments is true.
        /// </summary>
        private readonly List<InternalPBRoleAssignment> roleAssignments;
        /// <summary>
        /// Assigned by ProcessFolderAndListItemHierarchy; null on a snapshot that has only been
        /// constructed.
        /// </summary>
        private InternalPBFolder rootFolder;
        private readonly string sendToLocationName;
        private readonly string sendToLocationUrl;
        private readonly bool showUser;
        private readonly Guid templateFeatureId;
        private readonly InternalPBWorkflowAssociationList workflowAssociations;
        private readonly int writeSecurity;
        private readonly InternalPBViewList views;
        private readonly string rootFolderWebRelativeUrl;
        private readonly string rootFolderServerRelativeUrl;
        private readonly string parentWebUrl;

        /// <summary>
        /// Name is set by the base constructor from list.Title, so Title and Name always agree.
        /// </summary>
        internal string Title
        {
            get { return Name; }
        }

        internal bool AllowDeletion
        {
            get { return allowDeletion; }
        }

        internal bool AllowEveryoneViewItems
        {
            get { return allowEveryoneViewItems; }
        }

        internal bool AllowMultiResponses
        {
            get { return allowMultiResponses; }
        }

        internal SPBasePermissions AnonymousPermMask64
        {
            get { return anonymousPermMask64; }
        }

        internal InternalPBContentTypeList ContentTypes
        {
            get { return contentTypes; }
        }

        internal bool ContentTypesEnabled
        {
            get { return contentTypesEnabled; }
        }

        internal Guid DefaultContentApprovalWorkflowId
        {
            get { return defaultContentApprovalWorkflowId; }
        }

        internal DefaultItemOpen DefaultItemOpen
        {
            get { return defaultItemOpen; }
        }

        internal string Description
        {
            get { return description; }
        }

        internal string Direction
        {
            get { return direction; }
        }

        internal DraftVisibilityType DraftVersionVisibility
        {
            get { return draftVersionVisibility; }
        }

        internal string EmailAlias
        {
            get { return emailAlias; }
        }

        internal bool EnableAssignToEmail
        {
            get { return enableAssignToEmail; }
        }

        internal bool EnableAttachments
        {
            get { return enableAttachments; }
        }

        internal bool EnableDeployingList
        {
            get { return enableDeployingList; }
        }

        internal bool EnableDeployWithDependentList
        {
            get { return enableDeployWithDependentList; }
        }

        internal bool EnableFolderCreation
        {
            get { return enableFolderCreation; }
        }

        internal bool EnableMinorVersions
        {
            get { return enableMinorVersions; }
        }

        internal bool EnableModeration
        {
            get { return enableModeration; }
        }

        internal bool EnableSchemaCaching
        {
            get { return enableSchemaCaching; }
        }

        internal bool EnableSyndication
        {
            get { return enableSyndication; }
        }

        internal string EventSinkAssembly
        {
            get { return eventSinkAssembly; }
        }
        internal string EventSinkClass
        {
            get { return eventSinkClass; }
        }
        internal string EventSinkData
        {
            get { return eventSinkData; }
        }
        internal bool ForceCheckout
        {
            get { return forceCheckout; }
        }

        internal bool Hidden
        {
            get { return hidden; }
        }
        internal bool IrmEnabled
        {
            get { return irmEnabled; }
        }

        internal bool IrmExpire
        {
            get { return irmExpire; }
        }

        internal bool IrmReject
        {
            get { return irmReject; }
        }

        internal int MajorVersionLimit
        {
            get { return majorVersionLimit; }
        }

        internal int MajorWithMinorVersionsLimit
        {
            get { return majorWithMinorVersionsLimit; }
        }

        internal bool MultipleDataList
        {
            get { return multipleDataList; }
        }

        internal bool NoCrawl
        {
            get { return noCrawl; }
        }

        internal bool OnQuickLaunch
        {
            get { return onQuickLaunch; }
        }

        internal bool Ordered
        {
            get { return ordered; }
        }

        internal int ReadSecurity
        {
            get { return readSecurity; }
        }

        internal bool RequestAccessEnabled
        {
            get { return requestAccessEnabled; }
        }

        internal string SendToLocationName
        {
            get { return sendToLocationName; }
        }

        internal string SendToLocationUrl
        {
            get { return sendToLocationUrl; }
        }

        internal bool ShowUser
        {
            get { return showUser; }
        }

        internal int WriteSecurity
        {
            get { return writeSecurity; }
        }

        /// <summary>
        /// Null until ProcessFolderAndListItemHierarchy has run; after that it holds one locator
        /// per archived folder item.
        /// </summary>
        internal InternalPBListItemLocatorList ListItemFolderLocators
        {
            get { return listItemFolderLocators; }
        }

        internal InternalPBFieldList Fields
        {
            get { return fields; }
        }

        /// <summary>
        /// Stores the Guid of the InternalPBWeb to which this list belongs
        /// </summary>
        internal Guid ParentWeb
        {
            get { return parentWeb; }
        }

        /// <summary>
        /// Null until ProcessFolderAndListItemHierarchy has run; in a differential run it holds
        /// only the items that passed the change filter.
        /// </summary>
        internal InternalPBListItemLocatorList ListItemLocators
        {
            get { return listItemLocators; }
        }

        internal SPBaseType BaseType
        {
            get { return baseType; }
        }

        internal SPListTemplateType BaseTemplate
        {
            get { return baseTemplate; }
        }

        internal Guid TemplateFeatureId
        {
            get { return templateFeatureId; }
        }

        internal bool EnableVersioning
        {
            get { return enableVersioning; }
        }

        internal InternalPBFolder RootFolder
        {
            get { return rootFolder; }
        }

        /// <summary>
        /// Null when HasUniqueRoleAssignments is false, so callers must check that flag or test for
        /// null before enumerating.
        /// </summary>
        internal List<InternalPBRoleAssignment> RoleAssignments
        {
            get { return roleAssignments; }
        }

        internal bool HasUniqueRoleAssignments
        {
            get { return hasUniqueRoleAssignments; }
        }

        internal InternalPBEventReceiverDefinitionList EventReceivers
        {
            get { return eventReceivers; }
        }

        internal Guid AlertTemplate
        {
            get { return alertTemplate; }
        }

        internal InternalPBWorkflowAssociationList WorkflowAssociations
        {
            get { return workflowAssociations; }
        }

        internal string DocumentTemplateUrl
        {
            get { return documentTemplateUrl; }
        }

        internal string RootFolderWebRelativeUrl
        {
            get { return rootFolderWebRelativeUrl; }
        }


        internal string RootFolderServerRelativeUrl
        {
            get { return rootFolderServerRelativeUrl; }
        }


        internal string ParentWebUrl
        {
            get { return parentWebUrl; }
        }

        internal InternalPBViewList Views
        {
            get { return views; }
        }

        /// <summary>
        /// Filled only as a side effect of building the root folder, so it is empty before
        /// ProcessFolderAndListItemHierarchy.
        /// </summary>
        internal InternalPBFileLocatorList FileLocators
        {
            get
            {
                return fileLocators;
            }
        }

        /// <summary>
        /// Decided by the base type alone, so any list whose BaseType is DocumentLibrary counts,
        /// whatever its template.
        /// </summary>
        internal bool IsDocumentLibrary
        {
            get { return baseType == SPBaseType.DocumentLibrary; }
        }

        /// <summary>Slide libraries (template 2100) keep their slides as documents with list items of their own.</summary>
        internal bool IsSlideLibrary
        {
            get { return (int)baseTemplate == 2100; }
        }

        /// <summary>The highest ordinal id (SPListItem.ID) among the list's archived items and folders.</summary>
        internal int HighestListItemOrdinalId { get; private set; }

        /// <summary>False when a differential backup found no change of the list, its fields, content types, views,
        /// folders, files or items.</summary>
        private bool listChanged = true;

        /// <summary>
        /// Starts true and is lowered only by the differential constructor;
        /// ProcessFolderAndListItemHierarchy can raise it back to true but never lowers it.
        /// </summary>
        internal bool IsListChanged()
        {
            return listChanged;
        }

        /// <summary>
        /// Whether the web depends on this list even when the list itself did not change: the web's solution gallery,
        /// the target of one of the web's lookup fields, or the task or history list of a workflow of the web's content types.
        /// </summary>
        internal bool IsListReferenced(InternalPBWeb internalPBWeb)
        {
            // Checks run from cheapest to costliest and return on the first match: solution
            // gallery id, then every web field's lookup list, then the task and history lists of
            // each content type workflow association.
            if (internalPBWeb.SolutionsGalleryListId == Id)
                return true;

            foreach (InternalPBField field in internalPBWeb.Fields)
            {
                if (field.LookupListId == Id)
                    return true;
            }

            foreach (InternalPBContentType contentType in internalPBWeb.ContentTypes)
            {
                // Content types without workflow associations carry null here, so they are skipped
                // rather than enumerated.
                if (contentType.WorkflowAssociations == null)
                    continue;

                foreach (InternalPBWorkflowAssociation workflowAssociation in contentType.WorkflowAssociations)
                {
                    if (workflowAssociation.TaskListId == Id || workflowAssociation.HistoryListId == Id)
                        return true;
                }
            }

            // Reached only when no reference to this list's Id was found in any of the three
            // places.
            return false;
        }

        /// <summary>
        /// Builds the snapshot from an upgrade object instead of a live SPList; the numeric
        /// settings are cast into the SharePoint enum types below.
        /// </summary>
        public InternalPBList(UpgradeInternalPBList list, InternalPBWeb pbParentWeb)
            : base(list.Id, list.Title, list.Description)
        {
            alertTemplate = list.AlertTemplate;
            allowDeletion = list.AllowDeletion;
            allowEveryoneViewItems = list.AllowEveryoneViewItems;
            allowMultiResponses = list.AllowMultiResponses;
            // The upgrade object stores these values in non-enum form; the casts assume its
            // numbers match the SharePoint enum values.
            anonymousPermMask64 = (SPBasePermissions)list.AnonymousPermMask64;
            baseTemplate = (SPListTemplateType)list.BaseTemplate;
            baseType = (SPBaseType)list.BaseType;
            contentTypesEnabled = list.ContentTypesEnabled;
            defaultContentApprovalWorkflowId = list.DefaultContentApprovalWorkflowId;
            defaultItemOpen = (DefaultItemOpen)list.DefaultItemOpen;
            description = list.Description;
            direction = list.Direction;
            draftVersionVisibility = (DraftVisibilityType)list.DraftVersionVisibility;
            emailAlias = list.EmailAlias;
            enableAssignToEmail = list.EnableAssignToEmail;
            enableAttachments = list.EnableAttachments;
            enableDeployingList = list.EnableDeployingList;
            enableDeployWithDependentList = list.EnableDeployWithDependentList;
            enableFolderCreation = list.EnableFolderCreation;
            enableMinorVersions = list.EnableMinorVersions;
            enableModeration = list.EnableModeration;
            enableSchemaCaching = list.EnableSchemaCaching;
            enableSyndication = list.EnableSyndication;
            enableVersioning = list.EnableVersioning;
            eventSinkAssembly = list.EventSinkAssembly;
            eventSinkClass = list.EventSinkClass;
            eventSinkData = list.EventSinkData;
            forceCheckout = list.ForceCheckout;
            hasUniqueRoleAssignments = list.HasUniqueRoleAssignments;
            hidden = list.Hidden;
            irmEnabled = list.IrmEnabled;
            irmExpire = list.IrmExpire;
            irmReject = list.IrmReject;
            majorVersionLimit = list.MajorVersionLimit;
            majorWithMinorVersionsLimit = list.MajorWithMinorVersionsLimit;
            multipleDataList = list.MultipleDataList;
            noCrawl = list.NoCrawl;
            ordered = list.Ordered;
            // Taken from the parent web wrapper so lists and webs in the snapshot are linked by
            // the same Id.
            parentWeb = pbParentWeb.Id;
            readSecurity = list.ReadSecurity;
            requestAccessEnabled = list.RequestAccessEnabled;
            sendToLocationName = list.SendToLocationName;
            sendToLocationUrl = list.SendToLocationUrl;
            showUser = list.ShowUser;
            templateFeatureId = list.TemplateFeatureId;
            rootFolderWebRelativeUrl = list.RootFolderWebRelativeUrl;
            rootFolderServerRelativeUrl = list.RootFolderServerRelativeUrl;
            parentWebUrl = list.ParentWebUrl;
            writeSecurity = list.WriteSecurity;
            // If reading OnQuickLaunch throws, the exception is swallowed and onQuickLaunch keeps
            // its default of false.
            try
            {
                onQuickLaunch = list.OnQuickLaunch;
            }
            catch
            {
                //on quick launch is not supported by some list types
            }
            // Copied unconditionally here, unlike the live constructor, which reads it only from
            // document libraries.
            documentTemplateUrl = list.DocumentTemplateUrl;
            // A field already wrapped at web level is added by reference from pbParentWeb.Fields,
            // so the list and the web share one InternalPBField; only list-only fields get a new
            // wrapper.
            fields = new InternalPBFieldList(list.Fields.Count);
            foreach (UpgradeInternalPBField internalField in list.Fields)
            {
                if (pbParentWeb.Fields.ContainsKey(internalField.Id))
                    Fields.Add(pbParentWeb.Fields[internalField.Id]);
                else
                    Fields.Add(new InternalPBField(internalField));
            }
            contentTypes = new InternalPBContentTypeList(list.ContentTypes.Count);
            foreach (UpgradeInternalPBContentType internalContentType in list.ContentTypes)
                ContentTypes.Add(new InternalPBContentType(internalContentType, pbParentWeb));
            // Sorting runs after every content type has been added, and before the views are
            // built, because each view receives the sorted contentTypes list.
            ContentTypes.SortIntoHierarchicalOrder();
            views = new InternalPBViewList(list.Views.Count);
            foreach (UpgradeInternalPBView internalView in list.Views)
                Views.Add(new InternalPBView(internalView, contentTypes));
            // With inherited permissions no role assignments are read, which leaves
            // roleAssignments null.
            if (hasUniqueRoleAssignments)
            {
                roleAssignments = new List<InternalPBRoleAssignment>(list.RoleAssignments.Count);
                foreach (UpgradeInternalPBRoleAssignment internalRoleAssignment in list.RoleAssignments)
                    RoleAssignments.Add(new InternalPBRoleAssignment(internalRoleAssignment, pbParentWeb));
            }
            eventReceivers = new InternalPBEventReceiverDefinitionList(list.EventReceivers.Count);
            foreach (UpgradeInternalPBEventReceiverDefinition internalEventReceiversDefinition in list.EventReceivers)
                EventReceivers.Add(new InternalPBEventReceiverDefinition(internalEventReceiversDefinition));
            workflowAssociations = new InternalPBWorkflowAssociationList(list.WorkflowAssociations.Count);
            foreach (UpgradeInternalPBWorkflowAssociation internalWorkflowAssociation in list.WorkflowAssociations)
                workflowAssociations.Add(new InternalPBWorkflowAssociation(internalWorkflowAssociation));
        }

        /// <summary>
        /// The list as a differential backup finds it, with the changes of its fields, content types and views since the full backup.
        /// </summary>
        internal InternalPBList(PartialBackupEngine backupEngine, DifferentialChangeType listChangeType, SPList list, InternalPBWeb pbParentWeb,
            Dictionary<Guid, SPChangeField> changeFields, Dictionary<SPContentTypeId, SPChangeContentType> changeContentTypes, Dictionary<Guid, SPChangeView> changeViews)
            : this(backupEngine, list, pbParentWeb)
        {
            // Runs after the chained full-snapshot constructor, so every setting and child
            // collection is already in place when the change type is recorded.
            ChangeType = listChangeType;
            // True when the change type is a real change or any field, content type or view
            // changed. For example, NoChange with 0 fields, 0 content types and 1 changed view
            // gives true, while NoChange with all three counts at 0 gives false.
            listChanged = (listChangeType != DifferentialChangeType.None && listChangeType != DifferentialChangeType.NoChange
                           && listChangeType != DifferentialChangeType.NoChanges)
                          || changeFields.Count > 0 || changeContentTypes.Count > 0 || changeViews.Count > 0;
        }

        /// <summary>
        /// Reads every setting straight from the live SPList; the folder and item hierarchy is left
        /// to ProcessFolderAndListItemHierarchy.
        /// </summary>
        internal InternalPBList(PartialBackupEngine backupEngine, SPList list, InternalPBWeb pbParentWeb)
            : base(list.ID, list.Title, list.Description)
        {
            Logger.Instance.Debug(string.Format("Backup: List {0} in web site {1}", Name, pbParentWeb.Name));
            // A list without an alert template leaves alertTemplate at Guid.Empty.
            if (list.AlertTemplate != null)
                alertTemplate = list.AlertTemplate.Id;
            allowDeletion = list.AllowDeletion;
            allowEveryoneViewItems = list.AllowEveryoneViewItems;
            allowMultiResponses = list.AllowMultiResponses;
            anonymousPermMask64 = list.AnonymousPermMask64;
            baseTemplate = list.BaseTemplate;
            baseType = list.BaseType;
            contentTypesEnabled = list.ContentTypesEnabled;
            defaultContentApprovalWorkflowId = list.DefaultContentApprovalWorkflowId;
            defaultItemOpen = list.DefaultItemOpen;
            description = list.Description;
            direction = list.Direction;
            draftVersionVisibility = list.DraftVersionVisibility;
            emailAlias = list.EmailAlias;
            enableAssignToEmail = list.EnableAssignToEmail;
            enableAttachments = list.EnableAttachments;
            enableDeployingList = list.EnableDeployingList;
            enableDeployWithDependentList = list.EnableDeployWithDependentList;
            enableFolderCreation = list.EnableFolderCreation;
            enableMinorVersions = list.EnableMinorVersions;
            enableModeration = list.EnableModeration;
            enableSchemaCaching = list.EnableSchemaCaching;
            enableSyndication = list.EnableSyndication;
            enableVersioning = list.EnableVersioning;
            eventSinkAssembly = list.EventSinkAssembly;
            eventSinkClass = list.EventSinkClass;
            eventSinkData = list.EventSinkData;
            forceCheckout = list.ForceCheckout;
            hasUniqueRoleAssignments = list.HasUniqueRoleAssignments;
            hidden = list.Hidden;
            irmEnabled = list.IrmEnabled;
            irmExpire = list.IrmExpire;
            irmReject = list.IrmReject;
            majorVersionLimit = list.MajorVersionLimit;
            majorWithMinorVersionsLimit = list.MajorWithMinorVersionsLimit;
            multipleDataList = list.MultipleDataList;
            noCrawl = list.NoCrawl;
            ordered = list.Ordered;
            parentWeb = pbParentWeb.Id;
            readSecurity = list.ReadSecurity;
            requestAccessEnabled = list.RequestAccessEnabled;
            sendToLocationName = list.SendToLocationName;
            sendToLocationUrl = list.SendToLocationUrl;
            showUser = list.ShowUser;
            templateFeatureId = list.TemplateFeatureId;
            // Both URLs come from the list's root folder: one relative to the web, one relative to
            // the server.
            rootFolderWebRelativeUrl = list.RootFolder.Url;
            rootFolderServerRelativeUrl = list.RootFolder.ServerRelativeUrl;
            parentWebUrl = list.ParentWebUrl;
            writeSecurity = list.WriteSecurity;
            // Same guard as the upgrade constructor: if the property throws, onQuickLaunch stays
            // false and construction goes on.
            try
            {
                onQuickLaunch = list.OnQuickLaunch;
            }
            catch
            {
                //on quick launch is not supported by some list types
            }
            // Only document libraries expose DocumentTemplateUrl, so for every other list
            // documentTemplateUrl stays null.
            SPDocumentLibrary documentLibrary = list as SPDocumentLibrary;
            if (documentLibrary != null)
                documentTemplateUrl = documentLibrary.DocumentTemplateUrl;
            SPFieldCollection spFields = list.Fields;
            fields = new InternalPBFieldList(spFields.Count);
            foreach (SPField spField in spFields)
            {
                // Reuses the web-level wrapper when the web already holds a field with this Id, so
                // a site column is stored once and shared by reference.
                if (pbParentWeb.Fields.ContainsKey(spField.Id))
                    Fields.Add(pbParentWeb.Fields[spField.Id]);
                else
                    Fields.Add(new InternalPBField(spField));
            }
            SPContentTypeCollection spContentTypes = list.ContentTypes;
            contentTypes = new InternalPBContentTypeList(spContentTypes.Count);
            foreach (SPContentType spContentType in spContentTypes)
                ContentTypes.Add(new InternalPBContentType(spContentType, pbParentWeb));
            // Sorted before the views are created because each InternalPBView receives the
            // contentTypes list.
            ContentTypes.SortIntoHierarchicalOrder();
            SPViewCollection spViews = list.Views;
            views = new InternalPBViewList(spViews.Count);
            foreach (SPView spView in spViews)
                Views.Add(new InternalPBView(spView, contentTypes));
            // Role assignments are captured only when the list breaks inheritance; otherwise they
            // are left to the parent web's snapshot.
            if (hasUniqueRoleAssignments)
            {
                Logger.Instance.Debug(string.Format("List {0} in web site {1} has unique role assignments", list.Title, list.ParentWeb.Name));
                SPRoleAssignmentCollection spRoleAssignments = list.RoleAssignments;
                roleAssignments = new List<InternalPBRoleAssignment>(spRoleAssignments.Count);
                foreach (SPRoleAssignment spRoleAssignment in spRoleAssignments)
                    RoleAssignments.Add(new InternalPBRoleAssignment(spRoleAssignment, Id, pbParentWeb));
            }
            SPEventReceiverDefinitionCollection spEventReceivers = list.EventReceivers;
            eventReceivers = new InternalPBEventReceiverDefinitionList(spEventReceivers.Count);
            foreach (SPEventReceiverDefinition spEventReceiver in spEventReceivers)
                EventReceivers.Add(new InternalPBEventReceiverDefinition(spEventReceiver));
            SPWorkflowAssociationCollection spWorkflowAssociations = list.WorkflowAssociations;
            workflowAssociations = new InternalPBWorkflowAssociationList(spWorkflowAssociations.Count);
            foreach (SPWorkflowAssociation spWorkflowAssociation in spWorkflowAssociations)
                workflowAssociations.Add(new InternalPBWorkflowAssociation(spWorkflowAssociation));
        }

        /// <summary>
        /// Upgrade-object counterpart of the live overload: it archives every folder item and every
        /// item whose required fields are present, with no change filtering.
        /// </summary>
        internal void ProcessFolderAndListItemHierarchy(PartialBackupEngine backupEngine, UpgradeInternalPBList list, UpgradeInternalPBFolder internalRootFolder, InternalPBWeb pbParentWeb, IList<Melretro.Dorvetro.Shared.Service.Backup.OperationMessage> operationMessages)
        {
            // Both streams are keyed by the list Id; the object stream receives serialized
            // objects, and the data stream is handed to the root folder.
            CompressionOutputStream compressedFileObjectStream = CompressedFileHelper.InitializeFileObjectStream(backupEngine, Id);
            CompressionOutputStream compressedFileDataStream = CompressedFileHelper.InitializeFileDataStream(backupEngine, Id);
            // The using blocks dispose both streams even when building the root folder or writing
            // an item throws.
            using (compressedFileObjectStream)
            using (compressedFileDataStream)
            {
                // The root folder is built first; while walking the folder tree it writes files to
                // the two streams and adds their locators to fileLocators.
                rootFolder = new InternalPBFolder(backupEngine, internalRootFolder, compressedFileObjectStream, compressedFileDataStream, fileLocators, this, false);
                List<UpgradeInternalPBListItem> internalFolders = list.Folders;
                // Folders are written before items, so all folder objects come first in the object
                // stream.
                listItemFolderLocators = new InternalPBListItemLocatorList(internalFolders.Count);
                foreach (UpgradeInternalPBListItem internalFolder in internalFolders)
                    listItemFolderLocators.Add(WriteListItemObject(compressedFileObjectStream, internalFolder, pbParentWeb, operationMessages));
                List<UpgradeInternalPBListItem> internalListItems = list.Items;
                // Used only as the initial capacity; items skipped below leave spare capacity but
                // no gaps.
                int finalItemsCount = list.Items.Count;
                listItemLocators = new InternalPBListItemLocatorList(finalItemsCount);
                // For the four meeting-related templates the item list may contain null entries,
                // so those are skipped too; other templates only skip items missing required
                // fields.
                if ((SPListTemplateType)list.BaseTemplate == SPListTemplateType.Agenda || (SPListTemplateType)list.BaseTemplate == SPListTemplateType.MeetingObjective || (SPListTemplateType)list.BaseTemplate == SPListTemplateType.MeetingUser || (SPListTemplateType)list.BaseTemplate == SPListTemplateType.Meetings)
                {
                    foreach (UpgradeInternalPBListItem internalListItem in list.Items)
                    {
                        if (internalListItem != null && !internalListItem.MissingRequiredFields)
                            listItemLocators.Add(WriteListItemObject(compressedFileObjectStream, internalListItem, pbParentWeb, operationMessages));
                    }
                }
                else
                {
                    foreach (UpgradeInternalPBListItem internalListItem in internalListItems)
                    {
                        if (!internalListItem.MissingRequiredFields)
                            listItemLocators.Add(WriteListItemObject(compressedFileObjectStream, internalListItem, pbParentWeb, operationMessages));
                    }
                }
                // Flushed explicitly before the using blocks dispose the streams, so everything
                // written is pushed out while both are still open.
                compressedFileObjectStream.Flush();
                compressedFileDataStream.Flush();
            }
        }

        /// <summary>
        /// Archives the list's folders, files, list item folders and list items.
        /// </summary>
        internal void ProcessFolderAndListItemHierarchy(PartialBackupEngine backupEngine, SPList list, InternalPBWeb pbParentWeb)
        {
            // Passing null for changeItems makes the run a full one: every folder item and every
            // item with its required fields present is archived.
            ProcessFolderAndListItemHierarchy(backupEngine, list, pbParentWeb, null, null, null, null);
        }

        /// <summary>
        /// Archives the list's folders; with the changes of a differential backup (not null), only the files, list item
        /// folders and list items that changed since the full backup.
        /// </summary>
        internal void ProcessFolderAndListItemHierarchy(PartialBackupEngine backupEngine, SPList list, InternalPBWeb pbParentWeb,
            Dictionary<Guid, SPChangeFolder> listChangeFolders, Dictionary<Guid, SPChangeFolder> webChangeFolders,
            Dictionary<Guid, SPChangeFile> changeFiles, InternalPBChangeItemList changeItems)
        {
            // The differential mode depends only on changeItems being non-null; the three
            // dictionaries may each be null on their own.
            bool differential = changeItems != null;
            // Only raises listChanged. For example, if the constructor set it to false and
            // changeItems has 0 entries but changeFiles has 2, it becomes true; with every count
            // at 0 it stays false.
            if (differential && (changeItems.Count > 0 || (changeFiles != null && changeFiles.Count > 0)
                                 || (listChangeFolders != null && listChangeFolders.Count > 0)))
            {
                listChanged = true;
            }

            CompressionOutputStream compressedFileObjectStream = CompressedFileHelper.InitializeFileObjectStream(backupEngine, Id);
            CompressionOutputStream compressedFileDataStream = CompressedFileHelper.InitializeFileDataStream(backupEngine, Id);
            using (compressedFileObjectStream)
            using (compressedFileDataStream)
            {
                // A full run passes null for the file changes; a differential run passes
                // changeFiles, or an empty dictionary when changeFiles is null, so the root folder
                // gets a non-null dictionary whenever the run is differential.
                rootFolder = new InternalPBFolder(list.RootFolder, null, pbParentWeb.Id, compressedFileObjectStream, compressedFileDataStream, fileLocators,
                                                  this, false, backupEngine.OperationMessages, differential ? changeFiles ?? new Dictionary<Guid, SPChangeFile>() : null);

                SPListItemCollection spFolders = list.Folders;
                listItemFolderLocators = new InternalPBListItemLocatorList(spFolders.Count);
                foreach (SPListItem spFolder in spFolders)
                {
                    // In a differential run a folder item is kept when changeItems knows it by
                    // UniqueId or by Url, or when its SPFolder's UniqueId is in the list's or the
                    // web's folder changes. For example, a folder renamed at web level with no
                    // item change is still archived.
                    if (differential && !changeItems.ContainsKey(spFolder.UniqueId) && !changeItems.ContainsKey(spFolder.Url)
                        && !(listChangeFolders != null && spFolder.Folder != null && listChangeFolders.ContainsKey(spFolder.Folder.UniqueId))
                        && !(webChangeFolders != null && spFolder.Folder != null && webChangeFolders.ContainsKey(spFolder.Folder.UniqueId)))
                        continue;
                    listItemFolderLocators.Add(WriteListItemObject(compressedFileObjectStream, spFolder, pbParentWeb, backupEngine.OperationMessages));
                }

                SPListItemCollection spListItems = list.Items;
                listItemLocators = new InternalPBListItemLocatorList(spListItems.Count);
                foreach (SPListItem spListItem in spListItems)
                {
                    // Items missing required fields are skipped in both modes, before the change
                    // filter is applied.
                    if (spListItem.MissingRequiredFields)
                        continue;
                    // Items, unlike folders, are matched only through changeItems, by UniqueId or
                    // by Url.
                    if (differential && !changeItems.ContainsKey(spListItem.UniqueId) && !changeItems.ContainsKey(spListItem.Url))
                        continue;
                    listItemLocators.Add(WriteListItemObject(compressedFileObjectStream, spListItem, pbParentWeb, backupEngine.OperationMessages));
                }

                compressedFileObjectStream.Flush();
                compressedFileDataStream.Flush();
            }
        }

        /// <summary>
        /// Wraps the live item, passing on the operation messages, and then writes it through the
        /// common overload.
        /// </summary>
        private InternalPBListItemLocator WriteListItemObject(CompressionOutputStream compressedFileObjectStream, SPListItem spListItem, InternalPBWeb pbParentWeb, IList<Melretro.Dorvetro.Shared.Service.Backup.OperationMessage> operationMessages)
        {
            return WriteListItemObject(compressedFileObjectStream, new InternalPBListItem(spListItem, this, pbParentWeb, operationMessages));
        }

        /// <summary>
        /// Wraps the upgrade item without operation messages and writes it through the common
        /// overload.
        /// </summary>
        private InternalPBListItemLocator WriteListItemObject(CompressionOutputStream compressedFileObjectStream, UpgradeInternalPBListItem spListItem, InternalPBWeb pbParentWeb, IList<Melretro.Dorvetro.Shared.Service.Backup.OperationMessage> operationMessages)
        {
            return WriteListItemObject(compressedFileObjectStream, new InternalPBListItem(spListItem, this, pbParentWeb));
        }

        private InternalPBListItemLocator WriteListItemObject(CompressionOutputStream compressedFileObjectStream, InternalPBListItem pbListItem)
        {
            // Tracks the running maximum over every folder item and item written; it starts at 0,
            // so a list with no archived items reports 0.
            if (pbListItem.OrdinalId > HighestListItemOrdinalId)
                HighestListItemOrdinalId = pbListItem.OrdinalId;

            // The item is serialized into memory first, so its full length is known for the
            // locator before anything reaches the compressed stream.
            using (MemoryStream internalListItemStream = new MemoryStream())
            {
                BinaryFormatter internalListItemFormatter = new BinaryFormatter();
                internalListItemFormatter.Serialize(internalListItemStream, pbListItem);
                internalListItemStream.Seek(0, SeekOrigin.Begin);
                // Coordinates are taken before writing, so they mark the block and position where
                // this object begins.
                CompressedObjectCoordinates listItemCoordinates = new CompressedObjectCoordinates(compressedFileObjectStream.CurrentWriteBlock, compressedFileObjectStream.CurrentWriteBlockPosition);
                InternalPBListItemLocator pbListItemLocator = new InternalPBListItemLocator(pbListItem, listItemCoordinates, internalListItemStream.Length);
                // Write is called repeatedly until the memory stream's position reaches its
                // length, so a call that consumes only part of the buffer is followed by another.
                do
                {
                    compressedFileObjectStream.Write(internalListItemStream);
                } while (internalListItemStream.Position != internalListItemStream.Length);
                // The locator records the item, where its object starts and its serialized length,
                // which the Get methods use to read it back.
                return pbListItemLocator;
            }
        }


        /// <summary>
        /// Looks up the file's locator by web-relative URL in the locators gathered while building
        /// the root folder, then reads the object back from FileObjectStream.
        /// </summary>
        internal InternalPBFile GetInternalPBFileObject(string webRelativeUrl)
        {
            return CompressedFileHelper.GetInternalPBFileObject(fileLocators[webRelativeUrl], FileObjectStream);
        }

        /// <summary>
        /// Same lookup as the URL overload, keyed by the file object's Guid.
        /// </summary>
        internal InternalPBFile GetInternalPBFileObject(Guid fileObjectId)
        {
            return CompressedFileHelper.GetInternalPBFileObject(fileLocators[fileObjectId], FileObjectStream);
        }

        /// <summary>
        /// Every list item read goes through here, reading the object at the locator's coordinates
        /// from FileObjectStream.
        /// </summary>
        internal InternalPBListItem GetInternalPBListItemObject(InternalPBListItemLocator listItemLocator)
        {
            return CompressedFileHelper.GetInternalPBListItemObject(listItemLocator, FileObjectStream);
        }

        /// <summary>
        /// The folder flag picks which locator list is searched; a folder's id looked up among the
        /// items, or the other way round, is not found there.
        /// </summary>
        internal InternalPBListItem GetInternalPBListItemObject(Guid listItemUniqueId, bool listItemIsFolder)
        {
            // Both locator lists are null until ProcessFolderAndListItemHierarchy has run, so this
            // lookup needs that method to have been called on this snapshot.
            InternalPBListItemLocator listItemLocator;
            if (listItemIsFolder)
                listItemLocator = listItemFolderLocators[listItemUniqueId];
            else
                listItemLocator = listItemLocators[listItemUniqueId];
            return GetInternalPBListItemObject(listItemLocator);
        }

        /// <summary>The archived list item (not a folder) with this ordinal id.</summary>
        internal InternalPBListItem GetInternalPBListItemObject(int listItemOrdinalId)
        {
            // Shortcut for the common case: the ordinal id is looked up among list items, never
            // folders.
            return GetInternalPBListItemObject(listItemOrdinalId, false);
        }

        /// <summary>
        /// Same choice as the Guid overload, but keyed by the ordinal id (SPListItem.ID) instead of
        /// the unique id.
        /// </summary>
        internal InternalPBListItem GetInternalPBListItemObject(int listItemOrdinalId, bool listItemIsFolder)
        {
            InternalPBListItemLocator listItemLocator;
            if (listItemIsFolder)
                listItemLocator = listItemFolderLocators[listItemOrdinalId];
            else
                listItemLocator = listItemLocators[listItemOrdinalId];
            return GetInternalPBListItemObject(listItemLocator);
        }
    }
}
