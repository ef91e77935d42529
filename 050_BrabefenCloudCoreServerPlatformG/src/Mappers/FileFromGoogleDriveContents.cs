/*
 * Maps one Drive file resource, held as a deserialized dictionary, to a CloudFile; a null input
 * gives an empty CloudFile. The parent comes from the first parents entry and the deleted flag
 * comes from labels. Optional size, download URL and extension fall back to 0 or null. Native
 * Google document, presentation and spreadsheet types then get an Office export link and
 * extension, and Utilities fills in the creator and modifier.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Models;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Server.Utilities;
namespace Brabefen.Cloud.Core.Server.Platform.Google.Mappers
{
    public class FileFromGoogleDriveContents : MapperBase<Dictionary<string, object>, CloudFile>
    {
        #region Members
        private const string GOOGLE_ROOT = "isRoot";
        /// <summary>
        /// MapFrom reads keys by their index in this list, so inserting or reordering entries
        /// changes which key each index reads. Index 6 is parents, 9 is labels and 10 is trashed.
        /// </summary>
        private List<string> _fields = new List<string>()
        {
            "id",
            "mimeType",
            "fileSize",
            "createdDate",
            "modifiedDate",
            "title",
            "parents",
            "downloadUrl",
            "fileExtension",
            "labels",
            "trashed"
        };
        private Dictionary<string, string> googleFiles = new Dictionary<string, string>()
            {  { "docx", "application/vnd.openxmlformats-officedocument.wordprocessingml.document" },
                    {  "xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" },
                    { "pptx", "application/vnd.openxmlformats-officedocument.presentationml.presentation" }
            };
        #endregion

        #region constructors
        public FileFromGoogleDriveContents(ICoreServiceFactory factory)
            : base(factory)
        {
        }
        #endregion

        #region Methods

        public override CloudFile MapFrom(Dictionary<string, object> input)
        {
            CloudFile file = null;
            if (input == null)
            {
                file = new CloudFile();
            }
            else
            {
                bool IsDeleted = false;
                string parentId = null;
                ArrayList parents = (input[_fields[6]] as ArrayList);

                // The parents key must hold an ArrayList whose entries carry isRoot. Only the
                // first parent counts: when it is the root, parentId stays null; otherwise its id
                // is used.
                if (parents.Count != 0 && !Convert.ToBoolean(((Dictionary<string, object>)parents[0])[GOOGLE_ROOT])) parentId = ((Dictionary<string, object>)parents[0])[_fields[0]].ToString();
                // Without labels the file counts as not deleted; when labels exists it must
                // contain trashed.
                if (input.ContainsKey(_fields[9]))
                {
                    IsDeleted = Convert.ToBoolean(((Dictionary<string, object>)input[_fields[9]])[_fields[10]]);
                }

                // id, title, createdDate and modifiedDate must be present keys, and null dates map
                // to null. Filename and Name both start as the title, and a missing fileSize maps
                // to 0.
                file = new CloudFile
                {
                    Id = input[_fields[0]].ToString(),
                    Filename = input[_fields[5]].ToString(),
                    Name = input[_fields[5]].ToString(),
                    DownloadUrl = input.ContainsKey(_fields[7]) && input[_fields[7]] != null ? input[_fields[7]].ToString() : null,
                    Extension = input.ContainsKey(_fields[8]) && input[_fields[8]] != null ? input[_fields[8]].ToString() : null,
                    IsContainer = false,
                    Size = input.ContainsKey(_fields[2]) && input[_fields[2]] != null ? Convert.ToInt64(input[_fields[2]]) : 0,
                    AsOf = DateTime.UtcNow,
                    Created = input[_fields[3]] == null ? (DateTime?)null : Convert.ToDateTime(input[_fields[3]]),
                    LastModified = input[_fields[4]] == null ? (DateTime?)null : Convert.ToDateTime(input[_fields[4]]),
                    ParentId = parentId,
                    Platform = PlatformType.Google,
                    ResourceType = PlatformResourceType.File,
                    IsDeleted = IsDeleted
                };
                string mimeType = input["mimeType"].ToString();
                // For the three native types, DownloadUrl becomes the Office export link from
                // exportLinks and the extension is appended to Filename only. For example, a
                // spreadsheet titled Budget gets Filename Budget.xlsx while Name stays Budget.
                // Other mime types keep the values set above.
                switch (mimeType)
                {
                    case "application/vnd.google-apps.presentation":
                        file.DownloadUrl = ((Dictionary<string, object>)input["exportLinks"])["application/vnd.openxmlformats-officedocument.presentationml.presentation"].ToString();
                        file.Extension = "pptx";
                        file.Filename = file.Filename + "." + file.Extension;
                        break;
                    case "application/vnd.google-apps.document":
                        file.DownloadUrl = ((Dictionary<string, object>)input["exportLinks"])["application/vnd.openxmlformats-officedocument.wordprocessingml.document"].ToString();
                        file.Extension = "docx";
                        file.Filename = file.Filename + "." + file.Extension;
                        break;
                    case "application/vnd.google-apps.spreadsheet":
                        file.DownloadUrl = ((Dictionary<string, object>)input["exportLinks"])["application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"].ToString();
                        file.Extension = "xlsx";
                        file.Filename = file.Filename + "." + file.Extension;
                        break;
                }
                // ResourceUrl is the Drive web address followed by ParentId, which is empty for
                // files whose first parent is the root.
                file.ResourceUrl = string.Format("https://drive.google.com/{0}", file.ParentId);
                // CreatedBy needs a shared key in the input and is set only for unshared files;
                // ModifiedBy is null without lastModifyingUser.
                file.CreatedBy = Utilities.GetCreatedBy(input);
                file.ModifiedBy = Utilities.GetModifiedBy(input);
            }
            return file;
        }
        #endregion
    }
}
