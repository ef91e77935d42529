/*
 * Builds a Google user model, typed as a location, from a Drive dictionary. Identity comes from
 * its nested "user" object, while the display name and storage quota come from the top level. A
 * null input yields an empty user. Absent keys become empty strings or zero rather than throwing,
 * except inside a present user object.
 */
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utils;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Server.Models.Json;
using Brabefen.Cloud.Core.Server.Utilities;
using System;
using System.Collections.Generic;

namespace Brabefen.Cloud.Core.Server.Platform.Google.Mappers
{
    public class UserFromGoogleDriveContents : MapperBase<Dictionary<string,object>, CloudUser>
    {
        private List<string> _fields = new List<string>
        {
            "user",
            "permissionId",
            "emailAddress",
            "name",
            "quotaBytesTotal",
            "quotaBytesUsedAggregate"
        };

        public UserFromGoogleDriveContents(ICoreServiceFactory factory) : base(factory) { }

        public override CloudUser MapFrom(Dictionary<string, object> input)
        {
            CloudUser model = null;

            if (input == null)
            {
                model = new CloudUser();
            }
            else
            {
                Dictionary<string,object> user = null;
                // The variable named remaining is filled from quotaBytesTotal, so it holds the
                // total quota until the subtraction below.
                long remaining = 0L;
                long used = 0L;

                if (input.ContainsKey(_fields[0]))
                {
                    user = (Dictionary<string,object>)input[_fields[0]];
                }

                // Either quota key may be missing and then counts as 0. Quotas use Int64 because
                // byte totals can pass the Int32 range.
                remaining = input.ContainsKey(_fields[4]) ? Convert.ToInt64(input[_fields[4]]) : 0;
                used = input.ContainsKey(_fields[5]) ? Convert.ToInt64(input[_fields[5]]) : 0;

                // RemainingAllocation is total minus used. For example, a total of 15000 with 4000
                // used gives 11000, and no quota keys at all gives 0.
                model = new CloudUser
                {
                    Id = user != null ? Convert.ToString(user[_fields[1]]) : string.Empty,
                    Login = user != null ? Convert.ToString(user[_fields[2]]) : string.Empty,
                    IsContainer = false,
                    Name = input.ContainsKey(_fields[3]) ? Convert.ToString(input[_fields[3]]) : string.Empty,
                    Platform = PlatformType.Google,
                    ResourceType = PlatformResourceType.Location,
                    TotalAllocation = remaining,
                    UsedAllocation = used,
                    RemainingAllocation = remaining - used
                };
            }

            return model;
        }
    }
}
