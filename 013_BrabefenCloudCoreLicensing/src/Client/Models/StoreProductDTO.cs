/*
 * Serializable store product record, keyed by SKU and serialized under the contract name
 * StoreProducts. It carries a name, group placement, price, license type and an add-on flag.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace Brabefen.Cloud.Core.Licensing.Client.Models
{
    [DataContract(Name = "StoreProducts")]
    public class StoreProductDTO
    {
        [DataMember]
        [Key]
        public string SKU { get; set; }
        [DataMember]
        public string Name { get; set; }
        /// <summary>
        /// Held as a single string rather than as a list.
        /// </summary>
        [DataMember]
        public string AppLicensesTemplates { get; set; }
        [DataMember]
        public string GroupId { get; set; }
        [DataMember]
        public int GroupSequence { get; set; }
        [DataMember]
        public string LicenseType { get; set; }
        [DataMember]
        public double Price { get; set; }
        [DataMember]
        public bool IsAddOn { get; set; }
    }
}
