/*
 * Restores one backed-up list item onto a SharePoint list item: its properties, field values,
 * permissions, attachments and moderation state. PopulateSPListItem is the entry point. It relaxes
 * list settings and records the changed lists in shared collections, writes properties and
 * non-lookup field values, saves the item, applies role assignments, then syncs attachments.
 * PopulateSPListItemFieldValues writes lookup fields and can replay historical versions. Both send
 * each value through AddFieldValuesToSPListItem and GetFieldValue, which convert backup values
 * into SharePoint form and remap item IDs through a ListItemRemappingTable. Every save goes
 * through the ListItemUpdate helpers, and failures become warnings in OperationMessages rather
 * than stopping the restore.
 */
using System;
using Microsoft.SharePoint;
using System.Collections.Generic;

using System.Collections;
using System.IO;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Taxonomy;
using System.Security.Principal;
using System.Runtime.InteropServices;
using Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers;
using System.Xml;
using System.Linq;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Service.Backup;

namespace Melretro.Dorvetro.Service.Backup.Partial.Restore
{
    internal sealed partial class SPObjectBuilder : IDisposable
    {
        /// <summary>
        /// Properties, field values, the first save and permissions are applied only when overwrite
        /// is true; the attachment sync and the record undeclaration run in both cases. Only
        /// non-lookup fields are written here, so lookup fields depend on a later pass such as
        /// PopulateSPListItemFieldValues. Most per-value failures are turned into warnings, but an
        /// exception other than SPException from the main save propagates to the caller.
        /// </summary>
        internal void PopulateSPListItem(SPList spList, SPListItem spListItem, InternalPBList internalPBList, InternalPBListItem pbListItem,
            InternalPBWeb pbWeb, bool overwrite, ListItemRemappingTable listItemTable)
        {
            // The list ID is recorded only when DisableForceCheckoutOnList returns true. spList is
            // passed by ref, so after the call it may refer to a different SPList object than the
            // caller's.
            if (spList.ForceCheckout)
            {
                if (SPObjectHelper.DisableForceCheckoutOnList(ref spList))
                {
                    spListsToReEnableForceCheckout.Add(spList.ID);
                }
            }

            // Survey lists get multiple responses enabled. The Contains check keeps each list ID
            // once, because this method runs for every item of the same list.
            if (spList.BaseType == SPBaseType.Survey)
            {
                if (!spList.AllowMultiResponses)
                {
                    if (SPObjectHelper.EnableAllowMultiResponsesOnList(ref spList) &&
                        !spListsToReDisableAllowMultiResponses.Contains(spList.ID))
                    {
                        spListsToReDisableAllowMultiResponses.Add(spList.ID);
                    }
                }
            }

            if (overwrite)
            {
                Logger.Instance.Verbose(string.Format("Populating list item {0} in list {1}", pbListItem.Name, internalPBList.Name));

                //Add the Field Values to the List Item
                foreach (DictionaryEntry fieldValue in pbListItem.Properties)
                {
                    // The value is copied outside the try so the catch block can still report it
                    // in the warning.
                    Object fv = fieldValue.Value;

                    if (fieldValue.Key.Equals("WorkflowCreationPath"))
                    {
                        continue; // special internal system field that cannot be updated
                    }

                    try
                    {
                        // Wiki page content gets the same URL remapping that GetFieldValue applies
                        // to Note fields.
                        if (fieldValue.Key.Equals("WikiField"))
                        {
                            fv = GetNoteWithRemappedUrls(fv.ToString(), pbWeb);
                        }

                        // Keys already present on the item are overwritten; keys that are missing
                        // are added, so no property is removed here.
                        if (!spListItem.Properties.ContainsKey(fieldValue.Key))
                        {
                            spListItem.Properties.Add(fieldValue.Key, fv);
                        }
                        else
                        {
                            spListItem.Properties[fieldValue.Key] = fv;
                        }
                    }
                    catch (Exception e)
                    {
                        // A failing property produces warning 1320075 and the loop moves on to the
                        // next property.
                        string message = string.Format(ErrorMessages._1320075, fieldValue.Key, fv, pbListItem.Name,
                                                       spListItem.Url, e.Message);
                        OperationMessages.Add(new OperationMessage(1320075, message,
                                                                   OperationMessageLevel.Warning));
                        Logger.Instance.Debug(message, e);
                    }
                }

                // This flag is passed to AddFieldValuesToSPListItem as isHistoricalVersion, so it
                // turns on the UTC-to-local DateTime conversion for the values chosen below.
                bool databaseOnlyOrdinalFix = false;
                Hashtable valuesToUse;

                // Value source: with no versions, the current FieldValues are used. With versions,
                // a new item is filled from the version at index 0, with DateTime conversion. An
                // existing item uses the current FieldValues.
                if (pbListItem.Versions.Count == 0)
                {
                    valuesToUse = pbListItem.FieldValues;
                }
                else
                {
                    bool isNewItem = false;
                    // A remapping entry marked NewlyCreated means the item was created during this
                    // restore.
                    ListItemRemappingEntry lookupEntry = listItemTable.FindEntry(pbListItem.Id);
                    if (lookupEntry != null)
                    {
                        isNewItem = lookupEntry.NewlyCreated;
                    }

                    // Reading UniqueId serves only as a probe. If it throws, the item is treated
                    // as new whatever the remapping entry said.
                    try
                    {
                        Guid uid = spListItem.UniqueId;
                    }
                    catch
                    {
                        isNewItem = true;
                    }

                    if (isNewItem)
                    {
                        valuesToUse = pbListItem.Versions[0].FieldValues;
                        databaseOnlyOrdinalFix = true;
                    }
                    else
                    {
                        valuesToUse = pbListItem.FieldValues;
                    }
                }

                //Add the Field Values to the List Item
                AddFieldValuesToSPListItem(spListItem, pbListItem, internalPBList, listItemTable, valuesToUse, pbWeb, databaseOnlyOrdinalFix, ListItemFieldValuePopulateType.NonLookupFields);

                //Update the List Item
                try
                {
                    // SPS 2010 Extra Validation for Update
                    var spLibrary = spList as SPDocumentLibrary;
                    if (spLibrary != null)
                    {
                        // Libraries with base template 2100 always use the plain save. Other
                        // libraries use the overwrite-version save when the item has a File and
                        // the plain save otherwise. Non-library lists always take the plain save.
                        if ((int)spLibrary.BaseTemplate == 2100)
                        {
                            ListItemUpdate(spListItem, pbListItem.Id, pbListItem.OrdinalId);
                        }
                        else
                        {
                            if (spListItem.File != null)
                            {
                                ListItemUpdateOverwriteVersion(spListItem, pbListItem.Id, pbListItem.OrdinalId);
                            }
                            else
                            {
                                ListItemUpdate(spListItem, pbListItem.Id, pbListItem.OrdinalId);
                            }
                        }
                    }
                    else
                    {
                        ListItemUpdate(spListItem, pbListItem.Id, pbListItem.OrdinalId);
                    }
                }
                catch (SPException e)
                {
                    // A failed save is a warning only; the permission step below still runs
                    // against the unsaved item.
                    string message = string.Format(ErrorMessages._1320074, pbListItem.Name, internalPBList.Name, e.Message);
                    OperationMessages.Add(new OperationMessage(1320074, message,
                                                   OperationMessageLevel.Warning));
                    Logger.Instance.Debug(message, e);
                }

                //Add the security
                if (pbListItem.HasUniqueRoleAssignments)
                {
                    // Permissions are touched only when the backup had unique role assignments and
                    // ShouldUpdatePerformRoleAssignments agrees.
                    if (ShouldUpdatePerformRoleAssignments())
                    {
                        // Passing false breaks inheritance without copying the parent's role
                        // assignments. RemoveDeletedRoleAssignments then works on the item's
                        // current assignments before each backed-up assignment is applied.
                        spListItem.BreakRoleInheritance(false);
                        RemoveDeletedRoleAssignments(spListItem.RoleAssignments, pbListItem.RoleAssignments);

                        foreach (InternalPBRoleAssignment roleAssignment in pbListItem.RoleAssignments)
                        {
                            PopulateRoleAssignments(spListItem, roleAssignment);
                        }
                    }
                }

            }


            // Add Attachments, and on an overwrite the overwrite case, delete the attachments that are in
            // SharePoint and are not in opsDB because they could have been deleted after the full backup
            if (internalPBList.EnableAttachments && pbListItem.Attachments != null && pbListItem.Attachments.Count > 0)
            {
                foreach (string attachment in pbListItem.Attachments)
                {
                    // Each attachment name from the backup is resolved to its file record in the
                    // list's backup data.
                    InternalPBFile attachedFile = internalPBList.GetInternalPBFileObject(attachment);

                    /* 
                         * We check each attachment we want to add to be sure it doesn't already exist.  On an overwrite we do not want duplicates!
                         * If it exists, we overwrite only if the parameter "overwrite" is true.  We do not delete the attachments if "overwrite" is true
                         * because we may have attachments that do not exist in the restore point that we want retained.
                         */
                    var foundAttachment = false;
                    // The existing attachments are scanned for an exact, case-sensitive name
                    // match; empty names are ignored.
                    foreach (string attachmentInSPSite in spListItem.Attachments)
                    {
                        if (!string.IsNullOrEmpty(attachmentInSPSite))
                        {
                            if (attachmentInSPSite.Equals(attachedFile.Name))
                            {
                                foundAttachment = true;

                                // Without overwrite, an attachment that already exists is left
                                // untouched and nothing is added.
                                if (!overwrite)
                                {
                                    break;
                                }

                                Logger.Instance.Verbose(string.Format("Adding attachment {0} to list item {1}", attachedFile.Name, pbListItem.Name));

                                try
                                {
                                    using (Stream fileStream = attachedFile.GetFileBinaryStream(internalPBList.FileDataStream))
                                    {
                                        // The new content is read fully before the delete. If
                                        // reading throws, the existing attachment is still in
                                        // place when the catch logs the warning.
                                        var attachmentData = ReadAll(fileStream);
                                        spListItem.Attachments.Delete(attachmentInSPSite);
                                        spListItem.Attachments.Add(attachedFile.Name, attachmentData);
                                    }

                                    // The item is saved after each replaced attachment, not once
                                    // after the loop.
                                    ListItemUpdate(spListItem, pbListItem.Id, pbListItem.OrdinalId);
                                    break;
                                }
                                catch (Exception e)
                                {
                                    string message = string.Format(ErrorMessages._1320076, attachedFile.Name,pbListItem.Name, spList.Title);
                                    OperationMessages.Add(new OperationMessage(1320076, message,
                                                                   OperationMessageLevel.Warning));
                                    Logger.Instance.Debug(message, e);
                                    // The loop also stops after a failure. foundAttachment stays
                                    // true, so the add path below does not try again.
                                    break;
                                }
                            }
                        }
                    }

                    if (!foundAttachment)
                    {
                        // This path handles attachments that are not on the item yet, whether or
                        // not overwrite is set.
                        Logger.Instance.Verbose(string.Format("Adding attachment {0} to list item {1}", attachedFile.Name, pbListItem.Name));
                        using (Stream fileStream = attachedFile.GetFileBinaryStream(internalPBList.FileDataStream))
                        {
                            // A missing or empty stream gives warning 1320077 and skips to the
                            // next attachment; the using block still disposes the stream.
                            if (fileStream == null || fileStream.Length == 0)
                            {
                                string message = string.Format(ErrorMessages._1320077, attachedFile.Name, pbListItem.Name, spList.Title);
                                OperationMessages.Add(new OperationMessage(1320077, message,
                                                    OperationMessageLevel.Warning));
                                Logger.Instance.Debug(message);
                                continue;
                            }

                            try
                            {
                                // Add and save share one try, so a failure in either becomes
                                // warning 1320076 and the loop continues with the next attachment.
                                spListItem.Attachments.Add(attachedFile.Name, ReadAll(fileStream));

                                ListItemUpdate(spListItem, pbListItem.Id, pbListItem.OrdinalId);
                            }
                            catch (Exception e)
                            {
                                string message = string.Format(ErrorMessages._1320076, attachedFile.Name, pbListItem.Name, spList.Title);
                                OperationMessages.Add(new OperationMessage(1320076, message,
                                                    OperationMessageLevel.Warning));
                                Logger.Instance.Debug(message, e);
                            }
                        }
                    }
                }
            }

            //Un-Record the Item and re-record it later after the Version Updates
            if (SPObjectHelper.IsMoss())
            {
                // The dictionary maps the item's UniqueId to its list ID. The ContainsKey check
                // keeps a single entry when the same item is populated more than once.
                if (SPObjectHelper.UndeclareListItemAsRecord(ref spListItem, ref spList))
                {
                    if (!spListItemsToReDeclareAsRecords.ContainsKey(spListItem.UniqueId))
                    {
                        spListItemsToReDeclareAsRecords.Add(spListItem.UniqueId, spList.ID);
                    }
                }
            }
        }

        /// <summary>
        /// Writes lookup fields, and optionally historical versions, and saves after each write.
        /// populateType starts as LookupFields and overwriteVersions as true; the first save
        /// switches them to All and false. Example with lookups and three versions: v0 writes
        /// lookups only and saves with overwrite; v1 and v2 write all fields with plain saves; the
        /// current values then follow with a plain save. Without lookups, v0 is skipped entirely,
        /// v1 and v2 are written, then the current values. Without history, only an item with
        /// lookup fields is written, with one overwrite-version save. Moderation information is
        /// always processed last.
        /// </summary>
        private void PopulateSPListItemFieldValues(SPListItem spListItem, InternalPBListItem pbListItem,
                                                   InternalPBList internalPBList, ListItemRemappingTable listItemTable,
                                                   InternalPBWeb internalPBWeb, bool populateHistoricalVersions)
        {
            if (spListItem == null) return;

            ListItemFieldValuePopulateType populateType = ListItemFieldValuePopulateType.LookupFields;
            bool overwriteVersions = true;
            if (populateHistoricalVersions)
            {
                foreach (var version in pbListItem.Versions)
                {
                    // This branch can only match on the first iteration, because every other path
                    // leaves populateType at All. The version is skipped without writing anything.
                    if (populateType == ListItemFieldValuePopulateType.LookupFields && !pbListItem.HasLookupFields)
                    {
                        populateType = ListItemFieldValuePopulateType.All;
                        overwriteVersions = false;
                    }
                    else
                    {
                        AddFieldValuesToSPListItem(spListItem, pbListItem, internalPBList, listItemTable, version.FieldValues, internalPBWeb, true, populateType);

                        try
                        {
                            if (overwriteVersions)
                            {
                                ListItemUpdateOverwriteVersion(spListItem, pbListItem.Id, pbListItem.OrdinalId);
                                populateType = ListItemFieldValuePopulateType.All;
                                overwriteVersions = false;
                            }
                            else
                            {
                                // Later version saves pass the item's own UniqueId and ID instead
                                // of the backup item's Id and OrdinalId.
                                ListItemUpdate(spListItem, spListItem.UniqueId, spListItem.ID);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Save failures here are only debug-logged; no OperationMessage is
                            // added, and the next version is still attempted.
                            Logger.Instance.Debug(string.Format("Unable to update field values for for item {0} version {1} because of: {2}", spListItem.Name, version.VersionLabel, ex.Message), ex);
                        }
                    }
                }
            }

            // Current values are written after any versions, so they end up as the latest state.
            // With populateType still at LookupFields, nothing is written for an item without
            // lookup fields.
            if (populateType == ListItemFieldValuePopulateType.All ||
                (populateType == ListItemFieldValuePopulateType.LookupFields && pbListItem.HasLookupFields))
            {
                AddFieldValuesToSPListItem(spListItem, pbListItem, internalPBList, listItemTable,
                                           pbListItem.FieldValues, internalPBWeb, false, populateType);

                try
                {
                    if (overwriteVersions)
                    {
                        ListItemUpdateOverwriteVersion(spListItem, pbListItem.Id, pbListItem.OrdinalId);
                    }
                    else
                    {
                        ListItemUpdate(spListItem, pbListItem.Id, pbListItem.OrdinalId);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Debug(string.Format("Unable to update field values for item {0} because of: {1}", spListItem.Name, ex.Message), ex);
                }
            }

            UpdateModerationInformation(spListItem, pbListItem);
        }

        /// <summary>
        /// For each field entry, the hashtable key must be a field Guid. The entry is skipped when
        /// the field can't be resolved on the item, ShouldSkipField rejects it, or its taxonomy
        /// term set is invalid, or its lookup-ness is excluded by populateType. Remaining values
        /// are converted by GetFieldValue and assigned to the item, but the item is not saved;
        /// callers save it. A key that is not a Guid throws in the cast and becomes warning
        /// 1320079, since no field is known yet.
        /// </summary>
        private void AddFieldValuesToSPListItem(SPListItem spListItem, InternalPBListItem pbListItem, InternalPBList internalPBList, ListItemRemappingTable listItemTable, Hashtable fieldValues, InternalPBWeb pbWeb, bool isHistoricalVersion, ListItemFieldValuePopulateType populateType)
        {
            foreach (DictionaryEntry fieldValue in fieldValues)
            {
                SPField spField = null;
                try
                {
                    Guid fieldId = (Guid)fieldValue.Key;
                    var fieldValueToUse = fieldValue.Value;

                    spField = SPObjectFinder.GetSPFieldInListItem(spListItem, internalPBList.Fields, fieldId);
                    if (spField == null || InternalPBListItem.ShouldSkipField(spField, internalPBList))
                    {
                        continue;
                    }

                    if (SPObjectHelper.IsMoss() && IsInvalidTaxonomyTermSet(spField, spListItem))
                    {
                        continue;
                    }

                    // The MetaInfo field is treated as non-lookup even though its type is Lookup.
                    // Each check passes only when populateType contains every bit of the flag
                    // being tested; for example, with NonLookupFields a Lookup field is skipped
                    // while MetaInfo is written.
                    if (spField.Type == SPFieldType.Lookup && spField.Id != SPBuiltInFieldId.MetaInfo)
                    {
                        if ((populateType & ListItemFieldValuePopulateType.LookupFields) != ListItemFieldValuePopulateType.LookupFields)
                        {
                            continue;
                        }
                    }
                    else
                    {
                        if ((populateType & ListItemFieldValuePopulateType.NonLookupFields) != ListItemFieldValuePopulateType.NonLookupFields)
                        {
                            continue;
                        }
                    }

                    // Make sure we are using the latest internal name since this probably a history item.
                    if (fieldId != spField.Id)
                    {
                        // When the key resolved to a field with a different Id, a value stored
                        // under that field's own Id takes precedence. Example: key X resolves to
                        // field Y; if the hashtable also holds Y, Y's value is used.
                        if (fieldValues.ContainsKey(spField.Id))
                        {
                            fieldValueToUse = fieldValues[spField.Id];
                        }
                    }

                    //Convert DataTime From UTC to local time
                    //Urls, Lookup and People fields need to be remapped.
                    if (isHistoricalVersion && fieldValueToUse != null && fieldValueToUse is DateTime)
                    {
                        // ToLocalTime leaves values of Local kind unchanged and treats Unspecified
                        // values as UTC.
                        fieldValueToUse = ((DateTime)fieldValueToUse).ToLocalTime();
                    }

                    Object fv = GetFieldValue(listItemTable, spField, fieldValueToUse, pbWeb);

                    var curFv = spListItem[spField.Id];

                    // A field that is empty on the item and empty in the converted value is not
                    // written.
                    if (curFv == null && fv == null)
                    {
                        continue;
                    }

                    if (curFv != fv)
                    { 
                        spListItem[spField.Id] = fv;
                    }
                }
                catch (Exception e)
                {
                    // A failing field gives warning 1320078 with its title, or 1320079 when the
                    // field was never resolved, and the loop continues with the next field.
                    string message;
                    if (spField != null)
                    {
                        message = string.Format(ErrorMessages._1320078, spField.Title, spListItem.Name,
                                                spListItem.ParentList.Title, e.Message);
                        OperationMessages.Add(new OperationMessage(1320078, message,
                                                                   OperationMessageLevel.Warning));
                    }
                    else
                    {
                        message = string.Format(ErrorMessages._1320079, spListItem.Name,
                                                spListItem.ParentList.Title, e.Message);
                        OperationMessages.Add(new OperationMessage(1320079, message,
                                                                   OperationMessageLevel.Warning));
                    }

                    Logger.Instance.Debug(message, e);
                }
            }

            //Set the Title Field when it is empty
            if (spListItem.ParentList.BaseTemplate == SPListTemplateType.DiscussionBoard || //Discussion Board
               (int)spListItem.ParentList.BaseTemplate == 207					|| //Work List Template
               (int)spListItem.ParentList.BaseTemplate == 210)					   //Issue List
            {
                // This runs on every call, historical versions and lookup-only passes included.
                // Title is filled from DisplayName only when it is empty and DisplayName is not.
                if (string.IsNullOrEmpty((string)spListItem[SPBuiltInFieldId.Title]) && !string.IsNullOrEmpty(pbListItem.DisplayName))
                {
                    spListItem[SPBuiltInFieldId.Title] = pbListItem.DisplayName;
                }
            }
            
        }

        /// <summary>
        /// Returns true only for taxonomy fields whose term set is not valid, and the caller then
        /// skips them. The warning is raised once per field and list pair, for example key
        /// "TermSetInvalid:{fieldId}:{listId}"; later calls still return true but add no message.
        /// </summary>
        private bool IsInvalidTaxonomyTermSet(SPField spField, SPListItem spListItem)
        {
            var taxField = spField as TaxonomyField;
            if (taxField == null) return false;

            if (taxField.IsTermSetValid) return false;

            var key = string.Format("TermSetInvalid:{0}:{1}", taxField.Id, spListItem.ParentList.ID);
            if (!RaisedWarningKeys.Contains(key))
            {
                var message = string.Format(
                        ErrorMessages._1320080,
                        taxField.Title, spListItem.ParentList.RootFolder.ServerRelativeUrl);
                Logger.Instance.Debug(message);
                OperationMessages.Add(new OperationMessage(1320080, message, OperationMessageLevel.Warning));
                RaisedWarningKeys.Add(key);
            }
            return true;
        }

        /// <summary>
        /// Null values are returned unchanged. The user branch is checked first and is also taken
        /// when the value is a user list, whatever the field type. The taxonomy branches compare
        /// type names and apply only when IsMoss is true. Lookup values are remapped to new item
        /// IDs, and URL and Note values have their URLs remapped. Any other type passes through as
        /// stored. A User field whose value is not a user list throws in GetFieldValueUser's cast,
        /// and AddFieldValuesToSPListItem reports that as a field warning.
        /// </summary>
        private Object GetFieldValue(ListItemRemappingTable listItemTable, SPField spField, Object pbFieldValue,
                                     InternalPBWeb internalPBWeb)
        {
            bool isMoss = SPObjectHelper.IsMoss();

            if (pbFieldValue != null)
            {
                // User - more to do here
                if (spField.Type == SPFieldType.User || pbFieldValue is List<InternalPBFieldUserValue>)
                {
                    return GetFieldValueUser(pbFieldValue);
                }
                // SPS 2010 Metadata Item - review
                else if (isMoss && spField.FieldTypeDefinition.TypeName == "TaxonomyFieldType")
                {
                    return BuildTaxonomyFieldValue(pbFieldValue.ToString());
                }
                // SPS 2010 Metadata Collection Item - review
                else if (isMoss && spField.FieldTypeDefinition.TypeName == "TaxonomyFieldTypeMulti")
                {
                    return BuildTaxonomyFieldValueCollection(pbFieldValue.ToString());
                }
                // Lookup field, value needs to be mapped.
                else if (spField.Type == SPFieldType.Lookup)
                {
                    return GetFieldValueLookup(listItemTable, pbFieldValue, spField);
                }
                // HTML field, urls will need to be remapped.
                else if (spField.Type == SPFieldType.URL)
                {
                    return GetRemappedUrl(pbFieldValue.ToString(), internalPBWeb);
                }
                // Note field, html text will need to be remapped.
                else if (spField.Type == SPFieldType.Note)
                {
                    return GetNoteWithRemappedUrls(pbFieldValue.ToString(), internalPBWeb);
                }
            }

            return pbFieldValue;
        }

        private static object BuildTaxonomyFieldValue(string fieldValue)
        {
            // The taxonomy value is built from the backup's string form.
            return new TaxonomyFieldValue(fieldValue);
        }

        private static object BuildTaxonomyFieldValueCollection(string fieldValue)
        {
            return new TaxonomyFieldValueCollection(fieldValue);
        }

        /// <summary>
        /// Each resolved principal becomes "ID;#Name", and the entries are joined with ";#".
        /// Example: user 5 "Reader" and group 12 "Owners" give "5;#Reader;#12;#Owners". The "0;#"
        /// entry is kept as is. Entries with no principal name, names listed in invalidUsers, and
        /// principals that fail to resolve are dropped. The result is null only when no entry
        /// remains.
        /// </summary>
        private string GetFieldValueUser(Object pbFieldValue)
        {
            List<InternalPBFieldUserValue> values = (List<InternalPBFieldUserValue>)pbFieldValue;

            List<string> users = new List<string>(values.Count);

            foreach (InternalPBFieldUserValue user in values)
            {
                if (user.OriginalValue == "0;#") // Special Case
                {
                    users.Add("0;#");
                    continue;
                }

                if (user.PrincipalName != null)
                {

                    try
                    {
                        string fieldUserData;
                        if (user.IsGroup)
                        {
                            SPGroup group;
                            try
                            {
                                // Groups are looked up in the web's groups first, and in the site
                                // groups if that throws. A failure there reaches the outer catch
                                // and drops the entry.
                                group = SPDisposableObjectWrapper.Instance.SPWeb.Groups[user.PrincipalName];
                            }
                            catch
                            {
                                group = SPDisposableObjectWrapper.Instance.SPWeb.SiteGroups[user.PrincipalName];
                            }
                            fieldUserData = String.Format("{0};#{1}", group.ID, group.Name);
                        }
                        else
                        {
                            if (invalidUsers.Contains(user.PrincipalName))
                            {
                                continue;
                            }

                            SPUser spUser = SPDisposableObjectWrapper.Instance.SPWeb.SiteUsers[user.PrincipalName];
                            
                            fieldUserData = string.Format("{0};#{1}", spUser.ID, spUser.Name);
                        }
                        users.Add(fieldUserData);
                    }
                    catch
                    {
                        // Only this entry is dropped; the others are still returned.
                        Logger.Instance.Verbose(string.Format("Could not resolve User field principal name {0} to a valid {1}.  Setting to null instead.", user.PrincipalName, user.IsGroup ? "group" : "user"));
                    }
                }
            }
            if (users.Count > 0)
            {
                return string.Join(";#", users.ToArray());
            }

            return null;
        }

        private static Object GetFieldValueLookup(ListItemRemappingTable listItemTable, Object pbFieldValue, SPField spField)
        {
            // If the lookup list can't be resolved from the field's LookupList GUID, the stored
            // value is returned unchanged.
            SPFieldLookup lookupField = (SPFieldLookup)spField;
            SPList lookupList;
            try
            {
                lookupList = SPObjectFinder.GetSPList(new Guid(lookupField.LookupList));
            }
            catch
            {
                return pbFieldValue;
            }

            SPListItem item;
            // Multi-value form: each backup item GUID is resolved first through the remapping
            // table and then as an existing UniqueId. Each hit adds "newID;#text" to the
            // collection. Misses and errors are dropped silently, so the result can be an empty
            // collection.
            if (pbFieldValue is Dictionary<Guid, string>)
            {
                Dictionary<Guid, string> guidDictionary = (Dictionary<Guid, string>)pbFieldValue;
                var idCollection = new SPFieldLookupValueCollection();
                foreach (KeyValuePair<Guid, string> idPair in guidDictionary)
                {
                    try
                    {
                        item = FindRemappedSPListItem(lookupList, listItemTable, idPair.Key);
                        
                        if (item == null)
                        {
                            try
                            {
                                item = lookupList.GetItemByUniqueId(idPair.Key);
                            }
                            catch
                            {
                            }
                        }
                        
                        if (item != null)
                        {
                            idCollection.Add(new SPFieldLookupValue(item.ID + ";#" + idPair.Value));
                        }
                    }
                    catch
                    {
                    }
                }
                return idCollection;
            }

            if (pbFieldValue is string)
            {
                string fieldValueToUse = null;
                // Single-value form "guid;#text". Example: a GUID whose restored item has ID 7 and
                // text "Alpha" gives "7;#Alpha". Only the first two components are used, and with
                // fewer than two the original string is returned.
                string[] components = ((string)pbFieldValue).Split(new string[] { ";#" }, StringSplitOptions.RemoveEmptyEntries);
                if (components.Length > 1)
                {
                    Guid guid = Guid.Empty;
                    try
                    {
                        guid = new Guid(components[0]);
                        item = FindRemappedSPListItem(lookupList, listItemTable, guid);
                        if (item == null)
                        {
                            try
                            {
                                item = lookupList.GetItemByUniqueId(guid);
                            }
                            catch
                            {
                            }
                        }
                        // If neither lookup finds the item, item is null and this line throws.
                        // That failure, like an unparsable GUID, surfaces as a PBException naming
                        // the GUID (Guid.Empty when parsing failed).
                        fieldValueToUse = item.ID + ";#" + components[1];
                    }
                    catch (Exception e)
                    {
                        throw new PBException(string.Format("Could not find list item {0} in list {1}", guid, lookupList.Title), e);
                    }
                }
                return fieldValueToUse ?? pbFieldValue;
            }

            // Values of any other type clear the lookup field.
            return null;
        }

        /// <summary>	
        /// Processes the moderationinformation element and sets the ModerationInformation property on the spListItem. 	
        /// </summary>		
        /// <param name="spListItem">SPListItem to restore.</param>		
        /// <param name="pbListItem">Information to restore.</param>		
        private void UpdateModerationInformation(SPListItem spListItem, InternalPBListItem pbListItem)
        {
            // Nothing changes unless both sides have moderation information and the statuses
            // differ; a different comment alone is not restored. The comment is set before the
            // status, and the two are saved together with an overwrite-version save. Failures are
            // always debug-logged, and only the two COM codes below also add a warning.
            if (spListItem.ModerationInformation != null)
            {
                if (pbListItem.ModerationInformation != null)
                {
                    try
                    {
                        if (!spListItem.ModerationInformation.Status.Equals(pbListItem.ModerationInformation.Status))
                        {
                            //Status and Comment can be modified via code
                            spListItem.ModerationInformation.Comment = pbListItem.ModerationInformation.Comment;
                            spListItem.ModerationInformation.Status = pbListItem.ModerationInformation.Status;
                            ListItemUpdateOverwriteVersion(spListItem, pbListItem.Id, pbListItem.OrdinalId);
                        }

                        //The MODERATEDBY, MODIFIEDDATE, APPROVEDBY and APPROVEDDATE are read-only properties and can be modified via 
                        //SPListItem.ModerationInformation property, hence cannot be backed up and restored.                        
                    }
                    catch (Exception e)
                    {
                        string innerMessage = e.Message;
                        // An SPException with an empty Message takes its text from
                        // NativeErrorMessage.
                        if (e is SPException && string.IsNullOrEmpty(e.Message))
                        {
                            innerMessage = ((SPException)e).NativeErrorMessage;
                        }
                        string message = string.Format("Unable to update moderation information for item \"{0}\" because of: {1}", spListItem.Name, innerMessage);
                        if (e.InnerException != null)
                        {
                            COMException comE = e.InnerException as COMException;
                            if (comE != null)
                            {
                                if (comE.ErrorCode == -2147217873) //Shared documents cannot be directly moderated and approved. Please copy them to the document library and approve the copied documents.
                                {
                                    message = string.Format(ErrorMessages._1320081, spListItem.Name);
                                    OperationMessages.Add(new OperationMessage(1320081, message,
                                                                               OperationMessageLevel.Warning));
                                }
                                else if (comE.ErrorCode == -2146232060) //Invalid status for this operation.
                                {
                                    message = string.Format(ErrorMessages._1320082, spListItem.Name);
                                    OperationMessages.Add(new OperationMessage(1320082, message,
                                                                               OperationMessageLevel.Warning));
                                }
                            }
                        }
                        Logger.Instance.Debug(message, e);
                    }
                }
            }
        }

        /// <summary>
        /// Only for a restore to the original location does it first try ListItemUpdateInternal
        /// with the backup GUID and ordinal. If that returns false, or for any other restore type,
        /// it falls back to item.Update(), which takes neither value. Exceptions from either call
        /// reach the caller.
        /// </summary>
        internal void ListItemUpdate(SPListItem item, Guid newGuidOnAdd, int listItemOrdinalId)
        {
            bool success = false;
            if (restoreEngine.RestoreConfig.RestoreType == PartialRestoreType.RestoreToOriginalLocation)
            {
                success = UnsupportedMethods.ListItemUpdateInternal(item, false, false, newGuidOnAdd, false, false, false, false, false, false, listItemOrdinalId);
            }

            if (!success)
            {
                item.Update();
            }
        }

        internal void ListItemUpdateOverwriteVersion(SPListItem item, Guid newGuidOnAdd, int listItemOrdinalId)
        {
            bool success = false;
            if (restoreEngine.RestoreConfig.RestoreType == PartialRestoreType.RestoreToOriginalLocation)
            {
                // This is the same as ListItemUpdate except for the seventh argument, which is
                // true here, and the UpdateOverwriteVersion fallback.
                success = UnsupportedMethods.ListItemUpdateInternal(item, false, false, newGuidOnAdd, false, false, true, false, false, false, listItemOrdinalId);
            }

            if (!success)
            {
                item.UpdateOverwriteVersion();
            }
        }

        internal void ListItemSystemUpdate(SPListItem item, Guid newGuidOnAdd, int listItemOrdinalId)
        {
            // This overload always asks for the list item version to be incremented.
            ListItemSystemUpdate(item, true, newGuidOnAdd, listItemOrdinalId);
        }

        internal void ListItemSystemUpdate(SPListItem item, bool incrementListItemVersion, Guid newGuidOnAdd, int listItemOrdinalId)
        {
            bool success = false;
            if (restoreEngine.RestoreConfig.RestoreType == PartialRestoreType.RestoreToOriginalLocation)
            {
                // The second argument is true here, and the third is the negation of
                // incrementListItemVersion. For example, increment false passes true, and the
                // fallback calls SystemUpdate(false).
                success = UnsupportedMethods.ListItemUpdateInternal(item, true, !incrementListItemVersion, newGuidOnAdd, false, false, false, false, false, false, listItemOrdinalId);
            }

            if (!success)
            {
                item.SystemUpdate(incrementListItemVersion);
            }
        }

        /// <summary>
        /// Returns the item that the remapping table records as the restored copy of the backup
        /// item. It returns null when there is no entry, or when GetItemByUniqueId throws for the
        /// entry's NewGuid.
        /// </summary>
        internal static SPListItem FindRemappedSPListItem(SPList spList, ListItemRemappingTable listItemTable, Guid internalPBListItemId)
        {
            ListItemRemappingEntry entry = listItemTable.FindEntry(internalPBListItemId);
            if (entry != null)
            {
                try
                {
                    return spList.GetItemByUniqueId(entry.NewGuid);
                }
                catch
                {
                }
            }
            return null;
        }

    }
}
