/*
 * Turns one deserialized Drive comment, held as a string-keyed dictionary, into a CloudComment
 * tagged with the Google platform and the Comment resource type. A null input yields an empty
 * CloudComment rather than null.
 */
using System;
using System.Collections.Generic;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Models;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Server.Utilities;


namespace Brabefen.Cloud.Core.Server.Platform.Google.Mappers
{
    internal class CommentFromGoogleDriveContents : MapperBase<Dictionary<string, object>, CloudComment>
    {
        #region constructors
        public CommentFromGoogleDriveContents(ICoreServiceFactory factory)
            : base(factory)
        {
        }
        #endregion

        #region Methods

        public override CloudComment MapFrom(Dictionary<string, object> input)
        {
            CloudComment comment = null;
            
            if (input == null)
                comment = new CloudComment();
            else
            {                
                // Every key read here must be present. Each value except the two dates must be
                // non-null, and author must be a nested dictionary. A null date maps to null.
                // UserId holds the author's display name, and ParentId is the id of the commented
                // file.
                comment = new CloudComment
                {
                    Id = input["commentId"].ToString(),
                    Message = input["content"].ToString(),
                    UserId = (((Dictionary<string, object>)input["author"])["displayName"]).ToString(),
                    Created = input["createdDate"] == null ? (DateTime?)null : Convert.ToDateTime(input["createdDate"]),
                    Modified = input["modifiedDate"] == null ? (DateTime?)null : Convert.ToDateTime(input["modifiedDate"]),
                    ParentId = input["fileId"].ToString(),
                    Platform = PlatformType.Google,
                    ResourceType = PlatformResourceType.Comment
                };

            }
            return comment;
        }
        #endregion
    }
}
