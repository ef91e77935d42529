/*
 * Maps a SharePoint client `File` onto a new `CloudFile`. It copies name, size and timestamps from
 * the input and uses the server-relative URL as both `Id` and `DownloadUrl`. It splits that URL at
 * its last '/' to get `ParentId`, and reads author and editor emails only when those properties
 * were loaded. It fills the derived reference, resource URL and item-path property last, after the
 * fields they take as input are set.
 */
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Server.Platform.SharePoint.Common;
using Microsoft.SharePoint.Client;
using System;
using System.IO;

namespace Brabefen.Cloud.Core.Server.Platform.OneDrive.Mappers
{
    public class FileFromOneDriveFile : SharePointCommonMapperBase<Microsoft.SharePoint.Client.File, CloudFile>, IMapper<Microsoft.SharePoint.Client.File, CloudFile>
    {
        public FileFromOneDriveFile(PlatformType platformType, PlatformResourceType platformResourceType)
                : base(platformType, platformResourceType)
        {

        }
        public override CloudFile MapFrom(Microsoft.SharePoint.Client.File input, Func<CloudFile> creator)
        {
            CloudFile file = new CloudFile();

            file.Filename = input.Name;
            // `Path.GetExtension` keeps the dot, so "report.pdf" gives ".pdf", and a name with no
            // dot gives an empty string.
            file.Extension = Path.GetExtension(file.Filename);
            file.Size = input.Length;
            file.Created = input.TimeCreated;
            file.LastModified = input.TimeLastModified;

            file.Id = input.ServerRelativeUrl;
            // For "/personal/docs/report.pdf" the last '/' is at index 14, so `ParentId` becomes
            // "/personal/docs". A URL whose only slash is at index 0, or that has no slash at all
            // (index -1), falls to the else branch and gets an empty `ParentId`.
            int index = input.ServerRelativeUrl.LastIndexOf('/');

            if (index > 0)
            {
                file.ParentId = input.ServerRelativeUrl.Substring(0, index);
            }
            else
            {
                file.ParentId = String.Empty;
            }
            file.DownloadUrl = file.Id;
            file.AsOf = DateTime.UtcNow;
            file.Platform = _platformType;
            file.ResourceType = _platformResourceType;
            // Reading an unloaded client-object property throws in CSOM, so each level is checked
            // with `IsObjectPropertyInstantiated`. If the caller did not load `Author` or `Editor`
            // with their `Email`, the field falls back to an empty string.
            file.CreatedBy = input.IsObjectPropertyInstantiated("Author") && input.Author.IsObjectPropertyInstantiated("Email") ? input.Author.Email : string.Empty;
            file.ModifiedBy = input.IsObjectPropertyInstantiated("ModifiedBy") && input.ModifiedBy.IsObjectPropertyInstantiated("Email") ? input.ModifiedBy.Email : string.Empty;
            file.ParentReference = file.GetParentReference();
            file.ResourceUrl = file.GetResourceUrl();
            // `GetItemHierarchy` is given `ParentId`, so this call must stay after the `ParentId`
            // assignment above.
            file.AddProperty(PlatformProperties.ItemPath, file.GetItemHierarchy(file.ParentId));
            return file;
        }



    }
}
