namespace Jalnovel.RFID.Driver
{
    /// <summary>
    /// A reader context for Mifare cards, as CardReaderTransaction uses it.
    /// </summary>
    public interface ICardReaderContext : IReaderContext
    {
        void ClearContext();

        void SetupContextAndReadCard(bool mifareEmulationRequired = false);
    }
}
