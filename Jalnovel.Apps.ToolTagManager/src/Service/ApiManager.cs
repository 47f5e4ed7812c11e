/*
 * Loads resellers, customers, manufacturers and tools from the web API using Identity.AccessToken,
 * and keeps them in collections that views bind to. The chain starts with
 * InitializeResellersAsync, which ends by calling InitializeCustomersAsync. That method picks or
 * clears CustomerID, which InitializeToolsAsync and InitializeManufacturersAsync need before they
 * fetch anything. Fetched tools are held in _toolModels; InitializeGroups builds the group list
 * from them and PopulateFilteredToolList rebuilds ToolList from them. Fetch failures are logged
 * and reported through ErrorRaised as ApiErrorEventArgs instead of propagating to the caller.
 */
using Jalnovel.Apps.ToolTagManager.Models;

using Jalnovel.WPF.Security.Models;
using Jalnovel.WPF.Service.Api;
using Jalnovel.WPF.Service.Models;

using Serilog;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;

namespace Jalnovel.Apps.ToolTagManager.Service
{
    public class ApiManager : IApiManager
    {
        #region Fields

        /// <summary>
        /// Name of the extra group that InitializeGroups puts first; PopulateFilteredToolList
        /// treats a group with this name as no group filter.
        /// </summary>
        private const string AllGroupsText = "All Groups";
        private readonly ILogger _logger;

        /// <summary>
        /// The full list of Tools read in from the servert
        /// </summary>
        private List<Tool> _toolModels;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Service class to provide access to the API manager
        /// </summary>
        /// <param name="logger"></param>
        public ApiManager(ILogger logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            // Every collection starts empty, so the Clear and Count calls in the initialize
            // methods work before the first fetch.
            CustomerList = new List<Customer>();
            CustomerListNames = new ObservableCollection<string>();
            CustomerSelectList = new ObservableCollection<Customer>();
            GroupSelectList = new ObservableCollection<Group>();
            ManufacturerList = new List<Manufacturer>();
            ResellerSelectList = new ObservableCollection<Reseller>();
            ToolList = new ObservableCollection<ExtendedToolTag>();
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// A value of 0 means no customer is chosen; tools and manufacturers are fetched only when
        /// the value is above 0.
        /// </summary>
        public int CustomerID { get; set; }

        public List<Customer> CustomerList { get; set; }

        public ObservableCollection<string> CustomerListNames { get; set; }

        /// <summary>
        /// Index into CustomerListNames; when there are several customers, index 0 is the "Select
        /// Customer" placeholder.
        /// </summary>
        public int CustomerListNamesSelectedIndex { get; set; }

        public ObservableCollection<Customer> CustomerSelectList { get; set; }

        public List<Manufacturer> ManufacturerList { get; private set; }

        /// <summary>
        /// A value of 0 means no reseller is chosen. If a reseller list is loaded and this is still
        /// 0, InitializeCustomersAsync loads nothing.
        /// </summary>
        public int ResellerID { get; set; }

        public ObservableCollection<Group> GroupSelectList { get; set; }

        public ObservableCollection<Reseller> ResellerSelectList { get; set; }

        public ObservableCollection<ExtendedToolTag> ToolList { get; set; }

        public Group Group { get; set; }
        public string FilterText { get; set; }

        #endregion Properties

        #region Events

        /// <summary>
        /// Raised synchronously from whichever method failed; the sender is this manager and the
        /// args are ApiErrorEventArgs.
        /// </summary>
        public event EventHandler ErrorRaised;

        #endregion Events

        #region Methods

        public async Task InitializeCustomersAsync()
        {
            // The lists are cleared before the guard below, so an early return leaves them empty
            // rather than holding a previous reseller's customers.
            CustomerList.Clear();
            CustomerSelectList.Clear();

            // A non-empty reseller list with ResellerID 0 means the user still has to pick a
            // reseller. An empty reseller list, for example after the reseller fetch failed, falls
            // through to an unfiltered customer fetch.
            if (ResellerSelectList.Count > 0 && ResellerID == 0)
            {
                return;
            }

            try
            {
                var customerModels = new List<Customer>();

                // Separates an HTTP failure, which is already reported and has reset CustomerID,
                // from other exceptions, which the outer catch reports.
                var failed = false;

                try
                {
                    // With a reseller chosen, only that reseller's customers are requested;
                    // otherwise the customers available to the token are requested.
                    if (ResellerID > 0)
                    {
                        customerModels = await CustomersApi.GetByResellerAsync(Identity.AccessToken, ResellerID);
                    }
                    else
                    {
                        customerModels = await CustomersApi.GetAsync(Identity.AccessToken);
                    }
                }
                catch (HttpRequestException hre)
                {
                    _logger.Error("An exception has occurred: " + hre.ToString());

                    this.OnRaiseError(new ApiErrorEventArgs("There was a problem retrieving the Customer information"));
                    CustomerID = 0;
                    failed = true;
                }

                if (!failed)
                {
                    foreach (var customerModel in customerModels)
                    {
                        CustomerList.Add(customerModel);
                        CustomerSelectList.Add(customerModel);
                    }

                    // An empty result is reported as a login problem, and CustomerID is cleared so
                    // that no tools are fetched.
                    if (CustomerList == null || CustomerList.Count == 0)
                    {
                        CustomerID = 0;
                        this.OnRaiseError(new ApiErrorEventArgs("There is a problem with your login, no valid Customer account has been assigned"));
                        return;
                    }

                    // A single customer is selected automatically; no placeholder is added and
                    // CustomerListNames is not rebuilt.
                    if (CustomerList.Count == 1)
                    {
                        CustomerID = CustomerList.First().CustomerId;
                        return;
                    }

                    // The placeholder at index 0 shifts the name indexes by one relative to
                    // CustomerList. Example: customers A (id 3) and B (id 7) with CustomerID 7
                    // give the names [Select Customer, A, B] and a selected index of 2.
                    if (CustomerList.Count > 1)
                    {
                        CustomerSelectList.Insert(0, new Customer { CustomerId = 0, Name = "Select Customer" });

                        var customerNames = CustomerSelectList.Select(c => c.Name).ToList();
                        // A new collection is assigned rather than the old one being refilled, so
                        // readers must fetch the property again to see the names.
                        CustomerListNames = new ObservableCollection<string>(customerNames);
                        // If two customers share an ID, SingleOrDefault throws, and the outer
                        // catch reports that as a retrieval error.
                        var selectedCustomer = CustomerList.SingleOrDefault(c => c.CustomerId == CustomerID);
                        if (selectedCustomer != null)
                        {
                            CustomerListNamesSelectedIndex = customerNames.IndexOf(selectedCustomer.Name);
                        }
                        else
                        {
                            // A previously chosen ID that is not in the new list is reset to 0,
                            // which selects the placeholder at index 0.
                            CustomerID = CustomerList.Any(c => c.CustomerId == CustomerID) ? CustomerID : 0;
                            var customer = CustomerList.SingleOrDefault(c => c.CustomerId == CustomerID);
                            CustomerListNamesSelectedIndex = customer == null ? 0 : customerNames.IndexOf(customer.Name);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("An exception has occurred: " + ex.ToString());
                this.OnRaiseError(new ApiErrorEventArgs("Unable to retrieve your Customer information"));
            }
        }

        /// <summary>
        /// Clears the manufacturer list, then either invokes the login callback when the user is
        /// not authenticated, or fetches manufacturers when a customer is chosen. The request
        /// passes only the token and not CustomerID.
        /// </summary>
        public async Task InitializeManufacturersAsync(Action requestLogin)
        {
            ManufacturerList.Clear();

            if (!App.UserIsAuthenticated)
            {
                requestLogin();
            }
            else
            {
                if (CustomerID > 0)
                {
                    try
                    {
                        var manufacturerModels = await ManufacturersApi.GetAsync(Identity.AccessToken);
                        foreach (var manufacturerModel in manufacturerModels)
                        {
                            ManufacturerList.Add(manufacturerModel);
                        }
                    }
                    catch (HttpRequestException hre)
                    {
                        _logger.Error("An exception has occurred: " + hre.ToString());

                        this.OnRaiseError(new ApiErrorEventArgs("There was a problem retrieving the Manufacturer informationd"));
                    }
                    catch (Exception ex)
                    {
                        _logger.Error("An exception has occurred: " + ex.ToString());
                        this.OnRaiseError(new ApiErrorEventArgs("Unable to retrieve the Manufacturers list"));
                    }
                }
            }
        }

        /// <summary>
        /// Loads resellers sorted by name and auto-selects one when exactly one comes back. It then
        /// always continues to InitializeCustomersAsync, including after a failure.
        /// </summary>
        public async Task InitializeResellersAsync()
        {
            ResellerSelectList.Clear();

            try
            {
                var resellerModels = new List<Reseller>();

                var failed = false;

                try
                {
                    resellerModels = await ResellersApi.GetAsync(Identity.AccessToken);
                }
                catch (HttpRequestException hre)
                {
                    _logger.Error($"An HttpRequestException exception has occurred fetching Resellers: {hre}");

                    this.OnRaiseError(new ApiErrorEventArgs("There was a problem retrieving the Resellers information"));
                    ResellerID = 0;
                    failed = true;
                }

                if (!failed)
                {
                    // Sorting happens before the placeholder is inserted, so "Select Reseller"
                    // stays at index 0.
                    foreach (var resellerModel in resellerModels.OrderBy(m => m.Name))
                    {
                        ResellerSelectList.Add(resellerModel);
                    }

                    // Auto-selecting the only reseller lets InitializeCustomersAsync request that
                    // reseller's customers straight away.
                    if (ResellerSelectList.Count == 1)
                    {
                        ResellerID = ResellerSelectList.First().ResellerId;
                    }
                    else if (ResellerSelectList.Count > 1)
                    {
                        ResellerSelectList.Insert(0, new Reseller { ResellerId = 0, Name = "Select Reseller" });
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"An Exception exception has occurred fetching Resellers: {ex}");
                this.OnRaiseError(new ApiErrorEventArgs("Unable to retrieve your Reseller information"));
            }

            // After a failed reseller fetch, the list is empty and ResellerID is 0, so the
            // customers are fetched without a reseller filter.
            await InitializeCustomersAsync();
        }

        /// <summary>
        /// Returns false only when a non-HTTP exception occurs during the fetch. It returns true
        /// when the login callback was invoked, when no customer was chosen, and after an
        /// HttpRequestException.
        /// </summary>
        public async Task<bool> InitializeToolsAsync(Action requestLogin)
        {
            if (!App.UserIsAuthenticated)
            {
                requestLogin();
            }
            else
            {
                if (CustomerID > 0)
                {
                    try
                    {
                        _toolModels = await ToolsApi.GetAsync(Identity.AccessToken, CustomerID);
                        PopulateFullToolList();
                    }
                    catch (HttpRequestException hre)
                    {
                        _logger.Error("An exception has occurred: " + hre.ToString());

                        this.OnRaiseError(new ApiErrorEventArgs("There was a problem retrieving the Tool information"));
                    }
                    catch (Exception ex)
                    {
                        _logger.Error("An exception has occurred: " + ex.ToString());
                        this.OnRaiseError(new ApiErrorEventArgs("Unable to retrieve your tools"));
                        return false;
                    }
                }
                else if (ResellerSelectList.Count < 2 && CustomerList.Count < 1)
                {
                    this.OnRaiseError(new ApiErrorEventArgs("The Customer ID has not been specified"));
                }
            }

            // Groups are rebuilt from whatever _toolModels holds, which can be an earlier fetch or
            // locally added tools.
            if (_toolModels != null)
            {
                InitializeGroups();
            }

            return true;
        }

        /// <summary>
        /// Clears ToolList and refills it from _toolModels, filtered by group and by text. Call it
        /// after tools have been fetched or added locally.
        /// </summary>
        public void PopulateFilteredToolList(string filterText = null, Group group = null)
        {
            ToolList.Clear();

            if (_toolModels.Count == 0)
            {
                this.OnRaiseError(new ApiErrorEventArgs("There are no Tools available"));
                return;
            }

            // With no text and either no group or the "All Groups" entry, the whole list is shown.
            if (!string.IsNullOrEmpty(filterText) || (group != null && group.Name != AllGroupsText))
            {
                // Both filters are applied with LINQ over an in-memory copy of the list, so each
                // Where narrows the previous result.
                var tools = _toolModels.ToList().AsQueryable();
                if (group != null && group.Name != AllGroupsText)
                {
                    tools = tools.Where(x => x.GroupName == group.Name);
                }

                if (!string.IsNullOrEmpty(filterText))
                {
                    // Case-insensitive substring match on manufacturer, model, name or customer
                    // tool ID, where any one field is enough. Example: "DRI" matches a tool named
                    // "Drill"; null fields are skipped.
                    tools = tools.Where(
                        x => ((x.Manufacturer != null) && x.Manufacturer.ToLower().Contains(filterText.ToLower()))
                             || ((x.Model != null) && x.Model.ToLower().Contains(filterText.ToLower()))
                             || ((x.Name != null) && x.Name.ToLower().Contains(filterText.ToLower()))
                             || ((x.CustomerToolId != null) && x.CustomerToolId.ToLower().Contains(filterText.ToLower())));
                }

                foreach (var item in tools.ToList())
                {
                    ToolList.Add(new ExtendedToolTag(item));
                }
            }
            else
            {
                PopulateFullToolList();
            }
        }

        /// <summary>
        /// Adds the tool to ToolList and mirrors it into _toolModels, so later filtering and
        /// grouping include it. NoiseLevel maps to SoundPressure and Dose maps to VibrationLevel;
        /// GroupName is left unset.
        /// </summary>
        public void AddLocallyLoadedTool(ExtendedToolTag tool)
        {
            if (_toolModels == null)
            {
                _toolModels = new List<Tool>();
            }

            ToolList.Add(tool);
            _toolModels.Add(
                new Tool
                {
                    CustomerToolId = tool.ToolId,
                    Manufacturer = tool.ToolManufacturer,
                    Name = tool.ToolDescription,
                    Model = tool.ToolModel,
                    SoundPressure = tool.NoiseLevel,
                    VibrationLevel = tool.Dose,
                    VibrationCorrectionFactor = tool.VibrationCorrectionFactor,
                    Weight = tool.Weight,
                });
        }

        /// <summary>
        /// Clears both the displayed list and the backing list, so a later filter starts from
        /// nothing.
        /// </summary>
        public void ClearLocallyLoadedToolList()
        {
            ToolList.Clear();
            _toolModels?.Clear();
        }

        /// <summary>
        /// Reports the entry assembly's version for this customer. Failures and non-OK responses
        /// are only logged and never raised through ErrorRaised.
        /// </summary>
        public async Task LogAppUserVersionAsync()
        {
            try
            {
                var version = Assembly.GetEntryAssembly().GetName().Version;
                var appVersion = $"{version.Major}.{version.Minor} {version.Build}";

                var response = await AppUserVersionApi.LogAppUserVersion(Identity.AccessToken, CustomerID, "ToolTagManager", appVersion);

                // For any status other than 200 OK, the response body is read and logged with the
                // status code.
                if (response.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    _logger.Error($"An exception has occurred while trying to log the app version to Analytics: {response.StatusCode}, {content}");
                }
            }
            catch (Exception ex)
            {
                _logger.Error("An exception has occurred while trying to log the app version to Analytics: " + ex.Message);
            }
        }

        #endregion Methods

        #region Private Methods

        /// <summary>
        /// Builds one Group per distinct GroupName and replaces GroupSelectList. Example: tools in
        /// groups A, A and B give [All Groups, A, B]; tools all in A give [A] with no "All Groups"
        /// entry.
        /// </summary>
        private void InitializeGroups()
        {
            var result = _toolModels.Select(t => t.GroupName).Distinct().Select(name => new Group { Name = name });
            GroupSelectList = new ObservableCollection<Group>(result);

            if (GroupSelectList.Count > 1)
            {
                GroupSelectList.Insert(0, new Group { Name = AllGroupsText });
            }
        }

        private void PopulateToolListByGroup(Group group)
        {
            var filteredList = _toolModels.Where(x => x.GroupName == group.Name);

            foreach (var item in filteredList)
            {
                ToolList.Add(new ExtendedToolTag(item));
            }
        }

        /// <summary>
        /// Wraps each Tool in an ExtendedToolTag and appends it without clearing ToolList first;
        /// PopulateFilteredToolList clears the list before calling this.
        /// </summary>
        private void PopulateFullToolList()
        {
            foreach (var item in _toolModels)
            {
                ToolList.Add(new ExtendedToolTag(item));
            }
        }

        /// <summary>
        /// The null-conditional invoke makes raising an error with no subscribers a no-op.
        /// </summary>
        private void OnRaiseError(EventArgs e)
        {
            ErrorRaised?.Invoke(this, e);
        }

        #endregion Private Methods
    }
}
