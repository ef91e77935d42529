/*
 * Rebuilds an entity from JSON text with JavaScriptSerializer; JsonFileStorage uses it both for
 * reads and for the results of writes.
 */
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Storage;
using System;
using System.Web.Script.Serialization;

namespace Brabefen.Cloud.Core.Server.Models.Mappers
{
    public class FromJson<T>
        : IFromJson<T>
        where T : ITenantDataEntity, new()
    {
        private Server.Interfaces.ICoreServiceFactory _factory;

        public FromJson(Server.Interfaces.ICoreServiceFactory factory)
        {
            _factory = factory;
        }

        public virtual T MapFrom(JsonString row)
        {
            return MapFrom(row, () => { return _factory.Resolve<T>(); });
        }

        public virtual T MapFrom(JsonString row, Func<T> creator)
        {
            T returnVal = creator.Invoke();

            // Null or blank JSON is not an error: the caller gets the freshly created instance,
            // which by default comes from the service factory.
            if (row == null || string.IsNullOrWhiteSpace(row.Value))
            {
                return returnVal;
            }

            var jss = new JavaScriptSerializer();
            // For non-blank input, the result is a new object the serializer builds from the text.
            return jss.Deserialize<T>(row.Value);
        }
    }
}
