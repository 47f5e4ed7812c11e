/*
 * Exercises CardReaderContext and CardReaderTransaction against the StandIn reader. Each test sets
 * the reader and card state as key=value lines with StandIn.PutOnReader, then opens a context on
 * it, and StandIn.Read shows the card's blocks afterwards. Blocks are given as 32 hex digits, the
 * 16 bytes of one Mifare block. FailingContext replaces the context to test what a transaction
 * does when its setup throws.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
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
        /// <summary>
        /// A context whose setup fails, as when the reader goes while the transaction starts.
        /// </summary>
        private class FailingContext : ICardReaderContext
        {
            public event EventHandler CardChanged { add { } remove { } }

            public bool ContextEstablished => true;

            public bool NotifyCardChanges { get; set; } = true;

            public bool ReaderDetected => true;

            public string ReaderName => StandIn.Reader5x21;

            public bool Cleared { get; private set; }

            public ScardTransmitResult ReadUID() => new ScardTransmitResult(0);

            public void ClearContext() => this.Cleared = true;

            /// <summary>
            /// Setup throws before any card is read. The test then checks only the end state:
            /// notifications on, as they started, and ClearContext called.
            /// </summary>
            public void SetupContextAndReadCard(bool mifareEmulationRequired = false) => throw new ApplicationException("Reader gone");
        }

        private static void PutBlankCard()
        {
            StandIn.PutOnReader("reader=" + StandIn.Reader5x21, "card=mifare1k", "uid=04A1B2C3", "atr=01");
        }

        /// <summary>
        /// Lays a mifare1k card with the given extra block lines on the reader and returns the type
        /// found while the transaction started. The transaction is disposed on return.
        /// </summary>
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
            // A card with no blocks given reads as Blank.
            Assert.Equal(CardTypeName.Blank, DetectType());
            // Sector 5 opens with the Jalnovel key A, and block 20 holds type byte 1.
            Assert.Equal(CardTypeName.Jalnovel, DetectType("block20=00000000000000000000000000000001", "block23=111111111111FF078069222222222222"));
            // Here block 23 carries a different key A, so sector 5 does not open with the Jalnovel
            // key and the card counts as Other rather than Blank.
            Assert.Equal(CardTypeName.Other, DetectType("block23=ABCDEFABCDEFFF078069ABCDEFABCDEF"));
        }

        [Fact]
        public void WritesABlockAndReadsItBack()
        {
            PutBlankCard();
            var context = new CardReaderContext(false);
            using (new CardReaderTransaction(context))
            {
                Assert.Equal("04A1B2C3", context.CardUID);
                Assert.True(context.GetCardStatus().IsSuccess);
                var data = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16 };

                // The last argument picks the key. With 0 the write and read succeed on this blank
                // card, while 1 fails as the comment below explains.
                Assert.True(context.WriteBlock(8, data, 0).IsSuccess);
                var read = context.ReadBlock(8, 0);

                Assert.True(read.IsSuccess);
                // Only the first 16 bytes of Data, one block, are compared.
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
                // With card=none the transaction still opens and reports NoCard; only the block
                // read throws.
                Assert.Equal(CardTypeName.NoCard, context.CardType);
                var exception = Assert.Throws<ApplicationException>(() => context.ReadBlock(4, 0));
                Assert.Equal("No card detected", exception.Message);
            }
        }
    
        [Fact]
        public void ATransactionThatCannotStartIsUndone()
        {
            var context = new FailingContext();

            // The constructor throws the setup exception itself, so no transaction object comes
            // back to dispose, and it has to undo its own changes before throwing.
            Assert.Throws<ApplicationException>(() => new CardReaderTransaction(context));

            Assert.True(context.NotifyCardChanges);
            Assert.True(context.Cleared);
        }

        [Fact]
        public void CheckingTheCardAgainKeepsOneConnection()
        {
            PutBlankCard();
            var context = new CardReaderContext(false);

            // The stand-in, as pcsc-lite, holds at most 16 connections on a context.
            for (var i = 0; i < 20; i++)
            {
                // Twenty checks exceed that limit, so the test passes only if repeated checks keep
                // to one connection instead of opening a new one each time.
                context.DetectCard();
            }

            Assert.True(context.CardDetected);
            context.Dispose();
        }

        [Fact]
        public void ACardTakenOffBeforeAModeSwitchEndsItWithAnError()
        {
            PutBlankCard();
            var context = new CardReaderContext(false);
            // The card goes after the context is built but before the mode switch, which then has
            // to end with an error.
            StandIn.PutOnReader("reader=" + StandIn.Reader5x21, "card=none");

            var modeSwitch = Task.Run(() => context.ReaderMode = ReaderModeName.Default);

            // WaitOne bounds the wait at 15 seconds, so a switch that hangs fails the test instead
            // of blocking it. The task must also end faulted.
            Assert.True(((IAsyncResult)modeSwitch).AsyncWaitHandle.WaitOne(15000));
            Assert.True(modeSwitch.IsFaulted);
            Assert.False(context.CardDetected);
        }

        [Fact]
        public void DisposingStopsTheStatusTask()
        {
            PutBlankCard();
            // Unlike the other tests, this context is built without the false argument, and it is
            // this context's status task that the test stops.
            var context = new CardReaderContext();
            var changes = 0;
            context.CardChanged += (sender, e) => Interlocked.Increment(ref changes);

            context.Dispose();
            // The handler may run on the status task's thread, hence Interlocked and Volatile. Any
            // change in the second after Dispose means the task kept running.
            var changesAtDispose = Volatile.Read(ref changes);
            Thread.Sleep(1000);

            Assert.Equal(changesAtDispose, Volatile.Read(ref changes));
        }
    }
}
