/*
 * Keeps the page currently on screen in CurrentControl and switches it by resolving a page type
 * from App.Container; every switch raises a change notice so a bound view shows the new page.
 */
using Jalnovel.Apps.ToolTagManager.Pages;
using Jalnovel.WPF.Core.ViewModels;
using Jalnovel.WPF.Resources.Controls;
using System.Windows.Controls;

namespace Jalnovel.Apps.ToolTagManager.ViewModels
{
    public class PageManager : ViewModelBase, IPageManager
    {
        private UserControl currentControl;

        public UserControl CurrentControl
        {
            get => currentControl;
            set
            {
                currentControl = value;
                OnPropertyChanged("CurrentControl");
            }
        }

        /// <summary>
        /// Whether each call yields a new page instance or a shared one depends on how the
        /// container registers that page type.
        /// </summary>
        public void ShowLoaderPage() => CurrentControl = App.Container.GetInstance<LoaderPage>();

        public void ShowUpdateTagPage() => CurrentControl = App.Container.GetInstance<UpdateTagPage>();

        public void ShowWelcomePage() => CurrentControl = App.Container.GetInstance<WelcomePage>();

        public void ShowWriteTagsPage() => CurrentControl = App.Container.GetInstance<WriteTagsPage>();
    }
}
