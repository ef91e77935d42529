/*
 * Maps a Box user account into a CloudUser. It carries over login, name, job title, role and
 * status, and derives storage quota figures from the account's space fields.
 */
using System;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Models;
using Box.V2.Models;

namespace Brabefen.Cloud.Core.Server.Models.Mappers
{
    internal class UserFromBoxEntity : MapperBase2<BoxUser, CloudUser>, IMapper<BoxUser, CloudUser>
    {
        public UserFromBoxEntity() : base()
        {
        }

        public override CloudUser MapFrom(BoxUser input, Func<CloudUser> creator)
        {
            return new CloudUser()
            {
                Id = input.Id,
                IsContainer = false,
                Login = input.Login,
                Name = input.Name,
                Platform = PlatformType.Box,
                ResourceType = Brabefen.Cloud.Core.Interfaces.PlatformResourceType.User,
                Status = input.Status,
                Title = input.JobTitle,
                TotalAllocation = input.SpaceAmount.GetValueOrDefault(),
                UsedAllocation = input.SpaceUsed.GetValueOrDefault(),
                RemainingAllocation = (input.SpaceAmount.GetValueOrDefault() - input.SpaceUsed.GetValueOrDefault()),
                Role = input.Role,
                IsActive = string.IsNullOrWhiteSpace(input.Status) || !input.Status.ToLowerInvariant().Equals("active") ? false : true,
                Created = input.CreatedAt == null ? (DateTime?)null : input.CreatedAt,
                LastModified = input.ModifiedAt == null ? (DateTime?)null : input.ModifiedAt
            };
        }
    }
}
