/*
 * Serializable carrier for a single store URL string.
 */
using System.Runtime.Serialization;

namespace Brabefen.Cloud.Core.Licensing.Client.Models
{
    [DataContract]
    public class CustomProductDTO
    {
        [DataMember]
        public string storeUrl { get; set; }
    }
}
