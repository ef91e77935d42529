// Stand-in for OneDriveSDK's AssignedPlan: a licence plan of a directory user as Microsoft Graph returns it in "assignedPlans".
using System;
using Newtonsoft.Json;

namespace OneDriveSDK
{
    public class AssignedPlan
    {
        [JsonProperty("assignedDateTime")]
        public DateTimeOffset? AssignedDateTime { get; set; }

        [JsonProperty("capabilityStatus")]
        public string CapabilityStatus { get; set; }

        [JsonProperty("service")]
        public string Service { get; set; }

        [JsonProperty("servicePlanId")]
        public Guid? ServicePlanId { get; set; }
    }
}
