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
            StreamHelperProgressEvent last = null;
            var result = StreamHelper.CopyStreamDataAsync(this, src, trg, 70000, (s, e, d) => { last = e; return StreamHelperResultCodes.OK; }, CancellationToken.None).Result;
            Assert.Equal(StreamHelperResultCodes.OK, result.ResultCode);
            Assert.Equal(70000, trg.Length);
            Assert.Equal(70000, last.ReadBytesTotal);
            Assert.Equal(70000, last.TotalLength);
        }

        [Fact]
        public void CopyStreamDataAsync_stops_when_the_progress_callback_aborts()
        {
            var trg = new MemoryStream();
            var result = StreamHelper.CopyStreamDataAsync(this, new MemoryStream(new byte[100000]), trg, (s, e, d) => StreamHelperResultCodes.Aborted, CancellationToken.None).Result;
            Assert.Equal(StreamHelperResultCodes.Aborted, result.ResultCode);
            Assert.True(trg.Length < 100000);
        }

        [Fact]
        public void TempStream_stays_in_memory_up_to_its_threshold_then_spills_to_disk()
        {
            var data = new byte[20];
            for (int i = 0; i < data.Length; i++) data[i] = (byte)i;
            using (var ts = new TempStream(16))
            {
                ts.Write(data, 0, 10);
                Assert.Equal(TempStream.BackingStore.Memory, ts.Storage);
                ts.Write(data, 10, 10);
                Assert.Equal(TempStream.BackingStore.Disk, ts.Storage);
                ts.Seek(0, SeekOrigin.Begin);
                var back = new byte[20];
                Assert.Equal(20, ts.Read(back, 0, 20));
                Assert.Equal(data, back);
            }
        }
    }
}
