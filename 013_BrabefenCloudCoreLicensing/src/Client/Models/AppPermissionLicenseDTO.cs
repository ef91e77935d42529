/*
 * Result of a license check for a user and app. It combines whether access is allowed, a reason
 * when it is not, the license status with any status messages, the license itself and its metrics.
 */
using Brabefen.Cloud.Core.Licensing.Interfaces;
using Brabefen.Cloud.Core.Licensing.Interfaces.App_Manifest;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Brabefen.Cloud.Core.Licensing.Client.Models
{
    [DataContract]
    public class AppPermissionLicenseDTO
    {
        [DataMember]
        public bool IsAllowed { get; set; }

        [DataMember]
        public string NotAllowedReason { get; set; }

        [DataMember]
        [JsonConverter(typeof(StringEnumConverter))]
        public AppLicenseStatus LicenseStatus { get; set; }

        [DataMember]
        public List<string> LicenseStatusInfo { get; set; }

        [DataMember]
        public IAppLicense AppLicense { get; set; }

        [DataMember]
        public List<AppLicenseMetricsDTO> LicenseMetrics { get; set; }
    }
}
