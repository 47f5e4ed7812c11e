using System;
using System.Linq;
using Jalnovel.RFID.Driver;
using Jalnovel.RFID.Driver.Models;
using Xunit;

namespace Jalnovel.Tests
{
    /// <summary>
    /// Mifare card work through CardReaderTransaction over CardReaderContext, on stand-in cards.
    /// </summary>
    public class CardReaderTests
    {
        private static CardTypeName DetectType(params string[] blocks)
        {
            var lines = new[] { "reader=" + StandIn.Reader5x21, "card=mifare1k", "uid=04A1B2C3", "atr=01" };
            StandIn.PutOnReader(lines.Concat(blocks).ToArray());
            var context = new CardReaderContext(false);
            using (new CardReaderTransaction(context))
            {
                return context.CardType;
            }
        }

        [Fact]
        public void DetectsBlankJalnovelAndOtherCards()
        {
            Assert.Equal(CardTypeName.Blank, DetectType());
            // Sector 5 opens with the Jalnovel key A, and block 20 holds type byte 1.
            Assert.Equal(CardTypeName.Jalnovel, DetectType("block20=00000000000000000000000000000001", "block23=111111111111FF078069222222222222"));
            Assert.Equal(CardTypeName.Other, DetectType("block23=ABCDEFABCDEFFF078069ABCDEFABCDEF"));
        }

        [Fact]
        public void WritesABlockAndReadsItBack()
        {
            StandIn.PutOnReader("reader=" + StandIn.Reader5x21, "card=mifare1k", "uid=04A1B2C3", "atr=01");
            var context = new CardReaderContext(false);
            using (new CardReaderTransaction(context))
            {
                Assert.Equal("04A1B2C3", context.CardUID);
                Assert.True(context.GetCardStatus().IsSuccess);
                var data = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16 };

                Assert.True(context.WriteBlock(8, data, 0).IsSuccess);
                var read = context.ReadBlock(8, 0);

                Assert.True(read.IsSuccess);
                Assert.Equal(data, new ArraySegment<byte>(read.Data, 0, 16));
                // Block 8 is not opened by the Jalnovel key A, which the card does not carry.
                Assert.False(context.ReadBlock(8, 1).IsSuccess);
            }

            Assert.Contains("block8=0102030405060708090A0B0C0D0E0F10", StandIn.Read());
        }

        [Fact]
        public void ReadingWithNoCardThrows()
        {
            StandIn.PutOnReader("reader=" + StandIn.Reader5x21, "card=none");
            var context = new CardReaderContext(false);
            using (new CardReaderTransaction(context))
            {
                Assert.Equal(CardTypeName.NoCard, context.CardType);
                var exception = Assert.Throws<ApplicationException>(() => context.ReadBlock(4, 0));
                Assert.Equal("No card detected", exception.Message);
            }
        }
    }
}
