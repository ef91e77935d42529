/*
 * Maps a Yammer response that holds a "messages" array to a list of CloudComment objects. Each
 * entry is read with the same field keys and parent rule as the single-comment mapper. Each entry
 * is serialized again, so every CloudComment keeps only its own JSON rather than the whole
 * response.
 */
using System;
using System.Collections;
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
    public class CommentsFromYammerJson : MapperBase<JsonString, List<CloudComment>>, IFromJson<List<CloudComment>>
    {
        #region Data and Member Variables

        /// <summary>
        /// Read by index, so this order must match the indexes used in MapFrom, with "plain" looked
        /// up inside "body".
        /// </summary>
        private List<string> _fields = new List<string>()
                                       {
                                           "id", "body", "plain", "created_at", "sender_id", "replied_to_id", "thread_id"
                                       };

        #endregion

        #region Construction and Destruction

        public CommentsFromYammerJson(
            ICoreServiceFactory factory
        ) : base(factory)
        {

        }

        #endregion

        #region Interface Implementation

        public override List<CloudComment> MapFrom(JsonString input)
        {
            // The list is created first so that null, blank or message-less input returns an empty
            // list rather than null.
            List<CloudComment> comments   = new List<CloudComment>();

            if (input == null || string.IsNullOrWhiteSpace(input.Value))
                return comments;

            JavaScriptSerializer serializer = new JavaScriptSerializer();

            Dictionary<string, object> data = serializer.Deserialize<Dictionary<string, object>>(input.Value);

            // A response with no "messages" key falls through and returns the empty list.
            if (data.ContainsKey("messages"))
            {
                // JavaScriptSerializer turns JSON arrays into ArrayList and JSON objects into
                // Dictionary<string, object>, so each element is cast as it is enumerated.
                foreach (Dictionary<string, object> details in (data["messages"] as ArrayList))
                {
                    // ParentId is replied_to_id when present, otherwise thread_id: replied_to_id
                    // null with thread_id 7 gives "7".
                    comments.Add(new CloudComment(serializer.Serialize(details))
                                 {
                                     Id = details[_fields[0]].ToString(), Message = ((Dictionary<string, object>)details[_fields[1]])[_fields[2]].ToString(), Created = Convert.ToDateTime(details[_fields[3]]), UserId = details[_fields[4]].ToString(), IsReply = details[_fields[5]] != null,
                                     ParentId = details[_fields[5]] != null ? details[_fields[5]].ToString() : details[_fields[6]].ToString(), ThreadId = details[_fields[6]].ToString(), ResourceType = PlatformResourceType.Reply
                                 });
                }
            }

            return comments;
        }

        #endregion
    }
}
