/*
 * Contract for page navigation; CurrentControl holds the user control currently shown.
 */
using System.Windows.Controls;

namespace Jalnovel.Apps.ToolTagManager.ViewModels
{
    public interface IPageManager
    {
        UserControl CurrentControl { get; set; }

        void ShowLoaderPage();

        void ShowUpdateTagPage();

        void ShowWelcomePage();

        void ShowWriteTagsPage();
    }
}
