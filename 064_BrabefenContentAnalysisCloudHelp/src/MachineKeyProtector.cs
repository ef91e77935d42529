/*
 * Turns objects and strings into machine-key protected text and back, serializing objects to JSON
 * with Json.NET before protecting them. The WithSettings pair writes and reads embedded type
 * names, while the plain pair uses default settings. Object decryption goes through DecryptText.
 */
using Brabefen.Cloud.Core.Server.Utilities;
using Newtonsoft.Json;

namespace Brabefen.ContentAnalysis.CloudHelper
{
    public static class MachineKeyProtector
    {
        public static string EncryptObject<T>(T unprotectedObject)
        {
            return MachineKeyStringProtector.Protect(JsonConvert.SerializeObject(unprotectedObject));
        }

        public static string EncryptObjectWithSettings<T>(T unprotectedObject)
        {
            // TypeNameHandling.All writes a $type property for the objects, so derived types
            // deserialize as their runtime type.
            JsonSerializerSettings serializeoption = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.All };
            return MachineKeyStringProtector.Protect(JsonConvert.SerializeObject(unprotectedObject, serializeoption));
        }

        public static T DecryptObject<T>(string protectedSerializeObject)
        {
            return JsonConvert.DeserializeObject<T>(DecryptText(protectedSerializeObject));
        }

        public static T DecryptObjectWithSettings<T>(string protectedSerializeObject)
        {
            JsonSerializerSettings serializeoption = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.All };
            return JsonConvert.DeserializeObject<T>(DecryptText(protectedSerializeObject), serializeoption);
        }

        public static string DecryptText(string protectedText)
        {
            // Null or empty input is returned unchanged instead of being passed to Unprotect.
            // EncryptText does the same, so an empty string round-trips as itself.
            if (!string.IsNullOrEmpty(protectedText))
                return MachineKeyStringProtector.Unprotect(protectedText);
            return protectedText;
        }

        public static string EncryptText(string unprotectedText)
        {
            if (!string.IsNullOrEmpty(unprotectedText))
                return MachineKeyStringProtector.Protect(unprotectedText);
            return unprotectedText;
        }
    }
}
