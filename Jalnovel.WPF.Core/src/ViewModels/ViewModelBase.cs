/*
 * Abstract base for view models that raises PropertyChanged and can show an error in a message
 * window.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Jalnovel.WPF.Resources.Controls;

namespace Jalnovel.WPF.Core.ViewModels
{
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        #region Events

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Protected Methods

        protected void AllPropertiesChanged()
        {
            // An empty property name tells WPF bindings that every property on the object has
            // changed.
            this.NotifyPropertyChanged(string.Empty);
        }

        /// <summary>
        /// CallerMemberName supplies the calling property's name when a setter calls this without
        /// an argument.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            this.NotifyPropertyChanged(propertyName);
        }

        protected void ShowError(string message, string detail)
        {
            new MessageWindow("ERROR", message, detail, MessageType.Error).Show();
        }

        #endregion

        #region Private Methods

        private void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
