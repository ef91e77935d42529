using System.Collections.Generic;
using System.Linq;
using Brabefen.Cloud.Client.Interfaces;
using Newtonsoft.Json;

namespace Brabefen.Cloud.Client
{
    public class QueryResult<T>
    {
        /// <summary>
        /// The values returned from the query.  We use a custom reader on the client so we can handle versioning in a generic way.
        /// </summary>
        [JsonProperty("value")]
        public IEnumerable<T> Entries { get; set; }

        /// <summary>
        /// The total number of matches of the query.  If the count is not requested via the "IncludeTotalCount" 
        /// property in the request the value will be null.
        /// </summary>
        [JsonProperty("@odata.count")]
        public int? TotalCount { get; set; }
    }
}
