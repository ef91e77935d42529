/*
 * Maps one Drive folder resource, held as a deserialized dictionary, to a CloudFolder flagged as a
 * container; a null input gives an empty folder. It follows the same first-parent and
 * labels.trashed rules as the file mapper. It builds the resource address from the folder's own
 * id, and Utilities fills in the creator and modifier.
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
    internal class FolderFromGoogleDriveContents : MapperBase<Dictionary<string, object>, CloudFolder>
    {
        #region Members 
        private const string GOOGLE_ROOT = "isRoot";

        /// <summary>
        /// MapFrom reads these by index. Unlike the file mapper's list, labels is at 7 and trashed
        /// at 8.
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
               "labels",
                "trashed"
        };
        #endregion

        #region Constructors 
        public FolderFromGoogleDriveContents(ICoreServiceFactory factory)
            : base(factory)
        {
        }
        #endregion 

        public override CloudFolder MapFrom(Dictionary<string, object> input)
        {
            CloudFolder folder = null;
            if (input == null)
            {
                folder = new CloudFolder();
            }
            else
            {
                bool IsDeleted = false;
                string parentId = null;
                ArrayList parents = (input[_fields[6]] as ArrayList);

                // Only the first parent is used, and a root parent leaves ParentId null. Each
                // parent entry must carry isRoot.
                if (parents.Count != 0 && !Convert.ToBoolean(((Dictionary<string, object>)parents[0])[GOOGLE_ROOT])) parentId = ((Dictionary<string, object>)parents[0])[_fields[0]].ToString();
                // Without labels the folder counts as not deleted; when labels exists it must
                // contain trashed.
                if (input.ContainsKey(_fields[7]))
                {
                    IsDeleted = Convert.ToBoolean(((Dictionary<string, object>)input[_fields[7]])[_fields[8]]);
                }

                // Created and LastModified are converted without a null check. Convert.ToDateTime
                // turns a null value into DateTime.MinValue, and both keys must exist. Size is 0
                // when fileSize is absent or null.
                folder = new CloudFolder
                {
                    Id = input[_fields[0]].ToString(),
                    Filename = input[_fields[5]].ToString(),
                    Name = input[_fields[5]].ToString(),
                    IsContainer = true,
                    Size = input.ContainsKey(_fields[2]) && input[_fields[2]] != null ? Convert.ToInt64(input[_fields[2]]) : 0,
                    AsOf = DateTime.UtcNow,
                    Created = Convert.ToDateTime(input[_fields[3]]),
                    LastModified = Convert.ToDateTime(input[_fields[4]]),
                    ParentId = parentId,
                    Platform = PlatformType.Google,
                    ResourceType = PlatformResourceType.Folder,
                    IsDeleted = IsDeleted
                };

                // Unlike files, the address is built from the folder's own id.
                folder.ResourceUrl = string.Format("https://drive.google.com/{0}", folder.Id);
                folder.CreatedBy = Utilities.GetCreatedBy(input);
                folder.ModifiedBy = Utilities.GetModifiedBy(input);
            }

            return folder;
        }
    }
}
