/*
 * Carries one stored license for an app and tenant: the IAppLicense itself plus an active flag,
 * expiry dates, tenant and created or modified timestamps.
 */
using Brabefen.Cloud.Core.Licensing.Interfaces;
using Brabefen.Cloud.Core.Licensing.Licensing;
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace Brabefen.Cloud.Core.Licensing.Client.Models
{
    [DataContract]
    public class AppLicenseDTO
    {
        /// <summary>
        /// AppId and LicenseTenant together carry [Key], so records are told apart by app and
        /// license tenant.
        /// </summary>
        [DataMember][Key]
        public Guid AppId { get; set; }
        [DataMember][Key][Required][MaxLength(250)]
        public string LicenseTenant { get; set; }
        [DataMember][Required]
        public IAppLicense License { get; set; }
        [DataMember]
        public bool Active { get; set; }
        [DataMember]
        public DateTime? Expiration { get; set; }
        [DataMember]
        public DateTime? MaintenanceExpiration { get; set; }
        [DataMember]
        public string Tenant { get; set; }
        [DataMember]
        public DateTime? Created { get; set; }
        [DataMember]
        public DateTime? LastModified { get; set; }
    }
}
