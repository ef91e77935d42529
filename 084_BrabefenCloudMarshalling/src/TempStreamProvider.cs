/*
 * Supplies a new TempStream constructed with 1024 * 1024 * 4 for each request, completing
 * synchronously and ignoring the token.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Brabefen.Cloud.Streams;

namespace Brabefen.Cloud.Marshalling
{
    public class TempStreamProvider : IStreamProvider
    {
        public Task<Stream> GetStreamAsync(CancellationToken token)
        {
            return Task.FromResult((Stream)(new TempStream(1024 * 1024 * 4)));
        }
    }
}
