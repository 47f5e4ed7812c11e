using System;
using System.Collections.Generic;

namespace Jalnovel.WPF.Security.Models
{
    /// <summary>
    /// The model representation of user's access token
    /// </summary>
    public class UserAccessToken
    {
        /// <summary>
        /// Gets/ sets the authorization methods
        /// </summary>
        public string[] AuthorizationMethod { get; set; }
        /// <summary>
        /// Gets/ sets the audience
        /// </summary>
        public string Audience { get; set; }
        /// <summary>
        /// Gets/ sets the issued date
        /// </summary>
        public DateTime Issued { get; set; }
        /// <summary>
        /// Gets/ sets the client Id
        /// </summary>
        public string ClientId { get; set; }
        /// <summary>
        /// Gets/ sets the token expiry date
        /// </summary>
        public DateTime Expires { get; set; }
        /// <summary>
        /// Gets/ sets identity provider
        /// </summary>
        public string IDProvider { get; set; }
        /// <summary>
        /// Gets/ sets the issuer
        /// </summary>
        public string Issuer { get; set; }
        /// <summary>
        /// Gets/ sets the not before date
        /// </summary>
        public DateTime NotBefore { get; set; }
        /// <summary>
        /// Gets/ sets the authorization scope
        /// </summary>
        public List<string> Scope { get; set; }
        /// <summary>
        /// Gets/ sets the user identification
        /// </summary>
        public string Subject { get; set; }
    }
}
