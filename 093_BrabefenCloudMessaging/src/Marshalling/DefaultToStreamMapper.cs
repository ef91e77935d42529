/*
 * Serializes a T into a stream laid out as a "~~descriptor~~" header naming the injected
 * marshaller, then compact JSON. The whole stream is passed through that marshaller and returned
 * rewound.
 */
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Marshalling;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace Brabefen.Cloud.Messaging.Marshalling
{
    /// <summary/>
    public class DefaultToStreamMapper<T>
         : IMapper<T, Stream>
    {
        private IMarshaller _marshaller;

        /// <summary/>
		public DefaultToStreamMapper(IMarshaller marshaller)
        {
            _marshaller = marshaller;
        }

        /// <summary/>
		public virtual Stream MapFrom(T instance)
        {
            return this.MapFrom(instance, null);
        }

        /// <summary/>
		public virtual Stream MapFrom(T instance, Func<Stream> creator)
        {
            var result = creator == null
                ? new MemoryStream()
                : creator();

            // Must come first: the header write throws InvalidDataException unless the stream is
            // at position 0, so a creator has to supply a stream at its origin.
            result.WriteMarshallingDescriptor(_marshaller.Descriptor);
            string json = null;

            // A null instance yields a stream holding only the header.
            if (instance != null)
            {
                json = JsonConvert.SerializeObject(instance, new JsonSerializerSettings() { TypeNameHandling = TypeNameHandling.Auto, Formatting = Formatting.None });

                // UTF-8 without a byte order mark, and leaveOpen true keeps result usable after
                // Close flushes the JSON into it.
                using (var streamWriter = new StreamWriter(result, new UTF8Encoding(false), 512, true))
                {
                    streamWriter.Write(json);
                    streamWriter.Close();
                }
            }
            
            // The marshaller gets the stream from the start, header included.
            result.Seek(0, SeekOrigin.Begin);
            result = _marshaller.WriteAsync(result, CancellationToken.None).ConfigureAwait(false).GetAwaiter().GetResult();
            // Rewound so the caller reads from the first byte.
            result.Seek(0, SeekOrigin.Begin);
            
            return result;
        }
    }
}
