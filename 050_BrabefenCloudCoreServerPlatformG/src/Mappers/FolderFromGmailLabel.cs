/*
 * Converts one deserialized Gmail label, held as a string-keyed dictionary, into a Google folder
 * model of the mailbox resource type. A null input yields an empty folder. Otherwise id, name and
 * type are copied as text, and the two message counts fall back to zero when their keys are
 * absent.
 */
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Models.Json;
using Brabefen.Cloud.Core.Server.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace Brabefen.Cloud.Core.Server.Platform.Google.Mappers
{
    class FolderFromGmailLabel : MapperBase<Dictionary<string,object>, Core.Server.Models.CloudEWSFolder>
    {
        /// <summary>
        /// MapFrom reads these by position, so the order must stay: 0 id, 1 name, 2 type, 3
        /// messagesTotal, 4 messagesUnread.
        /// </summary>
        private List<string> _fields = new List<string> { "id", "name", "type", "messagesTotal", "messagesUnread" };

        public FolderFromGmailLabel(ICoreServiceFactory factory) : base(factory) { }

        public override Core.Server.Models.CloudEWSFolder MapFrom(Dictionary<string, object> input)
        {
            Core.Server.Models.CloudEWSFolder model = null;

            if(input == null)
            {
                model = new Core.Server.Models.CloudEWSFolder();
            }
            else
            {
                // Id, name and type have no key check, so a label missing any of them throws
                // KeyNotFoundException. A count stored as text such as "12" still converts to 12.
                model = new Core.Server.Models.CloudEWSFolder
                {
                    Id = input[_fields[0]].ToString(),
                    Name = input[_fields[1]].ToString(),
                    OwnerType = input[_fields[2]].ToString(),
                    TotalCount = input.ContainsKey(_fields[3]) ? Convert.ToInt32(input[_fields[3]]) : 0,
                    UnreadCount = input.ContainsKey(_fields[4]) ? Convert.ToInt32(input[_fields[4]]) : 0,
                    ResourceType = PlatformResourceType.Mailbox,
                    Platform = PlatformType.Google
                };
            }

            return model;
        }
    }
}
