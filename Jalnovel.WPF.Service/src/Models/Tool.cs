namespace Jalnovel.WPF.Service.Models
{
    /// <summary>
    /// A customer's tool, as the Web API lists it.
    /// </summary>
    public class Tool
    {
        public string CustomerToolId { get; set; }

        public string Name { get; set; }

        public string Manufacturer { get; set; }

        public string Model { get; set; }

        /// <summary>
        /// Vibration level in m/s².
        /// </summary>
        public double VibrationLevel { get; set; }

        public double? VibrationCorrectionFactor { get; set; }

        /// <summary>
        /// Sound pressure in dB(A).
        /// </summary>
        public double? SoundPressure { get; set; }

        /// <summary>
        /// Weight in grams.
        /// </summary>
        public int? Weight { get; set; }

        public string GroupName { get; set; }
    }
}
