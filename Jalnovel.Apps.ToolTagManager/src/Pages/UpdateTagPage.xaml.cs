using System.Windows;
using System.Windows.Controls;
using Jalnovel.Apps.ToolTagManager.ViewModels;

namespace Jalnovel.Apps.ToolTagManager.Pages
{
    /// <summary>
    /// The record on the tag, tool or safe zone, to view, edit and write back.
    /// </summary>
    public partial class UpdateTagPage : UserControl
    {
        private readonly IUpdateTagViewModel viewModel;

        public UpdateTagPage(IUpdateTagViewModel viewModel)
        {
            InitializeComponent();
            this.viewModel = viewModel;
            this.DataContext = viewModel;
        }

        /// <summary>
        /// Validates the record whenever a field loses focus.
        /// </summary>
        private void Fields_LostFocus(object sender, RoutedEventArgs e)
        {
            this.viewModel.LostFocusCommand.Execute(null);
        }
    }
}
