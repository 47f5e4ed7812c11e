using System;
using System.Linq;
using System.Threading;
using Jalnovel.RFID.Driver;
using Xunit;

namespace Jalnovel.Tests
{
    /// <summary>
    /// The tool tag reader on stand-in ISO 15693 tags.
    /// </summary>
    public class TagReaderTests
    {
        private static void PutTag(string uid)
        {
            StandIn.PutOnReader("reader=" + StandIn.Reader5x21, "card=iso15693", "uid=" + uid, "atr=14");
        }

        [Fact]
        public void WritesATagAndReadsItBack()
        {
            PutTag("E004010012345678");
            var data = Enumerable.Range(0, 112).Select(i => (byte)(i * 3)).ToArray();

            var result = new TagReaderContext().WriteTag(data);

            Assert.True(result.IsSuccess);
            var reader = new TagReaderContext();
            Assert.True(reader.TagDetected);
            Assert.Equal("E004010012345678", reader.TagUID);
            Assert.Equal(data, reader.TagData);
        }

        [Fact]
        public void WritingWithNoTagFails()
        {
            StandIn.PutOnReader("reader=" + StandIn.Reader5x21, "card=none");
            var reader = new TagReaderContext();

            var result = reader.WriteTag(new byte[112]);

            Assert.False(reader.TagDetected);
            Assert.Null(reader.TagData);
            Assert.False(result.IsSuccess);
        }

        [Fact]
        public void StatusFollowsTheTagOnTheReader()
        {
            StandIn.PutOnReader("reader=" + StandIn.Reader5x21, "card=none");
            var reader = new TagReaderContext();
            var changed = new AutoResetEvent(false);
            reader.CardChanged += (sender, e) => changed.Set();

            PutTag("E004010087654321");
            Assert.True(SpinWait.SpinUntil(() => changed.WaitOne(100) && reader.TagDetected, 10000));
            Assert.Equal("E004010087654321", reader.TagUID);
            Assert.Equal(112, reader.TagData.Length);

            StandIn.PutOnReader("reader=" + StandIn.Reader5x21, "card=none");
            Assert.True(SpinWait.SpinUntil(() => changed.WaitOne(100) && !reader.TagDetected, 10000));
            Assert.Null(reader.TagData);
        }
    }
}
