/*
 * Carries one metric event, serialized to JSON as the body of a send request. The constructor
 * gives each instance a new event id and the current UTC time; the other ids stay empty GUIDs and
 * the tenant stays empty until they are set.
 */
using System;
using System.Runtime.Serialization;

namespace Brabefen.Cloud.Metrics
{
	[DataContract]
	public class MetricEventDTO
	{
		public MetricEventDTO()
		{
			MetricEventId = Guid.NewGuid();
			EntityId = Guid.Empty;
			CollectionDateTime = DateTime.UtcNow;
			SessionId = Guid.Empty;
			MetricId = Guid.Empty;
			Tenant = string.Empty;
		}

		[DataMember]
		public Guid MetricEventId { get; set; }

		[DataMember]
		public Guid MetricId { get; set; }
		[DataMember]
		public Guid EntityId { get; set; }
		[DataMember]
		public Guid SessionId { get; set; }
		[DataMember]
		public double Value { get; set; }
		[DataMember]
		public DateTime CollectionDateTime { get; set; }

		[DataMember]
		public string Tenant { get; set; }
	}
}
