using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;

namespace Brabefen.Cloud.Core.Web
{
    /// <summary>Stream content that can be sent more than once (a retried request): each send starts at the stream's
    /// position when the content was made; with leaveOpen the caller's stream outlives the content.</summary>
    public class ResilientStreamContent : HttpContent
    {
        private readonly Stream _stream;
        private readonly bool _leaveOpen;
        private readonly long _start;

        public ResilientStreamContent(Stream stream, bool leaveOpen)
        {
            Guard.ArgumentNotNull(stream, nameof(stream));
            _stream = stream;
            _leaveOpen = leaveOpen;
            _start = stream.CanSeek ? stream.Position : 0;
        }

        protected override Task SerializeToStreamAsync(Stream stream, TransportContext context)
        {
            if (_stream.CanSeek)
                _stream.Position = _start;
            return _stream.CopyToAsync(stream);
        }

        protected override bool TryComputeLength(out long length)
        {
            length = _stream.CanSeek ? _stream.Length - _start : 0;
            return _stream.CanSeek;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && !_leaveOpen)
                _stream.Dispose();
            base.Dispose(disposing);
        }
    }
}
