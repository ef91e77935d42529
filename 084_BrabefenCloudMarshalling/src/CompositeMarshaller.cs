/*
 * Chains several marshallers into one. A write passes the stream through each marshaller in the
 * order given, and a read passes it through the same marshallers in reverse, so a read undoes the
 * layers a write applied. Each step's output stream is rewound to the start and becomes the next
 * step's input, and intermediate streams are disposed once they are replaced.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Brabefen.Cloud.Marshalling
{
    public class CompositeMarshaller : IMarshaller
    {
        private readonly List<IMarshaller> _readers = new List<IMarshaller>();
        private readonly List<IMarshaller> _writers = new List<IMarshaller>();

        /// <summary>
        /// Copies the given order into the write list, then reverses the caller's array in place to
        /// get the read order; with (a, b, c), writes run a, b, c and reads run c, b, a.
        /// </summary>
        public CompositeMarshaller(params IMarshaller[] marshallersInWriteOrder)
        {
            _writers.AddRange(marshallersInWriteOrder);
            Array.Reverse(marshallersInWriteOrder);
            _readers.AddRange(marshallersInWriteOrder);
        }

        public async Task<Stream> ReadAsync(Stream content, CancellationToken token)
        {
            if (content == null)
            {
                throw new ArgumentNullException("content");
            }

            var toPass = content;
            foreach (var reader in _readers)
            {
                var read = await reader.ReadAsync(toPass, token).ConfigureAwait(false);
                // The caller's stream is never disposed here, and neither is a stream that a
                // marshaller returns unchanged; only intermediate results that have been
                // superseded are closed.
                if (read != toPass && toPass != content)
                {
                    toPass.Close();
                    toPass.Dispose();
                }
                toPass = read;
                toPass.Seek(0, SeekOrigin.Begin);
            }

            return toPass;
        }

        public async Task<Stream> WriteAsync(Stream content, CancellationToken token)
        {
            if (content == null)
            {
                throw new ArgumentNullException("content");
            }

            var toPass = content;
            foreach (var writer in _writers)
            {
                var written = await writer.WriteAsync(toPass, token).ConfigureAwait(false);
                if (written != toPass && toPass != content)
                {
                    toPass.Close();
                    toPass.Dispose();
                }
                toPass = written;
                toPass.Seek(0, SeekOrigin.Begin);
            }

            return toPass;
        }

        public string Descriptor
        {
            get
            {
                // The descriptors are joined with ';' in write order, which is the same separator
                // the pipeline factory splits on.
                var ret = _writers.Select(w => w.Descriptor).ToArray();
                return String.Join(";", ret);
            }
        }
    }
}
