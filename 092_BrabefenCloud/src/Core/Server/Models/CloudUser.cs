using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Interfaces.Constants;

namespace Brabefen.Cloud.Core.Server.Models
{
    /// <summary>A user account of a cloud platform (a security principal: Id, Name, Login and Email are the principal's).</summary>
    [DataContract]
    public class CloudUser : Interfaces.Models.PlatformSecurityPrincipal, ILocation
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();

        [DataMember] public string ResourceTypeId { get; set; }
        [DataMember] public string Title { get; set; }
        [DataMember] public string Role { get; set; }
        [DataMember] public string Status { get; set; }
        [DataMember] public bool IsActive { get; set; }
        [DataMember] public DateTime? Created { get; set; }
        [DataMember] public DateTime? LastModified { get; set; }
        [DataMember] public bool IsAdmin { get; set; }
        [DataMember] public long TotalAllocation { get; set; }
        [DataMember] public long UsedAllocation { get; set; }
        [DataMember] public long RemainingAllocation { get; set; }
        [DataMember] public bool IsContainer { get; set; }
        [DataMember] public PlatformType Platform { get; set; }
        [DataMember] public PlatformResourceType ResourceType { get; set; }
        [DataMember] public List<string> ParentReference { get; set; }
        [DataMember] public string ResourceUrl { get; set; }
        [DataMember] public bool IsDeleted { get; set; }
        public IReadOnlyDictionary<string, object> Properties => _properties;
        public void AddProperty(string id, object value) { _properties[id] = value; }
        public bool RemoveProperty(string id) => _properties.Remove(id);
    }
}
