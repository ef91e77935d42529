/*
 * Rebuilds a T from a stream that starts with a "~~descriptor~~" line followed by marshalled JSON.
 * The descriptor is read off first, the pipeline factory supplies the marshaller it names, that
 * marshaller decodes the remaining bytes, and Json.NET deserializes the text, resolving embedded
 * type names only through the shared per-T binder. All of it runs synchronously on the caller's
 * thread.
 */
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Web.Utilities;
using Brabefen.Cloud.Marshalling;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Threading;

namespace Brabefen.Cloud.Messaging.Marshalling
{
    /// <summary/>
    public class DefaultFromStreamMapper<T>
         : IMapper<Stream, T>
    {
        private IMarshallingPipelineFactory _marshallingFactory;

        // One binder per closed T, for the type names that the sender writes (TypeNameHandling.Auto): payload types only.
        private static readonly KnownTypeBinder Binder = new KnownTypeBinder(typeof(T).Assembly, false, "message payload");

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
            // Leaves source positioned just past the header; a stream without one is rewound to 0
            // and an empty descriptor goes to the factory.
            var marshallingType = source.ConsumeMarshallingDescriptor();
            var marshaller = _marshallingFactory.GetPipeline(marshallingType);

            // The rest is copied into memory and rewound so the marshaller reads it from its
            // start.
            using (MemoryStream input = new MemoryStream())
            {
                source.CopyTo(input);
                input.Position = 0;
                source = marshaller.ReadAsync(input, CancellationToken.None).ConfigureAwait(false).GetAwaiter().GetResult();
                var reader = new StreamReader(source);
                // TypeNameHandling.Auto honours "$type" entries the sender wrote.
                var model = JsonConvert.DeserializeObject<T>(reader.ReadToEnd(), new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto, SerializationBinder = Binder }); 
                reader.Close();
                return model;
            }
        }
    }
}
