/*
 * Maps one Yammer message JSON object to a CloudComment. The text is parsed into a dictionary,
 * values are read by the keys in _fields, and the raw JSON is passed to the CloudComment
 * constructor. A reply takes the message it answered as its parent; any other message takes its
 * thread as parent.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Server.Models.Mappers;
using Brabefen.Cloud.Core.Server.Storage;
using Brabefen.Cloud.Core.Server.Utilities;

namespace Brabefen.Cloud.Core.Server.Platform.Yammer.Mappers
{
    public class CommentFromYammerJson : MapperBase<JsonString, CloudComment>, IFromJson<CloudComment>
    {
        #region Data and Member Variables

        /// <summary>
        /// Keys are read by index, so this order must match MapFrom: 0 id, 1 body, 2 plain (inside
        /// body), 3 created_at, 4 sender_id, 5 replied_to_id, 6 thread_id.
        /// </summary>
        private List<string>                _fields = new List<string>()
                                                      {
                                                          "id", "body", "plain", "created_at", "sender_id", "replied_to_id", "thread_id"
                                                      };

        #endregion

        #region Construction and Destruction

        public CommentFromYammerJson(
            ICoreServiceFactory factory
        ) : base(factory)
        {

        }

        #endregion

        #region Interface Implementation

        public override CloudComment MapFrom(JsonString input, Func<CloudComment> creator)
        {
            // Null or blank input yields an empty CloudComment instead of null.
            if(input == null || string.IsNullOrWhiteSpace(input.Value))
                return new CloudComment();

            JavaScriptSerializer                serializer = new JavaScriptSerializer();
            Dictionary<string, object>          data       = serializer.Deserialize<Dictionary<string, object>>(input.Value);

            // ParentId example: replied_to_id 42 with thread_id 7 gives "42", while replied_to_id
            // null gives "7".
            return new CloudComment(input.Value)
                   {
                       Id = data[_fields[0]].ToString(),
                       Message = ((Dictionary<string, object>)data[_fields[1]])[_fields[2]].ToString(),
                       Created = Convert.ToDateTime(data[_fields[3]]),
                       UserId = data[_fields[4]].ToString(),
                       IsReply = data[_fields[5]] != null,
                       ParentId = data[_fields[5]] != null ? data[_fields[5]].ToString() : data[_fields[6]].ToString(),
                       ThreadId = data[_fields[6]].ToString(),

                       ResourceType = PlatformResourceType.Reply,
                       Platform = PlatformType.Yammer
                   };
        }

        #endregion
    }
}
