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
            _cardReaderContext.SetupContextAndReadCard(true);
        }
        public void Dispose()
        {
            // Restores default mode and drops the context; notifications come back even if
            // ClearContext throws only when it completes, since an exception skips the next line.
            _cardReaderContext.ClearContext();
            _cardReaderContext.NotifyCardChanges = true;
        }
    }
}
