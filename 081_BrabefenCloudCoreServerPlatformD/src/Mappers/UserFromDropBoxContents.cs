/*
 * Maps a Dropbox account dictionary onto a CloudUser. The display name is built from given name
 * and surname, the email serves as both login and email, and the active flag is derived from
 * disabled.
 */
using System;
using System.Collections.Generic;

using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Models;

namespace Brabefen.Cloud.Core.Server.Platform.DropBox.Mappers
{
    public class UserFromDropBoxContents : IMapper<Dictionary<string, object>, CloudUser>
    {
        /// <summary>
        /// Keys are read by position: 0 team_member_id, 1 name, 2 given_name, 3 surname, 4 email
        /// and 5 disabled.
        /// </summary>
        private List<string> _fields = new List<string>()
        {
            "team_member_id",
            "name",
            "given_name",
            "surname",
            "email",
            "disabled"
        };

        public CloudUser MapFrom(Dictionary<string, object> input)
        {
            return MapFrom(input, delegate () { return new CloudUser(); });
        }

        public CloudUser MapFrom(Dictionary<string, object> input, Func<CloudUser> creator)
        {
            CloudUser ret = creator();
            if (input == null)
            {
                return ret;
            }
            string name = string.Empty;
            // disabled must be present and must be a JSON boolean, or the indexer or the cast
            // throws. IsActive is set to its negation.
            bool activeField = (bool)input[_fields[5]];
            if (input.ContainsKey(_fields[1]))
            {
                var names = (Dictionary<string, object>)input[_fields[1]];
                // Missing name parts become empty strings, so a given name "A" with no surname
                // gives "A " and a surname alone gets a leading space.
                name = string.Format("{0} {1}", names.ContainsKey(_fields[2]) ? Convert.ToString(names[_fields[2]]) : string.Empty, names.ContainsKey(_fields[3]) ? Convert.ToString(names[_fields[3]]) : string.Empty);
            }
            // A new CloudUser is built here, so the creator's object is returned only when input
            // is null.
            return new CloudUser()
            {
                Id = input.ContainsKey(_fields[0]) ? Convert.ToString(input[_fields[0]]): string.Empty,
                IsContainer = false,
                Login = input.ContainsKey(_fields[4]) ? Convert.ToString(input[_fields[4]]) : string.Empty,
                Email = input.ContainsKey(_fields[4]) ? Convert.ToString(input[_fields[4]]) : string.Empty,
                Name = name,
                Platform = PlatformType.DropBox,
                ResourceType = PlatformResourceType.DropBoxUser,
                Status = string.Empty,
                IsActive = !activeField
            };
        }
    }
}
