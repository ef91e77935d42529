/*
 * Serializable description of a metric an app reports, tied to its app through AppId and carrying
 * a name, units, a message template, a metric type and a quality-of-service level. Unlike
 * AppFeature or AppQuota, construction through Reset gives each new instance a fresh random Id.
 * Json.NET writes both enum properties as their names rather than as numbers.
 */
using Brabefen.Cloud.Core.Licensing.Interfaces.App_Manifest;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Runtime.Serialization;

namespace Brabefen.Cloud.Core.Licensing.App_Manifest
{
    [DataContract]
    public class AppMetric : IAppMetric
    {
        private Guid _id;
        private string _name;
        private string _description;
        private string _units;
        private string _messageTemplate;
        private MetricType _metricType;
        private Guid _appId;
        private MetricQualityOfService _qualityOfService;

        public AppMetric()
        {
            Reset();
        }

        [DataMember]
        public Guid Id
        {
            get { return _id; }
            set { _id = value; }
        }

        [DataMember]
        public Guid AppId
        {
            get { return _appId; }
            set { _appId = value; }
        }    

        [DataMember]
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        [DataMember]
        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }

        [DataMember]
        public string Units
        {
            get { return _units; }
            set { _units = value; }
        }

        [DataMember]
        public string MessageTemplate
        {
            get { return _messageTemplate; }
            set { _messageTemplate = value; }
        }

        [DataMember]
        [JsonConverter(typeof(StringEnumConverter))]
        public MetricType MetricType
        {
            get { return _metricType; }
            set { _metricType = value; }
        }

        [DataMember]
        [JsonConverter(typeof(StringEnumConverter))]
        public MetricQualityOfService QualityOfService
        {
            get { return _qualityOfService; }
            set { _qualityOfService = value; }
        }

        private void Reset()
        {
            // Each constructed metric gets its own random Id, whereas AppId below stays Guid.Empty
            // until the owning app is assigned. If a payload has no Id and the serializer runs
            // this constructor, the metric keeps the generated Id.
            _id = Guid.NewGuid();
            _name = null;
            _description = null;
            _units = null;
            _messageTemplate = null;
            _metricType = MetricType.Incremental;
            _qualityOfService = MetricQualityOfService.Critical;
            _appId = Guid.Empty;
        }


    }
}
