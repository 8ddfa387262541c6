/*
 * Adapts delegates to ICommand for WPF bindings; a missing canExecute means the command is always
 * enabled.
 */
using System;
using System.Windows.Input;

namespace Licensing
{
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Predicate<object> _canExecute;

        public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }
        public bool CanExecute(object parameter)
            => _canExecute == null || _canExecute(parameter);
        public void Execute(object parameter) => _execute(parameter);
        /// <summary>
        /// Forwards subscriptions to CommandManager.RequerySuggested, so CanExecute is queried
        /// again only when WPF raises that event or code calls InvalidateRequerySuggested.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add => System.Windows.Input.CommandManager.RequerySuggested += value;
            remove => System.Windows.Input.CommandManager.RequerySuggested -= value;
        }
    }
}
