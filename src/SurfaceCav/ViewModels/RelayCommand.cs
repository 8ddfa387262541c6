/*
 * Wraps a parameterless action and an optional guard as a WPF command; the parameter is ignored
 * and a missing guard means always executable.
 */
using System;
using System.Windows.Input;

namespace SurfaceCav.ViewModels
{
    public class RelayCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool>? _canExecute;
        public RelayCommand(Action execute, Func<bool>? canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;
        public void Execute(object? parameter) => _execute();
        public event EventHandler? CanExecuteChanged
        {
            // Hooks into CommandManager.RequerySuggested, so each InvalidateRequerySuggested call
            // re-evaluates every command's guard.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }
    }
}
