using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Brabefen.Cloud.Core.Server.Storage;

namespace Brabefen.Cloud.Core.Server.Interfaces.Models
{
    /// <summary>A service of the discovery catalog: where it answers and whether it is active.</summary>
    [SqlTable("ServiceCatalog")]
    [DataContract]
    public class ServiceCatalog : ITenantDataEntity
    {
        [SqlKey, DataMember] public Guid Id { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public string Url { get; set; }
        [DataMember] public bool IsActive { get; set; }
        [DataMember] public string TargetEnvironment { get; set; }
        [DataMember] public string Type { get; set; }
        [DataMember] public string AppId { get; set; }
        [DataMember] public string AppVersion { get; set; }
        [DataMember] public string ServiceVersion { get; set; }
        [DataMember] public string Tenant { get; set; }
        [DataMember] public DateTime? Created { get; set; }
        [DataMember] public DateTime? LastModified { get; set; }
        [StorageIgnore, DataMember] public List<ServiceIncident> Incidents { get; set; }
    }

    /// <summary>An incident reported against a service of the catalog.</summary>
    [SqlTable("ServiceIncidents")]
    [DataContract]
    public class ServiceIncident : ITenantDataEntity
    {
        [SqlKey, DataMember] public Guid Id { get; set; }
        [DataMember] public string ServiceName { get; set; }
        [DataMember] public string Status { get; set; }
        [DataMember] public string Description { get; set; }
        [DataMember] public string Tenant { get; set; }
        [DataMember] public DateTime? Created { get; set; }
        [DataMember] public DateTime? LastModified { get; set; }
    }
}
