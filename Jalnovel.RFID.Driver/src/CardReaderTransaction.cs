using System;

namespace Jalnovel.RFID.Driver
{
    /// <summary>
    /// Scopes one card operation: change events are muted and Mifare mode is on for the whole using
    /// block.
    /// </summary>
    public class CardReaderTransaction : IDisposable
    {
        private readonly ICardReaderContext _cardReaderContext;
        public CardReaderTransaction(ICardReaderContext cardReaderContext)
        {
            _cardReaderContext = cardReaderContext;
            // Muted before setup so the mode switch's card reset does not raise a change event to
            // listeners.
            _cardReaderContext.NotifyCardChanges = false;
            try
            {
                _cardReaderContext.SetupContextAndReadCard(true);
            }
            catch
            {
                // A transaction that is never made is never disposed, so it is undone here.
                Dispose();
                throw;
            }
        }
        public void Dispose()
        {
            // Restores default mode and drops the context; notifications come back even if
            // ClearContext throws.
            try
            {
                _cardReaderContext.ClearContext();
            }
            finally
            {
                _cardReaderContext.NotifyCardChanges = true;
            }
        }
    }
}
