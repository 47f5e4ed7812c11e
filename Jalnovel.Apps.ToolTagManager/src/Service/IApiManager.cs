/*
 * The contract for the shared API service: the customer, reseller, group and tool collections that
 * views bind to, the initialize methods that fill them, and the ErrorRaised event that reports
 * failures. The collections are settable, so a replaced instance has to be read again through the
 * property.
 */
using Jalnovel.Apps.ToolTagManager.Models;

using Jalnovel.WPF.Service.Models;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace Jalnovel.Apps.ToolTagManager.Service
{
    /// <summary>
    /// <para>Interface Name:IApiManager</para>
    /// <para>This interface defines members available to the ApiManager Service class</para>
    /// </summary>
    public interface IApiManager
    {
        /// <summary>
        /// Fetch failures surface here as ApiErrorEventArgs messages rather than as exceptions.
        /// </summary>
        event EventHandler ErrorRaised;

        /// <summary>
        /// A value of 0 means no customer is chosen; tool and manufacturer loading depend on it
        /// being set.
        /// </summary>
        int CustomerID { get; set; }

        List<Customer> CustomerList { get; set; }

        ObservableCollection<string> CustomerListNames { get; set; }

        int CustomerListNamesSelectedIndex { get; set; }

        ObservableCollection<Customer> CustomerSelectList { get; set; }

        Task LogAppUserVersionAsync();

        Task InitializeCustomersAsync();

        Task InitializeManufacturersAsync(Action requestLogin);

        /// <summary>
        /// Also loads customers once resellers are loaded, so callers need not call
        /// InitializeCustomersAsync separately afterwards.
        /// </summary>
        Task InitializeResellersAsync();

        /// <summary>
        /// The login callback is invoked instead of fetching when the user is not authenticated.
        /// </summary>
        Task<bool> InitializeToolsAsync(Action requestLogin);

        /// <summary>
        /// Null or empty filter text and a null group both mean no filtering on that criterion.
        /// </summary>
        void PopulateFilteredToolList(string filterText = null, Group group = null);

        int ResellerID { get; set; }

        ObservableCollection<Group> GroupSelectList { get; set; }

        ObservableCollection<Reseller> ResellerSelectList { get; set; }

        ObservableCollection<ExtendedToolTag> ToolList { get; set; }

        Group Group { get; set; }

        /// <summary>
        /// The text entered to search for tools
        /// </summary>
        string FilterText { get; set; }

        /// <summary>
        /// The added tool also becomes part of the list that later filtering searches.
        /// </summary>
        void AddLocallyLoadedTool(ExtendedToolTag tool);

        void ClearLocallyLoadedToolList();
    }
}
