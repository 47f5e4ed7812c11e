using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Jalnovel.WPF.Security.Core;
using Newtonsoft.Json;

namespace Jalnovel.WPF.Service.Api
{
    /// <summary>
    /// Calls the Jalnovel Web API at IdentityConstants.JalnovelWebApi with the user's bearer token.
    /// </summary>
    internal static class ApiClient
    {
        /// <summary>
        /// Reads the JSON answer of a GET; a failed call throws HttpRequestException.
        /// </summary>
        internal static async Task<T> GetAsync<T>(string token, string path)
        {
            using (var client = CreateClient(token))
            using (var response = await client.GetAsync(path).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return JsonConvert.DeserializeObject<T>(json);
            }
        }

        /// <summary>
        /// Posts the value as JSON and returns the answer, whatever its status.
        /// </summary>
        internal static async Task<HttpResponseMessage> PostAsync(string token, string path, object value)
        {
            using (var client = CreateClient(token))
            {
                var content = new StringContent(JsonConvert.SerializeObject(value), Encoding.UTF8, "application/json");
                return await client.PostAsync(path, content).ConfigureAwait(false);
            }
        }

        private static HttpClient CreateClient(string token)
        {
            var client = new HttpClient { BaseAddress = new Uri(IdentityConstants.JalnovelWebApi.TrimEnd('/') + "/") };
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            return client;
        }
    }
}
