namespace Jalnovel.RFID.Driver.Models
{
    /// <summary>
    /// Card kinds told apart by DetectCardType. Jalnovel and Mifare4k carry the type byte values
    /// of block 20 (1 and 2), which are cast straight to this enum.
    /// </summary>
    public enum CardTypeName : byte
    {
        NoCard = 0,
        Jalnovel = 1,
        Mifare4k = 2,
        Blank = 3,
        CSCS = 4,
        CSCSID = 5,
        Iso15693 = 6,
        MifareGenuineID = 7,
        Other = 8,
    }
}
