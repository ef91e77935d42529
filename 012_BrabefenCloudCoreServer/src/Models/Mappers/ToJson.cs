/*
 * Serializes an entity to JSON text with JavaScriptSerializer; JsonFileStorage writes this text to
 * disk and FromJson reads it back.
 */
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Core.Server.Storage;
using Newtonsoft.Json;
using System;
using System.Web.Script.Serialization;

namespace Brabefen.Cloud.Core.Server.Models.Mappers
{
    public class ToJson<T>
        : IToJson<T>
        where T : ITenantDataEntity, new()
    {
        readonly Server.Interfaces.ICoreServiceFactory _factory;

        public ToJson(Server.Interfaces.ICoreServiceFactory factory)
        {
            _factory = factory;
        }

        public JsonString MapFrom(T input)
        {
            // A null input yields an empty JsonString rather than serializer output.
            if ((Object)input == null)
            {
                return new JsonString();
            }

            var jss = new JavaScriptSerializer();
            return new JsonString(jss.Serialize(input));
        }
    }
}
