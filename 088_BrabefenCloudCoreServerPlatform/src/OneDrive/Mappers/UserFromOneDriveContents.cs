/*
 * Builds a CloudUser from a OneDrive drive response held as nested string-keyed dictionaries. The
 * quota totals become the allocation figures, and the owner's id becomes the user id. A null input
 * returns an empty CloudUser. A missing quota or owner entry leaves the allocations at zero or the
 * id null. The overload that takes a creator throws.
 */
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Models;
using System;
using System.Collections.Generic;

namespace Brabefen.Cloud.Core.Server.Platform.OneDrive.Mappers
{
    /// <summary>
    /// The class that maps Microsoft Graph API Drive class to a CloudUser class
    /// </summary>
    public class UserFromOneDriveContents : IMapper<Dictionary<string, object>, CloudUser>
    {
        /// <summary>
        /// Keys are read by position: 0 is the quota object, 1 and 2 are its total and remaining
        /// values, 3 is the owner object and 4 is the owner's id, so reordering the list changes
        /// what is read.
        /// </summary>
        private List<string> _fields = new List<string> { "quota", "total", "remaining", "owner", "id" };
        /// <summary>
        /// The function that does the map
        /// </summary>
        /// <param name="input">Drive obtained from the Microsot Graph API request</param>
        /// <returns>CloudUser that is mapped for Brabefen.Cloud.Core.Server</returns>
        public CloudUser MapFrom(Dictionary<string, object> input)
        {
            CloudUser returnValue = new CloudUser();

            if (input != null)
            {
                long totalAllocation = 0;
                long used = 0;
                long remaining = 0;
                string ownerId = null;

                if (input.ContainsKey(_fields[0]))
                {
                    // Only the top-level key is checked, so the quota value must be a dictionary
                    // holding both total and remaining, or the cast or lookup throws.
                    Dictionary<string, object> quota = (Dictionary<string, object>)input[_fields[0]];
                    totalAllocation = Convert.ToInt64(quota[_fields[1]]);
                    remaining = Convert.ToInt64(quota[_fields[2]]);
                    // Used is derived, not read: a total of 1000 with 250 remaining gives 750
                    // used.
                    used = totalAllocation - remaining;
                }

                if (input.ContainsKey(_fields[3]))
                {
                    Dictionary<string, object> owner = (Dictionary<string, object>)input[_fields[3]];
                    if (owner != null)
                    {
                        if (owner.ContainsKey(_fields[4]))
                        {
                            ownerId = Convert.ToString(owner[_fields[4]]);
                        }
                    }
                }

                returnValue.Id = ownerId;
                returnValue.IsContainer = false;
                returnValue.Platform = Core.Interfaces.Constants.PlatformType.OneDrive;
                returnValue.ResourceType = Core.Interfaces.PlatformResourceType.User;
                returnValue.TotalAllocation = totalAllocation;
                returnValue.RemainingAllocation = remaining;
                returnValue.UsedAllocation = used;
            }

            return returnValue;
        }

        /// <summary>
        /// The creator overload is unsupported, so callers must use the single-argument form.
        /// </summary>
        public CloudUser MapFrom(Dictionary<string, object> input, Func<CloudUser> creator)
        {
            throw new NotSupportedException();
        }
    }
}
