/*
 * Writes a document definition into a SharePoint folder against a log item the caller owns, and
 * builds migration manifest entries for the upload-pipeline path. PasteFile follows the same steps
 * as PasteDocumentAction<T>.PasteFile: parse the XML, read FileLeafRef, then update, catalog or
 * upload. It neither checks for abort nor fires started or finished events; it only fills in the
 * supplied LogItem. When an upload manager is given and the target list supports the migration
 * pipeline, PasteFile hands the bytes and item XML to PopulateAzureManifestFileItem. That method
 * saves the content locally through the upload manager and copies the item's attributes, users and
 * field values onto the manifest item.
 */
using System;
using System.Xml;
using Brabefen.Explorer;
using Brabefen.Actions;
using Brabefen.SharePoint;
using Brabefen.SharePoint.Adapters;
using Brabefen.Utilities;
using Brabefen.Office365;
using Field = Brabefen.Office365.Field;
using Brabefen.ECM.Actions;
using Brabefen.ECM.Interfaces;


namespace Brabefen.ECM
{
    public static class ThrottledHealthScoreUtils
    {
        /// <summary>
        /// Item XML attribute that holds the destination file name; read by both PasteFile and
        /// PopulateAzureManifestFileItem.
        /// </summary>
        private const string SPLISTITEM_FILENAME_ATTRIBUTE = "FileLeafRef";


        /// <summary>
        /// The caller must start operation beforehand and finish it afterwards, and operation and
        /// target are used without null checks. Argument checks throw before the try, so those
        /// errors reach the caller; every later failure is caught and written to operation.
        /// </summary>
        public static SPListItem PasteFile<T>(IDocumentDefinition documentDefinition, SPFolder target, bool bSideLoadDocumentsToStoragePoint, bool bCatalogDocumentsToFileShareEndpoint, bool bPreservingVersions, bool bOnlyUpdateMetadataForExisting, PasteDocumentAction<T> action, AddDocumentMode mode, LogItem operation, IUploadManager uploadManager = null, ManifestFileItem manifestFileItem = null)
            where T : ActionOptions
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


            SPListItem createdItem = null;
            try
            {
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.LoadXml(documentDefinition.Xml);
                XmlNode documentElement = xmlDocument.DocumentElement;


                if (documentElement == null)
                {
                    // Information gets the message and Details gets the same text appended, in one
                    // expression.
                    operation.Details += operation.Information = "Error: Failed to load item XML" + Environment.NewLine;
                    operation.Status = ActionOperationStatus.Failed;

                    return null;
                }

                XmlAttribute destinationFileNameAttr = documentElement.Attributes != null ? documentElement.Attributes[SPLISTITEM_FILENAME_ATTRIBUTE] : null;
                if (destinationFileNameAttr == null)
                {
                    operation.Details += operation.Information = "Error: Failed to load destination filename" + Environment.NewLine;
                    operation.Status = ActionOperationStatus.Failed;

                    return null;
                }
                string fileName = destinationFileNameAttr.Value;

                bool bOverwriteExisting = false;

                // Only an existing item switches to the metadata-only update; a missing one falls
                // through to a full write.
                if (bOnlyUpdateMetadataForExisting)
                {
                    SPListItem existingItem = (target.Items[fileName] as SPListItem);
                    if (existingItem != null)
                    {
                        bOverwriteExisting = true;
                    }
                }

                string definitionXml = documentDefinition.Xml;

                // Example: bPreservingVersions true gives Overwrite false, and
                // bSideLoadDocumentsToStoragePoint true still yields false when the web does not
                // report StoragePointPresent.
                AddDocumentOptions documentOptions = new AddDocumentOptions
                {
                    Overwrite = !bPreservingVersions,
                    SideLoadDocumentsToStoragePoint = target.ParentList.ParentWeb.StoragePointPresent ? bSideLoadDocumentsToStoragePoint : false
                };


                if (bOverwriteExisting)
                {
                    // This is a second lookup; a miss here fails the operation instead of creating
                    // the file.
                    createdItem = (target.Items[fileName] as SPListItem);
                    if (createdItem == null)
                    {
                        operation.Details += operation.Information = "Error: Expected an existing file but couldn't find one" + Environment.NewLine;
                        operation.Status = ActionOperationStatus.Failed;

                        return null;
                    }

                    createdItem.UpdateListItem(definitionXml);
                }
                else if (bCatalogDocumentsToFileShareEndpoint)
                {
                    createdItem = target.Items.CatalogDocumentToStoragePoint(documentDefinition.Source.DisplayUrl, definitionXml, documentOptions);
                    operation.LicenseDataUsed += documentDefinition.Content.Length;
                }
                else
                {
                    byte[] byteContents = documentDefinition.Content;
                    // The pipeline path leaves createdItem null and adds no license data, yet the
                    // file is still counted as copied below.
                    if (uploadManager != null && target.ParentList.IsMigrationPipelineSupported)
                        PopulateAzureManifestFileItem(target, uploadManager, manifestFileItem, documentElement, byteContents);
                    else
                    {
                        createdItem = target.Items.AddDocument(definitionXml, documentOptions, byteContents, mode);
                        operation.LicenseDataUsed += byteContents.LongLength;
                    }
                }

                operation.AddCompletionDetail("Files Copied", 1);

                return createdItem;

            }
            catch (Exception ex)
            {
                operation.Details += operation.Information = "Failed to copy document " + ex.Message + Environment.NewLine;
                operation.Details += "******** Extended Information ********" + Environment.NewLine
                + ex.StackTrace + Environment.NewLine
                + "**************************************" + Environment.NewLine;
                operation.Status = ActionOperationStatus.Failed;

                // This may be non-null when the item was written before a later step threw.
                return createdItem;
            }
            finally
            {
                // Only Running becomes Completed, so a Failed status set above, or any other
                // status the caller set, is left as it is.
                if (operation.Status == ActionOperationStatus.Running)
                    operation.Status = ActionOperationStatus.Completed;
            }
        }

        /// <summary>
        /// Fills manifestFileItem in place from the item XML, so it must be non-null. Each call
        /// saves the content once, takes one item id from the upload manager and assigns a fresh
        /// Guid.
        /// </summary>
        public static void PopulateAzureManifestFileItem(SPFolder target, IUploadManager uploadManager, ManifestFileItem manifestFileItem, XmlNode nodeItem, byte[] contents)
        {
            string newDirName = string.Empty;
            // With newDirName empty, the path is just the folder's web-relative URL; a non-empty
            // name would be appended after a slash.
            string path = target.WebRelativeUrl + (String.IsNullOrEmpty(newDirName) ? string.Empty : "/" + newDirName);

            // The manifest records the returned local file name, not the bytes.
            string localFileName = uploadManager.SaveDocument(contents); //save the doc locally to disk

            manifestFileItem.Filename = nodeItem.GetAttributeValueAsString(SPLISTITEM_FILENAME_ATTRIBUTE);
            manifestFileItem.LocalFilename = localFileName;
            manifestFileItem.FileSize = contents.Length;
            manifestFileItem.TargetParentPath = path;
            manifestFileItem.ListItemIntegerId = uploadManager.GetNextItemId(); // get the SharePoint ID for the list item
            manifestFileItem.ItemGuid = Guid.NewGuid();
            manifestFileItem.Version = nodeItem.GetAttributeValueAsString("_VersionString");
            // Every manifest item is marked Approved and gets an empty check-in comment, whatever
            // the source item held.
            manifestFileItem.ModerationStatus = "Approved";
            // DateTime.Parse throws when a value can't be parsed; inside PasteFile that lands in
            // the catch and fails the operation.
            manifestFileItem.TimeCreated = DateTime.Parse(nodeItem.GetAttributeValueAsString("Created"));
            manifestFileItem.TimeLastModified = DateTime.Parse(nodeItem.GetAttributeValueAsString("Modified"));
            // A missing ContentTypeID yields an empty string rather than reading an absent
            // attribute.
            manifestFileItem.ContentTypeId = nodeItem.Attributes["ContentTypeID"] == null
                                                 ? string.Empty
                                                 : nodeItem.GetAttributeValueAsString("ContentTypeID");
            manifestFileItem.CheckinComment = string.Empty; //No checkin comments

            var authorLogin = nodeItem.GetAttributeValueAsString("Author");
            // The login is resolved against the target web's site users; when the lookup yields
            // null, Author is left as it was.
            var author = (SPUser)target.ParentList.ParentWeb.SiteUsers.GetByLoginName(authorLogin);
            if (author != null)
            {
                ManifestUser manifestUser = new ManifestUser();
                manifestUser.Login = author.LoginName;
                manifestUser.IsSiteAdmin = author.IsSiteAdmin;
                manifestUser.Name = author.Name;
                manifestUser.Email = author.Email;

                // AddUser returns the manifest's id for this user, and that id is what gets stored
                // as Author.
                int authorId = uploadManager.AddUser(manifestUser);
                manifestFileItem.Author = authorId;
            }

            var editorLogin = nodeItem.GetAttributeValueAsString("Editor");
            // Same resolution as for the author, here feeding ModifiedBy.
            var editor = (SPUser)target.ParentList.ParentWeb.SiteUsers.GetByLoginName(editorLogin);
            if (editor != null)
            {
                ManifestUser manifestEditor = new ManifestUser();
                manifestEditor.Login = editor.LoginName;
                manifestEditor.IsSiteAdmin = editor.IsSiteAdmin;
                manifestEditor.Name = editor.Name;
                manifestEditor.Email = editor.Email;

                int editorId = uploadManager.AddUser(manifestEditor);

                manifestFileItem.ModifiedBy = editorId;
            }


            // Get all field values
            foreach (var field in uploadManager.FieldNames)
            {
                // Only fields named by the upload manager are copied, and only when the item XML
                // carries that attribute; absent ones are skipped rather than added with a null
                // value.
                var value = nodeItem.Attributes[field.Name] == null ? null : nodeItem.GetAttributeValueAsString(field.Name);
                if (value != null)
                {
                    // Name, id, access and type come from the upload manager's field entry; only
                    // the value comes from the item XML.
                    Field Newfield = new Field
                    {
                        Name = field.Name,
                        Value = value,
                        FieldId = field.FieldId,
                        Access = field.Access,
                        Type = field.Type
                    };
                    manifestFileItem.FieldValues.Add(Newfield);
                }
            }
        }
    }
}
