/*
 * Holds one metric catalog entry as a serializable data contract. Newtonsoft JSON writes its two
 * enum properties as names rather than numbers. The constructor runs Reset, so each new instance
 * gets a fresh random Id, Unknown type and quality of service, an empty AppId and null strings.
 */
using System;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Brabefen.Cloud.Metrics
{
	[DataContract]
	public class MetricCatalogEntryDTO
	{
		private Guid _id;
		private Guid _appId;
		private string _name;
		private string _description;
		private string _units;
		private string _messageTemplate;
		private MetricType _metricType;
		private MetricQualityOfService _qualityOfService;

		public MetricCatalogEntryDTO()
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
			// A new Guid here means two default-constructed entries have distinct Ids until a
			// setter overwrites them.
			_id = Guid.NewGuid();
			_name = null;
			_description = null;
			_units = null;
			_messageTemplate = null;
			_metricType = MetricType.Unknown;
			_qualityOfService = MetricQualityOfService.Unknown;
			_appId = Guid.Empty;
		}
	}
}
