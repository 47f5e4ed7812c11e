using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Jalnovel.Apps.ToolTagManager.ViewModels;

namespace Jalnovel.Apps.ToolTagManager.Pages
{
    /// <summary>
    /// The tool list, with the pickers and filter that choose it, and a Write button per tool.
    /// </summary>
    public partial class WriteTagsPage : UserControl
    {
        public WriteTagsPage(IWriteTagsViewModel viewModel)
        {
            InitializeComponent();
            this.DataContext = viewModel;
        }

        /// <summary>
        /// Runs the picker's selection-changed command, held in its Tag, once the user picks; the
        /// selection the page opens with does not count.
        /// </summary>
        private void Selector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.IsLoaded)
            {
                ((ICommand)((FrameworkElement)sender).Tag)?.Execute(null);
            }
        }
    }
}
