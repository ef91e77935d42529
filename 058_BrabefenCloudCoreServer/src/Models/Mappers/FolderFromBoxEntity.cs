/*
 * Builds a CloudFolder from a Box item with the same fields as the file mapper, except that there
 * is no download URL or extension. Here ResourceUrl points at the folder's own Id.
 */
using System;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Models;
using Box.V2.Models;
using Brabefen.Cloud.Core.Server.Platform.Box.Mappers;

namespace Brabefen.Cloud.Core.Server.Models.Mappers
{
    internal class FolderFromBoxEntity : MapperBase2<BoxItem, CloudFolder>, IMapper<BoxItem, CloudFolder>
    {
        public FolderFromBoxEntity() : base()
        {
        }

        public override CloudFolder MapFrom(BoxItem input, Func<CloudFolder> creator)
        {
            // There is no null check here, so input must not be null, because every field is read
            // from it directly.
            var ret = new CloudFolder();
            ret.Id = input.Id;
            // A folder without a parent is recorded with "0" as its ParentId.
            ret.ParentId = input.Parent != null ? input.Parent.Id : "0";
            ret.Filename = input.Name;
            ret.Created = input.CreatedAt;
            ret.LastModified = input.ModifiedAt;
            ret.AsOf = DateTime.UtcNow;
            ret.Size = input.Size.GetValueOrDefault();
            ret.Platform = Brabefen.Cloud.Core.Interfaces.Constants.PlatformType.Box;
            ret.ResourceType = Brabefen.Cloud.Core.Interfaces.PlatformResourceType.Folder;
            ret.ParentReference = input.GetParentReference();
            ret.CreatedBy = input.CreatedBy != null ? input.CreatedBy.Login : string.Empty;
            ret.ModifiedBy = input.ModifiedBy != null ? input.ModifiedBy.Login : string.Empty;
            ret.ResourceUrl = string.Format("https://app.box.com/files/0/f/{0}", ret.Id);
            // Owner is kept as an extra property and is null when no owner is set. IsSharedViaLink
            // is true whenever Box returned a shared link.
            ret.AddProperty("Owner", input.OwnedBy?.Login);
            ret.IsSharedViaLink = input.SharedLink != null;
            return ret;
        }
    }
}
