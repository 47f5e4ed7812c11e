using Jalnovel.WPF.Resources.Controls;

using System.Windows.Input;

namespace Jalnovel.Apps.ToolTagManager.ViewModels
{
    /// <summary>
    /// <para>Interface Name: IWelcomeViewModel</para>
    /// <para>This interface defines members available to the WelcomeView.</para>
    /// </summary>
    public interface IWelcomeViewModel
    {
        /// <summary>
        /// Whether a tag card is currently present.
        /// </summary>
        bool CardStatus { get; set; }

        /// <summary>
        /// The status of the RFID reader as shown in the status box.
        /// </summary>
        StatusBoxStatusName ReaderStatus { get; set; }

        StatusBoxStatusName TagStatus { get; set; }

        ICommand LoadToolsCommand { get; }

        ICommand ToolTagTemplateCommand { get; }

        ICommand UploadTagCommand { get; }

        ICommand ViewTagCommand { get; }
    }
}
