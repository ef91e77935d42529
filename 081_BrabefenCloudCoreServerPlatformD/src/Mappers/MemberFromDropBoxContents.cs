/*
 * Maps a team member dictionary, which holds a profile object and a role object, onto a CloudUser.
 * The name comes from the profile's given name and surname, the active flag from the profile's
 * status tag, and admin rights from the role tag. A null input returns the creator's object
 * untouched; the overload without a creator supplies a plain new CloudUser.
 */
using System;
using System.Collections.Generic;

using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Server.Storage;

namespace Brabefen.Cloud.Core.Server.Platform.DropBox.Mappers
{
    public class MemberFromDropboxContents : IMapper<Dictionary<string, object>, CloudUser>
    {
        /// <summary>
        /// Keys are read by position: 0 profile, 1 role, 2 team_member_id, 3 email, 4 name, 5
        /// given_name, 6 surname, 7 .tag and 8 status. Position 7 serves as the tag key inside both
        /// the status object and the role object.
        /// </summary>
        private List<string> _fields = new List<string>()
        {
            "profile",
            "role",
            "team_member_id",
            "email",
            "name",
            "given_name",
            "surname",
            ".tag",
            "status"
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
            // Both profile and role must exist as keys, or the indexer throws. If either one maps
            // to null, the user is returned with only the creator's values.
            Dictionary<string, object> profile = (Dictionary<string, object>)input[_fields[0]];
            Dictionary<string, object> roleFields = (Dictionary<string, object>)input[_fields[1]];

            if (profile != null && roleFields != null)
            {
                bool adminField = false, activeField = false;
                string status = null;
                string name = "";
                if (profile.ContainsKey(_fields[4]))
                {
                    Dictionary<string, object> names = (Dictionary<string, object>)profile[_fields[4]];

                    // Name becomes null when given_name is missing, and stays "" when the profile
                    // has no name object. With a given name but no surname, Format writes the null
                    // as empty, so "Ann" becomes "Ann " with a trailing space.
                    name = names.ContainsKey(_fields[5])
                        ? string.Format("{0} {1}", names[_fields[5]].ToString(),
                            names.ContainsKey(_fields[6]) ? names[_fields[6]].ToString() : null)
                        : null;
                }
                if (profile.ContainsKey(_fields[8]))
                {
                    // status is the .tag of the profile's status object, and only "active" sets
                    // IsActive.
                    status = ((Dictionary<string, object>)profile[_fields[8]])[_fields[7]].ToString();
                    activeField = status == "active";
                }
                if (roleFields.ContainsKey(_fields[7]))
                {
                    // Any role tag other than "member_only" sets IsAdmin. A role with no tag
                    // leaves IsAdmin false.
                    adminField = roleFields[_fields[7]].ToString() == "member_only" ? false : true;
                }
                ret.Id = profile.ContainsKey(_fields[2]) ? profile[_fields[2]].ToString() : null;
                ret.IsContainer = false;
                // The email fills both Login and Email.
                ret.Login = profile.ContainsKey(_fields[3]) ? profile[_fields[3]].ToString() : null;
                ret.Email = profile.ContainsKey(_fields[3]) ? profile[_fields[3]].ToString() : null;
                ret.Name = name;
                ret.Platform = PlatformType.DropBox;
                ret.ResourceType = PlatformResourceType.DropBoxUser;
                ret.IsActive = activeField;
                ret.Status = status;
                ret.IsAdmin = adminField;
            }

            return ret;
        }
    }
}
