namespace Jalnovel.RFID.Driver.Models
{
    /// <summary>
    /// The reader's mode; the 5x21 is sent the value as its mode byte.
    /// </summary>
    public enum ReaderModeName : byte
    {
        Unknown = 0,
        Default = 1,
        Mifare = 2,
    }
}
