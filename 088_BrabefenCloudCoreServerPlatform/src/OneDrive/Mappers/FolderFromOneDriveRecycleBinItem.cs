/*
 * Maps a recycle-bin entry to a `CloudFolder` the same way the file recycle-bin mapper does,
 * except that no `DownloadUrl` is set. `Id` is the entry's `Id` as a string, and `ParentId` is its
 * `DirName`. The parent reference goes through the trashed-item helper with the former full path,
 * formed from `DirName` plus "/" plus `LeafName`.
 */
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Server.Platform.SharePoint.Common;
using Microsoft.SharePoint.Client;
using System;

namespace Brabefen.Cloud.Core.Server.Platform.OneDrive.Mappers
{
    public class FolderFromOneDriveRecycleBinItem : SharePointCommonMapperBase<RecycleBinItem, CloudFolder>, IMapper<RecycleBinItem, CloudFolder>
    {
        public FolderFromOneDriveRecycleBinItem(Brabefen.Cloud.Core.Interfaces.Constants.PlatformType platformType, PlatformResourceType platformResourceType)
                 : base(platformType, platformResourceType)
        {
        }
        public override CloudFolder MapFrom(RecycleBinItem input, Func<CloudFolder> creator)
        {
            var folder = new CloudFolder();

            var id = input.Id;
            folder.Id = Convert.ToString(input.Id);
            folder.ParentId = input.DirName.ToString();
            folder.Size = input.Size;
            // `Filename` takes the entry's `Title` and `Name` takes its `LeafName`.
            folder.Filename = input.Title;
            folder.Name = input.LeafName;
            folder.AsOf = DateTime.UtcNow;
            folder.Platform = _platformType;
            folder.ResourceType = _platformResourceType;
            // This line requires `OperationScope.Current` and its client context to be set with an
            // absolute URL, or the `Uri` constructor or the member access throws.
            var siteurl = new Uri(OperationScope.Current.ClientContext.Url);
            folder.ResourceUrl = folder.GetResourceUrl(); 
            // For DirName "personal/u/Documents" and LeafName "Old", the path passed is
            // "personal/u/Documents/Old".
            folder.ParentReference = folder.GetParentReferenceForTrashed(input.DirName.ToString() + "/" + input.LeafName.ToString());
            folder.AddProperty(PlatformProperties.ItemPath, folder.GetItemHierarchy(folder.ParentId));
            return folder;
            }
        }
    }
