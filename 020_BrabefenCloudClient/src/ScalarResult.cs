/*
 * Internal holder for one typed value, which Json.NET maps to and from a JSON object's "value"
 * key.
 */
using Newtonsoft.Json;

namespace Brabefen.Cloud.Client
{
    internal class ScalarResult<T>
    {
        [JsonProperty("value")]
        public T Value { get; set; }
    }
}
