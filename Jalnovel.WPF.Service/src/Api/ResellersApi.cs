using System.Collections.Generic;
using System.Threading.Tasks;
using Jalnovel.WPF.Service.Models;

namespace Jalnovel.WPF.Service.Api
{
    public static class ResellersApi
    {
        /// <summary>
        /// The resellers the user works for; none for a customer's user.
        /// </summary>
        public static Task<List<Reseller>> GetAsync(string token)
        {
            return ApiClient.GetAsync<List<Reseller>>(token, "resellers");
        }
    }
}
