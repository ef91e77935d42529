using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Brabefen.Actions;
using Brabefen.SharePoint.Adapters;
using Brabefen.SharePoint.Options.Migration;

namespace Brabefen.SharePoint.Actions.Migration
{
    /// <summary>Base of the actions that paste copied SharePoint nodes into a target node.</summary>
    public abstract class PasteAction<T> : Brabefen.Actions.Action<T> where T : ActionOptions
    {
    }

    /// <summary>
    /// Pastes list items and documents (source) into a list or folder (target). Each item's XML goes through
    /// the field filter and column mapping, then is added to the target; a name already present in the
    /// target is replaced only when ItemCopyingMode is Overwrite.
    /// </summary>
    public class PasteListItemAction : PasteAction<PasteListItemOptions>
    {
        private static readonly string[] s_systemFields = { "ID", "FileLeafRef", "FileDirRef", "FileRef" };

        public PasteListItemOptions SharePointOptions
        {
            get { return ActionOptions; }
        }

        protected override void RunAction(IXMLAbleList source, IXMLAbleList target)
        {
            SPFolder targetFolder = target[0] as SPFolder;
            if (targetFolder == null)
                throw new ArgumentException("The target must be a SharePoint list or folder.");
            foreach (SPListItem item in source.OfType<SPListItem>())
            {
                if (CheckForAbort())
                    return;
                LogItem log = new LogItem("Copy List Item", item.Name, item.DisplayUrl, targetFolder.DisplayUrl, ActionOperationStatus.Running);
                FireOperationStarted(log);
                try
                {
                    SPListItem existing = targetFolder.Items[item.Name] as SPListItem;
                    if (existing != null && !ShouldReplace(item, existing))
                    {
                        log.Status = ActionOperationStatus.Skipped;
                        log.Information = "Target already exists";
                        if (SharePointOptions.LogSkippedItems)
                            FireOperationFinished(log);
                        continue;
                    }
                    if (item.ParentList.IsDocumentLibrary)
                        CopyDocument(item, targetFolder, null, null, null, null, log, targetFolder.Items);
                    else
                        CopyItem(item, targetFolder, null, null, null, existing, ListItemCopyMode.Overwrite, log, targetFolder.Items);
                    if (log.Status == ActionOperationStatus.Running)
                        log.Status = ActionOperationStatus.Completed;
                }
                catch (Exception ex)
                {
                    log.Status = ActionOperationStatus.Failed;
                    log.Information = ex.Message;
                    log.Details = ex.ToString();
                }
                FireOperationFinished(log);
            }
        }

        /// <summary>Overwrite replaces; CheckModifiedDates replaces only with a newer source (Modified); Preserve keeps the target.</summary>
        private bool ShouldReplace(SPListItem source, SPListItem existing)
        {
            switch (SharePointOptions.ItemCopyingMode)
            {
                case ListItemCopyMode.Overwrite:
                    return true;
                case ListItemCopyMode.CheckModifiedDates:
                    DateTime sourceModified, targetModified;
                    return !DateTime.TryParse(Load(existing.XML).GetAttribute("Modified"), out targetModified)
                        || (DateTime.TryParse(Load(source.XML).GetAttribute("Modified"), out sourceModified) && sourceModified > targetModified);
                default:
                    return false;
            }
        }

        private SPListItem CopyDocument(SPListItem sourceItem, SPFolder targetFolder, string newName, IDictionary<string, string> fieldOverrides,
            ICollection<string> excludedFields, AddDocumentMode? mode, LogItem operation, SPListItemCollection targetItems)
        {
            XmlElement itemXml = PrepareItemXml(sourceItem, targetFolder, fieldOverrides, excludedFields);
            XmlElement sourceXml = Load(sourceItem.XML);
            if (newName != null)
                itemXml.SetAttribute("FileLeafRef", newName);
            string fileName = itemXml.GetAttribute("FileLeafRef");
            bool exists = targetItems != null && targetItems[fileName] != null;
            if (exists && !ShouldReplace(sourceItem, (SPListItem)targetItems[fileName]))
            {
                operation.Status = ActionOperationStatus.Skipped;
                operation.Information = "A document named " + fileName + " is already there.";
                return null;
            }
            byte[] content = sourceItem.Adapter.Reader.GetDocument(sourceXml.GetAttribute("DocId"), sourceXml.GetAttribute("FileDirRef"), sourceXml.GetAttribute("FileLeafRef"), 1);
            SPListItem created = targetFolder.Items.AddDocument(itemXml.OuterXml, new AddDocumentOptions { Overwrite = exists }, content, mode ?? AddDocumentMode.Comprehensive);
            operation.LicenseDataUsed += content == null ? 0 : content.LongLength;
            operation.AddCompletionDetail("Files Copied", 1);
            return created;
        }

        private SPListItem CopyItem(SPListItem sourceItem, SPFolder targetFolder, string newTitle, IDictionary<string, string> fieldOverrides,
            ICollection<string> excludedFields, SPListItem existingTargetItem, ListItemCopyMode? copyMode, LogItem operation, SPListItemCollection targetItems)
        {
            XmlElement itemXml = PrepareItemXml(sourceItem, targetFolder, fieldOverrides, excludedFields);
            if (newTitle != null)
                itemXml.SetAttribute("Title", newTitle);
            SPListItem created;
            if (existingTargetItem != null && (copyMode ?? SharePointOptions.ItemCopyingMode) == ListItemCopyMode.Overwrite)
            {
                existingTargetItem.UpdateListItem(itemXml.OuterXml);
                created = existingTargetItem;
            }
            else
                created = targetFolder.Items.AddListItem(itemXml.OuterXml);
            operation.AddCompletionDetail("Items Copied", 1);
            return created;
        }

        /// <summary>The source item's XML without the filtered-out and excluded fields, mapped onto the target's fields, with the overrides set.</summary>
        private XmlElement PrepareItemXml(SPListItem sourceItem, SPFolder targetFolder, IDictionary<string, string> fieldOverrides, ICollection<string> excludedFields)
        {
            XmlElement itemXml = Load(sourceItem.XML);
            IList<SPField> targetFields = SharePointOptions.MapColumns ? targetFolder.ParentList.Fields : null;
            foreach (XmlAttribute attribute in itemXml.Attributes.Cast<XmlAttribute>().ToList())
            {
                string name = attribute.Name;
                if (Array.IndexOf(s_systemFields, name) >= 0)
                    continue;
                SPField field = sourceItem.ParentList.Fields.FirstOrDefault(f => f.Name == name) ?? new SPField(name);
                bool filteredOut = SharePointOptions.FilterFields && SharePointOptions.ColumnMappings.FieldsFilter != null && !SharePointOptions.ColumnMappings.FieldsFilter.Evaluate(field);
                if (filteredOut || (excludedFields != null && excludedFields.Contains(name)))
                    itemXml.RemoveAttribute(name);
                else if (targetFields != null && !targetFields.Any(f => f.Name == name))
                {
                    // Mapped by display name onto the target's field; a field with no match goes as it is.
                    SPField mapped = targetFields.FirstOrDefault(f => f.DisplayName == field.DisplayName);
                    if (mapped != null)
                    {
                        itemXml.RemoveAttribute(name);
                        itemXml.SetAttribute(mapped.Name, attribute.Value);
                    }
                }
            }
            itemXml.RemoveAttribute("ID");
            if (fieldOverrides != null)
                foreach (KeyValuePair<string, string> value in fieldOverrides)
                    itemXml.SetAttribute(value.Key, value.Value);
            return itemXml;
        }

        private static XmlElement Load(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc.DocumentElement;
        }
    }
}
