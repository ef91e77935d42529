/*
 * Shapes an OData JSON response for Newtonsoft.Json deserialization: an array of T items and an
 * optional total count.
 */
using Brabefen.Cloud.Core.Server.Interfaces;
using System.Net.Http;
using Brabefen.Cloud.Core.Web;
using Brabefen.Cloud.Core.Interfaces;
using Newtonsoft.Json;

namespace Brabefen.Cloud.Client
{
    class ODataResponse<T>
    {
        public T[] Value { get; set; }

        [JsonProperty("@odata.count")]
        public int? Count { get; set; }
    }
}
