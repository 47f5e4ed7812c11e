/*
 * Holds the signed-in user's OAuth2/OpenID Connect tokens in static properties shared across the
 * application, and drives the hybrid login flow. GetIdentityRequestUrl builds the authorize URL
 * with this process's nonce and state. The authorize response is passed to AuthorizeAsync, which
 * checks both values, stores the returned tokens and redeems the code at the token endpoint.
 * RefreshUserAccessToken later trades the stored refresh token for new tokens. Each successful
 * token response goes through UpdateTokens, which decodes each JWT payload into typed claim
 * objects with local times.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Jalnovel.WPF.Security.Core;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Thinktecture.IdentityModel.Client;

namespace Jalnovel.WPF.Security.Models
{
    public static class Identity
    {
        /// <summary>
        /// The string properties hold raw JWTs, while UserAccessToken and UserIdToken hold their
        /// decoded claims; each decoded object is reassigned whenever its raw string is replaced.
        /// </summary>
        public static UserAccessToken UserAccessToken { get; set; }
        public static string AccessToken { get; set; } = string.Empty;
        public static UserIdentityToken UserIdToken { get; set; }
        public static string IdentityToken { get; set; } = string.Empty;
        public static string RefreshToken { get; set; } = string.Empty;
        public static string RefreshTokenCode { get; set; } = string.Empty;
        /// <summary>
        /// Counts only successful calls to RefreshUserAccessToken; redeeming the authorization code
        /// does not increment it.
        /// </summary>
        public static int TokenRefreshCount { get; set; } = 0;

        /// <summary>
        /// Set once when the class initializes, from the first ten hex characters of a new GUID, so
        /// every authorize URL built in the same run carries the same nonce and state, and only
        /// responses to those URLs pass AuthorizeAsync.
        /// </summary>
        private static string nonce = Guid.NewGuid().ToString("N").Substring(0, 10);
        private static string state = Guid.NewGuid().ToString("N").Substring(0, 10);

        public static async Task<bool> AuthorizeAsync(AuthorizeResponse response)
        {
            // The state is compared ordinally, so case matters; a mismatch returns false before
            // anything is stored.
            if (!string.Equals(response.State, state, StringComparison.Ordinal))
                return false;

            if (string.IsNullOrEmpty(response.IdentityToken))
                return false;

            // The nonce is read from the response's id token before any token is kept; a missing
            // token or a different nonce leaves all stored tokens unchanged.
            var receivedIdToken = GetIdToken(response.IdentityToken);
            if (receivedIdToken == null || !string.Equals(receivedIdToken.Nonce, nonce, StringComparison.Ordinal))
                return false;

            // AuthorizeAsync returns the outcome of redeeming this code, so the tokens taken from
            // the authorize response stay stored even when it returns false.
            RefreshTokenCode = response.Code;

            // Convert Token
            AccessToken = response.AccessToken;
            UserAccessToken = GetAccessToken();

            // Convert Id
            IdentityToken = response.IdentityToken;
            UserIdToken = GetIdToken();

            return await GetRefreshToken(RefreshTokenCode);
        }

        public static UserAccessToken GetAccessToken()
        {
            if (string.IsNullOrEmpty(AccessToken))
                return null;

            return GetAccessToken(AccessToken);
        }

        /// <summary>
        /// Decodes only the payload, the second dot-separated segment ("h.p.s" gives "p"), from
        /// base64url, then parses it as dynamic JSON. A token with fewer than two segments throws
        /// when indexing, as does a missing claim that is read without a null check. An amr given
        /// as a single string becomes a one-element array, while a JSON array is converted
        /// directly.
        /// </summary>
        public static UserAccessToken GetAccessToken(string accessToken)
        {
            string[] tokenParts = accessToken.Split('.');
            string base64payload = tokenParts[1];
            byte[] base64EncodedBytes = Base64Url.Decode(base64payload);

            dynamic claims = JsonConvert.DeserializeObject(Encoding.UTF8.GetString(base64EncodedBytes));

            return new UserAccessToken
            {
                Audience = claims["aud"].ToString(),
                AuthorizationMethod = claims["amr"].GetType() != typeof(JValue) ? claims["amr"].ToObject<string[]>() : new string[] { claims["amr"] },
                Issued = GetLocalTimeFromTokenTime((long)claims["auth_time"]),
                ClientId = claims["client_id"].ToString(),
                Expires = GetLocalTimeFromTokenTime((long)claims["exp"]),
                IDProvider = claims["idp"].ToString(),
                Issuer = claims["iss"].ToString(),
                NotBefore = GetLocalTimeFromTokenTime((long)claims["nbf"]),
                Scope = ((JArray)claims["scope"]).ToObject<List<string>>(),
                Subject = claims["sub"].ToString()
            };
        }

        public static string GetIdentityRequestUrl()
        {
            // The "code id_token token" response type requests the hybrid flow, and offline_access
            // asks for a refresh token.
            var scopeString = "openid jalnovelApi offline_access";
            var responseType = "code id_token token";

            var authorizeUri = new Uri(IdentityConstants.AuthorizeEndpoint);
            var requestUrl = new OAuth2Client(authorizeUri).CreateAuthorizeUrl(
                           clientId: IdentityConstants.JalnovelRfidCardWriterClientId,
                           responseType: responseType,
                           scope: scopeString,
                           redirectUri: IdentityConstants.CallbackUri,
                           nonce: nonce,
                           state: state
                           );
            return requestUrl;
        }

        public static UserIdentityToken GetIdToken()
        {
            if (string.IsNullOrEmpty(IdentityToken))
                return null;

            return GetIdToken(IdentityToken);
        }

        /// <summary>
        /// Uses the same decoding as GetAccessToken(string). c_hash and nonce may be absent and
        /// then map to null, while Name, Subject and Username all take the sub claim.
        /// </summary>
        public static UserIdentityToken GetIdToken(string idToken)
        {
            string[] tokenParts = idToken.Split('.');
            string base64payload = tokenParts[1];
            byte[] base64EncodedBytes = Base64Url.Decode(base64payload);

            dynamic claims = JsonConvert.DeserializeObject(Encoding.UTF8.GetString(base64EncodedBytes));

            return new UserIdentityToken
            {
                AtHash = claims["at_hash"].ToString(),
                Audience = claims["aud"].ToString(),
                AuthorizationMethod = claims["amr"].GetType() != typeof(JValue) ? claims["amr"].ToObject<string[]>() : new string[] { claims["amr"] },
                CHash = claims["c_hash"] == null ? null : claims["c_hash"].ToString(),
                Expires = GetLocalTimeFromTokenTime((long)claims["exp"]),
                IDProvider = claims["idp"].ToString(),
                Issued = GetLocalTimeFromTokenTime((long)claims["iat"]),
                Issuer = claims["iss"].ToString(),
                Name = claims["sub"].ToString(),
                Nonce = claims["nonce"] == null ? null : claims["nonce"].ToString(),
                NotBefore = GetLocalTimeFromTokenTime((long)claims["nbf"]),
                Subject = claims["sub"].ToString(),
                Username = claims["sub"].ToString()
            };
        }

        /// <summary>
        /// The code is redeemed with the client id and secret and the same callback URI that the
        /// authorize request used.
        /// </summary>
        public static async Task<bool> GetRefreshToken(string code)
        {
            var client = new OAuth2Client(
                                new Uri(IdentityConstants.TokenEndpoint),
                                IdentityConstants.JalnovelRfidCardWriterClientId,
                                IdentityConstants.JalnovelRfidCardWriterClientSecret);

            var response = await client.RequestAuthorizationCodeAsync(
                                                                    code: code,
                                                                    redirectUri: IdentityConstants.CallbackUri);

            UpdateTokens(response);

            // On an error response, UpdateTokens has changed nothing, so the stored tokens remain
            // those set by AuthorizeAsync.
            return !response.IsError && !response.IsHttpError;
        }

        public static async Task<bool> RefreshUserAccessToken()
        {
            var client = new OAuth2Client(
                                new Uri(IdentityConstants.TokenEndpoint),
                                IdentityConstants.JalnovelRfidCardWriterClientId,
                                IdentityConstants.JalnovelRfidCardWriterClientSecret);

            // Because of ConfigureAwait(false), the continuation, including the writes to the
            // static properties, may run off the WPF UI thread.
            var response = await client.RequestRefreshTokenAsync(RefreshToken)
                .ConfigureAwait(false);

            UpdateTokens(response);

            if (!response.IsError && !response.IsHttpError)
            {
                TokenRefreshCount++;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Token times are seconds since the Unix epoch in UTC; for example, 3600 becomes one hour
        /// past the epoch, then converted to the machine's local time zone.
        /// </summary>
        private static DateTime GetLocalTimeFromTokenTime(long seconds)
        {
            var result = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return result.AddSeconds(seconds).ToLocalTime();
        }

        /// <summary>
        /// Each token is replaced only when the response carries a non-empty value, so a refresh
        /// response without a new refresh token keeps the previous one; error responses change
        /// nothing.
        /// </summary>
        private static void UpdateTokens(TokenResponse response)
        {
            if (!response.IsError && !response.IsHttpError)
            {
                if (!string.IsNullOrEmpty(response.AccessToken))
                {
                    AccessToken = response.AccessToken;
                    UserAccessToken = GetAccessToken();
                }

                if (!string.IsNullOrEmpty(response.IdentityToken))
                {
                    IdentityToken = response.IdentityToken;
                    UserIdToken = GetIdToken();
                }

                if (!string.IsNullOrEmpty(response.RefreshToken))
                {
                    RefreshToken = response.RefreshToken;
                }
            }
        }
    }
}
