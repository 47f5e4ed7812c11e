using System;
using Jalnovel.RFID.Driver.Models;

namespace Jalnovel.RFID.Driver
{
    /// <summary>
    /// A PC/SC context on the first OMNIKEY reader found, following the card on it.
    /// </summary>
    public interface IReaderContext
    {
        /// <summary>
        /// Raised by the status task after each wake while NotifyCardChanges is true.
        /// </summary>
        event EventHandler CardChanged;

        bool ContextEstablished { get; }

        bool NotifyCardChanges { get; set; }

        bool ReaderDetected { get; }

        string ReaderName { get; }

        ScardTransmitResult ReadUID();
    }
}
