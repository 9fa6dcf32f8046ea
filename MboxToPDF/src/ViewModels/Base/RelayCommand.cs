/*
 * Wraps delegates as a WPF ICommand. Execute passes the parameter to the stored action, and
 * CanExecute asks the optional predicate, or returns true when there is none. CanExecuteChanged is
 * routed through CommandManager.RequerySuggested, so WPF re-queries the command on its own
 * triggers and whenever RaiseCanExecuteChanged is called.
 */
using System;
using System.Windows.Input;

namespace MboxToPDF.ViewModels.Base
{
    public class RelayCommand : ICommand
    {
        private readonly Action<object?> _execute;
        private readonly Func<object?, bool>? _canExecute;

        public event EventHandler? CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        // Constructor without parameter
        public RelayCommand(Action execute, Func<bool>? canExecute = null)
            : this(_ => execute(), canExecute == null ? null : _ => canExecute())
        {
            // The chained constructor receives a wrapping lambda, which is never null, so its own
            // check cannot catch a null execute. This check, which runs after chaining, does.
            if (execute == null) throw new ArgumentNullException(nameof(execute));
        }

        // Constructor with parameter: for commands that pass an item
        public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public bool CanExecute(object? parameter) => _canExecute == null || _canExecute(parameter);
        public void Execute(object? parameter) => _execute(parameter);
        public void RaiseCanExecuteChanged() => CommandManager.InvalidateRequerySuggested();
    }
}
