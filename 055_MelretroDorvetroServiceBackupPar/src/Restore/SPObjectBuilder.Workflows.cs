using System;
using System.Collections.Generic;
using System.Text;
using Melretro.Dorvetro.Shared;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;
using System.Xml;
using Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers;
using Melretro.Dorvetro.Service.Agent;
using Melretro.Dorvetro.Service.ShieldedActiveDirectory;
using Melretro.Dorvetro.Service.Backup.Partial;
using Melretro.Dorvetro.Shared.Service.Backup;
using Microsoft.SharePoint.Publishing;
using System.Security.Permissions;
using System.Collections;
using Melretro.Dorvetro.Service.Backup.Partial.Search;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.SharePointServer.Administration.Health;
using System.Threading;
using Microsoft.SharePoint.AppManagement;
using Microsoft.SharePoint.AppManagement.Client;

namespace Melretro.Dorvetro.Service.Backup.Partial.Restore
{
    internal sealed partial class SPObjectBuilder : IDisposable
    {
        #region Private fields and methods

        /// <summary>
        /// Base template ids matched against an association's BaseTemplateGuid or BaseTemplate.Id.
        /// The 2007 Approval and Feedback ids make restore depend on the legacy workflows feature
        /// check, and CollectSignatures and Disposition make a restored association raise warning
        /// 1320103.
        /// </summary>
        private static readonly Guid SPWorkflowTemplateId_2007_Approval = new Guid("C6964BFF-BF8D-41ac-AD5E-B61EC111731C");
        private static readonly Guid SPWorkflowTemplateId_2010_Approval = new Guid("8ad4d8f0-93a7-4941-9657-cf3706f00409");
        private static readonly Guid SPWorkflowTemplateId_2007_Feedback = new Guid("46C389A4-6E18-476c-AA17-289B0C79FB8F");
        private static readonly Guid SPWorkflowTemplateId_2010_Feedback = new Guid("3bfb07cb-5c6a-4266-849b-8d6711700409");
        private static readonly Guid SPWorkflowTemplateId_2007_CollectSignatures = new Guid("2F213931-3B93-4f81-B021-3022434A3114");
        private static readonly Guid SPWorkflowTemplateId_Disposition = new Guid("dd19a800-37c1-43c0-816d-f8eb5f4a4145");
        private static readonly Guid SPWorkflowTemplateId_ThreeState = new Guid("c6964bff-bf8d-41ac-ad5e-b61ec111731a");
        private static readonly Guid SPWorkflowTemplateId_TranslationManagement = new Guid("b4154df4-cc53-4c4f-adef-1ecf0b7417f6");

        /// <summary>
        /// Flag values, so All (3) is the bitwise union of NonLookupFields (1) and LookupFields
        /// (2).
        /// </summary>
        [Flags]
        enum ListItemFieldValuePopulateType
        {
            NonLookupFields = 1,
            LookupFields = 2,
            All = 3
        }

        /// <summary>
        /// Writes the backed-up custom fields and extended properties onto an existing task.
        /// SPWorkflowTask.AlterTask runs only when something differs or a value was taken from the
        /// task XML, so a task that already matches the backup is left alone.
        /// </summary>
        private static void ProcessWorkflowTask(InternalPBWorkflowTask internalPBWorkflowTask, SPWorkflowTask spWorkflowTask)
        {
            // Becomes true as soon as any reason to alter the task is found. Once it is set, the
            // comparison loop below stops early, because one difference is enough.
            bool hasUpdatedExtendedProperties = false;

            // Retain the "magic" fields from the backup task so that the user does not see warnings about unrecognized fields when opening the task
            if (internalPBWorkflowTask.CustomFields.Count > 0)
            {
                // Custom fields are set through the task indexer, and that change is only
                // committed by the AlterTask call at the end, so having any custom field forces
                // that call.
                hasUpdatedExtendedProperties = true;

                foreach (DictionaryEntry de in internalPBWorkflowTask.CustomFields)
                {
                    spWorkflowTask[(string)de.Key] = de.Value;
                }
            }

            // A snapshot of the task's current extended properties, used only for comparison. Keys
            // are compared as they are, so a key in the backup that is missing here counts as a
            // difference.
            Hashtable existingExtendedProperties = SPWorkflowTask.GetExtendedPropertiesAsHashtable(spWorkflowTask);

            foreach (DictionaryEntry de in internalPBWorkflowTask.ExtendedProperties)
            {
                // If either the Key or Value for any of of internal task's extended properties is not found in the existing task's extended properties, SPWorkflowTask.AlterTask() must be called
                if (existingExtendedProperties.ContainsKey(de.Key))
                {
                    // Values are compared through ToString, so a backed-up 50 and an existing "50"
                    // count as equal and the loop moves on to the next property.
                    object existingExtendedPropertyValue = existingExtendedProperties[de.Key];
                    if (de.Value == null)
                    {
                        if (existingExtendedPropertyValue == null)
                        {
                            continue;
                        }
                        else
                        {
                            hasUpdatedExtendedProperties = true;
                            break;
                        }
                    }
                    else if (de.Value != null && existingExtendedPropertyValue == null)
                    {
                        hasUpdatedExtendedProperties = true;
                        break;
                    }
                    else if (de.Value == null && existingExtendedPropertyValue != null)
                    {
                        hasUpdatedExtendedProperties = true;
                        break;
                    }
                    else
                    {
                        if (de.Value.ToString().Equals(existingExtendedPropertyValue.ToString()))
                        {
                            continue;
                        }
                        else
                        {
                            hasUpdatedExtendedProperties = true;
                            break;
                        }
                    }
                }
                else
                {
                    hasUpdatedExtendedProperties = true;
                    break;
                }
            }

            // Some of the task extended properties cannot be written with SPWorkflowTask.AlterTask(), so parse the task XML if needed to set these properties correctly
            using (XmlTextReader reader = new XmlTextReader(internalPBWorkflowTask.TaskXml, XmlNodeType.Element, null))
            {
                // Positions the reader on the root element of the task XML. The loop then walks
                // only that element's attributes, not its children.
                reader.Read();
                while (reader.MoveToNextAttribute())
                {
                    if (reader.Name.Equals("ows_FormData"))
                    {
                        // These four attribute values replace whatever the extended properties
                        // held for them, and any one of them being present forces AlterTask even
                        // when the comparison above found no difference.
                        internalPBWorkflowTask.ExtendedProperties[SPBuiltInFieldId.FormData] = reader.Value;
                        hasUpdatedExtendedProperties = true;
                    }

                    if (reader.Name.Equals("ows_TaskStatus"))
                    {
                        internalPBWorkflowTask.ExtendedProperties["ows_TaskStatus"] = reader.Value;
                        hasUpdatedExtendedProperties = true;
                    }

                    if (reader.Name.Equals("ows_PercentComplete"))
                    {
                        internalPBWorkflowTask.ExtendedProperties[SPBuiltInFieldId.PercentComplete] = reader.Value;
                        hasUpdatedExtendedProperties = true;
                    }

                    if (reader.Name.Equals("ows_Completed"))
                    {
                        internalPBWorkflowTask.ExtendedProperties[SPBuiltInFieldId.Completed] = reader.Value;
                        hasUpdatedExtendedProperties = true;
                    }
                }
            }

            // Both placeholder keys are removed before AlterTask, so they are never written back
            // to the restored task.
            if (internalPBWorkflowTask.ExtendedProperties.ContainsKey("PlaceholderDocListGUID"))
            {
                internalPBWorkflowTask.ExtendedProperties.Remove("PlaceholderDocListGUID");
            }

            if (internalPBWorkflowTask.ExtendedProperties.ContainsKey("PlaceholderDocListItemID"))
            {
                internalPBWorkflowTask.ExtendedProperties.Remove("PlaceholderDocListItemID");
            }

            if (hasUpdatedExtendedProperties)
            {
                Logger.Instance.Verbose(string.Format("Altering task {0}", spWorkflowTask.DisplayName));
                // Writes the whole ExtendedProperties table, including the values taken from the
                // task XML, in one call; true is passed as the third argument.
                SPWorkflowTask.AlterTask(spWorkflowTask, internalPBWorkflowTask.ExtendedProperties, true);
            }
        }

        /// <summary>
        /// Copies the Occurred and User values of backed-up history items onto the history items
        /// that the restored workflow instance created. Items are paired by position, so the i-th
        /// backed-up id goes to the i-th history item sorted by Order. Nothing is changed when the
        /// counts differ or the backup catalog cannot be read.
        /// </summary>
        private void ProcessWorkflowHistoryItems(InternalPBWorkflow internalPBWorkflow, Guid spWorkflowId, SPList spList, SPListItem spListItem)
        {
            // Opens its own SPSite and SPWeb from the wrapper's ids and disposes both on exit. The
            // list, item and workflow are looked up again inside that web.
            using (SPSite spSite = new SPSite(SPDisposableObjectWrapper.Instance.SPSite.ID))
            {
                using (SPWeb spWeb = spSite.OpenWeb(SPDisposableObjectWrapper.Instance.SPWeb.ID))
                {
                    SPWorkflow spWorkflow = spWeb.Lists[spList.ID].GetItemByUniqueId(spListItem.UniqueId).Workflows[spWorkflowId];
                    SPQuery spQuery = new SPQuery();
                    // Guid.ToString gives no braces, so braces are added around the instance id.
                    // Sorting by Order lines the results up with the order of the backed-up ids.
                    spQuery.Query = "<Where><Eq><FieldRef Name='WorkflowInstance'/><Value Type='Text'>{" + spWorkflow.InstanceId + "}</Value></Eq></Where>" +
                                    "<OrderBy><FieldRef Name='Order'/></OrderBy>";
                    SPListItemCollection workflowHistoryItems = spWorkflow.HistoryList.GetItems(spQuery);

                    // Pairing by index only holds when both sides have the same count. For
                    // example, 4 backed-up ids against 5 created items aborts the whole copy
                    // rather than shifting values onto the wrong items.
                    if (workflowHistoryItems.Count != internalPBWorkflow.WorkflowHistoryItems.Count)
                    {
                        Logger.Instance.Debug(string.Format("The number of workflow history items ({0}) in the backup does not match the number of workflow history items ({1}) created " +
                                                            "by the restored workflow; cannot restore field values of history items", internalPBWorkflow.WorkflowHistoryItems.Count,
                                                            workflowHistoryItems.Count));
                        return;
                    }

                    InternalPBList historyListContainer = null;
                    try
                    {
                        // A read failure is logged and leaves historyListContainer null, which
                        // makes the block below skip all updates instead of throwing.
                        historyListContainer = (InternalPBList)PartialBackupSetHelper.ReadFullCatalogFile(restoreEngine, this, restoreEngine.RestoreConfig.BackupSetDirectory,
                                                                                                                     internalPBWorkflow.HistoryListId);
                    }
                    catch (Exception exception)
                    {
                        Logger.Instance.Debug(string.Format("Could not read the catalog file of workflow history list {0}; cannot restore field values of history items",
                                                            internalPBWorkflow.HistoryListId), exception);
                    }

                    if (historyListContainer != null)
                    {
                        // The container is disposed once the loop ends, and also on the early
                        // return inside it.
                        using (historyListContainer)
                        {
                            for (int i = 0; i < internalPBWorkflow.WorkflowHistoryItems.Count; i++)
                            {
                                Guid workflowHistoryItemId = internalPBWorkflow.WorkflowHistoryItems[i];
                                InternalPBListItem internalPBListItem;

                                try
                                {
                                    // The first id missing from the catalog ends the method. Items
                                    // already updated in earlier iterations keep their new values.
                                    internalPBListItem = historyListContainer.GetInternalPBListItemObject(workflowHistoryItemId, false);
                                }
                                catch
                                {
                                    string message = string.Format("Could not update workflow history for this workflow instance, because workflow history list items " +
                                                                    "were not part of this backup set.");
                                    Logger.Instance.Debug(message);
                                    return;
                                }

                                SPListItem workflowHistoryItem = workflowHistoryItems[i];
                                workflowHistoryItem[SPBuiltInFieldId.Occurred] = internalPBListItem.FieldValues[SPBuiltInFieldId.Occurred];
                                // The backed-up User value goes through GetFieldValueUser before
                                // it is assigned. Occurred is copied as it is.
                                workflowHistoryItem[SPBuiltInFieldId.User] = GetFieldValueUser(internalPBListItem.FieldValues[SPBuiltInFieldId.User]);
                                // SystemUpdate saves the two field values on the history item.
                                workflowHistoryItem.SystemUpdate();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Restores one backed-up association onto spList. Any exception, including the
        /// missing-task-list PBException, is caught at the end and becomes warning 1320104 rather
        /// than stopping the restore. spList is passed by ref because the no-code path hands it to
        /// RecycleSPList, and the caller then sees whatever list reference that call assigns.
        /// </summary>
        private void CreateAndPopulateListWorkflowAssociation(ref SPList spList, InternalPBList internalPBList, InternalPBWorkflowAssociation pbWorkflowAssociation)
        {
            try
            {
                // Disabled associations are not restored at all.
                if (!pbWorkflowAssociation.Enabled)
                    return;
                // The 2007 Approval and Feedback templates are restored only when the legacy
                // workflows feature is active on the site. Otherwise the association is skipped,
                // and the check itself raises the warning.
                if (pbWorkflowAssociation.BaseTemplateGuid.Equals(SPWorkflowTemplateId_2007_Approval) || pbWorkflowAssociation.BaseTemplateGuid.Equals(SPWorkflowTemplateId_2007_Feedback))
                {
                    if (!IsLegacyWorkflowsFeatureActivated())
                        return;
                }

                Logger.Instance.Verbose(string.Format("Creating and populating workflow association {0} on list {1}", pbWorkflowAssociation.Name, spList.Title));

                // An association that already has this name on the list, in the parent web's
                // locale, is reused, so a second restore updates it instead of adding a duplicate.
                SPWorkflowAssociation spWorkflowAssociation = spList.WorkflowAssociations.GetAssociationByName(pbWorkflowAssociation.Name, spList.ParentWeb.Locale);
                if (spWorkflowAssociation == null)
                {
                    SPWorkflowTemplate spWorkflowTemplate = spList.ParentWeb.WorkflowTemplates[pbWorkflowAssociation.BaseTemplateGuid];
                    // The task list must already exist; null is passed as the first argument, and
                    // the list is looked up by the backed-up id and title.
                    SPList spTaskList = SPObjectFinder.GetSPList(null, pbWorkflowAssociation.TaskListId, pbWorkflowAssociation.TaskListTitle);
                    if (spTaskList == null)
                    {
                        throw new PBException(string.Format("Cannot restore workflow association {0} on list {1} because associated task list {2} does not exist", pbWorkflowAssociation.Name, spList.Title, pbWorkflowAssociation.TaskListTitle));
                    }

                    // When the history list cannot be found, a new WorkflowHistory list titled
                    // "Workflow History" is added to the parent web and used instead.
                    SPList spHistoryList = SPObjectFinder.GetSPList(null, pbWorkflowAssociation.HistoryListId, pbWorkflowAssociation.HistoryListTitle);
                    if (spHistoryList == null)
                    {
                        spHistoryList = SPObjectFinder.GetSPList(spList.ParentWeb.Lists.Add("Workflow History", null, SPListTemplateType.WorkflowHistory));
                    }
                    // When a web workflow template matches the base template id, a standard list
                    // association is created. Otherwise the association is treated as a no-code
                    // workflow whose files are rewritten in place.
                    if (spWorkflowTemplate != null)
                    {
                        spWorkflowAssociation = SPWorkflowAssociation.CreateListAssociation(spWorkflowTemplate, pbWorkflowAssociation.Name, spTaskList, spHistoryList);
                    }
                    else
                    {
                        // no code workflow

                        // Copy the files related to the no code workflow association

                        // XOML files (config)
                        SPList noCodeWorkflowsList = spList.ParentWeb.Lists["Workflows"];

                        // generate the workflow URL
                        string workflowUrl = "Workflows/" + pbWorkflowAssociation.Name + "/" + pbWorkflowAssociation.Name + ".xoml.wfconfig.xml";

                        // The config file's version count drives every loop below. Each file is
                        // rebuilt from versions 0 to versionCount-1 plus its current content.
                        SPFile spWorkflowFile = spList.ParentWeb.GetFile(workflowUrl);

                        XmlDocument workflowConfigXml = new XmlDocument();
                        workflowConfigXml.PreserveWhitespace = true;

                        string workflowConfigXmlOfFirstVersion;

                        Dictionary<string, string> taskContentTypeIds = new Dictionary<string, string>();
                        List<string> associatedWorkflows = new List<string>();
                        // The same versionCount is used later to index the definition, rules and
                        // form files, so each of those must have at least this many stored
                        // versions. An out-of-range index throws, and the outer catch reports it
                        // as warning 1320104.
                        int versionCount = spWorkflowFile.Versions.Count;

                        List<string> xomlVersions = new List<string>();

                        // Each stored version is rewritten with versionCount+1 as the offset. For
                        // example, with 3 stored versions each XomlVersion "V1.0" becomes "V5.0"
                        // (1 + 4). taskContentTypeIds and associatedWorkflows accumulate across
                        // all versions.
                        for (int abc = 0; abc < versionCount; abc++)
                        {
                            SPFileVersion spFileVersion = spWorkflowFile.Versions[abc];
                            workflowConfigXmlOfFirstVersion = Encoding.UTF8.GetString(spFileVersion.OpenBinary());

                            workflowConfigXml.LoadXml(workflowConfigXmlOfFirstVersion);
                            // associatedWorkflows is the list that PopulateWorkflowConfigXml fills
                            // with each rewritten XomlVersion value. Those strings are later
                            // passed to AssociateWorkflowMarkup.
                            PopulateWorkflowConfigXml(workflowConfigXml, spList, noCodeWorkflowsList, spTaskList, spHistoryList, taskContentTypeIds, associatedWorkflows, (versionCount + 1));

                            xomlVersions.Add(workflowConfigXml.InnerXml);
                        }

                        // final version
                        workflowConfigXmlOfFirstVersion = spList.ParentWeb.GetFileAsString(workflowUrl);
                        // workflowConfigXml ends up holding the current content, and the XPath
                        // lookups below for XomlHref, Initiation, RulesHref and ContentTypes all
                        // read it.
                        workflowConfigXml.LoadXml(workflowConfigXmlOfFirstVersion);
                        PopulateWorkflowConfigXml(workflowConfigXml, spList, noCodeWorkflowsList, spTaskList, spHistoryList, taskContentTypeIds, associatedWorkflows, (versionCount + 1));

                        xomlVersions.Add(workflowConfigXml.InnerXml);

                        // start saving the new versions
                        spWorkflowFile.Versions.DeleteAll();

                        // Saving in order rebuilds the history oldest first, and the current
                        // content is saved last. That is versionCount+1 saves after DeleteAll.
                        foreach (string versionXml in xomlVersions)
                        {
                            spWorkflowFile.SaveBinary(Encoding.UTF8.GetBytes(versionXml));
                        }
                        xomlVersions.Clear();

                        // remove the first version - not actual
                        spWorkflowFile.Versions.Delete(0);

                        // process the definition file
                        XmlAttribute xomlHrefAttribute = (XmlAttribute)workflowConfigXml.SelectSingleNode("WorkflowConfig/Template/@XomlHref");
                        // The definition file URL comes from the rewritten current config. The
                        // definition file's versions are rewritten with the list id and the task
                        // content type id map built above.
                        string workflowDefinitionFileUrl = xomlHrefAttribute.Value;
                        SPFile workflowDefinitionFile = spList.ParentWeb.GetFile(workflowDefinitionFileUrl);
                        for (int abc = 0; abc < versionCount; abc++)
                        {
                            SPFileVersion spFileVersion = workflowDefinitionFile.Versions[abc];
                            string xomlData = PopulateWorkflowXoml(Encoding.UTF8.GetString(spFileVersion.OpenBinary()), internalPBList.Id, spList.ID, taskContentTypeIds);
                            xomlVersions.Add(xomlData);
                        }

                        string xomlDataWfDefinition = PopulateWorkflowXoml(spList.ParentWeb.GetFileAsString(workflowDefinitionFileUrl), internalPBList.Id, spList.ID, taskContentTypeIds);
                        xomlVersions.Add(xomlDataWfDefinition);

                        // start saving the new versions
                        workflowDefinitionFile.Versions.DeleteAll();
                        foreach (string xomlData in xomlVersions)
                        {
                            workflowDefinitionFile.SaveBinary(Encoding.UTF8.GetBytes(xomlData));
                            // Called after each save of a definition version with the config
                            // file's item, the definition file's item UniqueId and 0.
                            ListItemUpdateOverwriteVersion(spWorkflowFile.Item, workflowDefinitionFile.Item.UniqueId, 0);
                        }
                        xomlVersions.Clear();

                        // remove the first version - not actual
                        workflowDefinitionFile.Versions.Delete(0);



                        // Initiation.aspx
                        try
                        {
                            // A missing Initiation file is skipped through the
                            // FileNotFoundException catch. Its content gets only the uppercase
                            // list id swapped and is saved as a single new version, without
                            // replaying older ones.
                            XmlAttribute initiationHrefAttribute = (XmlAttribute)workflowConfigXml.SelectSingleNode("WorkflowConfig/Initiation/@URL");
                            string workflowInitiationFileUrl = initiationHrefAttribute.Value;
                            SPFile workflowInitiationFile = spList.ParentWeb.GetFile(workflowInitiationFileUrl);
                            string initiationData = spList.ParentWeb.GetFileAsString(workflowInitiationFileUrl);
                            // String.Replace is ordinal and case-sensitive, so only uppercase
                            // copies of the old list id are replaced; lowercase occurrences stay
                            // as they are.
                            initiationData = initiationData.Replace(internalPBList.Id.ToString().ToUpper(), spList.ID.ToString().ToUpper());
                            workflowInitiationFile.SaveBinary(Encoding.UTF8.GetBytes(initiationData));
                            workflowInitiationFile.Versions.Delete(0);
                        }
                        catch (System.IO.FileNotFoundException)
                        {

                        }

                        // RulesHref
                        XmlAttribute rulesHrefttribute = (XmlAttribute)workflowConfigXml.SelectSingleNode("WorkflowConfig/Template/@RulesHref");
                        // The rules file is optional. When RulesHref exists, its versions are
                        // replayed with the same uppercase list id swap.
                        if (rulesHrefttribute != null)
                        {
                            string workflowRuleFileUrl = rulesHrefttribute.Value;
                            SPFile workflowRuleFile = spList.ParentWeb.GetFile(workflowRuleFileUrl);

                            for (int abc = 0; abc < versionCount; abc++)
                            {
                                SPFileVersion spFileVersion = workflowRuleFile.Versions[abc];
                                string workflowRulesData = Encoding.UTF8.GetString(spFileVersion.OpenBinary());
                                workflowRulesData = workflowRulesData.Replace(internalPBList.Id.ToString().ToUpper(), spList.ID.ToString().ToUpper());
                                xomlVersions.Add(workflowRulesData);
                            }

                            string workflowRulesDataOfFirstVersion = spList.ParentWeb.GetFileAsString(workflowRuleFileUrl);
                            workflowRulesDataOfFirstVersion = workflowRulesDataOfFirstVersion.Replace(internalPBList.Id.ToString().ToUpper(), spList.ID.ToString().ToUpper());
                            xomlVersions.Add(workflowRulesDataOfFirstVersion);

                            // start saving the new versions
                            workflowRuleFile.Versions.DeleteAll();
                            foreach (string xomlData in xomlVersions)
                            {
                                workflowRuleFile.SaveBinary(Encoding.UTF8.GetBytes(xomlData));
                            }
                            xomlVersions.Clear();

                            // remove the first version - not actual
                            workflowRuleFile.Versions.Delete(0);
                        }


                        // TaskCT_"PBContentType".XSN
                        // Workflow forms
                        XmlNodeList contentTypeNodes = workflowConfigXml.SelectNodes("WorkflowConfig/ContentTypes/ContentType");
                        // Each content type Form file has the old task list id swapped for the new
                        // one in every version. xomlVersions is cleared after each form, so
                        // versions from different forms never mix.
                        if (contentTypeNodes != null)
                        {
                            foreach (XmlElement xmlElement in contentTypeNodes)
                            {
                                XmlAttribute formUrlXmlAttribute = (XmlAttribute)xmlElement.SelectSingleNode("@Form");

                                if (formUrlXmlAttribute != null)
                                {
                                    // The first character of the Form attribute is dropped before
                                    // the path is resolved against the parent web.
                                    string formUrl = formUrlXmlAttribute.Value.Substring(1);
                                    SPFile workflowFormFile = spList.ParentWeb.GetFile(formUrl);

                                    for (int abc = 0; abc < versionCount; abc++)
                                    {
                                        SPFileVersion spFileVersion = workflowFormFile.Versions[abc];
                                        string xomlVersion = Encoding.UTF8.GetString(spFileVersion.OpenBinary());
                                        xomlVersion = xomlVersion.Replace(pbWorkflowAssociation.TaskListId.ToString().ToUpper(), spTaskList.ID.ToString().ToUpper());
                                        xomlVersions.Add(xomlVersion);
                                    }

                                    string xomlVersionFirst = spList.ParentWeb.GetFileAsString(formUrl);
                                    xomlVersionFirst = xomlVersionFirst.Replace(pbWorkflowAssociation.TaskListId.ToString().ToUpper(), spTaskList.ID.ToString().ToUpper());
                                    xomlVersions.Add(xomlVersionFirst);

                                    // start saving the new versions
                                    workflowFormFile.Versions.DeleteAll();
                                    foreach (string xomlData in xomlVersions)
                                    {
                                        workflowFormFile.SaveBinary(Encoding.UTF8.GetBytes(xomlData));
                                    }
                                    xomlVersions.Clear();
                                    workflowFormFile.Versions.Delete(0);
                                }
                            }
                        }

                        // AssociateWorkflowMarkup
                        foreach (string markupUrl in associatedWorkflows)
                        {
                            // The web service is built on the wrapper's SPWeb, not on
                            // spList.ParentWeb.
                            Microsoft.SharePoint.SoapServer.WebPartPagesWebService webPartPagesWebService = new Microsoft.SharePoint.SoapServer.WebPartPagesWebService(SPDisposableObjectWrapper.Instance.SPWeb);
                            webPartPagesWebService.AssociateWorkflowMarkup(workflowUrl, markupUrl);
                            Thread.Sleep(TimeSpan.FromSeconds(1));
                        }

                        // This path returns here, so PopulateSPWorkflowAssociation and the 1320103
                        // warning below are never applied to no-code associations.
                        SPDisposableObjectWrapper.Instance.RecycleSPList(ref spList);
                        return;
                    }
                }
                // Only reached for a reused association or one created from a template;
                // spWorkflowAssociation is still null when the template lookup failed and the
                // no-code path was not taken.
                if (spWorkflowAssociation != null)
                {
                    PopulateSPWorkflowAssociation(spWorkflowAssociation, pbWorkflowAssociation);
                    if (spWorkflowAssociation.BaseTemplate != null)
                    {
                        // CollectSignatures and Disposition associations are still restored, but a
                        // 1320103 warning naming the template is added for them.
                        if (spWorkflowAssociation.BaseTemplate.Id.Equals(SPObjectBuilder.SPWorkflowTemplateId_2007_CollectSignatures) || spWorkflowAssociation.BaseTemplate.Id.Equals(SPObjectBuilder.SPWorkflowTemplateId_Disposition))
                        {
                            string message = string.Format(ErrorMessages._1320103, spWorkflowAssociation.BaseTemplate.Name);
                            OperationMessages.Add(new OperationMessage(1320103, message, OperationMessageLevel.Warning));
                            Logger.Instance.Debug(message);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // The message combines the association name, the backed-up list name and the
                // exception text. The full exception is logged at debug level.
                string message = string.Format(ErrorMessages._1320104, pbWorkflowAssociation.Name, internalPBList.Name, exception.Message);
                OperationMessages.Add(new OperationMessage(1320104, message, OperationMessageLevel.Warning));
                Logger.Instance.Debug(message, exception);
            }
        }

        /// <summary>
        /// Copies the backed-up settings onto an association. AssociationData is overwritten only
        /// when the backup holds a value, so a null in the backup keeps the existing data.
        /// </summary>
        private static void PopulateSPWorkflowAssociation(SPWorkflowAssociation spWorkflowAssociation, InternalPBWorkflowAssociation pbWorkflowAssociation)
        {
            spWorkflowAssociation.AllowAsyncManualStart = pbWorkflowAssociation.AllowAsyncManualStart;
            spWorkflowAssociation.AllowManual = pbWorkflowAssociation.AllowManual;
            if (pbWorkflowAssociation.AssociationData != null)
            {
                spWorkflowAssociation.AssociationData = pbWorkflowAssociation.AssociationData;
            }
            spWorkflowAssociation.AutoCleanupDays = pbWorkflowAssociation.AutoCleanupDays;

            // Restored workflows are set to manual start instead of restoring AutoStartChange and AutoStartCreate
            spWorkflowAssociation.AutoStartChange = false;
            spWorkflowAssociation.AutoStartCreate = false;

            spWorkflowAssociation.Description = pbWorkflowAssociation.Description;
            spWorkflowAssociation.HistoryListTitle = pbWorkflowAssociation.HistoryListTitle;
            spWorkflowAssociation.LockItem = pbWorkflowAssociation.LockItem;
            spWorkflowAssociation.MarkedForDelete = pbWorkflowAssociation.MarkedForDelete;
            // The stored permission value is cast straight to the SPBasePermissions flags enum, so
            // its bits carry over unchanged.
            spWorkflowAssociation.PermissionsManual = (SPBasePermissions)pbWorkflowAssociation.PermissionsManual;
            spWorkflowAssociation.TaskListTitle = pbWorkflowAssociation.TaskListTitle;
            // Enabled is set last, and because disabled associations are skipped before reaching
            // here, it is always true on this path.
            spWorkflowAssociation.Enabled = pbWorkflowAssociation.Enabled;
        }

        /// <summary>
        /// Rewrites a no-code workflow config document in place so it points at the restored lists,
        /// and records old-to-new task content type ids in taskContentTypeIds. The xomlVersions
        /// parameter receives each rewritten XomlVersion value, and versionCount is the offset
        /// added to both version numbers.
        /// </summary>
        private static void PopulateWorkflowConfigXml(XmlDocument workflowConfigXml, SPList spList, SPList noCodeWorkflowsList, SPList taskList,
            SPList historyList, Dictionary<string, string> taskContentTypeIds, List<string> xomlVersions, int versionCount)
        {
            // restore the XOML version
            XmlAttribute xomlVersionAttribute = (XmlAttribute)workflowConfigXml.SelectSingleNode("WorkflowConfig/Template/@XomlVersion");
            // Only the single character after the first is parsed, so "V2.0" with an offset of 4
            // becomes "V6.0", while a two-digit "V12.0" reads as 1. A missing XomlVersion
            // attribute throws here.
            int XomlVersionAttributeValue = int.Parse(xomlVersionAttribute.Value.Substring(1, 1)) + versionCount;
            xomlVersionAttribute.Value = string.Format("V{0}.0", XomlVersionAttributeValue);
            xomlVersions.Add(xomlVersionAttribute.Value);

            // restore the RULE version
            XmlAttribute rulesVersionAttribute = (XmlAttribute)workflowConfigXml.SelectSingleNode("WorkflowConfig/Template/@RulesVersion");
            // RulesVersion is optional and gets the same offset as XomlVersion when present.
            if (rulesVersionAttribute != null)
            {
                int rulesVersionAttributeValue = int.Parse(rulesVersionAttribute.Value.Substring(1, 1)) + versionCount;
                rulesVersionAttribute.Value = string.Format("V{0}.0", rulesVersionAttributeValue);
            }

            XmlAttribute spListIdInDocLibIdAttribute = (XmlAttribute)workflowConfigXml.SelectSingleNode("WorkflowConfig/Template/@DocLibID");
            // GUIDs are written in uppercase inside braces. DocLibID points at the web's Workflows
            // list, and ListID at the restored list.
            spListIdInDocLibIdAttribute.Value = "{" + noCodeWorkflowsList.ID.ToString().ToUpper() + "}";

            XmlAttribute listIdAttribute = (XmlAttribute)workflowConfigXml.SelectSingleNode("WorkflowConfig/Association/@ListID");
            listIdAttribute.Value = "{" + spList.ID.ToString().ToUpper() + "}";

            XmlAttribute taskListIdAttribute = (XmlAttribute)workflowConfigXml.SelectSingleNode("WorkflowConfig/Association/@TaskListID");
            if (taskListIdAttribute != null)
            {
                taskListIdAttribute.Value = "{" + taskList.ID.ToString().ToUpper() + "}";
            }

            XmlAttribute historyListIdAttribute = (XmlAttribute)workflowConfigXml.SelectSingleNode("WorkflowConfig/Association/@HistoryListID");
            if (historyListIdAttribute != null)
            {
                historyListIdAttribute.Value = "{" + historyList.ID.ToString().ToUpper() + "}";
            }

            // StartOnCreate and StartOnChange are removed rather than copied, in line with
            // restored associations not being set to start automatically.
            XmlAttribute startOnCreateAttribute = (XmlAttribute)workflowConfigXml.SelectSingleNode("WorkflowConfig/Association/@StartOnCreate");
            if (startOnCreateAttribute != null)
            {
                startOnCreateAttribute.OwnerElement.RemoveAttributeNode(startOnCreateAttribute);
            }

            XmlAttribute startOnChangeAttribute = (XmlAttribute)workflowConfigXml.SelectSingleNode("WorkflowConfig/Association/@StartOnChange");
            if (startOnChangeAttribute != null)
            {
                startOnChangeAttribute.OwnerElement.RemoveAttributeNode(startOnChangeAttribute);
            }

            XmlNodeList contentTypeNodes = workflowConfigXml.SelectNodes("WorkflowConfig/ContentTypes/ContentType");
            if (contentTypeNodes != null)
            {
                foreach (XmlElement xmlElement in contentTypeNodes)
                {
                    XmlAttribute nameXmlAttribute = (XmlAttribute)xmlElement.SelectSingleNode("@Name");
                    // The task content type is looked up by name in the restored task list. A name
                    // missing from that list gives a null spContentType, and reading its Id
                    // throws.
                    SPContentType spContentType = taskList.ContentTypes[nameXmlAttribute.Value];
                    XmlAttribute contentTypeIdAttribute = (XmlAttribute)xmlElement.SelectSingleNode("@ContentTypeID");

                    // Put old and new content type id values to the dictionary which will be used when we populate the file that includes the workflow definition
                    taskContentTypeIds[contentTypeIdAttribute.Value] = spContentType.Id.ToString();
                    contentTypeIdAttribute.Value = spContentType.Id.ToString();
                }
            }
        }

        /// <summary>
        /// Swaps the uppercase old list id for the new one, then every old task content type id for
        /// its new value, using ordinal, case-sensitive string replacement. With an empty map only
        /// the list id changes.
        /// </summary>
        private static string PopulateWorkflowXoml(string xomlData, Guid oldListId, Guid newListId, Dictionary<string, string> taskContentTypeIds)
        {
            xomlData = xomlData.Replace(oldListId.ToString().ToUpper(), newListId.ToString().ToUpper());

            foreach (KeyValuePair<string, string> kvp in taskContentTypeIds)
            {
                xomlData = xomlData.Replace(kvp.Key, kvp.Value);
            }

            return xomlData;
        }

        // We map the Ids the way SPWorkflowEngine.CreateAssociations sorts: SPWorkflowAssociation.Created
        private void BuildWorkflowAssociationRemapTable(InternalPBList internalPBList, SPList spList)
        {
            // Copies the backed-up associations into a list and sorts them by Created, so they can
            // be paired with the restored ones in the same order.
            List<InternalPBWorkflowAssociation> internalPBWorkflowAssociationIds = new List<InternalPBWorkflowAssociation>(internalPBList.WorkflowAssociations.Count);
            foreach (InternalPBWorkflowAssociation pbWorkflowAssociation in internalPBList.WorkflowAssociations)
            {
                internalPBWorkflowAssociationIds.Add(pbWorkflowAssociation);
            }
            internalPBWorkflowAssociationIds.Sort(delegate(InternalPBWorkflowAssociation x, InternalPBWorkflowAssociation y)
            {
                return x.Created.CompareTo(y.Created);
            });

            // The restored associations are sorted by their Created time in the same way.
            List<SPWorkflowAssociation> newSPWorkflowAssociationIds = new List<SPWorkflowAssociation>(spList.WorkflowAssociations.Count);
            foreach (SPWorkflowAssociation spWorkflowAssociation in spList.WorkflowAssociations)
            {
                newSPWorkflowAssociationIds.Add(spWorkflowAssociation);
            }
            newSPWorkflowAssociationIds.Sort(delegate(SPWorkflowAssociation x, SPWorkflowAssociation y)
            {
                return x.Created.CompareTo(y.Created);
            });

            // Groups the backed-up association ids by base template, keeping creation order within
            // each group.
            Dictionary<Guid, List<Guid>> baseIdToPreRestoreIds = new Dictionary<Guid, List<Guid>>();
            foreach (InternalPBWorkflowAssociation internalPBWorkflowAssociation in internalPBWorkflowAssociationIds)
            {
                if (baseIdToPreRestoreIds.ContainsKey(internalPBWorkflowAssociation.BaseTemplateGuid))
                {
                    baseIdToPreRestoreIds[internalPBWorkflowAssociation.BaseTemplateGuid].Add(internalPBWorkflowAssociation.Id);
                }
                else
                {
                    List<Guid> temp = new List<Guid>();
                    temp.Add(internalPBWorkflowAssociation.Id);
                    baseIdToPreRestoreIds.Add(internalPBWorkflowAssociation.BaseTemplateGuid, temp);
                }
            }

            // Groups the restored association ids by BaseId, also in creation order.
            Dictionary<Guid, List<Guid>> baseIdToPostRestoreIds = new Dictionary<Guid, List<Guid>>();
            foreach (SPWorkflowAssociation spWorkflowAssociation in newSPWorkflowAssociationIds)
            {
                if (baseIdToPostRestoreIds.ContainsKey(spWorkflowAssociation.BaseId))
                {
                    baseIdToPostRestoreIds[spWorkflowAssociation.BaseId].Add(spWorkflowAssociation.Id);
                }
                else
                {
                    List<Guid> temp = new List<Guid>();
                    temp.Add(spWorkflowAssociation.Id);
                    baseIdToPostRestoreIds.Add(spWorkflowAssociation.BaseId, temp);
                }
            }

            // Only base templates present on both sides are mapped, and only when the group sizes
            // match. For example, 2 backed-up and 2 restored Approval associations give
            // old[0]→new[0] and old[1]→new[1], while 2 against 3 maps nothing for that template.
            foreach (KeyValuePair<Guid, List<Guid>> keyValuePair in baseIdToPostRestoreIds)
            {
                if (baseIdToPreRestoreIds.ContainsKey(keyValuePair.Key))
                {
                    // The key is the base template id, even though the variable is named
                    // originalListId, so workflowAssociationRemaps is keyed by base template.
                    Guid originalListId = keyValuePair.Key;
                    List<Guid> postRestoreFieldIds = keyValuePair.Value;
                    List<Guid> preRestoreFieldIds = baseIdToPreRestoreIds[keyValuePair.Key];
                    Dictionary<Guid, Guid> preRestoreToPostRestoreFieldIds = new Dictionary<Guid, Guid>();

                    if (postRestoreFieldIds.Count == preRestoreFieldIds.Count)
                    {
                        for (int i = 0; i < preRestoreFieldIds.Count; i++)
                        {
                            preRestoreToPostRestoreFieldIds.Add(preRestoreFieldIds[i], postRestoreFieldIds[i]);
                        }

                        // When the table already holds this base template, only new old ids are
                        // added, so the first mapping recorded for an old id wins.
                        if (workflowAssociationRemaps.ContainsKey(originalListId))
                        {
                            foreach (KeyValuePair<Guid, Guid> keyValuePair2 in preRestoreToPostRestoreFieldIds)
                            {
                                if (!workflowAssociationRemaps[originalListId].ContainsKey(keyValuePair2.Key))
                                {
                                    workflowAssociationRemaps[originalListId].Add(keyValuePair2.Key, keyValuePair2.Value);
                                }
                            }
                        }
                        else
                        {
                            workflowAssociationRemaps.Add(originalListId, preRestoreToPostRestoreFieldIds);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Scans the site's activated features for one definition id. If it is absent, warning
        /// 1320105 is raised at most once per web, tracked in raisedWarningKeys by the web id, and
        /// false is returned on every call.
        /// </summary>
        private bool IsLegacyWorkflowsFeatureActivated()
        {
            bool isFeatureActivated = false;

            foreach (SPFeature spFeature in SPDisposableObjectWrapper.Instance.SPSite.Features)
            {
                // A new Guid is parsed on each iteration; the loop stops at the first feature
                // whose DefinitionId matches.
                if (spFeature.DefinitionId.Equals(new Guid("{c845ed8d-9ce5-448c-bd3e-ea71350ce45b}")))
                {
                    isFeatureActivated = true;
                    break;
                }
            }

            if (!isFeatureActivated)
            {
                // The key combines a fixed prefix with the web id, so each web gets the warning
                // once per builder, no matter how many associations hit this check.
                string warningKey = string.Format("SP2007WorkflowFeatureNotActivated:{0}", SPDisposableObjectWrapper.Instance.SPWeb.ID);
                if (!raisedWarningKeys.Contains(warningKey))
                {
                    string message = string.Format(ErrorMessages._1320105, SPDisposableObjectWrapper.Instance.SPWeb.ServerRelativeUrl);
                    OperationMessages.Add(new OperationMessage(1320105, message, OperationMessageLevel.Warning));
                    Logger.Instance.Debug(message);
                    raisedWarningKeys.Add(warningKey);
                }
                return false;
            }

            return true;
        }

        #endregion
    }
}
