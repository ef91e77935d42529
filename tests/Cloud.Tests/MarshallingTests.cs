using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Brabefen.Cloud.Marshalling;
using Xunit;

namespace Cloud.Tests
{
    public class MarshallingTests
    {
        // Writing appends its descriptor letter; reading checks and strips the last letter.
        class LetterMarshaller : IMarshaller
        {
            public LetterMarshaller(string d) { Descriptor = d; }
            public string Descriptor { get; }
            public Task<Stream> WriteAsync(Stream content, CancellationToken token)
            {
                var bytes = new BinaryReader(content).ReadBytes((int)content.Length).Concat(new[] { (byte)Descriptor[0] }).ToArray();
                return Task.FromResult<Stream>(new MemoryStream(bytes));
            }
            public Task<Stream> ReadAsync(Stream content, CancellationToken token)
            {
                var bytes = new BinaryReader(content).ReadBytes((int)content.Length);
                Assert.Equal((byte)Descriptor[0], bytes.Last());
                return Task.FromResult<Stream>(new MemoryStream(bytes, 0, bytes.Length - 1));
            }
        }

        [Fact]
        public void GetPipeline_composite_writes_in_order_and_reads_in_reverse()
        {
            var factory = new MarshallingPipelineFactory(new MarshallingCatalog(new LetterMarshaller("a"), new LetterMarshaller("b")));
            var pipeline = factory.GetPipeline("a;b");
            Assert.Equal("a;b", pipeline.Descriptor);

            var written = pipeline.WriteAsync(new MemoryStream(new byte[] { (byte)'x' }), CancellationToken.None).Result;
            Assert.Equal("xab", new StreamReader(written).ReadToEnd());
            written.Position = 0;
            var read = pipeline.ReadAsync(written, CancellationToken.None).Result;
            Assert.Equal("x", new StreamReader(read).ReadToEnd());

            Assert.Throws<MarshallerNotFoundException>(() => factory.GetPipeline("a;zip"));
        }
    }
}
