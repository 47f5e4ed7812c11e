namespace Jalnovel.RFID.Driver.Models
{
    /// <summary>
    /// The outcome of a PC/SC call: its status code and, for card commands, the card's status word.
    /// </summary>
    public class ScardResult
    {
        public ScardResult()
        {
        }

        /// <summary>
        /// Succeeds when the status code is 0.
        /// </summary>
        public ScardResult(uint statusCode)
        {
            this.StatusCode = statusCode;
            this.IsSuccess = statusCode == 0;
        }

        /// <summary>
        /// Succeeds when the status code is 0 and the card answered 90 00.
        /// </summary>
        public ScardResult(uint statusCode, byte sw1, byte sw2)
        {
            this.StatusCode = statusCode;
            this.SW1 = sw1;
            this.SW2 = sw2;
            this.IsSuccess = statusCode == 0 && sw1 == 0x90 && sw2 == 0x00;
        }

        public uint StatusCode { get; set; }

        public bool IsSuccess { get; set; }

        public byte SW1 { get; set; }

        public byte SW2 { get; set; }
    }
}
