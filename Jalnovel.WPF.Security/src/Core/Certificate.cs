using System.Diagnostics;
using System.Net;

namespace Jalnovel.WPF.Security.Core
{
    /// <summary>
    /// Specifies the certificate for identity
    /// </summary>
    public static class Certificate
    {
        /// <summary>
        /// Disables the server certificate validation
        /// </summary>
        [Conditional("DEBUG")]
        public static void DisableServerCertificateValidation()
        {
            // Process-wide: accepts every server certificate until exit; calls compile away unless
            // the calling code defines DEBUG.
            ServicePointManager.ServerCertificateValidationCallback += (sender, cert, chain, policy) => true;
        }
    }
}
