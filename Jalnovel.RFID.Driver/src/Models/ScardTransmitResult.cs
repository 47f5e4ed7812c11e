namespace Jalnovel.RFID.Driver.Models
{
    /// <summary>
    /// The outcome of a card command, with the reply bytes.
    /// </summary>
    public class ScardTransmitResult : ScardResult
    {
        public ScardTransmitResult()
        {
        }

        public ScardTransmitResult(uint statusCode) : base(statusCode)
        {
        }

        public ScardTransmitResult(uint statusCode, byte sw1, byte sw2) : base(statusCode, sw1, sw2)
        {
        }

        public byte[] Data { get; set; }
    }
}
