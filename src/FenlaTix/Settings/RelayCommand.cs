/*
 * Adapts a parameterless Action and an optional Func<bool> to ICommand and ignores the command
 * parameter.
 */
using System;
using System.Windows.Input;

namespace FenlaTix.Settings
{
    public sealed class RelayCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool> _canExecute;
        public RelayCommand(Action execute, Func<bool> canExecute = null) { _execute = execute; _canExecute = canExecute; }
        /// <summary>
        /// A null predicate means the command can always execute.
        /// </summary>
        public bool CanExecute(object parameter) => _canExecute?.Invoke() ?? true;
        /// <summary>
        /// Does not check CanExecute first, so callers must guard themselves.
        /// </summary>
        public void Execute(object parameter) => _execute();
        public event EventHandler CanExecuteChanged;
        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
