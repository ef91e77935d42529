using System.IO;
using System.Threading;
using Brabefen.Cloud.Streams;
using Xunit;

namespace Cloud.Tests
{
    public class StreamsTests
    {
        [Fact]
        public void CopyStreamDataAsync_stops_at_its_maximum_size()
        {
            var src = new MemoryStream(new byte[100000]);
            var trg = new MemoryStream();
            var result = StreamHelper.CopyStreamDataAsync(this, src, trg, 70000, null, CancellationToken.None).Result;
            Assert.Equal(StreamHelperResultCodes.OK, result.ResultCode);
            Assert.Equal(70000, trg.Length);
        }
    }
}
