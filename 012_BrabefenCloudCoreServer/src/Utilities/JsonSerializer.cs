/*
 * Converts objects to and from indented JSON with Json.NET. The settings are rebuilt on every call
 * from the Unity container passed to the constructor.
 */
using Brabefen.Cloud.Core.Server.Interfaces;
using Microsoft.Practices.Unity;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Brabefen.Cloud.Core.Server.Utilities
{
	public class JsonSerializer : IJsonSerializer
	{
		//consume via the Unity container
		public JsonSerializer(IUnityContainer container)
		{
			_container = container;
		}

		private IUnityContainer _container;

		public T FromJson<T>(string json)
		{
			return JsonConvert.DeserializeObject<T>(json, GetJsonSerializationSettings (_container));
		}

		public string ToJson<T>(T o)
		{
			return JsonConvert.SerializeObject(o, GetJsonSerializationSettings(_container));
		}

		public static JsonSerializerSettings GetJsonSerializationSettings(IUnityContainer container)
		{
			var serializerSettings = new JsonSerializerSettings();
			serializerSettings.Formatting = Formatting.Indented;
			serializerSettings.Converters.Add(new VersionConverter());
			if(container != null)
				serializerSettings.ContractResolver = new UnityJsonContractResolver(container);

			return serializerSettings;
		}
	}
}
