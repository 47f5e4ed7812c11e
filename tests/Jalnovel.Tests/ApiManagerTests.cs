using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Jalnovel.Apps.ToolTagManager.Models;
using Jalnovel.Apps.ToolTagManager.Service;
using Jalnovel.WPF.Security.Models;
using Jalnovel.WPF.Service.Api;
using Serilog;
using Xunit;

namespace Jalnovel.Tests
{
    /// <summary>
    /// Resellers, customers and tools through ApiManager and the API clients, from the stand-in
    /// Web API and its data file.
    /// </summary>
    public class ApiManagerTests
    {
        /// <summary>
        /// The logger has no sinks, so log output goes nowhere. The cast expects every ErrorRaised
        /// argument to be an ApiErrorEventArgs.
        /// </summary>
        private static ApiManager CreateApiManager(List<string> errors)
        {
            var apiManager = new ApiManager(new LoggerConfiguration().CreateLogger());
            apiManager.ErrorRaised += (sender, e) => errors.Add(((ApiErrorEventArgs)e).Message);
            return apiManager;
        }

        [Fact]
        public async Task SeveralResellersWaitForOneToBePickedThenOfferTheirCustomers()
        {
            await Server.SignInAsync("jane.reseller");
            var errors = new List<string>();
            var apiManager = CreateApiManager(errors);

            await apiManager.InitializeResellersAsync();

            // With two resellers the list opens on a placeholder entry and ResellerID stays 0
            // until one is picked, so no customers load yet.
            Assert.Equal(new[] { "Select Reseller", "Anchor Safety Supplies", "Northern Tool Hire" }, apiManager.ResellerSelectList.Select(r => r.Name));
            Assert.Equal(0, apiManager.ResellerID);
            Assert.Empty(apiManager.CustomerSelectList);

            // Setting the id stands for the user picking reseller 1. Customers load only on
            // InitializeCustomersAsync and again open on the placeholder at index 0.
            apiManager.ResellerID = 1;
            await apiManager.InitializeCustomersAsync();

            Assert.Equal(new[] { "Select Customer", "Bridge Builders Ltd", "City Rail Works" }, apiManager.CustomerListNames);
            Assert.Equal(0, apiManager.CustomerID);
            Assert.Equal(0, apiManager.CustomerListNamesSelectedIndex);
            Assert.Empty(errors);
        }

        [Fact]
        public async Task OneResellerAndOneCustomerArePickedAtOnce()
        {
            await Server.SignInAsync("rob.reseller");
            var apiManager = CreateApiManager(new List<string>());

            await apiManager.InitializeResellersAsync();

            // This user has one reseller with one customer, so both ids are set without any pick.
            Assert.Equal(2, apiManager.ResellerID);
            Assert.Equal(201, apiManager.CustomerID);
        }

        [Fact]
        public async Task ARefusedCallRaisesTheError()
        {
            await Server.SignInAsync("jane.reseller");
            Identity.AccessToken = "not-a-token";
            var errors = new List<string>();
            var apiManager = CreateApiManager(errors);

            await apiManager.InitializeResellersAsync();

            Assert.Equal("There was a problem retrieving the Resellers information", errors.First());
            Assert.Empty(apiManager.ResellerSelectList);
        }

        [Fact]
        public async Task ToolsComeWithTheirGroupsForTheUsersCustomersOnly()
        {
            await Server.SignInAsync("jane.reseller");

            var tools = await ToolsApi.GetAsync(Identity.AccessToken, 101);

            Assert.Equal(new[] { "Breakers", "Breakers", "Grinders" }, tools.Select(t => t.GroupName));
            Assert.Null(tools[2].Weight);
            await Assert.ThrowsAsync<HttpRequestException>(() => ToolsApi.GetAsync(Identity.AccessToken, 201 + 1000));
        }

        [Fact]
        public void FiltersTheToolsByText()
        {
            var apiManager = CreateApiManager(new List<string>());
            // No sign-in is needed here, since the test works only on tools added locally.
            apiManager.AddLocallyLoadedTool(new ExtendedToolTag { ToolId = "T-1", ToolDescription = "Breaker", ToolManufacturer = "Kestrel Tools", ToolModel = "KB-1", VibrationCorrectionFactor = 1.15f });
            apiManager.AddLocallyLoadedTool(new ExtendedToolTag { ToolId = "T-2", ToolDescription = "Grinder", ToolManufacturer = "Borewell", ToolModel = "AG-2" });
            apiManager.AddLocallyLoadedTool(new ExtendedToolTag { ToolId = "KS-3", ToolDescription = "Saw", ToolManufacturer = "Ironstone", ToolModel = "RS-3" });

            // T-2 holds no k in any field and drops out. KS-3 matches only through the capital K
            // of its id, so the id is searched and case is ignored. T-1 matches on Breaker,
            // Kestrel or KB-1, and the order of adding is kept.
            apiManager.PopulateFilteredToolList("k");
            Assert.Equal(new[] { "T-1", "KS-3" }, apiManager.ToolList.Select(t => t.ToolId));
            Assert.Equal(1.15f, apiManager.ToolList[0].VibrationCorrectionFactor);

            // With no argument the filter is cleared and all three tools return.
            apiManager.PopulateFilteredToolList();
            Assert.Equal(3, apiManager.ToolList.Count);
        }
    }
}
