using System;
using System.Configuration;

namespace Jalnovel.WPF.Security.Core
{
    /// <summary>
    /// Specifies the parameters required for authentication
    /// </summary>
    public static class IdentityConstants
    {
        /// <summary>
        /// Specifies the base address for identity service
        /// </summary>
        static public string BaseAddress { get; } = System.Configuration.ConfigurationManager.AppSettings["JalnovelIdentityServerBaseUrl"];

        /// <summary>
        /// Specifies the authentication authorize endpoint
        /// </summary>
        static public string AuthorizeEndpoint { get; } = $"{IdentityConstants.BaseAddress}/connect/authorize";
        /// <summary>
        /// Specifies the logout endpoint
        /// </summary>
        static public string LogoutEndpoint { get; } = $"{IdentityConstants.BaseAddress}/connect/endsession";
        /// <summary>
        /// Specifies the token endpoint
        /// </summary>
        static public string TokenEndpoint { get; } = $"{IdentityConstants.BaseAddress}/connect/token";
        /// <summary>
        /// Specifies the user information endpoint
        /// </summary>
        static public string UserInfoEndpoint { get; } = $"{IdentityConstants.BaseAddress}/connect/userinfo";
        /// <summary>
        /// Specifies the identity token validation endpoint
        /// </summary>
        static public string IdentityTokenValidationEndpoint { get; } = $"{IdentityConstants.BaseAddress}/connect/identitytokenvalidation";
        /// <summary>
        /// Specifies the token revocation endpoint
        /// </summary>
        static public string TokenRevocationEndpoint { get; } = $"{IdentityConstants.BaseAddress}/connect/revocation";
        /// <summary>
        /// Specifies the WEB API endpoint
        /// </summary>
        static public string JalnovelWebApi { get; } = System.Configuration.ConfigurationManager.AppSettings["JalnovelApiUrl"];
        /// <summary>
        /// Specifies the callback uri
        /// </summary>
        static public string CallbackUri { get; } = "http://oob/localhost/wpfclient";
        /// <summary>
        /// Specifies the client id
        /// </summary>
        static public string JalnovelRfidCardWriterClientId { get; } = "YOUR_CLIENT_ID";
        /// <summary>
        /// Specifies the client secret
        /// </summary>
        static public string JalnovelRfidCardWriterClientSecret { get; } = "YOUR_CLIENT_SECRET";
        /// <summary>
        /// Specifies the token expiration check minutes
        /// </summary>
        static public int TokenExpirationCheckMinutes { get; } = Convert.ToInt32(ConfigurationManager.AppSettings["TokenExpirationCheckMinutes"]);
    }
}
