using System;

namespace Jalnovel.WPF.Security.Models
{
    /// <summary>
    /// The model representation of user's identity token
    /// </summary>
    public class UserIdentityToken
    {
        /// <summary>
        /// Gets/ sets the nonce
        /// </summary>
        public string Nonce { get; set; }
        /// <summary>
        /// Gets/ sets the issued date
        /// </summary>
        public DateTime Issued { get; set; }
        /// <summary>
        /// Gets/ sets access token hash
        /// </summary>
        public string AtHash { get; set; }
        /// <summary>
        /// Gets/ sets c token hash
        /// </summary>
        public string CHash { get; set; }
        /// <summary>
        /// Gets/ sets the identification for the user
        /// </summary>
        public string Subject { get; set; }
        /// <summary>
        /// Gets/ sets the authorization method
        /// </summary>
        public string[] AuthorizationMethod { get; set; }
        /// <summary>
        /// Gets/ sets the id provider
        /// </summary>
        public string IDProvider { get; set; }
        /// <summary>
        /// Gets/ sets the username
        /// </summary>
        public string Username { get; set; }
        /// <summary>
        /// Gets/ sets the full name of the user
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets/ sets the id issuer information
        /// </summary>
        public string Issuer { get; set; }
        /// <summary>
        /// Gets/ sets the audience data
        /// </summary>
        public string Audience { get; set; }
        /// <summary>
        /// Gets/ sets the token expiry date
        /// </summary>
        public DateTime Expires { get; set; }
        /// <summary>
        /// Gets/ sets the starting date for the token validity
        /// </summary>
        public DateTime NotBefore { get; set; }
    }
}
