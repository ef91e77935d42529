/*
 * Restores SharePoint site groups, role assignments, content types and field properties on the
 * target web from backed-up wrapper objects. Each method reads and writes through the shared
 * SPDisposableObjectWrapper web. Per-item failures become warnings in OperationMessages plus debug
 * log entries, so one bad group, field or content type does not stop the rest. AddOrUpdateSPGroup
 * can call itself to create a missing owner group first, and it tracks the groups in progress in a
 * shared set. PopulateRoleAssignments calls it when a backed-up member group is absent on the
 * target.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using System.Xml;
using Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers;
using Melretro.Dorvetro.Service.Backup.RestoreHelpers;
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Shared;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Navigation;
using Microsoft.SharePoint.Taxonomy;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint;

namespace Melretro.Dorvetro.Service.Backup.Partial.Restore {
    /// <summary>
    /// Contains the implementation of how to construct Microsoft.SharePoint.* objects locally. The constructed SPObject is
    /// populated with the values of its corresponding SPObjectWrapper.
    /// </summary>
    internal sealed partial class SPObjectBuilder : IDisposable {

        #region group

        /// <summary>
        /// Names of groups whose owner group is being created by a nested AddOrUpdateSPGroup call.
        /// Each name is held only for the length of that nested call, and it keeps a cycle of owner
        /// groups from recursing forever.
        /// </summary>
        private readonly HashSet<string> groupsBeingAdded = new HashSet<string>();

        /// <summary>
        /// Returns true only when the group exists and was updated on the target web. It returns
        /// false for a group marked deleted, and false after logging a warning for any failure.
        /// newGroupAdded turns true as soon as creation begins, so it can be true even when the
        /// call then fails and returns false.
        /// </summary>
        private bool AddOrUpdateSPGroup(InternalPBGroup group, out bool newGroupAdded) {
            Logger.Instance.Verbose(string.Format("Attempting to add group {0} to web site {1}", group.Name, SPDisposableObjectWrapper.Instance.SPWeb.Name));
            newGroupAdded = false;
            try {
                SPGroup spGroup = null;
                SPMember spMember = null;

                try {
                    // The SiteGroups indexer throws when no group has this name, so an absent
                    // group ends up in the catch below rather than as null.
                    spGroup = SPDisposableObjectWrapper.Instance.SPWeb.SiteGroups[group.Name];
                    if (group.ChangeType == DifferentialChangeType.Delete) {
                        // group was deleted since the time of the differential backup; delete it in the restore environment
                        Logger.Instance.Verbose(string.Format("Group {0} was deleted at the time of the differential backup; deleting this group", spGroup.Name));
                        SPDisposableObjectWrapper.Instance.SPWeb.SiteGroups.RemoveByID(spGroup.ID);
                        return false;
                    }
                } catch {
                    // The group is already missing on the target, so a deleted group needs no
                    // further work.
                    if (group.ChangeType == DifferentialChangeType.Delete) {
                        return false;
                    }
                }

                if (spGroup == null) {
                    // Need to create the group
                    bool isSelfOwned = false;
                    // Set before the owner is resolved, so the out value is true even when owner
                    // resolution then throws.
                    newGroupAdded = true;
                    if (group.Owner is InternalPBUser) {
                        InternalPBUser groupOwner = (InternalPBUser)group.Owner;
                        try {
                            // A missing login makes the indexer throw, and spMember stays null,
                            // which leads to the exception just below.
                            spMember = SPDisposableObjectWrapper.Instance.SPWeb.SiteUsers[groupOwner.LoginName];
                        } catch {
                        }
                        if (spMember == null) {
                            throw new PBException(string.Format("Group owner, user {0}, does not exist in the web site.", groupOwner.LoginName));
                        }
                    } else if (group.Owner is InternalPBGroup) {
                        InternalPBGroup groupOwner = (InternalPBGroup)group.Owner;
                        // A group listed as its own owner cannot be created that way, because it
                        // does not exist yet to be named as owner.
                        isSelfOwned = groupOwner.Name == group.Name;
                        if (isSelfOwned) {
                            // make the group self-owned by having some other SPMember owner first
                            // take any SPGroup as the owner if available; otherwise take any SPUser as the owner
                            foreach (SPGroup spGroupOwner in SPDisposableObjectWrapper.Instance.SPWeb.SiteGroups) {
                                // Takes the first group in the collection as a temporary owner.
                                // The owner is switched to the new group itself after Add.
                                spMember = spGroupOwner;
                                break;
                            }
                            if (spMember == null) {
                                foreach (SPUser spUserOwner in SPDisposableObjectWrapper.Instance.SPWeb.SiteUsers) {
                                    spMember = spUserOwner;
                                    break;
                                }
                                if (spMember == null) {
                                    // the web has no users or groups at all
                                    throw new PBException(string.Format("Could not find any valid members to temporarily own self-owned group {0}", group.Name));
                                }
                            }
                        } else {
                            try {
                                spMember = SPDisposableObjectWrapper.Instance.SPWeb.SiteGroups[groupOwner.Name];
                            } catch {
                            }
                            // If the owner group is absent and is not already being created
                            // further up the call chain, it is created first. Example: A is owned
                            // by B and B is owned by A. The call for A records "A" and recurses
                            // for B. B's owner A is absent but recorded, so no deeper call is
                            // made. B then throws, and that call logs a warning and returns false.
                            // A's later lookup of B also fails, so A throws too.
                            if (spMember == null && !groupsBeingAdded.Contains(groupOwner.Name)) {
                                // group owner doesn't exist; need to add it to the web
                                bool newGroupWasAdded;
                                // The current group's name is recorded, not the owner's, because
                                // the nested call checks its own owner name against this set.
                                groupsBeingAdded.Add(group.Name);
                                try {
                                    // The result is ignored. The lookup that follows decides
                                    // whether an owner group now exists.
                                    AddOrUpdateSPGroup(groupOwner, out newGroupWasAdded);
                                } finally {
                                    groupsBeingAdded.Remove(group.Name);
                                }

                                try {
                                    // either the group was added or it already existed
                                    spMember = SPDisposableObjectWrapper.Instance.SPWeb.SiteGroups[groupOwner.Name];
                                } catch {
                                }
                            }
                            if (spMember == null) {
                                throw new PBException(string.Format("Owner group {0} does not exist and could not be added to the web site", groupOwner.Name));
                            }
                        }
                    } else {
                        throw new PBException("Group owner is not user or another group");
                    }

                    // The default user argument is null, so only the owner and description are set
                    // at creation.
                    SPDisposableObjectWrapper.Instance.SPWeb.SiteGroups.Add(group.Name, spMember, null, group.Description);
                    // Reads the group back from the collection to get an SPGroup instance for the
                    // updates that follow.
                    spGroup = SPDisposableObjectWrapper.Instance.SPWeb.SiteGroups[group.Name];
                    if (isSelfOwned) {
                        // Completes the self-owned case: the temporary owner chosen above is
                        // replaced by the group itself before Update.
                        spGroup.Owner = spGroup;
                    }
                }

                // Need to update the group
                foreach (InternalPBUser user in group.Users) {
                    try {
                        // Users must already exist in SiteUsers. Each user is added on its own, so
                        // one missing user does not block the others.
                        spGroup.AddUser(SPDisposableObjectWrapper.Instance.SPWeb.SiteUsers[user.LoginName]);
                    } catch (Exception ex) {
                        try {
                            // Retries with the login in claims-prefixed form, which covers backups
                            // taken with plain logins. The warning below reports the exception
                            // from the first attempt, not this one.
                            spGroup.AddUser(SPDisposableObjectWrapper.Instance.SPWeb.SiteUsers["i:0#.w|" + user.LoginName]);
                        } catch (Exception) {
                            string cannotAddUserToGroupMessage = string.Format(ErrorMessages._1320083, user.Name, user.LoginName, group.Name, ex.Message);
                            OperationMessages.Add(new OperationMessage(1320083, cannotAddUserToGroupMessage, OperationMessageLevel.Warning));
                            Logger.Instance.Debug(cannotAddUserToGroupMessage, ex);
                        }
                    }
                }

                // Persists the owner change and the added users in one Update.
                spGroup.Update();
                Logger.Instance.Verbose(string.Format("Successfully added group {0} to web site {1}", group.Name, SPDisposableObjectWrapper.Instance.SPWeb.Name));

                return true;
            } catch (Exception ex) {
                string cannotAddGroupMessage = string.Format(ErrorMessages._1320084, group.Name, ex.Message);
                OperationMessages.Add(new OperationMessage(1320084, cannotAddGroupMessage, OperationMessageLevel.Warning));
                Logger.Instance.Debug(cannotAddGroupMessage, ex);
                return false;
            }
        }
        #endregion group

        #region content type

        /// <summary>
        /// Creates a content type named after the backed-up one under its parent, found by name
        /// through SPObjectFinder, and adds it to the collection. Returns null when the parent is
        /// missing (verbose log only) or when the constructor or Add fails (warning 1320085).
        /// Properties are filled in later by PopulateSPContentType.
        /// </summary>
        internal SPContentType CreateSPContentType(SPContentTypeCollection contentTypes, InternalPBContentType pbContentType, SPWeb spParentWeb) {

            SPContentType parentContentType = SPObjectFinder.GetSPContentTypeByName(contentTypes, pbContentType.ParentContentTypeName, true, spParentWeb);
            if (parentContentType == null) {
                Logger.Instance.Verbose(string.Format(LocalizedStrings.Exception_ParentContentTypeNotFound, pbContentType.Name, pbContentType.ParentContentTypeName));
                return null;
            }

            try {
                SPContentType spContentType = new SPContentType(parentContentType, contentTypes, pbContentType.Name);
                contentTypes.Add(spContentType);
                return spContentType;
            } catch (Exception ex) {
                string contentTypeErrorMessage = string.Format(ErrorMessages._1320085, pbContentType.Name, parentContentType.Name, ex.Message);
                OperationMessages.Add(new OperationMessage(1320085, contentTypeErrorMessage, OperationMessageLevel.Warning));
                Logger.Instance.Debug(contentTypeErrorMessage, ex);
            }
            return null;

        }

        /// <summary>
        /// Grants the backed-up role definitions to one user or group on a securable object.
        /// Missing groups are created first through AddOrUpdateSPGroup. A user missing from
        /// SiteUsers is skipped silently. A null member is skipped too.
        /// </summary>
        private void PopulateRoleAssignments(ISecurableObject spSecurableObject, InternalPBRoleAssignment pbRoleAssignment) {
            if (pbRoleAssignment.Member == null) {
                return;
            }

            SPPrincipal spMember;
            if (pbRoleAssignment.Member is InternalPBGroup) {
                InternalPBGroup pbGroup = (InternalPBGroup)pbRoleAssignment.Member;
                try {
                    spMember = SPDisposableObjectWrapper.Instance.SPWeb.SiteGroups[pbGroup.Name];
                } catch {
                    // The group is absent on the target. It is created here, and when creation
                    // fails the assignment is dropped without a warning of its own, since
                    // AddOrUpdateSPGroup already logged one.
                    bool newGroupWasAdded;
                    if (AddOrUpdateSPGroup(pbGroup, out newGroupWasAdded)) {
                        spMember = SPDisposableObjectWrapper.Instance.SPWeb.SiteGroups[pbGroup.Name];
                    } else {
                        return;
                    }
                }
            } else {
                // Any member that is not a group is treated as a user. A different type would make
                // this cast throw.
                InternalPBUser pbUser = (InternalPBUser)pbRoleAssignment.Member;
                try {
                    spMember = SPDisposableObjectWrapper.Instance.SPWeb.SiteUsers[pbUser.LoginName];
                } catch (Exception) {
                    return;
                }
            }

            bool spRoleAssignmentExists = false;
            SPRoleAssignment spRoleAssignment;
            try {
                // GetAssignmentByPrincipal throws when the principal has no assignment yet, which
                // moves control to creating a new SPRoleAssignment.
                spRoleAssignment = spSecurableObject.RoleAssignments.GetAssignmentByPrincipal(spMember);
                // Existing bindings are cleared so the result matches the backup exactly instead
                // of merging with what is already on the target.
                spRoleAssignment.RoleDefinitionBindings.RemoveAll();
                spRoleAssignmentExists = true;
            } catch (Exception) {
                spRoleAssignment = new SPRoleAssignment(spMember);
            }

            foreach (InternalPBRoleDefinition pbRoleDefinition in pbRoleAssignment.RoleDefinitionBindings) {
                // Role definitions that cannot be resolved on the target are skipped. Add failures
                // are ignored so the remaining bindings still apply.
                SPRoleDefinition spRoleDefinition = SPObjectFinder.GetSPRoleDefinition(pbRoleDefinition);
                if (spRoleDefinition != null) {
                    try {
                        spRoleAssignment.RoleDefinitionBindings.Add(spRoleDefinition);
                    } catch {
                    }
                }
            }

            // Nothing is written unless at least one binding resolved. For an existing assignment
            // whose bindings were all unresolvable, no Update is made.
            if (spRoleAssignment.RoleDefinitionBindings.Count > 0) {
                if (spRoleAssignmentExists) {
                    spRoleAssignment.Update();
                } else {
                    spSecurableObject.RoleAssignments.Add(spRoleAssignment);
                    spSecurableObject.RoleAssignments.Add(spRoleAssignment);
                }
            }
        }

        /// <summary>
        /// Copies the backed-up settings onto an existing content type: properties, event
        /// receivers, field links, XML documents and workflow associations. A sealed or read-only
        /// target is left untouched, because later edits and Update would be refused on it.
        /// </summary>
        internal void PopulateSPContentType(SPContentType spContentType, InternalPBContentType pbContentType) {
            if (spContentType.Sealed || spContentType.ReadOnly) {
                return;
            }

            spContentType.Description = pbContentType.Description;
            spContentType.DisplayFormTemplateName = pbContentType.DisplayFormTemplateName;
            spContentType.DisplayFormUrl = pbContentType.DisplayFormUrl;
            spContentType.EditFormTemplateName = pbContentType.EditFormTemplateName;
            spContentType.EditFormUrl = pbContentType.EditFormUrl;
            spContentType.Group = pbContentType.Group;
            spContentType.Hidden = pbContentType.Hidden;
            spContentType.NewDocumentControl = pbContentType.NewDocumentControl;
            spContentType.NewFormTemplateName = pbContentType.NewFormTemplateName;
            spContentType.NewFormUrl = pbContentType.NewFormUrl;
            // ReadOnly and Sealed are copied with the other properties. The early return above
            // only looks at the target's state before this copy.
            spContentType.ReadOnly = pbContentType.ReadOnly;
            spContentType.RequireClientRenderingOnNew = pbContentType.RequireClientRenderingOnNew;
            spContentType.Sealed = pbContentType.Sealed;
            spContentType.MobileDisplayFormUrl = pbContentType.MobileDisplayFormUrl;
            spContentType.MobileEditFormUrl = pbContentType.MobileEditFormUrl;
            spContentType.MobileNewFormUrl = pbContentType.MobileNewFormUrl;
            spContentType.JSLink = pbContentType.JSLink;
            try {
                // Failures setting DocumentTemplate are ignored so that the rest of the content
                // type still restores.
                spContentType.DocumentTemplate = pbContentType.DocumentTemplate;
            } catch { }

            if (pbContentType.EventReceivers != null) {
                foreach (InternalPBEventReceiverDefinition pbEventReceiverDefinition in pbContentType.EventReceivers) {
                    // Receivers already present by ID are left as they are. Only missing ones are
                    // added and filled in.
                    if (spContentType.EventReceivers.EventReceiverDefinitionExist(pbEventReceiverDefinition.Id)) {
                        continue;
                    }

                    SPEventReceiverDefinition spEventReceiverDefinition = spContentType.EventReceivers.Add();
                    PopulateSPEventReceiverDefinition(spEventReceiverDefinition, pbEventReceiverDefinition);
                }
            }
            foreach (InternalPBField pbField in pbContentType.Fields) {
                // Workflow status fields are not linked here.
                if (pbField.Type == SPFieldType.WorkflowStatus) {
                    continue;
                }

                // The link is looked up by field ID first. The name lookup below covers a field
                // that was deleted and re-created, and so has a new ID.
                SPFieldLink spFieldLink = spContentType.FieldLinks[pbField.Id];
                if (spFieldLink == null) {
                    // check if the field is added to the content type, but the field has a
                    // completely different ID on the restore side (delete + re-create scenario)
                    spFieldLink = spContentType.FieldLinks[pbField.Name];
                }

                if (spFieldLink == null) {
                    SPField spField = null;
                    // A list content type looks for the field in its parent list first. Lookup
                    // failures are swallowed, leaving spField null.
                    if (spContentType.ParentList != null) {
                        try {
                            spField = spContentType.ParentList.Fields[pbField.Id];
                        } catch { }
                    }
                    if (spField == null) {
                        SPWeb spWeb = spContentType.ParentWeb;
                        // Walks up the web hierarchy through ParentWeb, trying each web's Fields
                        // collection. It stops at the first web where the lookup succeeds, when
                        // the root-web check ends it, or when there is no parent.
                        while (spWeb != null) {
                            try {
                                spField = spWeb.Fields[pbField.Id];
                                break;
                            } catch { }

                            if (spContentType.ParentWeb.IsRootWeb) {
                                break;
                            }
                            spWeb = spWeb.ParentWeb;
                        }
                    }
                    // When the field exists nowhere, no link is added and the link-property step
                    // below is skipped for this field.
                    if (spField != null) {
                        spFieldLink = new SPFieldLink(spField);
                        spContentType.FieldLinks.Add(spFieldLink);
                    }
                }

                InternalPBFieldLink pbFieldLink = null;
                // The backed-up link settings are keyed by field ID or by field name. ID is tried
                // first, matching the order of the lookup on the target side.
                if (pbContentType.FieldLinks.ContainsKey(pbField.Id)) {
                    pbFieldLink = pbContentType.FieldLinks[pbField.Id];
                } else if (pbContentType.FieldLinks.ContainsKey(pbField.Name)) {
                    pbFieldLink = pbContentType.FieldLinks[pbField.Name];
                }
                if (pbFieldLink != null && spFieldLink != null) {
                    PopulateSPFieldLink(spFieldLink, pbFieldLink, spContentType);
                }
            }

            foreach (string xmlDocument in pbContentType.XmlDocuments) {
                XmlDocument doc = new XmlDocument();
                // Each backed-up XML document replaces any target document with the same
                // namespace, taken from the first child node. Without the Delete, Add would meet
                // an existing document in that namespace.
                doc.LoadXml(xmlDocument);
                if (spContentType.XmlDocuments[doc.FirstChild.NamespaceURI] != null) {
                    spContentType.XmlDocuments.Delete(doc.FirstChild.NamespaceURI);
                }
                spContentType.XmlDocuments.Add(doc);
            }

            //call update after setting EventReceivers (in PopulateSPEventReceiverDefinition) else the content type is not restored with them removed 
            //https://support.microsoft.com/en-us/kb/2737744
            //https://support.microsoft.com/en-us/kb/2567231
            spContentType.Update(false, false);

            foreach (InternalPBWorkflowAssociation pbWorkflowAssociation in pbContentType.WorkflowAssociations) {
                // The association is found by name in the parent web's locale. An existing
                // association is only updated, never re-created.
                SPWorkflowAssociation workflowAssociation = spContentType.WorkflowAssociations.GetAssociationByName(pbWorkflowAssociation.Name, spContentType.ParentWeb.Locale);
                if (workflowAssociation == null) {
                    // the workflow association doesn't exist; add it
                    if (pbWorkflowAssociation.BaseTemplateGuid.Equals(Guid.Empty)) {
                        // must not have workflows
                        continue;
                    }

                    // These three base templates are the built-in 2007 workflows. They can only be
                    // associated when the legacy workflows feature is active on the target.
                    if (pbWorkflowAssociation.BaseTemplateGuid.Equals(SPWorkflowTemplateId_2007_Approval) ||
                        pbWorkflowAssociation.BaseTemplateGuid.Equals(SPWorkflowTemplateId_2007_Feedback) ||
                        pbWorkflowAssociation.BaseTemplateGuid.Equals(SPWorkflowTemplateId_2007_CollectSignatures)) {
                        // the workflow is an OOB 2007 workflow; skip it if the target doesn't have the LegacyWorkflows feature enabled
                        if (!IsLegacyWorkflowsFeatureActivated()) {
                            continue;
                        }
                    }

                    SPWorkflowTemplate workflowTemplate;
                    try {
                        // The indexer throws when the template is not installed on the web, so the
                        // association is logged at debug level and skipped.
                        workflowTemplate = spContentType.ParentWeb.WorkflowTemplates[pbWorkflowAssociation.BaseTemplateGuid];
                    } catch {
                        Logger.Instance.Debug(string.Format(LocalizedStrings.Exception_WorkflowTemplateNotFound, pbWorkflowAssociation.BaseTemplateName, pbWorkflowAssociation.BaseTemplateGuid));
                        continue;
                    }

                    // New associations are created only for list content types, using task and
                    // history lists found by their backed-up titles. For site content types, or
                    // when either list is missing, workflowAssociation stays null and nothing is
                    // populated.
                    if (spContentType.ParentList != null) {
                        SPList taskList = SPObjectFinder.GetSPList(null, Guid.Empty, pbWorkflowAssociation.TaskListTitle);
                        SPList historyList = SPObjectFinder.GetSPList(null, Guid.Empty, pbWorkflowAssociation.HistoryListTitle);
                        if (taskList != null && historyList != null) {
                            workflowAssociation = SPWorkflowAssociation.CreateListContentTypeAssociation(workflowTemplate, pbWorkflowAssociation.Name, taskList, historyList);
                        }
                    }
                }

                if (workflowAssociation != null) {
                    PopulateSPWorkflowAssociation(workflowAssociation, pbWorkflowAssociation);
                }
            }
        }

        /// <summary>
        /// Applies backed-up field properties to a field and calls Update only if something
        /// changed. A blank display name leaves the title alone. Any exception, such as a Hashtable
        /// value of the wrong type failing its cast, becomes warning 1320086 for a site field or
        /// 1320087 for a list field.
        /// </summary>
        internal void UpdateFieldProperties(InternalPBField internalPBField, SPField spField) {
            bool needUpdate = false;

            if (!String.IsNullOrEmpty(internalPBField.DisplayName) && (spField.Title != internalPBField.DisplayName)) {
                spField.Title = internalPBField.DisplayName;
                needUpdate = true;
            }

            // Only keys present in the backed-up property table are applied. An absent key leaves
            // the target value unchanged.
            Hashtable properties = internalPBField.Properties;
            try {
                if (properties.ContainsKey("DefaultFormula")) {
                    string value = (string)properties["DefaultFormula"];
                    if (value != spField.DefaultFormula) {
                        spField.DefaultFormula = value;
                        needUpdate = true;
                    }
                }

                if (properties.ContainsKey("DefaultValue")) {
                    string value = (string)properties["DefaultValue"];
                    if (value != spField.DefaultValue) {
                        spField.DefaultValue = value;
                        needUpdate = true;
                    }
                }

                if (properties.ContainsKey("EnforceUniqueValues")) {
                    bool value = (bool)properties["EnforceUniqueValues"];
                    if (value != spField.EnforceUniqueValues) {
                        spField.EnforceUniqueValues = value;
                        needUpdate = true;
                    }
                }

                if (properties.ContainsKey("Group")) {
                    string value = (string)properties["Group"];
                    if (value != spField.Group) {
                        spField.Group = value;
                        needUpdate = true;
                    }
                }

                if (properties.ContainsKey("PushChangesToLists")) {
                    bool value = (bool)properties["PushChangesToLists"];
                    if (value != spField.PushChangesToLists) {
                        spField.PushChangesToLists = value;
                        needUpdate = true;
                    }
                }

                if (properties.ContainsKey("Required")) {
                    bool value = (bool)properties["Required"];
                    if (value != spField.Required) {
                        spField.Required = value;
                        needUpdate = true;
                    }
                }

                // Taxonomy properties are only looked at when SPObjectHelper.IsMoss reports true.
                if (SPObjectHelper.IsMoss() && UpdateTaxonomyFieldProperties(spField, properties)) {
                    needUpdate = true;
                }

                if (needUpdate) {
                    spField.Update();
                }
            } catch (Exception ex) {
                string errorMessage;
                if (spField.ParentList == null) {
                    errorMessage = string.Format(ErrorMessages._1320086, spField.Title, SPDisposableObjectWrapper.Instance.SPWeb.Url, ex.Message);
                    OperationMessages.Add(new OperationMessage(1320086, errorMessage, OperationMessageLevel.Warning));
                } else {

                    errorMessage = string.Format(ErrorMessages._1320087, spField.Title, spField.ParentList.Title, SPDisposableObjectWrapper.Instance.SPWeb.Url, ex.Message);
                    OperationMessages.Add(new OperationMessage(1320087, errorMessage, OperationMessageLevel.Warning));
                }
                Logger.Instance.Debug(errorMessage, ex);
            }
        }

        /// <summary>
        /// Returns true when any taxonomy setting was changed. A field that is not a TaxonomyField
        /// returns false without reading the table, and a present key whose value is of the wrong
        /// type makes its cast throw.
        /// </summary>
        private static bool UpdateTaxonomyFieldProperties(SPField spField, Hashtable fieldProps) {
            bool fieldChanged = false;
            TaxonomyField taxonomyField = spField as TaxonomyField;
            if (taxonomyField != null) {
                if (fieldProps.ContainsKey("AnchorId")) {
                    Guid anchorId = (Guid)fieldProps["AnchorId"];
                    if (anchorId != taxonomyField.AnchorId) {
                        taxonomyField.AnchorId = anchorId;
                        fieldChanged = true;
                    }
                }

                if (fieldProps.ContainsKey("IsPathRendered")) {
                    bool isPathRendered = (bool)fieldProps["IsPathRendered"];
                    if (isPathRendered != taxonomyField.IsPathRendered) {
                        taxonomyField.IsPathRendered = isPathRendered;
                        fieldChanged = true;
                    }
                }

                if (fieldProps.ContainsKey("Open")) {
                    bool isFieldOpen = (bool)fieldProps["Open"];
                    if (isFieldOpen != taxonomyField.Open) {
                        taxonomyField.Open = isFieldOpen;
                        fieldChanged = true;
                    }
                }

                if (fieldProps.ContainsKey("SspId")) {
                    Guid sspId = (Guid)fieldProps["SspId"];
                    if (sspId != taxonomyField.SspId) {
                        taxonomyField.SspId = sspId;
                        fieldChanged = true;
                    }
                }

                if (fieldProps.ContainsKey("TermSetId")) {
                    Guid termSetId = (Guid)fieldProps["TermSetId"];
                    if (termSetId != taxonomyField.TermSetId) {
                        taxonomyField.TermSetId = termSetId;
                        fieldChanged = true;
                    }
                }
            }
            return fieldChanged;
        }

        /// <summary>
        /// Updates a field link in place and leaves saving to the content type Update in the
        /// caller. A null backed-up string keeps the target's value. Required and ShowInDisplayForm
        /// are always copied.
        /// </summary>
        private static void PopulateSPFieldLink(SPFieldLink spFieldLink, InternalPBFieldLink pbFieldLink, SPContentType spContentType) {
            SPField spContentTypeField = null;
            try {
                // The field the link points to is read so its Hidden and ReadOnlyField flags can
                // be merged in below. A failed lookup leaves it null, and then only the backed-up
                // flags count.
                spContentTypeField = spContentType.Fields[spFieldLink.Id];
            } catch { }

            if (pbFieldLink.AggregationFunction != null && spFieldLink.AggregationFunction != pbFieldLink.AggregationFunction) {
                spFieldLink.AggregationFunction = pbFieldLink.AggregationFunction;
            }

            if (pbFieldLink.Customization != null && spFieldLink.Customization != pbFieldLink.Customization) {
                spFieldLink.Customization = pbFieldLink.Customization;
            }

            bool pbFieldLinkHidden = pbFieldLink.Hidden;
            // Hidden ends up as the backed-up flag OR the field's own flag. Example: backup Hidden
            // false and field Hidden true gives a link with Hidden true, while backup true always
            // gives true.
            if (!pbFieldLinkHidden && spContentTypeField != null) {
                pbFieldLinkHidden = spContentTypeField.Hidden;
            }
            if (spFieldLink.Hidden != pbFieldLinkHidden) {
                spFieldLink.Hidden = pbFieldLinkHidden;
            }

            if (pbFieldLink.PIAttribute != null && spFieldLink.PIAttribute != pbFieldLink.PIAttribute) {
                spFieldLink.PIAttribute = pbFieldLink.PIAttribute;
            }

            if (pbFieldLink.PITarget != null && spFieldLink.PITarget != pbFieldLink.PITarget) {
                spFieldLink.PITarget = pbFieldLink.PITarget;
            }

            if (pbFieldLink.PrimaryPIAttribute != null && spFieldLink.PrimaryPIAttribute != pbFieldLink.PrimaryPIAttribute) {
                spFieldLink.PrimaryPIAttribute = pbFieldLink.PrimaryPIAttribute;
            }

            if (pbFieldLink.PrimaryPITarget != null && spFieldLink.PrimaryPITarget != pbFieldLink.PrimaryPITarget) {
                spFieldLink.PrimaryPITarget = pbFieldLink.PrimaryPITarget;
            }

            bool pbFieldLinkReadOnly = pbFieldLink.ReadOnly;
            // ReadOnly uses the same OR rule, with the field's ReadOnlyField value.
            if (!pbFieldLinkReadOnly && spContentTypeField != null) {
                pbFieldLinkReadOnly = spContentTypeField.ReadOnlyField;
            }
            if (spFieldLink.ReadOnly != pbFieldLinkReadOnly) {
                spFieldLink.ReadOnly = pbFieldLinkReadOnly;
            }

            if (spFieldLink.Required != pbFieldLink.Required) {
                spFieldLink.Required = pbFieldLink.Required;
            }

            if (spFieldLink.ShowInDisplayForm != pbFieldLink.ShowInDisplayForm) {
                spFieldLink.ShowInDisplayForm = pbFieldLink.ShowInDisplayForm;
            }

            if (pbFieldLink.XPath != null && spFieldLink.XPath != pbFieldLink.XPath) {
                spFieldLink.XPath = pbFieldLink.XPath;
            }
        }

        /// <summary>
        /// Copies every backed-up receiver setting onto a newly added definition. Class comes from
        /// EventClass and Type from EventType. No Update is called here; the content type Update in
        /// PopulateSPContentType comes after these copies.
        /// </summary>
        private static void PopulateSPEventReceiverDefinition( SPEventReceiverDefinition spEventReceiverDefinition, InternalPBEventReceiverDefinition pbEventReceiverDefinition ) {
            spEventReceiverDefinition.Assembly = pbEventReceiverDefinition.Assembly;
            spEventReceiverDefinition.Class = pbEventReceiverDefinition.EventClass;
            spEventReceiverDefinition.ContextCollectionId = pbEventReceiverDefinition.ContextCollectionId;
            spEventReceiverDefinition.ContextEventType = pbEventReceiverDefinition.ContextEventType;
            spEventReceiverDefinition.ContextId = pbEventReceiverDefinition.ContextId;
            spEventReceiverDefinition.ContextItemId = pbEventReceiverDefinition.ContextItemId;
            spEventReceiverDefinition.ContextItemUrl = pbEventReceiverDefinition.ContextItemUrl;
            spEventReceiverDefinition.ContextObjectId = pbEventReceiverDefinition.ContextObjectId;
            spEventReceiverDefinition.ContextType = pbEventReceiverDefinition.ContextType;
            spEventReceiverDefinition.Credential = pbEventReceiverDefinition.Credential;
            spEventReceiverDefinition.Data = pbEventReceiverDefinition.Data;
            spEventReceiverDefinition.Filter = pbEventReceiverDefinition.Filter;
            spEventReceiverDefinition.HostId = pbEventReceiverDefinition.HostId;
            spEventReceiverDefinition.HostType = pbEventReceiverDefinition.HostType;
            spEventReceiverDefinition.Name = pbEventReceiverDefinition.Name;
            spEventReceiverDefinition.ParentHostId = pbEventReceiverDefinition.ParentHostId;
            spEventReceiverDefinition.ParentHostType = pbEventReceiverDefinition.ParentHostType;
            spEventReceiverDefinition.SequenceNumber = pbEventReceiverDefinition.SequenceNumber;
            spEventReceiverDefinition.Type = pbEventReceiverDefinition.EventType;
            spEventReceiverDefinition.Url = pbEventReceiverDefinition.Url;
        }

        #endregion content type
        /// <summary>
        /// Returns false only for a differential restore whose backup-set metadata lacks
        /// ContainsRoleAssignmentFix. Full restores, and differential restores with that flag,
        /// return true.
        /// </summary>
        private bool ShouldUpdatePerformRoleAssignments() {
            PartialBackupType backupType = restoreEngine.RestoreConfig.PartialBackupType;
            bool containsRoleAssignmentFix = restoreEngine.BackupSetMetadata.ContainsRoleAssignmentFix;
            if (backupType == PartialBackupType.Differential && !containsRoleAssignmentFix) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Removes the role assignments of a securable sharepoint object whose member has no matching backed-up role assignment
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        internal static void RemoveDeletedRoleAssignments(SPRoleAssignmentCollection spRoleAssignments, List<InternalPBRoleAssignment> pbRoleAssignments) {
            // Iterates from the last index down, so removing entry i does not shift the entries
            // still to be visited.
            for (int i = spRoleAssignments.Count - 1; i >= 0; i--) {
                try {
                    bool foundMatch = false;
                    // A target assignment is kept only when some backed-up member is of the same
                    // kind, user or group, with the same Name, compared ignoring case. Users are
                    // matched by Name, not by LoginName. An empty backup list removes every
                    // assignment.
                    SPPrincipal spMember = spRoleAssignments[i].Member;
                    foreach (InternalPBRoleAssignment pbRoleAssignment in pbRoleAssignments) {
                        if (pbRoleAssignment.Member is InternalPBUser && spMember is SPUser) {
                            if (!((InternalPBUser)pbRoleAssignment.Member).Name.Equals(spMember.Name, StringComparison.OrdinalIgnoreCase)) {
                                continue;
                            }
                            foundMatch = true;
                            break;
                        } else if (pbRoleAssignment.Member is InternalPBGroup && spMember is SPGroup) {
                            if (!((InternalPBGroup)pbRoleAssignment.Member).Name.Equals(spMember.Name, StringComparison.OrdinalIgnoreCase)) {
                                continue;
                            }
                            foundMatch = true;
                            break;
                        }
                    }
                    if (!foundMatch) {
                        // A failure reading or removing one entry is swallowed, and the loop goes
                        // on with the next lower index.
                        spRoleAssignments.Remove(i);
                    }
                } catch {
                }
            }
        }
    }
}
