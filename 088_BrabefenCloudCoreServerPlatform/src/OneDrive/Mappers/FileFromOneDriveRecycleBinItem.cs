/*
 * Maps a recycle-bin entry to a `CloudFile`. The entry's `Id` becomes the string `Id` (also reused
 * as `DownloadUrl`), and its `DirName` becomes `ParentId`. The parent reference is built through
 * the trashed-item helper from the item's former full path, which joins `DirName` and `LeafName`.
 */
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Server.Platform.SharePoint.Common;
using Microsoft.SharePoint.Client;
using System;

namespace Brabefen.Cloud.Core.Server.Platform.OneDrive.Mappers
{
    public class FileFromOneDriveRecycleBinItem : SharePointCommonMapperBase<RecycleBinItem, CloudFile>, IMapper<RecycleBinItem, CloudFile>
    {
        public FileFromOneDriveRecycleBinItem(Brabefen.Cloud.Core.Interfaces.Constants.PlatformType platformType, PlatformResourceType platformResourceType)
                   : base(platformType, platformResourceType)
        {

        }
        public override CloudFile MapFrom(RecycleBinItem input, Func<CloudFile> creator)
        {
            var file = new CloudFile();
            var id = input.Id;
            file.Id = Convert.ToString(input.Id);
            file.ParentId = input.DirName.ToString();
            file.Size = input.Size; 
            // `Filename` takes the bin entry's `Title` while `Name` takes its `LeafName`, so the
            // two can differ.
            file.Filename = input.Title;
            file.Name = input.LeafName;
            file.DownloadUrl = file.Id;
            file.AsOf = DateTime.UtcNow;
            file.Platform = _platformType;
            file.ResourceType = _platformResourceType;
            file.ResourceUrl = file.GetResourceUrl();
            // For DirName "personal/u/Documents" and LeafName "a.txt", the path passed here is
            // "personal/u/Documents/a.txt".
            file.ParentReference = file.GetParentReferenceForTrashed(input.DirName.ToString() + "/" + input.LeafName.ToString());
            file.AddProperty(PlatformProperties.ItemPath, file.GetItemHierarchy(file.ParentId));
            return file;
        }
    }
}
