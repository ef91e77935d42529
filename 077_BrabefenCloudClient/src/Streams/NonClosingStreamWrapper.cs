using System.IO;

namespace Brabefen.Cloud.Client.Streams
{
    /// <summary>Passes every call to the wrapped stream except Close/Dispose, which leave it open.</summary>
    public class NonClosingStreamWrapper : Stream
    {
        public NonClosingStreamWrapper(Stream stream)
        {
            BaseStream = stream ?? throw new System.ArgumentNullException(nameof(stream));
        }

        public Stream BaseStream { get; private set; }

        public override bool CanRead => BaseStream.CanRead;
        public override bool CanSeek => BaseStream.CanSeek;
        public override bool CanWrite => BaseStream.CanWrite;
        public override long Length => BaseStream.Length;
        public override long Position { get => BaseStream.Position; set => BaseStream.Position = value; }
        public override void Flush() => BaseStream.Flush();
        public override int Read(byte[] buffer, int offset, int count) => BaseStream.Read(buffer, offset, count);
        public override long Seek(long offset, SeekOrigin origin) => BaseStream.Seek(offset, origin);
        public override void SetLength(long value) => BaseStream.SetLength(value);
        public override void Write(byte[] buffer, int offset, int count) => BaseStream.Write(buffer, offset, count);

        protected override void Dispose(bool disposing)
        {
            if (disposing && BaseStream.CanWrite) BaseStream.Flush();
        }
    }
}
