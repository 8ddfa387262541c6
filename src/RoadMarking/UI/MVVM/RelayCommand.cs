/*
 * ICommand that runs the given delegates. With no canExecute predicate, the command can always
 * run. CanExecuteChanged hooks into CommandManager.RequerySuggested, so WPF re-checks CanExecute
 * whenever its command manager requeries, with no explicit raise needed.
 */
using System;
using System.Windows.Input;

namespace RoadMarking.UI.MVVM
{
    public class RelayCommand : ICommand
    {
        private readonly Action<object?> _execute;
        private readonly Predicate<object?>? _canExecute;

        public RelayCommand(Action<object?> execute, Predicate<object?>? canExecute = null)
        {
            // A null execute delegate fails here, at construction, rather than later when the
            // command is invoked.
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler? CanExecuteChanged
        {
            add => System.Windows.Input.CommandManager.RequerySuggested += value;
            remove => System.Windows.Input.CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object? parameter)
        {
            return _canExecute == null || _canExecute(parameter);
        }

        public void Execute(object? parameter)
        {
            _execute(parameter);
        }
    }
}
