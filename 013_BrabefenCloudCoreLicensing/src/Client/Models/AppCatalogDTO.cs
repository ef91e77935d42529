/*
 * Catalog entry for one app version, serialized with the contract name "AppCatalog", combining the
 * concrete AppManifest with flags and settings such as Active, the owning tenant and trial
 * allowance.
 */
using Brabefen.Cloud.Core.Licensing.Client.Models;
using Brabefen.Cloud.Core.Licensing.Interfaces;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace Brabefen.Cloud.Core.Licensing.Client.Models
{
    [DataContract(Name = "AppCatalog")]
    public class AppCatalogDTO
    {
        private List<string> _categories;

        /// <summary>
        /// AppId and AppVersion both carry [Key], so an entry is identified by the pair of app and
        /// version.
        /// </summary>
        [DataMember][Key]
        public Guid AppId { get; set; }
        [DataMember][Key][Required][MaxLength(25)]
        public Version AppVersion { get; set; }
        [DataMember][Required][MaxLength(250)]
        public string AppName { get; set; }
        [DataMember][Required]
        public AppManifest AppManifest { get; set; }
        [DataMember]
        public bool Active { get; set; }
        [DataMember]
        public string OwningTenant { get; set; }
        [DataMember]
        public bool OwningTenantOnly { get; set; }
        [DataMember]
        public string InstanceUrl { get; set; }
        [DataMember]
        public List<string> Categories { get => _categories; set => _categories = value; }
        [DataMember]
        public string StoreGroupId { get; set; }
        [DataMember]
        public bool AllowTrial { get; set; }

        /// <summary>
        /// Starts Categories as an empty list; the setter can still replace it, null included.
        /// </summary>
        public AppCatalogDTO()
        {
            _categories = new List<string>();
        }
    }
}
