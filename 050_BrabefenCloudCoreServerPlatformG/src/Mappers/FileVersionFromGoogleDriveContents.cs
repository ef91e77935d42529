/*
 * Maps one Drive revision, held as a deserialized dictionary, to a CloudFileVersion; a null input
 * gives an empty version. The file name comes from originalFilename, and the optional download URL
 * and size fall back to null and 0. Utilities adds the last modifier's email.
 */
using System;
using System.Collections.Generic;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Models;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Server.Utilities;


namespace Brabefen.Cloud.Core.Server.Platform.Google.Mappers
{
    internal class FileVersionFromGoogleDriveContents : MapperBase<Dictionary<string, object>, CloudFileVersion>
    {
        #region Constructors 
        public FileVersionFromGoogleDriveContents(ICoreServiceFactory factory)
            : base(factory)
        {
        }
        #endregion

        #region Methods 
        public override CloudFileVersion MapFrom(Dictionary<string, object> input)
        {
            CloudFileVersion version = null;
            if (input == null)
                version = new CloudFileVersion();
            else
            {
                // modifiedDate must be a present key. Its value is read once so it can serve both
                // as LastModified and as the Created fallback. When createdDate is missing or
                // null, the version therefore reports equal created and modified times.
                var modified = input["modifiedDate"] == null ? (DateTime?)null : Convert.ToDateTime(input["modifiedDate"]);
                version =  new CloudFileVersion
                {
                    Id = input["id"].ToString(),
                    Filename = input["originalFilename"].ToString(),
                    Name = input["originalFilename"].ToString(),
                    DownloadUrl = input.ContainsKey("downloadUrl") && input["downloadUrl"] != null ? input["downloadUrl"].ToString() : null,
                    IsContainer = false,
                    Size = input.ContainsKey("fileSize") && input["fileSize"] != null ? Convert.ToInt64(input["fileSize"]) : 0,
                    AsOf = DateTime.UtcNow,
                    Created = input.ContainsKey("createdDate") && input["createdDate"] != null ? Convert.ToDateTime(input["createdDate"]) : modified,
                    LastModified = modified,
                    ResourceType = PlatformResourceType.FileVersion,
                    Platform = PlatformType.Google
                };

                // ModifiedBy is null when the revision has no lastModifyingUser with an
                // emailAddress.
                version.ModifiedBy = Utilities.GetModifiedBy(input);
            }

            return version;
        }
        #endregion
    }
}
