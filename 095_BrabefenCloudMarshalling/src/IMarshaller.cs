/*
 * Declares an asynchronous stream-to-stream transform with read and write directions, identified
 * by a descriptor string.
 */
using System.IO;
using System.Threading.Tasks;
using System.Threading;

namespace Brabefen.Cloud.Marshalling {
    public interface IMarshaller {
        string Descriptor {
            get;
        }
        Task<Stream> ReadAsync(Stream content, CancellationToken token);
        Task<Stream> WriteAsync(Stream content, CancellationToken token);
    }
}
