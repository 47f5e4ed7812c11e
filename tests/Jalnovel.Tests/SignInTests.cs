/*
 * Checks that Identity accepts a response got from Server.AuthorizeAsync, fills its ID, access and
 * refresh tokens from it, and can refresh the access token. The second test expects Identity to
 * refuse a response whose state was changed.
 */
using System.Threading.Tasks;
using Jalnovel.WPF.Security.Models;
using Thinktecture.IdentityModel.Client;
using Xunit;

namespace Jalnovel.Tests
{
    /// <summary>
    /// Sign-in and session refresh through Identity against the stand-in identity server.
    /// </summary>
    public class SignInTests
    {
        [Fact]
        public async Task SignsInAndRefreshesTheSession()
        {
            var response = await Server.AuthorizeAsync("jane.reseller");

            Assert.True(await Identity.AuthorizeAsync(response));
            Assert.Equal("jane.reseller", Identity.UserIdToken.Name);
            Assert.Equal("jane.reseller", Identity.UserAccessToken.Subject);
            Assert.Contains("jalnovelApi", Identity.UserAccessToken.Scope);
            Assert.NotEmpty(Identity.RefreshToken);

            // The count is read first so the check after the refresh does not depend on its
            // starting value.
            var count = Identity.TokenRefreshCount;
            Assert.True(await Identity.RefreshUserAccessToken());
            Assert.Equal(count + 1, Identity.TokenRefreshCount);
        }

        [Fact]
        public async Task RefusesAResponseWithAnotherState()
        {
            var response = await Server.AuthorizeAsync("jane.reseller");
            // Replace puts x before the value after every "state=" in the raw response, so the
            // forged response differs from the issued one in its state.
            var forged = new AuthorizeResponse(response.Raw.Replace("state=", "state=x"));

            Assert.False(await Identity.AuthorizeAsync(forged));
        }
    }
}
