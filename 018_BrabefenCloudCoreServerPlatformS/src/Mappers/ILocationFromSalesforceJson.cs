using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Server.Storage;
using Brabefen.Cloud.Core.Server.Utilities;

namespace Brabefen.Cloud.Core.Server.Platform.Salesforce.Mappers
{
    /// <summary>Maps one Salesforce answer to a location: the first record of a SOQL query, the id of a created
    /// record (an uploaded file), or the org limits (the storage quota of the user "0").</summary>
    public class ILocationFromSalesforceJson : MapperBase<JsonString, ILocation>, IFromJson<ILocation>
    {
        private const long MB = 1024 * 1024;

        public ILocationFromSalesforceJson(ICoreServiceFactory factory) : base(factory)
        {
        }

        public override ILocation MapFrom(JsonString input, Func<ILocation> creator)
        {
            if (input == null || string.IsNullOrWhiteSpace(input.Value))
                return null;
            var json = JObject.Parse(input.Value);
            if (json["records"] is JArray records)
                return records.OfType<JObject>().Select(ILocationsFromSalesforceJson.MapRecord).FirstOrDefault(l => l != null);
            if (json["FileStorageMB"] is JObject storage)
            {
                long max = (long)storage["Max"] * MB, remaining = (long)storage["Remaining"] * MB;
                return new CloudUser
                {
                    Id = "0", TotalAllocation = max, RemainingAllocation = remaining, UsedAllocation = max - remaining,
                    Platform = PlatformType.Salesforce, ResourceType = PlatformResourceType.User,
                };
            }
            if (json["id"] != null)
                return new CloudFile { Id = (string)json["id"], Platform = PlatformType.Salesforce, ResourceType = PlatformResourceType.UnknownFile };
            return null;
        }
    }
}
