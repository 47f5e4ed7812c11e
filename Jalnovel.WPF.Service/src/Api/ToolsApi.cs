using System.Collections.Generic;
using System.Threading.Tasks;
using Jalnovel.WPF.Service.Models;

namespace Jalnovel.WPF.Service.Api
{
    public static class ToolsApi
    {
        /// <summary>
        /// The customer's tools, with their group names.
        /// </summary>
        public static Task<List<Tool>> GetAsync(string token, int customerId)
        {
            return ApiClient.GetAsync<List<Tool>>(token, $"customers/{customerId}/tools");
        }
    }
}
