/*
 * Same license record shape as AppLicenseDTO, but each member is serialized under a lowerCamel
 * name, e.g. AppId as "appId", and License is the concrete AppLicense rather than the interface.
 */
using Brabefen.Cloud.Core.Licensing.Licensing;
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace Brabefen.Cloud.Core.Licensing.Client.Models
{
    [DataContract]
    public class AppLicenseODataDTO
    {
        public AppLicenseODataDTO() : base() { }

        [DataMember(Name = "appId")][Key]
        public Guid AppId { get; set; }
        [DataMember(Name = "licenseTenant")][Key][Required][MaxLength(250)]
        public string LicenseTenant { get; set; }
        /// <summary>
        /// A concrete type lets a deserializer build the license object directly; an
        /// interface-typed member could not be instantiated without extra type information.
        /// </summary>
        [DataMember(Name = "license")][Required]
        public AppLicense License { get; set; }
        [DataMember(Name = "active")]
        public bool Active { get; set; }
        [DataMember(Name = "expiration")]
        public DateTime? Expiration { get; set; }
        [DataMember(Name = "maintenanceExpiration")]
        public DateTime? MaintenanceExpiration { get; set; }
        [DataMember(Name = "tenant")]
        public string Tenant { get; set; }
        [DataMember(Name = "created")]
        public DateTime? Created { get; set; }
        [DataMember(Name = "lastModified")]
        public DateTime? LastModified { get; set; }
    }
}
