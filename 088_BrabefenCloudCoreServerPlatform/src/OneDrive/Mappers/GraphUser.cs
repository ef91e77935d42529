/*
 * Newtonsoft.Json binding for a Graph user object, mapping its JSON member names onto typed
 * properties.
 */
using Newtonsoft.Json;
using OneDriveSDK;
using System;
using System.Collections.Generic;

namespace Brabefen.Cloud.Core.Server.Platform.OneDrive.Mappers
{
    public class GraphUser
    {

        #region Properties

        [JsonProperty("@odata.context")]
        public string Context { get; set; }

        /// <summary>
        /// Deserialization fails if the JSON `id` is not a GUID string.
        /// </summary>
        [JsonProperty("id")]
        public Guid Id { get; set; }

        [JsonProperty("accountEnabled")]
        public bool AccountEnabled { get; set; }

        /// <summary>
        /// Each `AssignedPlan` entry is the `OneDriveSDK` type, bound from the JSON `assignedPlans`
        /// array.
        /// </summary>
        [JsonProperty("assignedPlans")]
        public List<AssignedPlan> AssignedPlans { get; set; }

        [JsonProperty("displayName")]
        public string DisplayName { get; set; }

        [JsonProperty("givenName")]
        public string GivenName { get; set; }

        [JsonProperty("mail")]
        public string Mail { get; set; }

        [JsonProperty("userPrincipalName")]
        public string UserPrincipalName { get; set; }

        #endregion Properties
    }
}
