/*
 * Turns a SharePoint `Web` (site) into a `CloudFolder` named by the site title and identified by
 * its root folder's server-relative URL with any trailing slash removed. `CreatedBy` is taken from
 * the site author's email when an author is present. `Platform` and `ResourceType` are fixed to
 * SharePoint and `FolderFromSharePointWeb`, whatever the constructor received, and the resource
 * URL is derived after they are set.
 */
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Models;
using Microsoft.SharePoint.Client;
using System;
using Brabefen.Cloud.Core.Server.Platform.SharePoint.Common;

namespace Brabefen.Cloud.Core.Server.Platform.OneDrive.Mappers
{
    public class FolderFromSharePointWeb : SharePointCommonMapperBase<Microsoft.SharePoint.Client.Web, CloudFolder>, IMapper<Microsoft.SharePoint.Client.Web, CloudFolder>
    {
        public FolderFromSharePointWeb(PlatformType platformType, PlatformResourceType platformResourceType)
            : base(platformType, platformResourceType)
        {
            
        }
        public override CloudFolder MapFrom(Microsoft.SharePoint.Client.Web input, Func<CloudFolder> creator)
        {
            var folder = new CloudFolder
                {
                    Name = input.Title,
                    Filename = input.Title,
                    Id = input.RootFolder.ServerRelativeUrl.RemoveTrailingSlashFromUrl(),
                    AsOf = DateTime.UtcNow,
                    Created = input.Created
                };
            // A null `Author` gives an empty `CreatedBy` instead of a null dereference.
            folder.CreatedBy = (input.Author != null) ? input.Author.Email : string.Empty;
            folder.LastModified = input.LastItemModifiedDate;
            folder.Platform = PlatformType.SharePoint;
            folder.ResourceType = PlatformResourceType.FolderFromSharePointWeb;
            // `GetResourceUrl` is called only after `Platform` and `ResourceType` are assigned,
            // which keeps its inputs complete.
            folder.ResourceUrl = folder.GetResourceUrl();
            return folder;
        }
    }
}
