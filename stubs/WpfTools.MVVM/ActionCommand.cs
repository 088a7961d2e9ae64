// Stand-in for the ActionCommand of the WpfTools.MVVM library, which no registry serves: an
// ICommand built from an execute and a can-execute delegate.
using System;
using System.Windows.Input;

namespace WpfTools.MVVM
{
    public class ActionCommand : ICommand
    {
        private readonly Action<object> execute;
        private readonly Func<object, bool> canExecute;
        private EventHandler canExecuteChanged;

        public ActionCommand(Action<object> execute, Func<object, bool> canExecute)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        /// <summary>
        /// Raised by RaiseCanExecuteChanged, and whenever WPF suggests a requery.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add
            {
                canExecuteChanged += value;
                CommandManager.RequerySuggested += value;
            }
            remove
            {
                canExecuteChanged -= value;
                CommandManager.RequerySuggested -= value;
            }
        }

        public bool CanExecute(object parameter)
        {
            return canExecute == null || canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            execute(parameter);
        }

        /// <summary>
        /// Raises CanExecuteChanged; with requeryAll true all other commands are requeried too.
        /// </summary>
        public void RaiseCanExecuteChanged(bool requeryAll)
        {
            canExecuteChanged?.Invoke(this, EventArgs.Empty);
            if (requeryAll)
            {
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }
}
