using System.Runtime.Serialization;
using Brabefen.Cloud.Core.Interfaces;

namespace Brabefen.Cloud.Core.Server.Interfaces.Models
{
    /// <summary>A node of a manifest tree: the location it stands for, its key, parent and permissions.</summary>
    [DataContract(IsReference = true)]
    public abstract class ManifestElement
    {
        [DataMember]
        public ILocation Entity { get; set; }

        [DataMember]
        public string LocationId { get; set; }

        [DataMember]
        public ManifestElement Parent { get; set; }

        [DataMember]
        public IPlatformSecurityDescriptor Permissions { get; set; }
    }
}
