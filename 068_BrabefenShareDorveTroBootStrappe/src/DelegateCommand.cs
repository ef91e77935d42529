/*
 * Adapts a delegate to WPF's ICommand so a view model can bind an action to a control. CanExecute
 * always returns true and CanExecuteChanged is never raised, so bound controls stay enabled.
 */
namespace Brabefen.ShareDorveTro.BootStrapper
{
    using System;
    using System.Windows.Input;
    using Brabefen.ShareDorveTro.BootStrapper.ViewModels;

    public class DelegateCommand : ICommand
    {
        private Action<object> _execute;

        public DelegateCommand(Action<object> execute)
        {
            this._execute = execute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            this._execute(parameter);
        }
    }
}
