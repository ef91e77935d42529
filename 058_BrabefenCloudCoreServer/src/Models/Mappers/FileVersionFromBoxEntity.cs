/*
 * Maps one Box file version into a CloudFileVersion. It reuses the Box content download URL
 * pattern with the version's own Id and tags the result as a FileVersion resource.
 */
using System;
using IO = System.IO;
using System.Globalization;
using Box.V2.Models;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Models;

namespace Brabefen.Cloud.Core.Server.Models.Mappers
{
    internal class FileVersionFromBoxEntity : MapperBase2<BoxFileVersion, CloudFileVersion>, IMapper<BoxFileVersion, CloudFileVersion>
    {
        public FileVersionFromBoxEntity() : base()
        {
        }

        public override CloudFileVersion MapFrom(BoxFileVersion input, Func<CloudFileVersion> creator)
        {
            return new CloudFileVersion
            {
                Id = input.Id,
                Filename = input.Name,
                Created = input.CreatedAt,
                LastModified = input.ModifiedAt,
                DownloadUrl = string.Format(CultureInfo.InvariantCulture, "https://api.box.com/2.0/files/{0}/content", input.Id),
                AsOf = DateTime.UtcNow,
                Extension = IO.Path.GetExtension(input.Name)?.TrimStart('.'),
                Size = input.Size.GetValueOrDefault(),
                Platform = PlatformType.Box,
                ResourceType = Brabefen.Cloud.Core.Interfaces.PlatformResourceType.FileVersion,
                ModifiedBy = input.ModifiedBy != null ? input.ModifiedBy.Login : string.Empty
            };
        }
    }
}
