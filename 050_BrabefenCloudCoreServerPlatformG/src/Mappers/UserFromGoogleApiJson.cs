/*
 * Converts a directory user dictionary into a Google user model with its id, login, full name,
 * status and creation time. A null input yields an empty user. Status starts as active or
 * suspended, and the presence of a deletion time then overrides it to deleted.
 */
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Server.Models.Json;
using Brabefen.Cloud.Core.Server.Utilities;
using System;
using System.Collections.Generic;

namespace Brabefen.Cloud.Core.Server.Platform.Google.Mappers
{
    class UserFromGoogleApiJson : MapperBase<Dictionary<string,object>, Models.CloudUser>
    {
        /// <summary>
        /// Read by index, so the order must stay: 1 name, 2 fullName, 3 primaryEmail, 4 suspended,
        /// 5 deletionTime, 6 creationTime.
        /// </summary>
        private List<string> _fields = new List<string>
        {
            "id",
            "name",
            "fullName",
            "primaryEmail",
            "suspended",
            "deletionTime",
            "creationTime"
        };

        public UserFromGoogleApiJson(ICoreServiceFactory factory) : base(factory) { }

        public override Models.CloudUser MapFrom(Dictionary<string, object> input)
        {
            Models.CloudUser model = null;

            if (input == null)
            {
                model = new Models.CloudUser();
            }
            else
            {
                string fullName = null;

                // The name object is optional here. Its fullName is used only when the object has
                // at least three entries.
                if(input.ContainsKey(_fields[1]))
                {
                    Dictionary<string, object> nameJson = (Dictionary<string, object>)input[_fields[1]];
                    fullName = (nameJson.Count >= 3) ? nameJson[_fields[2]].ToString() : null;
                }

                // Status and IsActive use the same test. A user is active only when "suspended" is
                // present and false, so a missing key gives "suspended" with IsActive false.
                // Created is null without creationTime; otherwise Convert.ToDateTime parses the
                // value.
                model = new Models.CloudUser
                {
                    Id = input[_fields[0]].ToString(),
                    IsContainer = false,
                    Login = input[_fields[3]].ToString(),
                    Name = fullName,
                    Platform = PlatformType.Google,
                    ResourceType = PlatformResourceType.User,
                    Status = input.ContainsKey(_fields[4]) && !Convert.ToBoolean(input[_fields[4]]) ? "active" : "suspended",
                    IsActive = input.ContainsKey(_fields[4]) && !Convert.ToBoolean(input[_fields[4]]),
                    Created = !input.ContainsKey(_fields[6]) ? (DateTime?)null : Convert.ToDateTime(input[_fields[6]])
                };

                // A deletionTime key of any value makes the status "deleted". IsActive keeps the
                // value computed above.
                if (input.ContainsKey(_fields[5]))
                {
                    model.Status = "deleted";
                    model.IsDeleted = true;
                }
            }

            return model;
        }
    }
}
