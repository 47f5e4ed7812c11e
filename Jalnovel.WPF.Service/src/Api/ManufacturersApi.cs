/*
 * Fetches the manufacturer list from the Web API with the user's token.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Jalnovel.WPF.Service.Models;

namespace Jalnovel.WPF.Service.Api
{
    public static class ManufacturersApi
    {
        public static Task<List<Manufacturer>> GetAsync(string token)
        {
            return ApiClient.GetAsync<List<Manufacturer>>(token, "manufacturers");
        }
    }
}
