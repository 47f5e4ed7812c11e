using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Jalnovel.WPF.Security.Models;
using JalnovelServer;
using Thinktecture.IdentityModel.Client;

namespace Jalnovel.Tests
{
    /// <summary>
    /// The stand-in server on the port App.config names, started once for the test run.
    /// </summary>
    public static class Server
    {
        private static readonly Lazy<StandInServer> Instance = new Lazy<StandInServer>(() =>
        {
            var server = new StandInServer(5081, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json"));
            server.Start();
            return server;
        });

        /// <summary>
        /// Signs in through the stand-in's authorize endpoint as the program's sign-in window does,
        /// without following the redirect to the callback.
        /// </summary>
        public static async Task<AuthorizeResponse> AuthorizeAsync(string user)
        {
            var started = Instance.Value;
            using (var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
            using (var response = await client.GetAsync(Identity.GetIdentityRequestUrl() + "&login_hint=" + user))
            {
                return new AuthorizeResponse(response.Headers.Location.AbsoluteUri);
            }
        }

        public static async Task SignInAsync(string user)
        {
            if (!await Identity.AuthorizeAsync(await AuthorizeAsync(user)))
            {
                throw new InvalidOperationException("Sign-in at the stand-in failed");
            }
        }
    }
}
