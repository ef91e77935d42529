using System;
using System.Runtime.Serialization;
using Brabefen.Cloud.Core.Server.Storage;

namespace Brabefen.Cloud.Core.Server.Interfaces.Models
{
    /// <summary>A frequently asked question shown to users, active or disabled.</summary>
    [SqlTable("FAQs")]
    [DataContract]
    public class FAQ : ITenantDataEntity
    {
        [SqlKey, DataMember] public Guid Id { get; set; }
        [DataMember] public bool IsActive { get; set; }
        [DataMember] public string Tenant { get; set; }
        [DataMember] public DateTime? Created { get; set; }
        [DataMember] public DateTime? LastModified { get; set; }
    }
}
