using System.Net.Http;
using System.Threading.Tasks;

namespace Jalnovel.WPF.Service.Api
{
    public static class AppUserVersionApi
    {
        /// <summary>
        /// Records which version of which app the user runs for the customer; the caller checks the
        /// answer's status.
        /// </summary>
        public static Task<HttpResponseMessage> LogAppUserVersion(string token, int customerId, string appName, string appVersion)
        {
            return ApiClient.PostAsync(token, "appuserversions", new { customerId, appName, appVersion });
        }
    }
}
