/*
 * Serializable quota entry for an app manifest, combining an id, a quota type, an optional link to
 * a metric, descriptive text, units and a hidden flag. The constructor runs Reset, so a new quota
 * is a Lifetime quota with no metric, an empty Guid id and null texts. Json.NET serializes
 * QuotaType as its enum name.
 */
using Brabefen.Cloud.Core.Licensing.Interfaces.App_Manifest;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Runtime.Serialization;

namespace Brabefen.Cloud.Core.Licensing.App_Manifest
{
    [DataContract]
    public class AppQuota : IAppQuota
    {
        private Guid _id;
        private QuotaType _quotaType;
        /// <summary>
        /// Nullable, so null marks a quota that is not tied to any metric, which is distinct from a
        /// link to Guid.Empty.
        /// </summary>
        private Guid? _metricId;
        private string _name;
        private string _description;
        private string _units;
        private bool _hidden;

        public AppQuota()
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
        [JsonConverter(typeof(StringEnumConverter))]
        public QuotaType QuotaType
        {
            get { return _quotaType; }
            set { _quotaType = value; }
        }

        [DataMember]
        public Guid? MetricId
        {
            get { return _metricId; }
            set { _metricId = value; }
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
        public bool Hidden
        {
            get { return _hidden; }
            set { _hidden = value; }
        }

        private void Reset()
        {
            _id = Guid.Empty;
            _quotaType = QuotaType.Lifetime;
            _metricId = null;
            _name = null;
            _description = null;
            _units = null;
            _hidden = false;
        }
    }
}
