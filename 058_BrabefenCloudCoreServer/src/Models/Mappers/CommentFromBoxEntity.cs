/*
 * Converts a Box SDK comment into a platform-neutral CloudComment, copying its identity, text,
 * author and timestamps and tagging it as a Box comment resource. MapFrom builds and returns a new
 * object on each call.
 */
using System;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Models;
using Box.V2.Models;

namespace Brabefen.Cloud.Core.Server.Models.Mappers
{
    internal class CommentFromBoxEntity : MapperBase2<BoxComment, CloudComment>, IMapper<BoxComment, CloudComment>
    {
        public CommentFromBoxEntity() : base()
        {
        }

        public override CloudComment MapFrom(BoxComment input, Func<CloudComment> creator)
        {
            // ParentId and ThreadId both come from the Id of the Item the comment is attached to.
            // UserId is the author's Id, not a login.
            return new CloudComment
            {
                Id = input.Id,
                Message = input.Message,
                IsReply = input.IsReplyComment,
                UserId = input.CreatedBy.Id,
                Created = input.CreatedAt,
                Modified = input.ModifiedAt,
                ParentId = input.Item.Id,
                ThreadId = input.Item.Id,
                Platform = PlatformType.Box,
                ResourceType = Brabefen.Cloud.Core.Interfaces.PlatformResourceType.Comment
            };
        }
    }
}
