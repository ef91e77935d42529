/*
 * One page of OData results plus the optional total count.
 */
using Newtonsoft.Json;

namespace Brabefen.Cloud.Metrics
{
    internal class ODataResponse<T>
    {
        public T[] Value { get; set; }

        [JsonProperty("@odata.count")]
        public int? Count { get; set; }
    }
}
