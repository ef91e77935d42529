/*
 * Converts a directory user dictionary into a Google mailbox model holding the id, full name,
 * primary email and four account flags. A null input yields an empty mailbox. Unlike the user
 * mapper, this one reads the name object and all four flags with no key checks, so each of them
 * must be present.
 */
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Models;
using Brabefen.Cloud.Core.Server.Models.Json;
using Brabefen.Cloud.Core.Server.Utilities;
using System;
using System.Collections.Generic;

namespace Brabefen.Cloud.Core.Server.Platform.Google.Mappers
{
    class MailboxFromGoogleUser : MapperBase<Dictionary<string,object>, CloudMailbox>
    {
        /// <summary>
        /// Read by index. "creationTime" at position 4 is listed but never read by MapFrom.
        /// </summary>
        private List<string> _fields = new List<string>
        {
            "id",
            "name",
            "fullName",
            "primaryEmail",
            "creationTime",
            "isAdmin",
            "isDelegatedAdmin",
            "isMailboxSetup",
            "suspended"
        };

        public MailboxFromGoogleUser(ICoreServiceFactory factory) : base(factory) { }

        public override CloudMailbox MapFrom(Dictionary<string, object> input)
        {
            CloudMailbox model = null;

            if (input == null)
            {
                model = new CloudMailbox();
            }
            else
            {
                Dictionary<string,object> nameJson = (Dictionary<string, object>)input[_fields[1]];
                // A name object with fewer than three entries leaves Name null. With three or
                // more, it must contain fullName or the lookup throws.
                string fullName = nameJson.Count >= 3 ? nameJson[_fields[2]].ToString() : null;

                // Convert.ToBoolean accepts a bool or the text "true"/"false", and a null value
                // becomes false.
                model = new CloudMailbox
                {
                    Id = input[_fields[0]].ToString(),
                    Name = fullName,
                    Email = input[_fields[3]].ToString(),
                    IsAdmin = Convert.ToBoolean(input[_fields[5]]),
                    IsDelegatedAdmin = Convert.ToBoolean(input[_fields[6]]),
                    IsMailboxSetup = Convert.ToBoolean(input[_fields[7]]),
                    Suspended = Convert.ToBoolean(input[_fields[8]]),
                    ResourceType = PlatformResourceType.Mailbox,
                    Platform = PlatformType.Google
                };
            }

            return model;
        }
    }
}
