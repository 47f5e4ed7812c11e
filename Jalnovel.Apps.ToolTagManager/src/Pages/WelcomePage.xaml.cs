using System.Windows.Controls;
using Jalnovel.Apps.ToolTagManager.ViewModels;

namespace Jalnovel.Apps.ToolTagManager.Pages
{
    /// <summary>
    /// Reader and tag status, and the way to the other pages.
    /// </summary>
    public partial class WelcomePage : UserControl
    {
        public WelcomePage(IWelcomeViewModel viewModel)
        {
            InitializeComponent();
            this.DataContext = viewModel;
        }
    }
}
