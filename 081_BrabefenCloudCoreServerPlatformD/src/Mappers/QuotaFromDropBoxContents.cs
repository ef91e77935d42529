/*
 * Maps a Dropbox space-usage dictionary onto a CloudUser that carries only storage figures: the
 * total allocation, the amount used and the amount remaining. The overload without a creator
 * starts from a CloudUser whose identity strings are empty and whose IsActive is false.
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
    public class QuotaFromDropBoxContents : IMapper<Dictionary<string, object>, CloudUser>
    {
        /// <summary>
        /// Keys are read by position: 0 allocation, 1 .tag, 2 used and 3 allocated.
        /// </summary>
        private List<string> _fields = new List<string>()
        {
            "allocation",
            ".tag",
            "used",
            "allocated"
        };

        public CloudUser MapFrom(Dictionary<string, object> input)
        {
            return MapFrom(input, delegate ()
            {
                return new CloudUser()
                {
                    Id = string.Empty,
                    IsContainer = false,
                    Login = string.Empty,
                    Name = string.Empty,
                    Status = string.Empty,
                    IsActive = false
                };
            });
        }

        public CloudUser MapFrom(Dictionary<string, object> input , Func<CloudUser> creator)
        {
            CloudUser ret = creator();
            if (input == null)
            {
                return ret;
            }
            Dictionary<string, object> allocationElement = null;
            long allocation = 0;
            long totalUsed = 0;
            long remaining = 0;
            // Without an allocation key all three figures stay 0, though platform and resource
            // type are still set below.
            if (input.ContainsKey(_fields[0]))
            {
                allocationElement = (Dictionary<string, object>)input[_fields[0]];
                // For a "team" allocation, used is read from inside the allocation object; for any
                // other tag it comes from the top-level used field. Example: allocated 2000 and
                // used 500 give remaining 1500. The result is not clamped, so usage above the
                // allocation gives a negative remaining value.
                if (allocationElement[_fields[1]].ToString() == "team")
                {
                    allocation = Convert.ToInt64(allocationElement[_fields[3]]);
                    totalUsed = Convert.ToInt64(allocationElement[_fields[2]]);
                    remaining = allocation - totalUsed;
                }
                else
                {
                    allocation = Convert.ToInt64(allocationElement[_fields[3]]);
                    totalUsed = Convert.ToInt64(input[_fields[2]]);
                    remaining = allocation - totalUsed;

                }
            }
            ret.Platform = PlatformType.DropBox;
            ret.ResourceType = PlatformResourceType.DropBoxUser;
            ret.TotalAllocation = allocation;
            ret.RemainingAllocation = remaining;
            ret.UsedAllocation = totalUsed;
            return ret;
        }
    }
}
