/*
 * Generic OData envelope: the context URL, the `nextLink` for fetching the next page, and the
 * `value` payload bound as `T`.
 */
using Newtonsoft.Json;

namespace Brabefen.Cloud.Core.Server.Platform.OneDrive.Mappers
{
    internal class ODataResponse<T>
    {

        #region Properties

        [JsonProperty("@odata.context")]
        public string Context { get; set; }

        [JsonProperty("@odata.nextLink")]
        public string NextLink { get; set; }

        [JsonProperty("value")]
        public T Value { get; set; }

        #endregion Properties
    }
}
