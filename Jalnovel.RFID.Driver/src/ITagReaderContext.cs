using System;
using Jalnovel.RFID.Driver.Models;

namespace Jalnovel.RFID.Driver
{
    /// <summary>
    /// A reader context for the ISO 15693 tool tag: 28 blocks of 4 bytes.
    /// </summary>
    public interface ITagReaderContext : IReaderContext
    {
        /// <summary>
        /// Receives a line for each tag read and write.
        /// </summary>
        Action<string> Logger { get; set; }

        /// <summary>
        /// The tag's 112 bytes, read whenever a tag is detected; null without a tag.
        /// </summary>
        byte[] TagData { get; }

        bool TagDetected { get; }

        string TagUID { get; }

        /// <summary>
        /// Writes the bytes to the tag from block 0, then reads the tag back into TagData.
        /// </summary>
        ScardTransmitResult WriteTag(byte[] data);
    }
}
