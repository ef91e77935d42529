/*
 * Turns a Box item describing a file into a CloudFile, filling in identity, parent, name, size,
 * audit logins and Box URLs built from the item's Ids. A null input returns an empty CloudFile
 * instead of throwing.
 */
using System;
using System.Globalization;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Models;
using Box.V2.Models;
using Brabefen.Cloud.Core.Server.Platform.Box.Mappers;

namespace Brabefen.Cloud.Core.Server.Models.Mappers
{
    internal class FileFromBoxEntity : MapperBase2<BoxItem, CloudFile>, IMapper<BoxItem, CloudFile>
    {
        public FileFromBoxEntity() : base()
        {
        }

        public override CloudFile MapFrom(BoxItem input, Func<CloudFile> creator)
        {
            var ret = new CloudFile();
            if (input != null)
            {
                string extension = string.Empty;
                // Extension is everything after the last dot: "report.tar.gz" gives "gz", ".env"
                // gives "env", and "a." or a name with no dot gives an empty string.
                if (!string.IsNullOrWhiteSpace(input.Name) && input.Name.LastIndexOf('.') >= 0)
                {
                    extension = input.Name.Substring(input.Name.LastIndexOf('.') + 1);
                }

                ret.Id = input.Id;
                // An item without a parent gets "0" as its ParentId, and that value also feeds
                // ResourceUrl below.
                ret.ParentId = input.Parent != null ? input.Parent.Id : "0";
                ret.Filename = input.Name;
                ret.Created = input.CreatedAt;
                ret.LastModified = input.ModifiedAt;
                ret.DownloadUrl = string.Format(CultureInfo.InvariantCulture, "https://api.box.com/2.0/files/{0}/content", input.Id);
                // AsOf records when the mapping ran, in UTC, not a time reported by Box.
                ret.AsOf = DateTime.UtcNow;
                ret.Extension = extension;
                // A missing size becomes 0.
                ret.Size = input.Size.GetValueOrDefault();
                ret.Platform = PlatformType.Box;
                ret.ResourceType = Brabefen.Cloud.Core.Interfaces.PlatformResourceType.File;
                ret.ParentReference = input.GetParentReference();
                ret.ResourceUrl = string.Format("https://app.box.com/files/0/f/{0}", ret.ParentId);
                ret.CreatedBy = input.CreatedBy != null ? input.CreatedBy.Login : string.Empty;
                ret.ModifiedBy = input.ModifiedBy != null ? input.ModifiedBy.Login : string.Empty;
                // Owner is stored as an extra property and is null when Box gives no owner.
                // IsSharedViaLink is true whenever a shared link is present.
                ret.AddProperty("Owner", input.OwnedBy?.Login);
                ret.IsSharedViaLink = input.SharedLink != null;
            }
            return ret;
        }
    }
}
