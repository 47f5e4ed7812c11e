// Replacement for the Thinktecture.IdentityModel.Client package, which no registry serves.

namespace Thinktecture.IdentityModel.Client
{
    /// <summary>
    /// The values of an authorize response, read from the callback URL's query or fragment.
    /// </summary>
    public class AuthorizeResponse : global::IdentityModel.Client.AuthorizeResponse
    {
        public AuthorizeResponse(string raw) : base(raw)
        {
        }
    }
}
