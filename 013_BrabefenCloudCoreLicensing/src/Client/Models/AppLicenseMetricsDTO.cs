/*
 * Pairs an app's quota definition with the license quota for one metric, and carries the metric's
 * id, units, data type and value.
 */
using Brabefen.Cloud.Core.Licensing.Interfaces;
using Brabefen.Cloud.Core.Licensing.Interfaces.App_Manifest;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Runtime.Serialization;

namespace Brabefen.Cloud.Core.Licensing.Client.Models
{
    [DataContract]
    public class AppLicenseMetricsDTO
    {
        [DataMember]
        public IAppQuota AppQuotaDef { get; set; }
        [DataMember]
        public ILicenseQuota LicenseQuota { get; set; }
        [DataMember]
        public Guid MetricId { get; set; }
        [DataMember]
        public String MetricUnits { get; set; }
        /// <summary>
        /// Json.NET writes DataType as the enum name; MetricValue stays a string whatever the type.
        /// </summary>
        [DataMember][JsonConverter(typeof(StringEnumConverter))]
        public MetricDataType DataType { get; set; }
        [DataMember]
        public string MetricValue { get; set; }
    }
}
