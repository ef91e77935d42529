/*
 * Deserializes a single Graph API JSON response and picks a mapper from its @odata.context string.
 * A mailFolders entity goes to CloudFolderFromGraphFolder, either message entity form goes to
 * MessageFileFromGraphMessage, and a users entity with a selected field list goes to
 * UserFromGraphUser. The three mappers are created once in the constructor and reused on each
 * call. A response without @odata.context, or whose context matches none of the patterns, maps to
 * null.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using Brabefen.Cloud.Core.Interfaces;
using System.Text.RegularExpressions;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Server.Models.Mappers;
using Brabefen.Cloud.Core.Server.Storage;

namespace Brabefen.Cloud.Platform.ExchangeOnline.Mappers
{
    public class ILocationFromGraphApiJson : IMapper<JsonString, ILocation>,
                                             IFromJson<ILocation>
    {
        private IMapper<Dictionary<string, object>, CloudFile> _messageMapper;
        private IMapper<Dictionary<string, object>, CloudFolder> _folderToFolderMapper;
        private IMapper<Dictionary<string, object>, CloudUser> _userMapper;

        /// <summary>
        /// Each pattern is anchored only at the end. RegexUser needs at least two comma-separated
        /// field names, e.g. "metadata#users(id,mail)/$entity". RegexMessage needs one name with
        /// one nested name, e.g. "messages(a(b))/$entity", and the other two need a quoted user
        /// such as "users('x')".
        /// </summary>
        private static readonly string RegexUser = "metadata#users\\((([a-zA-Z]+)\\,)+([a-zA-Z]+)\\)\\/\\$entity$";
        private static readonly string RegexMessage = "metadata#users\\('(.)+'\\)\\/messages\\(([a-zA-Z]+)\\([a-zA-Z]+\\)\\)\\/\\$entity$";
        private static readonly string RegexUserMessage = "metadata#users\\('(.)+'\\)\\/messages\\/\\$entity$";
        private static readonly string RegexMailFolder = "metadata#users\\('(.)+'\\)\\/mailFolders\\/\\$entity$";

        public ILocationFromGraphApiJson()
        {
            _messageMapper = new MessageFileFromGraphMessage();
            _folderToFolderMapper = new CloudFolderFromGraphFolder();
            _userMapper = new UserFromGraphUser();
        }

        /// <summary>
        /// Map the single Graph API response to Location object
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public ILocation MapFrom(JsonString input)
        {
            ILocation result = null;
            // MaxJsonLength is raised to Int32.MaxValue so that long responses are not rejected by
            // the serializer's default limit. Nested objects come back as Dictionary<string,
            // object> and arrays as ArrayList, which are the types the mappers cast to.
            Dictionary<string, object> data = new JavaScriptSerializer() { MaxJsonLength = Int32.MaxValue }
                                                    .Deserialize<Dictionary<string, object>>(input.ToString());

            if (data.ContainsKey("@odata.context"))
            {
                result = MapMailboxItem(data);
            }
            return result;
        }

        private ILocation MapMailboxItem(Dictionary<string, object> data)
        {
            ILocation result = null;
            string dataContext = data["@odata.context"].ToString();
            // The mail folder pattern is tested first, then either message pattern, then the user
            // pattern, and the first match decides.
            if (Regex.IsMatch(dataContext, RegexMailFolder))
            {
                result = MapMailFolder(data);
            }
            else if (Regex.IsMatch(dataContext, RegexMessage) || Regex.IsMatch(dataContext, RegexUserMessage))
            {
                result = MapMessage(data);
            }
            else if (Regex.IsMatch(dataContext, RegexUser))
            {
                result = MapUser(data);
            }
            return result;
        }

        private ILocation MapMessage(Dictionary<string, object> data)
        {
            return _messageMapper.MapFrom(data);
        }
        
        private ILocation MapMailFolder(Dictionary<string, object> data)
        {
            return _folderToFolderMapper.MapFrom(data);
        }

        private ILocation MapUser(Dictionary<string, object> data)
        {
            return _userMapper.MapFrom(data);
        }


        public ILocation MapFrom(JsonString input, Func<ILocation> creator)
        {
            throw new NotSupportedException();
        }
    }
}
