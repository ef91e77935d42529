using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Brabefen.Cloud.Core.Server.Utilities
{
    public static class Cloud
    {
        /// <summary>The value of the first property named <paramref name="key"/> in the JSON object a text (such as a
        /// platform's error message) carries; null when the text holds no JSON object or no such property.</summary>
        public static string JsonPeek(string key, string text)
        {
            var start = text?.IndexOf('{') ?? -1;
            if (start < 0)
                return null;
            try
            {
                var token = JToken.Parse(text.Substring(start, text.LastIndexOf('}') - start + 1));
                var found = token.SelectTokens("..*").OfType<JProperty>().Concat(token.Children<JProperty>())
                    .FirstOrDefault(p => p.Name == key);
                return found == null ? null : found.Value.Type == JTokenType.String ? (string)found.Value : found.Value.ToString(Formatting.None);
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}
