/*
 * The contract for the write-tags view: a customer selector, a grid of ExtendedToolTag tool rows,
 * and commands to go back, load, refresh and write a tag. TagStatus reports the tag's state with
 * the shared status box values.
 */
using Jalnovel.Apps.ToolTagManager.Models;

using Jalnovel.WPF.Resources.Controls;
using Jalnovel.WPF.Service.Models;

using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;

namespace Jalnovel.Apps.ToolTagManager.ViewModels
{
    /// <summary>
    /// <para>Interface Name: IWriteTagsViewModel</para>
    /// <para>This interface defines members available to the WriteTagsView.</para>
    /// </summary>
    public interface IWriteTagsViewModel
    {
        /// <summary>
        /// The chosen entry from CustomerList; CustomerSelectionChangedCommand reacts when it
        /// changes.
        /// </summary>
        Customer CustomerListSelectedItem { get; set; }

        /// <summary>
        /// Typed as object, so the implementation must cast the grid row before using it.
        /// </summary>
        object GridSelectedItem { get; set; }

        ICommand BackCommand { get; }

        ObservableCollection<Customer> CustomerList { get; }

        ICommand CustomerSelectionChangedCommand { get; }

        ICommand LoadCommand { get; }

        ICommand RefreshCommand { get; }

        ObservableCollection<ExtendedToolTag> ToolList { get; }

        ICommand WriteTagCommand { get; }

        StatusBoxStatusName TagStatus { get; set; }

        /// <summary>
        /// Lets the view hide the customer selector when no choice is needed.
        /// </summary>
        Visibility CustomerSelectorListVisibility { get; set; }
    }
}
