// Replacement for the Thinktecture.IdentityModel.Client package, which no registry serves.
using global::IdentityModel.Client;

namespace Thinktecture.IdentityModel.Client
{
    /// <summary>
    /// A token endpoint's answer. IsHttpError: the endpoint could not be reached or answered an
    /// HTTP error; IsError: any failure.
    /// </summary>
    public class TokenResponse
    {
        public TokenResponse(global::IdentityModel.Client.TokenResponse response)
        {
            this.IsError = response.IsError;
            this.IsHttpError = response.ErrorType == ResponseErrorType.Http || response.ErrorType == ResponseErrorType.Exception;
            this.AccessToken = response.AccessToken;
            this.IdentityToken = response.IdentityToken;
            this.RefreshToken = response.RefreshToken;
        }

        public bool IsError { get; }

        public bool IsHttpError { get; }

        public string AccessToken { get; }

        public string IdentityToken { get; }

        public string RefreshToken { get; }
    }
}
