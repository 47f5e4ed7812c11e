using System.Windows.Input;

using Thinktecture.IdentityModel.Client;

namespace Jalnovel.Apps.ToolTagManager.ViewModels
{
    /// <summary>
    /// <para>Interface Name: IMainViewModel</para>
    /// <para>This interface defines commands available to the main form.</para>
    /// </summary>
    public interface IMainViewModel
    {
        ICommand CloseCommand { get; }

        ICommand HomeCommand { get; }

        ICommand InfoCommand { get; }

        IPageManager PageManager { get; }

        string Token { get; set; }

        string UserName { get; set; }

        /// <summary>
        /// Callback for a completed authorization, passing the token response.
        /// </summary>
        void Login_Done(object sender, AuthorizeResponse e);

        void OnLoaded();
    }
}
