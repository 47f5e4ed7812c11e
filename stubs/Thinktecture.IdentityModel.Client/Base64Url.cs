// Replacement for the Thinktecture.IdentityModel.Client package, which no registry serves.

namespace Thinktecture.IdentityModel.Client
{
    /// <summary>
    /// Base64url decoding, as JWT parts are encoded.
    /// </summary>
    public static class Base64Url
    {
        public static byte[] Decode(string arg)
        {
            return global::IdentityModel.Base64Url.Decode(arg);
        }
    }
}
