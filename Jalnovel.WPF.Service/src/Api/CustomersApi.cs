/*
 * Fetches customer lists from the Web API, either every customer the user can reach or those under
 * one reseller.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Jalnovel.WPF.Service.Models;

namespace Jalnovel.WPF.Service.Api
{
    public static class CustomersApi
    {
        /// <summary>
        /// Every customer the user can reach.
        /// </summary>
        public static Task<List<Customer>> GetAsync(string token)
        {
            return ApiClient.GetAsync<List<Customer>>(token, "customers");
        }

        /// <summary>
        /// The customers of one reseller, picked by its ResellerId.
        /// </summary>
        public static Task<List<Customer>> GetByResellerAsync(string token, int resellerId)
        {
            return ApiClient.GetAsync<List<Customer>>(token, $"resellers/{resellerId}/customers");
        }
    }
}
