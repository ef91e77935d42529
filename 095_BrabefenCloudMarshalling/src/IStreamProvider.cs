/*
 * Declares an asynchronous, cancellable source that yields a stream on request.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Brabefen.Cloud.Marshalling {
    public interface IStreamProvider {
        Task<Stream> GetStreamAsync(CancellationToken token);
    }
}
