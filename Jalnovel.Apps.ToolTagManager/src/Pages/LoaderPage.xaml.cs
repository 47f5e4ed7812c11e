using System.Windows.Controls;

namespace Jalnovel.Apps.ToolTagManager.Pages
{
    /// <summary>
    /// Shown while data loads.
    /// </summary>
    public partial class LoaderPage : UserControl
    {
        public LoaderPage()
        {
            InitializeComponent();
        }
    }
}
