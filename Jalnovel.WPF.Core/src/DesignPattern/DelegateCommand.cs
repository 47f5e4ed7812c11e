using System;
using System.Windows.Input;

namespace Jalnovel.WPF.Core.DesignPattern
{
    /// <summary>
    /// A command that runs an action; it can always execute.
    /// </summary>
    public class DelegateCommand : ICommand
    {
        private readonly Action action;

        public DelegateCommand(Action action)
        {
            this.action = action ?? throw new ArgumentNullException(nameof(action));
        }

        /// <summary>
        /// Never raised, because the command can always execute.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            this.action();
        }
    }
}
