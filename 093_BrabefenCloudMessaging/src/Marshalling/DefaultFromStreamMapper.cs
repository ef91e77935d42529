using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Marshalling;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace Brabefen.Cloud.Messaging.Marshalling
{
    /// <summary/>
    public class DefaultFromStreamMapper<T>
         : IMapper<Stream, T>
    {
        private IMarshallingPipelineFactory _marshallingFactory;

        // One binder per closed T: the base binder caches resolved types, and the payload check still runs on each bind.
        private static readonly PayloadTypeBinder Binder = new PayloadTypeBinder();

        /// <summary/>
		public DefaultFromStreamMapper(IMarshallingPipelineFactory marshallingFactory)
        {
            _marshallingFactory = marshallingFactory;
        }

        /// <summary/>
		public virtual T MapFrom(Stream instance)
        {
            return this.MapFrom(instance, null);
        }

        /// <summary/>
		public virtual T MapFrom(Stream source, Func<T> creator)
        {
            var marshallingType = source.ConsumeMarshallingDescriptor();
            var marshaller = _marshallingFactory.GetPipeline(marshallingType);

            using (MemoryStream input = new MemoryStream())
            {
                source.CopyTo(input);
                input.Position = 0;
                source = marshaller.ReadAsync(input, CancellationToken.None).ConfigureAwait(false).GetAwaiter().GetResult();
                var reader = new StreamReader(source);
                var model = JsonConvert.DeserializeObject<T>(reader.ReadToEnd(), new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto, SerializationBinder = Binder }); 
                reader.Close();
                return model;
            }
        }

        /// <summary>
        /// Binds the type names that the sender writes (TypeNameHandling.Auto) to payload types only: types of the
        /// payload's assembly or of a Brabefen assembly, System value types and strings, and arrays and generic
        /// collections of those.
        /// </summary>
        private class PayloadTypeBinder : DefaultSerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                var type = base.BindToType(assemblyName, typeName);
                if (!IsPayloadType(type))
                {
                    throw new JsonSerializationException(string.Format("Type {0} is not a message payload type.", type.FullName));
                }
                return type;
            }

            private static bool IsPayloadType(Type type)
            {
                if (type.IsArray)
                {
                    return IsPayloadType(type.GetElementType());
                }
                if (type.IsGenericType && !type.IsGenericTypeDefinition)
                {
                    var definition = type.GetGenericTypeDefinition();
                    return (definition.Namespace == "System.Collections.Generic" || definition.Namespace == "System.Collections.ObjectModel"
                            || definition == typeof(Nullable<>) || IsPayloadType(definition))
                        && type.GetGenericArguments().All(IsPayloadType);
                }
                return type == typeof(string)
                    || (type.IsValueType && type.Namespace == "System")
                    || type.Assembly == typeof(T).Assembly
                    || type.Assembly.GetName().Name.StartsWith("Brabefen", StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
