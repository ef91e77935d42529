/*
 * Request parameters naming a product by its required SKU key, plus a return URL that is not
 * marked required.
 */
using System.Runtime.Serialization;
using System.ComponentModel.DataAnnotations;

namespace Brabefen.Cloud.Core.Licensing.Client.Models
{
    [DataContract(Name = "CustomProductParametersDTO")]
    public class CustomProductParametersDTO
	{
		[DataMember()]
		[Key]
        [Required]
        public string sku { get; set; }

        [DataMember()]
        public string returnToUrl { get; set; }
    }
}
