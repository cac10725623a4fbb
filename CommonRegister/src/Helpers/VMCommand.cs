/*
 * Wraps a pair of delegates as an ICommand, so a view model can bind an action without a class per
 * command.
 */
using System;
using System.Windows.Input;

namespace CommonRegister.Helpers
{
    /// <summary>
    /// Command for view models: runs execute with the command parameter, when canExecute allows.
    /// </summary>
    public class VMCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<object, bool> _canExecute;

        public VMCommand(Action<object> execute) : this(execute, null)
        {
        }

        public VMCommand(Action<object> execute, Func<object, bool> canExecute)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        /// <summary>
        /// Handlers hang on CommandManager.RequerySuggested, so bound controls re-check CanExecute
        /// on WPF's own cues; this class never raises the event itself.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            // A null predicate means the command can always run.
            return _canExecute == null || _canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }
    }
}
