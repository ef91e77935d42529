/*
 * Compresses outgoing streams with GZip and decompresses incoming ones, each time into a fresh
 * stream requested from the injected provider. Both directions copy in 4096-byte chunks, pass the
 * cancellation token to the provider and the copy, and rewind the result so callers read it from
 * its start.
 */
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;

namespace Brabefen.Cloud.Marshalling.Compression
{
    /// <summary>
    /// A GZip implementation of an IMarshaller
    /// </summary>
    public class ZipMarshaller : IMarshaller
    {
        /// <summary>
        /// One new stream is requested from this provider per call, so no result stream is shared
        /// between calls.
        /// </summary>
        private readonly IStreamProvider _streamProvider;


        private const string DESCRIPTOR = "zip";
        private const int BUFFERSIZE = 4096;


        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="streamProvider">A stream provider</param>
        public ZipMarshaller(IStreamProvider streamProvider)
        {
            Guard.ArgumentNotNull(streamProvider, nameof(streamProvider));
            
            _streamProvider = streamProvider;
        }

        #region IMarshaller Members

        /// <summary>
        /// Implements IMarshaller.Descriptor
        /// </summary>
        public string Descriptor
        {
            get { return DESCRIPTOR; }
        }

        /// <summary>
        /// Implements IMarshaller.ReadAsync
        /// </summary>
        /// <param name="content">The stream</param>
        /// <param name="token">The cancellation token</param>
        public async Task<Stream> ReadAsync(Stream content, CancellationToken token)
        {
            Guard.ArgumentNotNull(content, nameof(content));

            var ret = await _streamProvider.GetStreamAsync(token).ConfigureAwait(false);

            // content stream is already a gzip, so we can just copy it out
            var current = content;
            // Without leaveOpen, disposing this GZipStream also disposes content, so the caller's
            // input stream is closed when this block ends.
            try
            {
                using (var zipStream = new GZipStream(current, CompressionMode.Decompress))
                {
                    await zipStream.CopyToAsync(ret, BUFFERSIZE, token).ConfigureAwait(false);
                }
            }
            catch
            {
                ret.Dispose();
                throw;
            }

            // Rewinds so the decompressed bytes read from position zero; the provider's stream
            // must therefore be seekable.
            ret.Seek(0, SeekOrigin.Begin);
            return ret;
        }

        /// <summary>
        /// Implements IMarshaller.WriteAsync
        /// </summary>
        /// <param name="content">The stream</param>
        /// <param name="token">The cancellation token</param>
        public async Task<Stream> WriteAsync(Stream content, CancellationToken token)
        {
            Guard.ArgumentNotNull(content, nameof(content));
            
            var ret = await _streamProvider.GetStreamAsync(token).ConfigureAwait(false);

            // leaveOpen is true so ret stays usable after zipStream is disposed; content is not
            // disposed here.
            using (var zipStream = new GZipStream(ret, CompressionLevel.Optimal, true))
            {
                await content.CopyToAsync(zipStream, BUFFERSIZE, token).ConfigureAwait(false);
            }

            // GZipStream writes its remaining compressed data and footer only when disposed, so
            // this rewind must come after the using block ends.
            ret.Seek(0, SeekOrigin.Begin);
            return ret;
        }
        #endregion
    }
}
