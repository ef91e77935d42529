/*
 * Imports every file under a UNC folder tree into one new corpus import. ExecuteJob reads the
 * folder path and user context from the job's custom fields, resolves tenant and user name from
 * that context, and registers an import record whose id drives the rest. SendFileForCorpus then
 * handles each file in turn. It registers a corpus item source, stages the bytes at a unique
 * storage path, and hands a stream of them to CorpusService.SaveCorpus before deleting the staged
 * copy. A failure on one file is logged and counted without stopping the rest, and the import
 * record is updated once the loop ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Brabefen.ContentAnalysis.BusinessLogic;
using Brabefen.ContentAnalysis.Common.Entities;
using Brabefen.ContentAnalysis.Common.Enumerations;
using Brabefen.ContentAnalysis.CloudHelper;
using Brabefen.ContentAnalysis.Utility;

namespace Brabefen.ContentAnalysis.SupportService.Jobs
{
    /// <summary>
    /// Class to handle corpus folder upload
    /// </summary>
    public class CorpusDirectoryUpload : JobBase
    {
        /// <summary>
        /// Set by ValidateInput; all four fields are empty until ExecuteJob has run its first two
        /// steps.
        /// </summary>
        private string _fileFolderPath;
        private string _userContext;
        private string _tenant;
        private string _userName;

        /// <summary>
        /// Entry method for job based on brabefen service.
        /// </summary>
        public override void ExecuteJob()
        {
            this.ValidateInput();
            // Must follow ValidateInput, because it needs _userContext, and must precede
            // AddCorpusImportSource, which stores the _tenant and _userName it fills by reference.
            CloudCoreHelper.GetTenantInfo(this._userContext, ref this._tenant, ref this._userName);
            var importId = this.AddCorpusImportSource();
            this.SendFileForCorpus(importId);
        }

        /// <summary>
        /// Adds the corpus import source.
        /// </summary>
        private int AddCorpusImportSource()
        {
            // The import is named after the source folder path, so the import record shows which
            // folder it came from.
            var corpusImportInfo = new CorpusImportsInfo
            {
                UploadType = 1,
                ImportSourceName = this._fileFolderPath,
                Tenant = this._tenant,
                UserName = this._userName
            };


            var corpusManager = new CorpusManager();
            // The id returned here is the importId used for the storage folder, every item source
            // and the final status update.
            return corpusManager.AddCorpusImport(corpusImportInfo);
        }

        /// <summary>
        /// Uploads every file of the folder into the corpus of the import.
        /// </summary>
        /// <param name="importId">Corpus import id</param>
        private void SendFileForCorpus(int importId)
        {
            // Walks all subfolders and matches every file name. An empty tree gives zero files, so
            // nothing is uploaded, but the status update below still runs.
            var fileLocationList = Directory.GetFiles(this._fileFolderPath, "*.*", SearchOption.AllDirectories);
            Logger.Instance.Info($"Corpus Upload of Import id :{importId}, {fileLocationList.Length} total files read from file system");

            var errorCount = 0;
            var successFullyUploaded = 0;
            var coreHelper = new CoreClientHelper();
            coreHelper.LazyFolderCleanup(this._tenant);
            // Staged copies for this import go under Corpus\<importId>; for import 12 that is
            // Corpus\12.
            var storageFolder = Path.Combine("Corpus", importId.ToString());
            var cloudHelper = new CloudCoreHelper();
            cloudHelper.EnsureStorageFolder(storageFolder, this._tenant, true);
            var corpusService = new CorpusService();

            foreach (var fileLocation in fileLocationList)
            {
                try
                {
                    var corpusSourcePath = string.Empty;
                    // Fills corpusSourcePath by reference, and that value is then passed to
                    // SaveCorpus.
                    var corpusSourceID = corpusService.AddCorpusItemSource(importId, fileLocation, this._tenant, this._userName, ref corpusSourcePath);

                    // The "n" format gives 32 hex digits with no hyphens, so each staged file gets
                    // its own name even when two source files share a name.
                    var uploadStorageLocation = Path.Combine(storageFolder, Guid.NewGuid().ToString("n"));
                    var fileContent = File.ReadAllBytes(fileLocation);
                    cloudHelper.WriteFileOnStorageLocation(fileContent, uploadStorageLocation, this._tenant);
                    using (var memoryStream = cloudHelper.GetMemoryStreamFromStorageLocation(this._tenant, uploadStorageLocation))
                    {
                        corpusService.SaveCorpus(memoryStream, corpusSourcePath, importId, corpusSourceID,
                             this._tenant, this._userName, uploadStorageLocation);
                    }

                    // Runs only after SaveCorpus succeeds, so a file that fails keeps its staged
                    // copy and is counted as an error.
                    cloudHelper.DeleteFileFromStorageLocation(uploadStorageLocation, this._userContext);
                    successFullyUploaded++;
                }
                catch (Exception exception)
                {
                    // The original exception is kept as InnerException, and the message names the
                    // import and file so a failure can be traced to one file.
                    var error = new Exception($"Corpus Upload of Import id :{importId}, Error while uploading file : {fileLocation}", exception);
                    Logger.Instance.Error(error);
                    errorCount++;
                }
            }
            // Runs whether or not any file failed, but is skipped if listing the folder throws,
            // since that happens before the loop.
            this.UpdateCorpusStatus(importId);
            Logger.Instance.Info($"Corpus Upload of Import id :{importId}, Uploaded file count : {successFullyUploaded}, Upload error count: {errorCount}");
        }


        /// <summary>
        /// Validates the input.
        /// </summary>
        private void ValidateInput()
        {
            // FolderLocation and UserContext are both required as strings, and
            // ThrowErrorIfInvalidInput rejects the input before any field is read.
            var customFields = CustomFieldsHelper.GetCustomFieldsValue(this.CustomFieldsValue);

            var typeWiseFields = new Dictionary<string, List<string>>
            {
                {
                    "string",
                    new List<string>
                    {
                        CustomFields.FolderLocation.ToString(),
                        CustomFields.UserContext.ToString()
                    }
                }
            };

            this.ThrowErrorIfInvalidInput(customFields, typeWiseFields);

            this._fileFolderPath = customFields[CustomFields.FolderLocation.ToString()].ConvertToString();
            this._userContext = customFields[CustomFields.UserContext.ToString()].ConvertToString();

            // Only checks for a leading backslash, so a path such as C:\data is rejected, while
            // \\server\share passes.
            if (!this._fileFolderPath.StartsWith("\\", StringComparison.OrdinalIgnoreCase))
                this.ThrowError($"Folder path '{this._fileFolderPath}' must be in UNC format.");
        }

        /// <summary>
        /// Helper method to log and throw error.
        /// </summary>
        /// <param name="message">Error message.</param>
        private void ThrowError(string message)
        {
            // The message is logged before it is thrown, so it is recorded even if the caller does
            // not log the exception.
            Logger.Instance.Info(message);
            throw new Exception(message);
        }


        /// <summary>
        /// Sends a record holding only the import id to CorpusManager.UpdateCorpusImports after all
        /// files are processed.
        /// </summary>
        private void UpdateCorpusStatus(int importId)
        {
            var corpusImportInfo = new CorpusImportsInfo
            {
                ImportId = importId
            };


            var corpusManager = new CorpusManager();
            corpusManager.UpdateCorpusImports(corpusImportInfo);
        }
    }
}
