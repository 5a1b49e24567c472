using System;
using System.Windows.Input;

namespace Ixbelio.Framework
{
    /// <summary>
    /// Command that runs an action; its status is requeried through WindowController.RefreshCommandStatus.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Predicate<object> _canExecute;

        public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        /// <summary>
        /// CanExecute is re-read when CommandManager suggests a requery, for example through
        /// RefreshCommandStatus. A change in the predicate's inputs alone does not trigger it.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            // Without a predicate the command can always run.
            return _canExecute == null || _canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }
    }

    /// <summary>
    /// Command that runs an action on a parameter of type T.
    /// </summary>
    public class RelayCommand<T> : RelayCommand
    {
        /// <summary>
        /// The parameter is cast to T when the command executes. A parameter that is not a T makes
        /// the cast throw.
        /// </summary>
        public RelayCommand(Action<T> execute)
            : base(x => execute((T)x))
        {
        }
    }
}
