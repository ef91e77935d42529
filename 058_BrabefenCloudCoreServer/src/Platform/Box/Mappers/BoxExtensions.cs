using System.Collections.Generic;
using System.Linq;
using Box.V2.Models;
using Brabefen.Cloud.Core.Server.Storage;
using Newtonsoft.Json.Linq;

namespace Brabefen.Cloud.Core.Server.Platform.Box.Mappers
{
    internal static class BoxExtensions
    {
        /// <summary>The ids of the folders above an item, from the root down (its path collection).</summary>
        public static List<string> GetParentReference(this BoxItem item)
        {
            return item?.PathCollection?.Entries?.Select(f => f.Id).ToList() ?? new List<string>();
        }

        /// <summary>The total_count of a Box collection answer.</summary>
        public static int GetTotalCount(this JsonString json)
        {
            return (int?)JObject.Parse(json.ToString())["total_count"] ?? 0;
        }
    }
}
