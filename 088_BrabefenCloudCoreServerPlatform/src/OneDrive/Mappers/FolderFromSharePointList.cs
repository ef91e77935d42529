/*
 * Turns a SharePoint `List` into a `CloudFolder` named by the list's title and identified by its
 * root folder's server-relative URL with any trailing slash removed. `Platform` and `ResourceType`
 * are fixed to SharePoint and `FolderFromSharePointList`, whatever values were passed to the
 * constructor. `RootFolder`, `Created` and `LastItemModifiedDate` must be loaded on the input.
 */
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Server.Platform.SharePoint.Common;
using Microsoft.SharePoint.Client;
using System;

namespace Brabefen.Cloud.Core.Server.Platform.OneDrive.Mappers
{
    class FolderFromSharePointList : SharePointCommonMapperBase<List, CloudFolder>, IMapper<Microsoft.SharePoint.Client.List, CloudFolder>
    {
        public FolderFromSharePointList(PlatformType platformType, PlatformResourceType platformResourceType)
            : base(platformType, platformResourceType)
        {
        }
        public override CloudFolder MapFrom(List input, Func<CloudFolder> creator)
        {
            return new CloudFolder
            {
                Name = input.Title,
                Filename = input.Title,
                Id = input.RootFolder.ServerRelativeUrl.RemoveTrailingSlashFromUrl(),
                AsOf = DateTime.UtcNow,
                Created = input.Created,
                LastModified = input.LastItemModifiedDate,
                Platform = PlatformType.SharePoint,
                ResourceType = PlatformResourceType.FolderFromSharePointList
            };
        }
    }
}
