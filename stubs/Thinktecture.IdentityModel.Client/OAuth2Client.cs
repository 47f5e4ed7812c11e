// Replacement for the Thinktecture.IdentityModel.Client package, which no registry serves: only the
// members the Jalnovel sign-in uses, handing the protocol work on to IdentityModel.
using System;
using System.Net.Http;
using System.Threading.Tasks;
using IdentityModel.Client;

namespace Thinktecture.IdentityModel.Client
{
    /// <summary>
    /// An OAuth2 / OpenID Connect client for one endpoint: the authorize endpoint to build sign-in
    /// URLs, or the token endpoint to redeem codes and refresh tokens.
    /// </summary>
    public class OAuth2Client
    {
        private readonly Uri address;
        private readonly string clientId;
        private readonly string clientSecret;

        public OAuth2Client(Uri address)
        {
            this.address = address;
        }

        public OAuth2Client(Uri address, string clientId, string clientSecret)
        {
            this.address = address;
            this.clientId = clientId;
            this.clientSecret = clientSecret;
        }

        public string CreateAuthorizeUrl(string clientId, string responseType, string scope = null, string redirectUri = null, string state = null, string nonce = null)
        {
            return new RequestUrl(this.address.AbsoluteUri).CreateAuthorizeUrl(clientId, responseType, scope, redirectUri, state, nonce);
        }

        public async Task<TokenResponse> RequestAuthorizationCodeAsync(string code, string redirectUri)
        {
            using (var client = new HttpClient())
            {
                return new TokenResponse(await client.RequestAuthorizationCodeTokenAsync(new AuthorizationCodeTokenRequest
                {
                    Address = this.address.AbsoluteUri,
                    ClientId = this.clientId,
                    ClientSecret = this.clientSecret,
                    Code = code,
                    RedirectUri = redirectUri,
                }).ConfigureAwait(false));
            }
        }

        public async Task<TokenResponse> RequestRefreshTokenAsync(string refreshToken)
        {
            using (var client = new HttpClient())
            {
                return new TokenResponse(await client.RequestRefreshTokenAsync(new RefreshTokenRequest
                {
                    Address = this.address.AbsoluteUri,
                    ClientId = this.clientId,
                    ClientSecret = this.clientSecret,
                    RefreshToken = refreshToken,
                }).ConfigureAwait(false));
            }
        }
    }
}
