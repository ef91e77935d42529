/*
 * Bundles an app manifest, held through the IAppManifest interface, with an instance URL and the
 * permission license for one allowed app.
 */
using Brabefen.Cloud.Core.Licensing.Interfaces.App_Manifest;
using System.Runtime.Serialization;

namespace Brabefen.Cloud.Core.Licensing.Client.Models
{
    [DataContract]
    public class AllowedAppDTO
    {
        [DataMember]
        public IAppManifest AppManifest { get; set; }
        [DataMember]
        public string InstanceUrl { get; set; }
        [DataMember]
        public AppPermissionLicenseDTO License { get; set; }
    }
}
