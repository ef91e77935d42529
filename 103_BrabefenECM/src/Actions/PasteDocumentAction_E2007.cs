/*
 * Copies one document definition into a SharePoint folder and reports the step as a log item on
 * the running action. PasteDocumentAction<T>.PasteFile parses the definition's XML and reads the
 * target file name from its FileLeafRef attribute. It then takes one of three paths: update the
 * metadata of an existing item, catalog the document by its source URL, or upload its bytes. When
 * an upload manager is given and the target list supports the migration pipeline, the upload is
 * handed to ThrottledHealthScoreUtils instead. The base class adds a site health score blocker in
 * RunBeforeAction and removes it in RunAfterAction, and the two calls share the
 * _healthScoreBlocker field.
 */
using System;
using System.Xml;
using Brabefen.Actions;
using Brabefen.ECM.Interfaces;
using Brabefen.Explorer;
using Brabefen.SharePoint;
using Brabefen.SharePoint.Adapters;
using Brabefen.Utilities;
using Brabefen.Office365;


namespace Brabefen.ECM.Actions
{
    /// <summary>
    /// Health-score gating for incremental actions: the blocker exists only between RunBeforeAction
    /// and RunAfterAction of one run.
    /// </summary>
    public abstract class ThrottledHealthScoreIncrementalAction<T> : Brabefen.Actions.Incremental.IncrementalAction<T> where T : ActionOptions
    {
        /// <summary>
        /// Set only when a blocker was added; null means there is nothing to remove after the run.
        /// </summary>
        private Brabefen.Actions.Blocker.IActionBlocker _healthScoreBlocker;

        protected override void RunBeforeAction(IXMLAbleList source, IXMLAbleList target)
        {
            // A side counts as supported only when its list is non-null and non-empty and its
            // first element is an SPNode; later elements are never checked, and the && chain keeps
            // SupportsServerHealthMonitor from being called on other lists.
            bool sourceSupported = source != null && source.Count > 0 && source[0] is SPNode && Brabefen.SharePoint.Actions.Migration.HealthScore.HealthScoreUtils.SupportsServerHealthMonitor(source);
            bool targetSupported = target != null && target.Count > 0 && target[0] is SPNode && Brabefen.SharePoint.Actions.Migration.HealthScore.HealthScoreUtils.SupportsServerHealthMonitor(target);
            // With neither side supported, a started/finished pair is still fired so the log
            // records that the check was skipped, and no blocker is created.
            if (!sourceSupported && !targetSupported)
            {
                LogItem healthScoreLog = Brabefen.SharePoint.Actions.Migration.HealthScore.HealthScoreUtils.CreateHealthScoreCheckSkippedLogItem();
                FireOperationStarted(healthScoreLog);
                FireOperationFinished(healthScoreLog);
                return;
            }
            // One blocker covers both source and target and stays in ActionBlockers until
            // RunAfterAction removes it.
            _healthScoreBlocker = Brabefen.SharePoint.Actions.Migration.HealthScore.HealthScoreUtils.CreateSiteHealthScoreBlocker(new ActionContext(source, target));
            ActionBlockers.Add(_healthScoreBlocker);
        }

        protected override void RunAfterAction(IXMLAbleList source, IXMLAbleList target)
        {
            // The field is null after a skipped check; clearing it after removal lets the same
            // instance run again without removing a stale blocker.
            if (_healthScoreBlocker == null)
                return;
            ActionBlockers.Remove(_healthScoreBlocker);
            _healthScoreBlocker = null;
        }
    }


    public abstract class PasteDocumentAction<T> : ThrottledHealthScoreIncrementalAction<T> where T : ActionOptions
    {
        private const string SPLISTITEM_FILENAME_ATTRIBUTE = "FileLeafRef";
        /// <summary>
        /// Argument checks run before any logging, so a bad definition throws to the caller with no
        /// log item. After that point failures are caught and recorded on the log item, and the
        /// method returns null or whatever item was created before the error.
        /// </summary>
        protected static SPListItem PasteFile(IDocumentDefinition documentDefinition, SPFolder target, bool bSideLoadDocumentsToStoragePoint, bool bCatalogDocumentsToFileShareEndpoint, bool bPreservingVersions, bool bOnlyUpdateMetadataForExisting, PasteDocumentAction<T> action, AddDocumentMode mode, IUploadManager uploadManager = null, ManifestFileItem manifestFileItem = null)
        {
            if (documentDefinition == null)
                throw new ArgumentNullException("documentDefinition");
            if (action == null)
                throw new ArgumentNullException("action");
            if (documentDefinition.Xml == null)
                throw new ArgumentException("documentDefinition.Xml is null");
            if (documentDefinition.Source == null)
                throw new ArgumentException("documentDefinition.Source is null");
            if (documentDefinition.Content == null)
                throw new ArgumentException("documentDefinition.Content is null");

            // An abort returns null without firing any log item.
            if (action.CheckForAbort())
                return null;

            LogItem buildNewLogItemStart;

            //make sure we are in an offline migration action
            if (uploadManager != null && target.ParentList.IsMigrationPipelineSupported)
                buildNewLogItemStart = new LogItem("Processing Document", documentDefinition.Source.Name, documentDefinition.Source.DisplayUrl, target.DisplayUrl, ActionOperationStatus.Running);
            else
                buildNewLogItemStart = new LogItem("Write Document to SharePoint", documentDefinition.Source.Name, documentDefinition.Source.DisplayUrl, target.DisplayUrl, ActionOperationStatus.Running);

            // From here on, the finally block makes sure FireOperationFinished is called for this
            // log item, including on the early returns below.
            action.FireOperationStarted(buildNewLogItemStart);

            SPListItem createdItem = null;
            try
            {
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.LoadXml(documentDefinition.Xml);
                XmlNode documentElement = xmlDocument.DocumentElement;


                if (documentElement == null)
                {
                    // Assigns the message to Information and appends the same text to Details in
                    // one expression.
                    buildNewLogItemStart.Details += buildNewLogItemStart.Information = "Error: Failed to load item XML" + Environment.NewLine;
                    buildNewLogItemStart.Status = ActionOperationStatus.Failed;

                    return null;
                }

                XmlAttribute destinationFileNameAttr = documentElement.Attributes != null ? documentElement.Attributes[SPLISTITEM_FILENAME_ATTRIBUTE] : null;
                if (destinationFileNameAttr == null)
                {
                    buildNewLogItemStart.Details += buildNewLogItemStart.Information = "Error: Failed to load destination filename" + Environment.NewLine;
                    buildNewLogItemStart.Status = ActionOperationStatus.Failed;

                    return null;
                }
                string fileName = destinationFileNameAttr.Value;

                bool bOverwriteExisting = false;

                // Example: with this flag set and 'a.docx' already in the folder, only its
                // metadata is rewritten; if 'a.docx' is absent the flag stays false and the
                // document is written as new.
                if (bOnlyUpdateMetadataForExisting)
                {
                    SPListItem existingItem = (target.Items[fileName] as SPListItem);
                    if (existingItem != null)
                    {
                        bOverwriteExisting = true;
                    }
                }

                string definitionXml = documentDefinition.Xml;

                // Preserving versions turns Overwrite off; side-loading is requested only when the
                // target web reports StoragePointPresent, whatever the caller asked for.
                AddDocumentOptions documentOptions = new AddDocumentOptions
                {
                    Overwrite = !bPreservingVersions,
                    SideLoadDocumentsToStoragePoint = target.ParentList.ParentWeb.StoragePointPresent ? bSideLoadDocumentsToStoragePoint : false
                };


                if (bOverwriteExisting)
                {
                    // The item is looked up a second time; if it is gone by now, the step fails
                    // instead of writing a new document.
                    createdItem = (target.Items[fileName] as SPListItem);
                    if (createdItem == null)
                    {
                        buildNewLogItemStart.Details += buildNewLogItemStart.Information = "Error: Expected an existing file but couldn't find one" + Environment.NewLine;
                        buildNewLogItemStart.Status = ActionOperationStatus.Failed;

                        return null;
                    }

                    createdItem.UpdateListItem(definitionXml);
                }
                else if (bCatalogDocumentsToFileShareEndpoint)
                {
                    createdItem = target.Items.CatalogDocumentToStoragePoint(documentDefinition.Source.DisplayUrl, definitionXml, documentOptions);
                    // License usage counts the full content length on this path too.
                    buildNewLogItemStart.LicenseDataUsed += documentDefinition.Content.Length;
                }
                else
                {
                    byte[] byteContents = documentDefinition.Content;
                    // Pipeline path: the bytes go into the manifest item, createdItem stays null
                    // and no license data is added here.
                    if (uploadManager != null && target.ParentList.IsMigrationPipelineSupported)
                        ThrottledHealthScoreUtils.PopulateAzureManifestFileItem(target, uploadManager, manifestFileItem, documentElement, byteContents);
                    else
                    {
                        createdItem = target.Items.AddDocument(definitionXml, documentOptions, byteContents, mode);
                        buildNewLogItemStart.LicenseDataUsed += byteContents.LongLength;
                    }
                }

                // Recorded on every path that reaches this line, including the pipeline path that
                // returns null.
                buildNewLogItemStart.AddCompletionDetail("Files Copied", 1);

                return createdItem;

            }
            catch (Exception ex)
            {
                buildNewLogItemStart.Details += buildNewLogItemStart.Information = "Failed to copy document " + ex.Message + Environment.NewLine;
                buildNewLogItemStart.Details += "******** Extended Information ********" + Environment.NewLine
                + ex.StackTrace + Environment.NewLine
                + "**************************************" + Environment.NewLine;
                buildNewLogItemStart.Status = ActionOperationStatus.Failed;

                // This can be non-null if the item was created before a later step threw.
                return createdItem;
            }
            finally
            {
                // A Failed status set above is kept; only a log item that is still Running is
                // promoted to Completed.
                if (buildNewLogItemStart.Status == ActionOperationStatus.Running)
                    buildNewLogItemStart.Status = ActionOperationStatus.Completed;

                action.FireOperationFinished(buildNewLogItemStart);
            }
        }

    }
}
