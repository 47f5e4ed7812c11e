/*
 * Starts the program by building the StructureMap container, resolving the main view model from it
 * and showing the main window with that model as its data context. Container is set only here,
 * before anything is resolved from it.
 */
using System.Windows;
using Jalnovel.Apps.ToolTagManager.DependencyInjection;
using Jalnovel.Apps.ToolTagManager.ViewModels;
using Jalnovel.Apps.ToolTagManager.Views;
using Jalnovel.WPF.Security.Core;
using StructureMap;

namespace Jalnovel.Apps.ToolTagManager
{
    /// <summary>
    /// Builds the container and shows the main window.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Set once the user has signed in.
        /// </summary>
        public static bool UserIsAuthenticated { get; set; }

        public static IContainer Container { get; private set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            Certificate.DisableServerCertificateValidation();
            Container = IoC.Initialize();

            var mainViewModel = Container.GetInstance<IMainViewModel>();
            var mainWindow = new MainWindow { DataContext = mainViewModel };
            this.MainWindow = mainWindow;
            // OnLoaded waits for the window's Loaded event, so it runs once the window is laid
            // out, not as soon as Show is called.
            mainWindow.Loaded += (sender, args) => mainViewModel.OnLoaded();
            mainWindow.Show();
        }
    }
}
