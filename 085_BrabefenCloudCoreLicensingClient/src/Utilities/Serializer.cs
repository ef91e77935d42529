using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Brabefen.Cloud.Core.Licensing.Client.Utilities
{
  public static class Serializer
  {
    public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json, GetJsonSerializationSettings());

    public static string ToJson<T>(T o) => JsonConvert.SerializeObject(o, GetJsonSerializationSettings());

    public static JsonSerializerSettings GetJsonSerializationSettings() {
      return new JsonSerializerSettings
      {
        // Pretty-print the JSON to up the braces in the right places for readability
        Formatting = Formatting.Indented,
        // Need to make Version serializable so APIs match up with common.licensing
        Converters = { new VersionConverter() },
        // Resolve interfaces used in the models in the common.licensing package
        ContractResolver = new JsonContractResolver()
      };
    }
  }
}
