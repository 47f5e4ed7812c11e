/*
 * Keeps a copy of the tool tag's 112 bytes in TagData. The copy is read at construction, after
 * each card change and after each write, so TagData shows the tag as last read. All card commands
 * go through Transmit on the card handle held by the ReaderContext base, and each tag read and
 * write reports a line to Logger. The constructor runs the base setup steps in order before the
 * first read.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Jalnovel.RFID.Driver.HID;
using Jalnovel.RFID.Driver.Models;

namespace Jalnovel.RFID.Driver
{
    /// <summary>
    /// Follows the ISO 15693 tool tag on the reader and reads and writes its 28 blocks of 4 bytes
    /// with the PC/SC READ BINARY and UPDATE BINARY commands.
    /// </summary>
    public class TagReaderContext : ReaderContext, ITagReaderContext
    {
        private const int BlockCount = 28;
        private const int BlockSize = 4;

        /// <summary>
        /// Detects context, reader and tag, reads the tag, and starts the background status task
        /// that raises CardChanged.
        /// </summary>
        public TagReaderContext()
        {
            EstablishContext();
            DetectReader();
            DetectCard();
            ReadUID();
            // A failed block read leaves TagData null, just as no tag does.
            TagData = CardDetected ? ReadTagData() : null;
            // CancellationToken.None means the status task is never stopped through its token.
            Task.Run(() => { CardStatusChecker(CancellationToken.None); });
        }

        public Action<string> Logger { get; set; }

        public byte[] TagData { get; private set; }

        public bool TagDetected => CardDetected;

        public string TagUID => CardUID;

        public ScardTransmitResult WriteTag(byte[] data)
        {
            ConfirmCardPresent();
            if (!CardDetected)
            {
                Log("Write tag: no tag detected");
                return new ScardTransmitResult(JalnovelGenericErrorCode);
            }

            var result = new ScardTransmitResult(JalnovelGenericErrorCode);
            // Blocks are written in order from 0. For 10 bytes, blocks 0, 1 and 2 are sent, and
            // block 2 holds bytes 8 and 9 followed by two zero bytes from the buffer's initial
            // values. With empty data no block is sent, and the generic error result is returned.
            for (var block = 0; block * BlockSize < data.Length; block++)
            {
                var sendBuffer = new byte[5 + BlockSize] { 0xFF, 0xD6, 0x00, (byte)block, BlockSize, 0, 0, 0, 0 };
                Array.Copy(data, block * BlockSize, sendBuffer, 5, Math.Min(BlockSize, data.Length - block * BlockSize));
                result = Transmit(sendBuffer);
                if (!result.IsSuccess)
                {
                    Log($"Write tag {CardUID}: block {block} failed, {TranslateErrorCode(result)}");
                    // Blocks written before the failing one stay on the tag, and TagData is not
                    // read again.
                    return result;
                }
            }

            Log($"Write tag {CardUID}: {data.Length} bytes written");
            TagData = ReadTagData();
            return result;
        }

        /// <summary>
        /// Reads the tag before listeners hear of the change, so they see its current data.
        /// </summary>
        protected override void OnCardChanged(EventArgs e)
        {
            TagData = CardDetected ? ReadTagData() : null;
            base.OnCardChanged(e);
        }

        /// <summary>
        /// Reads all blocks; null when a block cannot be read.
        /// </summary>
        private byte[] ReadTagData()
        {
            var tagData = new byte[BlockCount * BlockSize];
            for (var block = 0; block < BlockCount; block++)
            {
                // READ BINARY asks for one 4-byte block. The reply's first 4 bytes are the data,
                // and its last two bytes are the status word.
                var result = Transmit(new byte[] { 0xFF, 0xB0, 0x00, (byte)block, BlockSize });
                if (!result.IsSuccess)
                {
                    Log($"Read tag {CardUID}: block {block} failed, {TranslateErrorCode(result)}");
                    return null;
                }

                Array.Copy(result.Data, 0, tagData, block * BlockSize, BlockSize);
            }

            Log($"Read tag {CardUID}: {tagData.Length} bytes");
            return tagData;
        }

        private ScardTransmitResult Transmit(byte[] sendBuffer)
        {
            var sIoRequest = GetIoRequest();
            var rIoRequest = GetIoRequest();
            // rLength goes in as the buffer size and comes back as the reply length.
            var rBuffer = new byte[0xFF];
            var rLength = rBuffer.Length;
            var retCode = HIDApi.SCardTransmit(cardHandler, ref sIoRequest, sendBuffer, sendBuffer.Length, ref rIoRequest, rBuffer, ref rLength);
            // A reply shorter than 2 bytes has no status word, so it fails with the generic code
            // even when the call itself succeeded.
            if (retCode != 0 || rLength < 2)
            {
                return new ScardTransmitResult(retCode == 0 ? JalnovelGenericErrorCode : retCode);
            }

            // IsSuccess needs 90 00 here. Data is the whole 255-byte buffer, not trimmed to
            // rLength.
            return new ScardTransmitResult(retCode, rBuffer[rLength - 2], rBuffer[rLength - 1]) { Data = rBuffer };
        }

        private void Log(string message)
        {
            Logger?.Invoke(message);
        }
    }
}
