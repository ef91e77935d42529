/*
 * Supplies a new empty in-memory stream for each request, completing synchronously and ignoring
 * the token.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Brabefen.Cloud.Marshalling
{
    public class MemoryStreamProvider : IStreamProvider
    {
        public Task<Stream> GetStreamAsync(CancellationToken token)
        {
            return Task.FromResult((Stream)(new MemoryStream()));
        }
    }
}
