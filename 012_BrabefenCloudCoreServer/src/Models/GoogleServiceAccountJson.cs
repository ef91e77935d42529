/*
 * Plain holder of five string properties whose snake_case names are kept exactly as written.
 */
namespace Brabefen.Cloud.Core.Server.Models
{
    public class GoogleServiceAccountJson
    {
        public string private_key_id { get; set; }
        public string private_key { get; set; }
        public string client_email { get; set; }
        public string client_id { get; set; }
    public string type { get; set; }
    }
}
