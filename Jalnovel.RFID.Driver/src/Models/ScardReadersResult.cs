using System.Collections.Generic;

namespace Jalnovel.RFID.Driver.Models
{
    /// <summary>
    /// The outcome of listing the readers.
    /// </summary>
    public class ScardReadersResult
    {
        public uint StatusCode { get; set; }

        public bool IsSuccess { get; set; }

        public List<string> ReaderNames { get; set; }
    }
}
