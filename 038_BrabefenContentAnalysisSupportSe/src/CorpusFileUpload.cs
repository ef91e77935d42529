/*
 * Saves one file that is already in tenant storage into a corpus. ExecuteJob validates and reads
 * the storage location, file extension, import id, corpus source id and user context from the
 * job's custom fields. It then resolves the tenant and user name from that context, streams the
 * stored file into CorpusService.SaveCorpus and deletes it from storage afterwards. This matches
 * the per-file step of the folder upload job, but the import and source ids are supplied by the
 * caller instead of being created here.
 */
using Brabefen.ContentAnalysis.BusinessLogic;
using Brabefen.ContentAnalysis.CloudHelper;
using Brabefen.ContentAnalysis.Common.Enumerations;
using Brabefen.ContentAnalysis.Utility;
using System.Collections.Generic;

namespace Brabefen.ContentAnalysis.SupportService.Jobs
{
    /// <summary>
    /// Class to handle corpus file upload.
    /// </summary>
    public class CorpusFileUpload : JobBase
    {
        /// <summary>
        /// Filled by ValidateInput, except _tenant and _userName, which GetTenantInfo fills by
        /// reference from _userContext.
        /// </summary>
        private string _userContext;
        private string _tenant;
        private string _userName;
        private string _storageLocation;
        private string _fileExtension;
        private int _importId;
        private int _corpusSourceId;

        /// <summary>
        /// The main job mehod where logic to perform the job is implemented.
        /// </summary>
        public override void ExecuteJob()
        {
            this.ValidateInput();
            CloudCoreHelper.GetTenantInfo(this._userContext, ref this._tenant, ref this._userName);
            var cloudProvider = new CloudCoreHelper();
            // The stream is disposed once SaveCorpus returns, and before the stored file is
            // deleted.
            using (var memoryStream = cloudProvider.GetMemoryStreamFromStorageLocation(this._tenant, this._storageLocation))
            {
                var corpusService = new CorpusService();
                corpusService.SaveCorpus(memoryStream, this._fileExtension, this._importId, this._corpusSourceId,
                    this._tenant, this._userName, this._storageLocation);
            }

            // Reached only if SaveCorpus did not throw; on failure the file stays in storage and
            // the exception leaves the job.
            cloudProvider.DeleteFileFromStorageLocation(this._storageLocation, this._userContext);
        }

        /// <summary>
        /// Validates the input.
        /// </summary>
        private void ValidateInput()
        {
            var customFields = CustomFieldsHelper.GetCustomFieldsValue(this.CustomFieldsValue);
            // Each listed field must be present and valid for its type before the conversions
            // below run, so ImportID and CorpusSourceId are already known to hold integers.
            var typeWiseFields = new Dictionary<string, List<string>>
            {
                {
                    "int",
                    new List<string>
                    {
                        CustomFields.ImportID.ToString(),
                        CustomFields.CorpusSourceId.ToString()
                    }
                },
                {
                    "string",
                    new List<string>
                    {
                        CustomFields.FileLocation.ToString(),
                        CustomFields.FileExtension.ToString(),
                        CustomFields.UserContext.ToString()
                    }
                }
            };

            this.ThrowErrorIfInvalidInput(customFields, typeWiseFields);
            this._storageLocation = customFields[CustomFields.FileLocation.ToString()].ConvertToString();
            this._fileExtension = customFields[CustomFields.FileExtension.ToString()].ConvertToString();
            this._importId = customFields[CustomFields.ImportID.ToString()].ConvertToInt32();
            this._corpusSourceId = customFields[CustomFields.CorpusSourceId.ToString()].ConvertToInt32();
            this._userContext = customFields[CustomFields.UserContext.ToString()].ConvertToString();
        }

    }
}
